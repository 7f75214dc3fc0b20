/*
 * Wires the ladder mod's parts together across the plugin's lifetime. Awake binds the climbing
 * switch, installs snap alignment, registers ladder pieces and the ladder skill, builds the
 * climbing runtime with that skill, and tries to attach an optional climbing presenter before
 * installing the runtime itself. Update re-derives whether climbing is enabled on each frame and
 * then advances the runtime by the frame time. OnDestroy tears the parts down, with snap and
 * pieces disposed after the runtime and presenter.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using RenroNor.ConcernedLadders.Pieces;
using RenroNor.ConcernedLadders.Runtime;
using RenroNor.ConcernedLadders.Runtime.Animation;
using UnityEngine;

namespace RenroNor.ConcernedLadders
{
    /// <summary>
    /// Concerned Ladders: climbable standalone ladder ends that bolt onto the
    /// sides of military watchtower platforms and fort pieces, with placement
    /// snapping so a player sets foot directly onto a platform, and a ladder
    /// subskill that opens further ladder recipes.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [Jotunn.Utils.NetworkCompatibility(
        Jotunn.Utils.CompatibilityLevel.EveryoneMustHaveMod,
        Jotunn.Utils.VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.renronor.valheim.concernedladders";
        public const string PluginName = "Concerned Ladders";
        public const string PluginVersion = "1.0.0";

        private ConfigEntry<bool> _enabled;
        private LadderRuntime _runtime;
        private LadderPieceRegistration _pieces;
        private LadderSkill _skill;
        private OriginalClimbPresenter _presenter;
        private LadderSnapAlignment _snap;

        private void Awake()
        {
            // The value is re-read in Update on every frame, so flipping it affects climbing
            // without a restart.
            _enabled = Config.Bind(
                "General",
                "ClimbingEnabled",
                true,
                "Enable climbing on Concerned Ladders. Disabling restores player control; "
                    + "placed ladder prefabs remain registered. Restart after changing the "
                    + "installed plugin set.");

            _snap = new LadderSnapAlignment(message => Logger.LogInfo(message));
            // When Install returns false the alignment is dropped, and piece registration below is
            // told that snapping is unavailable.
            if (!_snap.Install(PluginGuid + ".snap"))
            {
                _snap = null;
            }
            // The second argument is true only if snap alignment installed successfully.
            _pieces = new LadderPieceRegistration(
                message => Logger.LogInfo(message),
                _snap != null);
            _pieces.Install();
            _skill = new LadderSkill(message => Logger.LogInfo(message));
            _skill.Register();
            // The runtime takes the skill, so the skill must be registered first.
            _runtime = new LadderRuntime(
                message => Logger.LogInfo(message), _skill);
            _presenter = new OriginalClimbPresenter(message => Logger.LogInfo(message));
            bool presented;
            // A throwing Install is handled like one that returns false: the climb falls back to
            // the walking pose.
            try
            {
                presented = _presenter.Install(PluginGuid + ".presentation");
            }
            catch (Exception ex)
            {
                Logger.LogInfo(
                    "Original climbing animation unavailable ("
                    + Diagnostics.SafeFailure.Brief(ex)
                    + "); the walking pose is used.");
                presented = false;
            }
            // Only a successfully installed presenter is handed to the runtime; otherwise it is
            // disposed and nulled so OnDestroy does not touch it.
            if (presented)
            {
                _runtime.SetPresenter(_presenter);
                // Only the first 12 characters of the long string are logged.
                Logger.LogInfo(
                    "Climbing gait source LadderGait.blend "
                    + "50bc77aeab206126c363b88bd8b3801e5bd1b471a018c447a310344df2b20a16"
                        .Substring(0, 12)
                    + " (Blender 5.1.2).");
            }
            else
            {
                // Exceptions from disposing a presenter that never installed are ignored.
                try
                {
                    _presenter.Dispose();
                }
                catch
                {
                    // never presented; nothing to revert
                }
                _presenter = null;
            }
            // Climbing needs both the config switch and ready pieces, and it is set before the
            // runtime installs.
            _runtime.Enabled = _enabled.Value && _pieces.IsReady;
            _runtime.Install(PluginGuid + ".motor");

            // Falls back to PluginVersion when the assembly has no informational version attribute
            // or its value is null.
            AssemblyInformationalVersionAttribute version =
                Attribute.GetCustomAttribute(
                        typeof(Plugin).Assembly,
                        typeof(AssemblyInformationalVersionAttribute))
                    as AssemblyInformationalVersionAttribute;
            Logger.LogInfo(
                "Concerned Ladders "
                + (version == null || version.InformationalVersion == null
                    ? PluginVersion
                    : version.InformationalVersion)
                + " loaded.");
        }

        private void Update()
        {
            // Skips all work if Awake did not get far enough to create the runtime and config
            // entry.
            if (_runtime != null && _enabled != null)
            {
                // Piece readiness is checked again on each frame, so climbing turns on once the
                // pieces become ready.
                _runtime.Enabled = _enabled.Value && _pieces != null && _pieces.IsReady;
                _runtime.Update(Time.deltaTime);
            }
        }

        private void OnDestroy()
        {
            try
            {
                if (_runtime != null)
                {
                    _runtime.Dispose();
                }
                if (_presenter != null)
                {
                    _presenter.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(
                    "Ladder cleanup failed: " + Diagnostics.SafeFailure.Brief(ex));
            }
            // Snap and pieces are disposed outside the try, so they are released even if runtime
            // or presenter cleanup throws.
            if (_snap != null)
            {
                _snap.Dispose();
            }
            if (_pieces != null)
            {
                _pieces.Dispose();
            }
            // Nulling the runtime makes any later Update call skip its work.
            _snap = null;
            _runtime = null;
            _pieces = null;
        }
    }
}
