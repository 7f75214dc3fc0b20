/*
 * Adds a console command that reports excavation state and changes nothing. Each run fetches the
 * current runtime through the supplied delegate, maps the first argument to an answer, and prints
 * it to the game console. Any exception is printed as a short message instead of escaping.
 */
using Jotunn.Entities;
using System;
using RenroNor.Diagnostics;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Excavation
{
    /// <summary>
    /// Read-only console access to excavation: "status" reports the runtime, "plan" shows the plan at the
    /// spot being aimed at. The command never changes terrain.
    /// </summary>
    internal sealed class ExcavationCommand : ConsoleCommand
    {
        /// <summary>
        /// The runtime is fetched on every run rather than stored, so one that stopped after
        /// construction shows as unavailable.
        /// </summary>
        private readonly Func<ExcavationRuntime> _current;

        internal ExcavationCommand(Func<ExcavationRuntime> current)
        {
            _current = current ?? throw new ArgumentNullException(nameof(current));
        }

        public override string Name => "cl_excavate";
        public override string Help => "Concerned Ladders excavation (experimental, read-only; dig with the Iron Shovel): plan | status";

        public override void Run(string[] args)
        {
            try
            {
                Print(Answer(args ?? Array.Empty<string>()));
            }
            catch (Exception e)
            {
                Print("Excavation could not answer that: " + SafeFailure.Brief(e));
            }
        }

        internal static void Print(string text)
        {
            Console console = Console.instance;
            // Printing does nothing when no console exists.
            if (console != null) console.Print(text);
        }

        private string Answer(string[] args)
        {
            // With no arguments the verb is status. Only the first argument counts and is
            // lower-cased invariantly, so "PLAN x" means plan.
            string verb = args.Length == 0 ? "status" : args[0].ToLowerInvariant();
            ExcavationRuntime runtime = _current();
            if (runtime == null) return "Excavation is unavailable this session (it stopped during start-up; see the log). Nothing is changed.";
            if (verb == "status") return runtime.Status();
            if (verb == "dig") return "The console cannot dig. Equip the Iron Shovel: the wheel chooses the size, and attack digs.";
            // Unknown verbs answer with the help text.
            if (verb != "plan") return Help;
            return runtime.PlanAtAim();
        }
    }
}
