/*
 * Writes one CSV row per limb contact to a file in the BepInEx root folder. The file is opened
 * lazily on the first row, which also writes the header. Every number is formatted with the
 * invariant culture, so the decimal separator is always a period and commas only split fields. The
 * static state holds the open writer, the row count and a failure flag. Writing stops for good
 * once the row cap is reached or after any exception. Rows are flushed every 200 rows and whenever
 * Flush is called.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using RenroNor.ConcernedLadders.Domain;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime.Animation
{
    internal static class ContactTrace
    {
        /// <summary>
        /// When the count reaches this cap, Row returns without writing. The writer stays open, so
        /// Flush still works.
        /// </summary>
        private const int MaximumRows = 40000;
        private static StreamWriter _writer;
        private static int _rows;
        /// <summary>
        /// Once set, this flag is never cleared. After the first error, Row writes nothing more for
        /// the rest of the process.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Indexed by the limb argument in LH, RH, LF, RF order. A limb outside 0..3 throws inside
        /// the try, which trips the failure path and ends tracing.
        /// </summary>
        private static readonly string[] Names = { "LH", "RH", "LF", "RF" };

        /// <summary>
        /// The patch, error, gap, kneeOut and kneeToward values are written as given, next to the
        /// record's own fields.
        /// </summary>
        internal static void Row(
            in ClimbPresentationFrame frame,
            int limb,
            OriginalClimbPresenter.ContactRecord record,
            Vector3 patch,
            float error,
            float gap,
            float kneeOut = 0f,
            float kneeToward = 0f)
        {
            // This check runs before any allocation, so a stopped trace costs one branch per call.
            if (_failed || _rows >= MaximumRows) return;
            try
            {
                if (_writer == null)
                {
                    // The false argument overwrites an existing file, so each process starts a
                    // fresh trace. UTF8Encoding(false) writes no byte-order mark.
                    _writer = new StreamWriter(
                        Path.Combine(BepInEx.Paths.BepInExRootPath, "ladder_contact_trace.csv"),
                        false,
                        new UTF8Encoding(false));
                    // The header has 27 columns and must stay in step with the value array below.
                    // Note that the "reach" column is filled from record.Ratio.
                    _writer.WriteLine("time,motion,face,feetY,limb,planted,skipped,native,requested,effective,reach," +
                        "targetX,targetY,targetZ,patchX,patchY,patchZ,error,gap,rootX,rootY,rootZ,chain,progress,kneeOut,kneeToward,descending");
                }
                // The invariant culture stops locales that use a comma decimal separator from
                // splitting one value across two columns.
                var c = CultureInfo.InvariantCulture;
                _writer.WriteLine(string.Join(",", new[]
                {
                    Time.time.ToString("0.0000", c),
                    frame.Motion.ToString(),
                    frame.Face.ToString(),
                    frame.Feet.Y.ToString("0.0000", c),
                    Names[limb],
                    record.Planted ? "1" : "0",
                    record.Skipped ? "1" : "0",
                    record.Native ? "1" : "0",
                    record.Requested.ToString("0.000", c),
                    record.Effective.ToString("0.000", c),
                    record.Ratio.ToString("0.000", c),
                    record.Target.x.ToString("0.0000", c),
                    record.Target.y.ToString("0.0000", c),
                    record.Target.z.ToString("0.0000", c),
                    patch.x.ToString("0.0000", c),
                    patch.y.ToString("0.0000", c),
                    patch.z.ToString("0.0000", c),
                    error.ToString("0.0000", c),
                    gap.ToString("0.0000", c),
                    record.Root.x.ToString("0.0000", c),
                    record.Root.y.ToString("0.0000", c),
                    record.Root.z.ToString("0.0000", c),
                    record.Chain.ToString("0.000", c),
                    record.Progress.ToString("0.000", c),
                    kneeOut.ToString("0.0000", c),
                    kneeToward.ToString("0.0000", c),
                    record.Descending ? "1" : "0"
                }));
                // The counter grows after the write, so flushes happen at rows 200, 400 and so on.
                // Up to 199 newer rows can stay buffered until the next Flush call.
                if (++_rows % 200 == 0) _writer.Flush();
            }
            catch (Exception)
            {
                // Any I/O or formatting error ends tracing. The writer is disposed on a
                // best-effort basis and dropped, so a later Flush does nothing.
                _failed = true;
                try { _writer?.Dispose(); } catch { }
                _writer = null;
            }
        }

        /// <summary>
        /// Flush does not close the file, and errors are swallowed so that a diagnostic flush
        /// cannot break the caller.
        /// </summary>
        internal static void Flush()
        {
            try { _writer?.Flush(); } catch { }
        }
    }
}
