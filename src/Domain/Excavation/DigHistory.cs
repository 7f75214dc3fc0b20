/*
 * Keeps an undo stack of the most recent digs. Each DigRecord pairs a footprint with the vertices
 * it lowered, and holds the fill blocks placed and removed alongside it. Push evicts the oldest
 * record once Capacity is reached. Remove pops only the current top record, so an older record can
 * never be undone past a newer one.
 */
using System;
using System.Collections.Generic;

namespace RenroNor.ConcernedLadders.Domain.Excavation
{
    internal sealed class DigRecord
    {
        internal DigRecord(DigFootprint footprint, IReadOnlyList<DigVertex> vertices)
        {
            // An empty vertex list is rejected, so every record has at least one vertex that undo
            // can check and raise.
            if (vertices == null || vertices.Count == 0)
            {
                throw new ArgumentException("A dig record lists what it lowered.", "vertices");
            }

            Footprint = footprint;
            Vertices = vertices;
        }

        internal DigFootprint Footprint { get; private set; }
        internal IReadOnlyList<DigVertex> Vertices { get; private set; }
        /// <summary>
        /// Both fill lists start empty and are filled after construction; the record owns these
        /// lists and hands them out mutable.
        /// </summary>
        internal List<FillBlock> FillPlaced { get; } = new List<FillBlock>();
        internal List<FillBlock> FillRemoved { get; } = new List<FillBlock>();
    }

    internal sealed class DigHistory
    {
        internal const int Capacity = 10;

        private readonly List<DigRecord> _records = new List<DigRecord>(Capacity);

        internal int Count { get { return _records.Count; } }

        internal DigRecord Last
        {
            get { return _records.Count == 0 ? null : _records[_records.Count - 1]; }
        }

        internal IReadOnlyList<DigRecord> Records { get { return _records; } }

        internal void Push(DigRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException("record");
            }

            // When full, index 0 (the oldest dig) is dropped, so at most Capacity (10) records are
            // kept and the oldest can no longer be undone.
            if (_records.Count == Capacity)
            {
                _records.RemoveAt(0);
            }

            _records.Add(record);
        }

        internal bool Remove(DigRecord record)
        {
            // The match is by reference, not by content, and only against the top, so a caller
            // holding a stale record gets false and the stack is left alone.
            if (_records.Count == 0 || !ReferenceEquals(_records[_records.Count - 1], record))
            {
                return false;
            }

            _records.RemoveAt(_records.Count - 1);
            return true;
        }

        internal void Clear()
        {
            _records.Clear();
        }
    }
}
