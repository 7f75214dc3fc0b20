/*
 * Patches Hud.UpdateBuild with a postfix that overwrites the build panel after the game has filled
 * it in. It does so whenever Info returns a value and the player is outside place mode. Info is a
 * static delegate; when it is null or returns null, the game's panel is left as it was. The
 * snapping-icon accessor is optional and is looked up once at install.
 */
using System;
using System.Reflection;
using HarmonyLib;
using RenroNor.Diagnostics;
using UnityEngine;
using UnityEngine.UI;

namespace RenroNor.ConcernedLadders.Excavation
{
    // While the shovel is the active tool, the build panel shows the tool's own icon, title
    // and description, no resources and no snapping icon. Everything is guarded; a failure
    // leaves the game's own panel in place.
    internal sealed class ExcavationToolPanel : IDisposable
    {
        private static AccessTools.FieldRef<Hud, Image> _snappingIcon;
        private static bool _faultLogged;
        private static Action<string> _log;
        private Harmony _harmony;

        /// <summary>
        /// A null result leaves the build panel to the game; a value replaces its title,
        /// description and icon.
        /// </summary>
        internal static Func<(string Title, string Description, Sprite Icon)?> Info { get; set; }

        internal bool Install(string harmonyId, Action<string> log)
        {
            try
            {
                MethodInfo update = AccessTools.Method(typeof(Hud), "UpdateBuild", new[] { typeof(Player), typeof(bool) });
                if (update == null)
                {
                    log("Iron Shovel build panel unavailable: the installed game's HUD did not match.");
                    return false;
                }
                FieldInfo snapping = AccessTools.Field(typeof(Hud), "m_snappingIcon");
                // A missing or wrongly typed field leaves the accessor null; the panel patch is
                // still applied, and only hiding the snapping icon is skipped.
                _snappingIcon = snapping != null && snapping.FieldType == typeof(Image) ? AccessTools.FieldRefAccess<Hud, Image>("m_snappingIcon") : null;
                _log = log;
                _harmony = new Harmony(harmonyId);
                _harmony.Patch(update, postfix: new HarmonyMethod(typeof(ExcavationToolPanel), nameof(AfterUpdateBuild)));
                return true;
            }
            catch (Exception failure)
            {
                log("Iron Shovel build panel unavailable (" + SafeFailure.Brief(failure) + ").");
                Dispose();
                return false;
            }
        }

        /// <summary>
        /// As a postfix this runs after the game's own panel update on every call, so its values
        /// win for that frame.
        /// </summary>
        private static void AfterUpdateBuild(Hud __instance, Player player)
        {
            try
            {
                if (__instance == null || player == null || player.InPlaceMode())
                {
                    return;
                }
                (string Title, string Description, Sprite Icon)? info = Info?.Invoke();
                if (info == null || __instance.m_buildHud == null)
                {
                    return;
                }
                // Forced active so the tool's info shows even if the game hid the panel for this
                // frame.
                __instance.m_buildHud.SetActive(true);
                if (__instance.m_buildSelection != null)
                {
                    __instance.m_buildSelection.text = info.Value.Title;
                }
                if (__instance.m_pieceDescription != null)
                {
                    __instance.m_pieceDescription.text = info.Value.Description;
                }
                if (__instance.m_buildIcon != null)
                {
                    __instance.m_buildIcon.sprite = info.Value.Icon;
                    // A null icon leaves the image disabled instead of showing an empty sprite.
                    __instance.m_buildIcon.enabled = info.Value.Icon != null;
                }
                Image snapping = _snappingIcon == null ? null : _snappingIcon(__instance);
                if (snapping != null)
                {
                    snapping.enabled = false;
                }
                // Every requirement slot is hidden, because the tool has no resource cost to show.
                foreach (GameObject requirement in __instance.m_requirementItems)
                {
                    if (requirement != null)
                    {
                        requirement.SetActive(false);
                    }
                }
            }
            catch (Exception failure)
            {
                // Never reset in this class, so only the first fault is ever logged.
                if (_faultLogged)
                {
                    return;
                }
                _faultLogged = true;
                _log?.Invoke("Iron Shovel build panel failed (" + SafeFailure.Brief(failure) + "); the shovel itself is unaffected.");
            }
        }

        /// <summary>
        /// Clearing Info makes the postfix return early even if unpatching threw.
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
            _snappingIcon = null;
            _log = null;
            Info = null;
        }
    }
}
