using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace RenroNor.ConcernedLadders.Runtime
{
    /// <summary>
    /// Patches the game's own motor and input methods. All decisions live in
    /// <see cref="LadderRuntime"/>; the patches delegate to its current
    /// instance.
    /// </summary>
    internal sealed class LadderMotor : IDisposable
    {
        /// <summary>
        /// The Harmony id whose patch on the motor step HasForemanMotor looks for.
        /// </summary>
        private const string ForemanMotor = "com.renronor.valheim.concernedforeman.ladders";

        private AccessTools.FieldRef<Character, Vector3> _move;
        private AccessTools.FieldRef<Character, float> _fallHeight;
        private AccessTools.FieldRef<Character, float> _groundTouch;
        private AccessTools.FieldRef<Character, Vector3> _walkVelocity;
        private AccessTools.FieldRef<Character, bool> _run;
        private AccessTools.FieldRef<Player, int> _interactMask;
        private Func<Player, bool> _takeInput;
        private Harmony _harmony;
        private MethodInfo _motion;

        internal bool Ready { get; private set; }

        internal bool Install(string id, Action<string> log)
        {
            try
            {
                _move = AccessTools.FieldRefAccess<Character, Vector3>("m_moveDir");
                _fallHeight = AccessTools.FieldRefAccess<Character, float>("m_maxAirAltitude");
                _groundTouch = AccessTools.FieldRefAccess<Character, float>("m_lastGroundTouch");
                _walkVelocity = AccessTools.FieldRefAccess<Character, Vector3>("m_currentVel");
                _run = AccessTools.FieldRefAccess<Character, bool>("m_run");

                // The explicit Character.UpdateMotion(float) overload.
                _motion = AccessTools.Method(typeof(Character), "UpdateMotion", new[] { typeof(float) });
                MethodInfo jump = AccessTools.Method(typeof(Character), "Jump", new[] { typeof(bool) });
                MethodInfo input = AccessTools.Method(typeof(Player), "TakeInput", Type.EmptyTypes);
                MethodInfo controls = AccessTools.Method(typeof(Player), "SetControls",
                    new[]
                    {
                        typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool),
                        typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool),
                    });
                MethodInfo interact = AccessTools.Method(typeof(Player), "Interact",
                    new[] { typeof(GameObject), typeof(bool), typeof(bool) });

                // Every hooked method must exist with the expected signature and parameter names;
                // the prefixes bind parameters by name, so a mismatch refuses before anything is
                // patched.
                if (_motion == null || jump == null || input == null || input.ReturnType != typeof(bool)
                    || controls == null || interact == null || interact.ReturnType != typeof(void)
                    || !HasParameters(controls, "jump", "crouch")
                    || Array.FindIndex(controls.GetParameters(), parameter =>
                           parameter.Name == "movedir" && parameter.ParameterType == typeof(Vector3)) < 0)
                {
                    log("Ladder climbing unavailable: the installed game's motor/input API did not "
                        + "match. Pieces remain registered.");
                    return false;
                }
                // A delegate to TakeInput, so that asking whether the player accepts input needs
                // no reflection on each call.
                _takeInput = AccessTools.MethodDelegate<Func<Player, bool>>(input);

                // The player's interact mask is optional: bound only when the
                // field exists with the expected type.
                try
                {
                    if (AccessTools.Field(typeof(Player), "m_interactMask")?.FieldType == typeof(int))
                    {
                        _interactMask = AccessTools.FieldRefAccess<Player, int>("m_interactMask");
                    }
                }
                catch
                {
                    _interactMask = null;
                }

                // Patches are applied only after all bindings have succeeded; if a patch throws,
                // Dispose removes any already applied.
                _harmony = new Harmony(id);
                _harmony.Patch(_motion, prefix: new HarmonyMethod(typeof(LadderMotor), nameof(BeforeMotion)));
                _harmony.Patch(jump, prefix: new HarmonyMethod(typeof(LadderMotor), nameof(BeforeJump)));
                _harmony.Patch(controls, prefix: new HarmonyMethod(typeof(LadderMotor), nameof(BeforeControls)));
                _harmony.Patch(interact, prefix: new HarmonyMethod(typeof(LadderMotor), nameof(BeforeInteract)));
                Ready = true;
                return true;
            }
            catch (Exception error)
            {
                log("Ladder climbing unavailable: motor binding failed (" + RenroNor.Diagnostics.SafeFailure.Brief(error) + ").");
                // Removes whatever patches were applied before the failure and clears Ready.
                Dispose();
                return false;
            }
        }

        /// <summary>
        /// Whether the motor's entry point currently carries a patch owned by the
        /// foreman mod's ladder id.
        /// </summary>
        internal bool HasForemanMotor()
        {
            if (_motion == null) return false;
            HarmonyLib.Patches info = Harmony.GetPatchInfo(_motion);
            if (info == null) return false;
            foreach (string owner in info.Owners)
            {
                if (string.Equals(owner, ForemanMotor, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        internal bool TakesInput(Player player)
        {
            // False whenever installation has not finished, so no input is reported for a motor
            // that never bound.
            return Ready && _takeInput != null && _takeInput(player);
        }

        internal Vector3 MoveDirection(Player player)
        {
            return _move == null ? Vector3.zero : _move(player);
        }

        internal float FallHeight(Player player)
        {
            // NaN signals that the field is unbound.
            return _fallHeight == null ? float.NaN : _fallHeight(player);
        }

        internal bool RunIntent(Player player)
        {
            return _run != null && _run(player);
        }

        /// <summary>
        /// The player's own interact mask, or -1 when the build does not expose it.
        /// </summary>
        internal int InteractMask(Player player)
        {
            return _interactMask == null ? -1 : _interactMask(player);
        }

        /// <summary>
        /// Sets the game's record of the highest point of the current fall, which
        /// fall damage is measured from.
        /// </summary>
        internal void SetFallReference(Player player, float height)
        {
            // A non-finite height is ignored, so the game's fall-damage reference is never set to
            // NaN or infinity.
            if (_fallHeight != null && LadderSegment.Finite(new Vector3(0f, height, 0f)))
            {
                _fallHeight(player) = height;
            }
        }

        /// <summary>
        /// Marks the body as having left the ground and carries the given
        /// horizontal velocity into the game's walk-velocity state.
        /// </summary>
        internal void BeginAirborne(Player player, Vector3 horizontal)
        {
            if (_groundTouch != null)
            {
                // Stamping the last ground touch makes the game count the body as having left the
                // ground.
                _groundTouch(player) = 1f;
            }
            SetWalkVelocity(player, horizontal);
        }

        /// <summary>
        /// Carries the body's own horizontal velocity into the game's own
        /// walk-velocity state.
        /// </summary>
        internal void SetWalkVelocity(Player player, Vector3 horizontal)
        {
            // Only the horizontal part is carried over; vertical speed stays with the game's own
            // fall handling.
            horizontal.y = 0f;
            if (_walkVelocity != null && LadderSegment.Finite(horizontal))
            {
                _walkVelocity(player) = horizontal;
            }
        }

        public void Dispose()
        {
            Ready = false;
            try
            {
                // Removes only the patches owned by this Harmony id.
                _harmony?.UnpatchSelf();
            }
            catch
            {
                // Best effort: a leftover dead binding is already inert.
            }
            _harmony = null;
        }

        private static bool BeforeMotion(Character __instance, float __0)
        {
            // Returning false skips the original motor step while the runtime
            // drives the body.
            return !(LadderRuntime.Current?.Drive(__instance, __0) ?? false);
        }

        private static bool BeforeJump(Character __instance)
        {
            // Returning false cancels the game's jump while the runtime takes it over.
            return !(LadderRuntime.Current?.Jump(__instance) ?? false);
        }

        private static void BeforeControls(Player __instance, Vector3 movedir, ref bool jump, ref bool crouch)
        {
            // The runtime may rewrite jump and crouch before the game applies them.
            LadderRuntime.Current?.Controls(__instance, movedir, ref jump, ref crouch);
        }

        /// <summary>
        /// Lets the runtime suppress the local player's interaction; any other
        /// player interacts normally.
        /// </summary>
        private static bool BeforeInteract(Player __instance)
        {
            // Other players are never suppressed, and without a runtime the interaction runs as
            // usual.
            return __instance != Player.m_localPlayer
                   || !(LadderRuntime.Current?.SuppressInteract() ?? false);
        }

        private static bool HasParameters(MethodInfo method, params string[] names)
        {
            ParameterInfo[] parameters = method.GetParameters();
            foreach (string name in names)
            {
                // Each named parameter must exist and be a bool, matching the by-reference bools
                // the controls prefix binds by name.
                if (Array.FindIndex(parameters, parameter =>
                        parameter.Name == name && parameter.ParameterType == typeof(bool)) < 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
