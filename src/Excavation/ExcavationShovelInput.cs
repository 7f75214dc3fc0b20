/*
 * Hooks the local player's attack input so that a primary or secondary press is handed to an
 * ExcavationRuntime, and the text it returns is shown on the HUD. This happens only while the held
 * weapon's shared name counts as a shovel and the player is outside place mode. Install checks the
 * game's method and field shapes, caches field accessors in static fields and then patches. The
 * Harmony hooks are static and read only those statics, so once Dispose clears them every hook
 * returns without acting. An optional second set of camera patches holds the camera distance
 * across one UpdateCamera call while HoldCamera returns true.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RenroNor.ConcernedLadders.Domain.Excavation;
using RenroNor.Diagnostics;
using UnityEngine;
using ExcavationPress = RenroNor.ConcernedLadders.Domain.Excavation.ExcavationPress;
using IronShovel = RenroNor.ConcernedLadders.Domain.Excavation.IronShovel;

namespace RenroNor.ConcernedLadders.Excavation
{
    // Every statement is guarded so a failure here cannot fail the consumer's call: a dig that
    // did not happen simply does not happen.
    internal sealed class ExcavationShovelInput : IDisposable
    {
        /// <summary>
        /// Used only by install code; the static _log is the copy the hooks use, because a Harmony
        /// patch method has no instance.
        /// </summary>
        private readonly Action<string> _startupLog;
        /// <summary>
        /// Static so the static prefix can reach it; set by Install and nulled by Dispose, and a
        /// null makes BeforeAttackInput return at once.
        /// </summary>
        private static AccessTools.FieldRef<Character, bool> _attack;
        private static AccessTools.FieldRef<Character, bool> _secondaryAttack;
        private static ExcavationRuntime _runtime;
        private static Action<string> _log;
        /// <summary>
        /// Set after the first input fault is logged; Install clears it, so each install reports at
        /// most one fault.
        /// </summary>
        private static bool _faultLogged;
        private Harmony _harmony;

        // Asked on every camera update; while it returns true the camera distance is held.
        internal static Func<bool> HoldCamera { get; set; }
        /// <summary>
        /// Null whenever the camera hold is not installed or has failed; all three camera hooks
        /// check it before touching the distance.
        /// </summary>
        private static AccessTools.FieldRef<GameCamera, float> _cameraDistance;

        internal ExcavationShovelInput(Action<string> log)
        {
            _startupLog = log;
        }

        internal bool Install(string harmonyId, ExcavationRuntime runtime)
        {
            try
            {
                // The dig hook needs exactly PlayerAttackInput(float) returning void, plus
                // m_attack and m_secondaryAttack as instance bool fields on Character; any
                // mismatch refuses the install before anything is patched.
                MethodInfo method = AccessTools.Method(typeof(Player), "PlayerAttackInput", new[] { typeof(float) });
                if (method == null || method.ReturnType != typeof(void) || !IsBool("m_attack") || !IsBool("m_secondaryAttack"))
                {
                    _startupLog("Iron Shovel input unavailable: the installed game's attack input did not match. The shovel cannot dig.");
                    return false;
                }
                // Accessors are created only after IsBool has confirmed that both fields exist
                // with the right type.
                _attack = AccessTools.FieldRefAccess<Character, bool>("m_attack");
                _secondaryAttack = AccessTools.FieldRefAccess<Character, bool>("m_secondaryAttack");
                _runtime = runtime;
                _log = _startupLog;
                _faultLogged = false;
                _harmony = new Harmony(harmonyId);
                _harmony.Patch(method, prefix: new HarmonyMethod(typeof(ExcavationShovelInput), nameof(BeforeAttackInput)));
                // The camera hold is independent of the input hold: if UpdateCamera's handle
                // shape does not match, only the camera hold fails, never the dig.
                InstallCameraHold();
                return true;
            }
            catch (Exception failure)
            {
                _startupLog("Iron Shovel input unavailable (" + SafeFailure.Brief(failure) + "). The shovel cannot dig.");
                // Clears any statics already assigned and removes any patch applied before the
                // exception, so a half-finished install leaves no working hook.
                Dispose();
                return false;
            }
        }

        private void InstallCameraHold()
        {
            try
            {
                // The camera distance must be an instance float field named m_distance; otherwise
                // nothing is patched and the wheel zooms as the game normally does.
                MethodInfo update = AccessTools.Method(typeof(GameCamera), "UpdateCamera", new[] { typeof(float) });
                FieldInfo distance = AccessTools.Field(typeof(GameCamera), "m_distance");
                if (update == null || distance == null || distance.FieldType != typeof(float) || distance.IsStatic)
                {
                    _startupLog("Iron Shovel camera hold unavailable: the installed game's camera did not match. Setting the depth also zooms.");
                    return;
                }
                _cameraDistance = AccessTools.FieldRefAccess<GameCamera, float>("m_distance");
                _harmony.Patch(
                    update,
                    prefix: new HarmonyMethod(typeof(ExcavationShovelInput), nameof(BeforeCameraUpdate)),
                    postfix: new HarmonyMethod(typeof(ExcavationShovelInput), nameof(AfterCameraUpdate)));
                // GetCameraPosition reads the distance again during the update; the held value
                // is put back before it. If this handle does not match, the hold is partial.
                MethodInfo position = AccessTools.Method(typeof(GameCamera), "GetCameraPosition", new[] { typeof(float), typeof(Vector3).MakeByRefType(), typeof(Quaternion).MakeByRefType() });
                // Without this handle the update prefix and postfix stay patched, so the held
                // value is put back only after the update and not during it.
                if (position == null)
                {
                    _startupLog("Iron Shovel camera hold is partial: the camera may zoom for one frame when the wheel changes the size.");
                    return;
                }
                _harmony.Patch(position, prefix: new HarmonyMethod(typeof(ExcavationShovelInput), nameof(BeforeCameraPosition)));
            }
            catch (Exception failure)
            {
                // Nulling the accessor makes any camera patch already applied do nothing, because
                // each hook checks it first.
                _cameraDistance = null;
                _startupLog("Iron Shovel camera hold unavailable (" + SafeFailure.Brief(failure) + "). Setting the depth also zooms.");
            }
        }

        /// <summary>
        /// Harmony passes __state from this prefix to the postfix of the same call, with NaN
        /// meaning nothing is held. The copy in _held lets the GetCameraPosition prefix, which has
        /// no access to __state, see the same value.
        /// </summary>
        private static void BeforeCameraUpdate(GameCamera __instance, out float __state)
        {
            __state = float.NaN;
            try
            {
                var read = _cameraDistance;
                // A null HoldCamera counts as false, so nothing is captured.
                if (read != null && (HoldCamera?.Invoke() ?? false))
                {
                    __state = read(__instance);
                }
            }
            catch
            {
                __state = float.NaN;
            }
            // Runs outside the try, so _held is set on every call, to NaN when nothing is held or
            // reading failed.
            _held = __state;
        }

        private static void BeforeCameraPosition(GameCamera __instance)
        {
            try
            {
                var set = _cameraDistance;
                if (set != null && !float.IsNaN(_held))
                {
                    set(__instance) = _held;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restores the distance captured before the update, undoing any change the update made.
        /// For example, if 6 was captured and the wheel moved the distance to 8 during the update,
        /// the postfix writes 6 back.
        /// </summary>
        private static void AfterCameraUpdate(GameCamera __instance, float __state)
        {
            try
            {
                var set = _cameraDistance;
                if (set != null && !float.IsNaN(__state))
                {
                    set(__instance) = __state;
                }
            }
            catch
            {
            }
            // Cleared after each update so a GetCameraPosition call outside an update cannot
            // reapply a stale value.
            _held = float.NaN;
        }

        private static bool IsBool(string name)
        {
            FieldInfo field = AccessTools.Field(typeof(Character), name);
            return field != null && field.FieldType == typeof(bool) && !field.IsStatic;
        }

        private static void BeforeAttackInput(Player __instance)
        {
            // Each static is read once into a local, so the null checks and the later uses see the
            // same values, and a hook that is still patched after Dispose returns here.
            ExcavationRuntime runtime = _runtime;
            AccessTools.FieldRef<Character, bool> attack = _attack;
            AccessTools.FieldRef<Character, bool> secondary = _secondaryAttack;
            if (runtime == null || attack == null || secondary == null)
            {
                return;
            }
            try
            {
                // Only the local player's own input is handled, and never in place mode.
                if (!ReferenceEquals(__instance, Player.m_localPlayer) || __instance.InPlaceMode())
                {
                    return;
                }
                ItemDrop.ItemData item = __instance.GetCurrentWeapon();
                if (item == null || item.m_shared == null || !IronShovel.IsShovelName(item.m_shared.m_name))
                {
                    return;
                }
                // PressFor turns the two attack flags into a press; no press, or an open
                // excavation UI, ends the hook without a dig.
                ExcavationPress press = ExcavationPreviewRules.PressFor(attack(__instance), secondary(__instance));
                if (press == ExcavationPress.None || ExcavationPreview.UiOpen())
                {
                    return;
                }
                // Any press other than Primary is sent to Secondary.
                string text = press == ExcavationPress.Primary
                    ? runtime.Primary(__instance, item)
                    : runtime.Secondary(__instance, item);
                Show(text);
            }
            catch (Exception failure)
            {
                // After the first fault is reported, later faults are dropped silently.
                if (_faultLogged)
                {
                    return;
                }
                _faultLogged = true;
                try
                {
                    _log?.Invoke("Iron Shovel input fault (" + SafeFailure.Brief(failure) + "); reported once.");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Null or empty text, a missing HUD or a failing HUD call all result in nothing being
        /// shown.
        /// </summary>
        internal static void Show(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            try
            {
                MessageHud hud = MessageHud.instance;
                if (hud != null)
                {
                    hud.ShowMessage(MessageHud.MessageType.TopLeft, text, 0, null, false, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unpatches first, then clears every static even if unpatching threw, so any hook left in
        /// place finds null handles and does nothing.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _harmony?.UnpatchSelf();
            }
            catch
            {
            }
            _harmony = null;
            _runtime = null;
            _attack = null;
            _secondaryAttack = null;
            _cameraDistance = null;
            _held = float.NaN;
            HoldCamera = null;
            _log = null;
        }

        // Distance held for the current camera update; NaN when nothing is held.
        private static float _held = float.NaN;
    }
}
