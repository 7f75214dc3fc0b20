/*
 * Starts the mod's features when the plugin loads, runs them every frame and tears them down when
 * the plugin is destroyed. Awake binds the config entries and installs the parts in order: snap
 * alignment, ladder pieces, the optional trapdoor, cellar door and railing sets, the climbing
 * skill, the ladder runtime with its optional animation presenter, and last the excavation tools.
 * A part that fails to install is disposed and its field set to null. Update and OnDestroy then
 * skip it through null checks, so the shared state between the three methods is which fields are
 * still set.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using RenroNor.ConcernedLadders.Excavation;
using RenroNor.Diagnostics;
using RenroNor.ConcernedLadders.Items;
using RenroNor.ConcernedLadders.Pieces;
using RenroNor.ConcernedLadders.Runtime;
using RenroNor.ConcernedLadders.Runtime.Animation;
using UnityEngine;

namespace RenroNor.ConcernedLadders
{
    /// <summary>
    /// Through Jotunn's network check, every peer must have the mod and versions must match down to
    /// the patch number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also prefixes the id passed to each Install call (".snap", ".presentation",
        /// ".motor", ".excavation" and so on), so each feature gets its own id under one plugin.
        /// </summary>
        public const string PluginGuid = "com.renronor.valheim.concernedladders";
        public const string PluginName = "Concerned Builder";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Update reads this entry every frame, not just in Awake, so turning climbing on or off
        /// takes effect while the game runs.
        /// </summary>
        private ConfigEntry<bool> _enabled;
        private LadderRuntime _runtime;
        private LadderPieceRegistration _pieces;
        private LadderSkill _skill;
        private OriginalClimbPresenter _presenter;
        private LadderSnapAlignment _snap;
        private ExcavationRuntime _excavation;
        private ConfigEntry<bool> _trapdoorsEnabled;
        private TrapdoorPieceRegistration _trapdoors;
        private ConfigEntry<bool> _cellarDoorsEnabled;
        private CellarDoorPieceRegistration _cellarDoors;
        private ConfigEntry<bool> _railingsEnabled;
        private RailingPieceRegistration _railings;
        private ExcavationShovelInput _shovelInput;
        private IronShovelItem _shovel;
        private ExcavationPreview _preview;
        private EarthFillPieceRegistration _earthFill;
        private EarthFillTerrainTools _earthTools;
        private ExcavationToolPanel _toolPanel;

        private void Awake()
        {
            _enabled = Config.Bind(
                "General", "ClimbingEnabled", true,
                "Enable climbing on Concerned Ladders. Disabling restores player control; placed ladder prefabs remain registered. Restart after changing the installed plugin set.");
            // Snap alignment is installed before the ladder pieces because the registration below
            // gets a flag saying whether snapping is active. A false return from Install nulls the
            // field, and that null becomes the flag.
            _snap = new LadderSnapAlignment(m => Logger.LogInfo(m));
            if (!_snap.Install(PluginGuid + ".snap"))
                _snap = null;
            // The value is read once and not kept, so a change only matters after a restart.
            bool ladderFamilies = Config.Bind(
                "LadderFamilies", "Enabled", true,
                "Adds vertical ladders in the vanilla building materials - darkwood, ashwood, flametal, dvergr and log - each costing what the game's own pole of that material costs. Turning it off again, or uninstalling, makes the game delete every placed family ladder the next time a world loads, with no refund. In multiplayer every player and the host or server must have the same value. Restart after changing it.").Value;
            _pieces = new LadderPieceRegistration(m => Logger.LogInfo(m),
                _snap != null, ladderFamilies);
            // Unlike the optional piece sets below, this call has no try block, so an exception
            // here ends Awake before anything after it is installed.
            _pieces.Install();
            _trapdoorsEnabled = Config.Bind(
                "Trapdoors", "Enabled", true,
                "Adds the nine floor trapdoors to the hammer's Building tab. Their lids open and close, and a Concerned Builder ladder hangs in one and climbs through it when it is open. Turning it off again, or uninstalling, makes the game delete every placed trapdoor the next time a world loads, with no refund. In multiplayer every player and the host or server must have the same value: a host or server with it off deletes the trapdoors other players place, during the session. Restart after changing it.");
            // A failed Install disposes the half-built registration, ignores any second failure
            // from that, and nulls the field. OnDestroy's null-conditional Dispose then skips it,
            // and the ladders carry on without trapdoors.
            if (_trapdoorsEnabled.Value)
            {
                _trapdoors = new TrapdoorPieceRegistration(m => Logger.LogInfo(m));
                try
                {
                    _trapdoors.Install();
                }
                catch (Exception e)
                {
                    Logger.LogError("Trapdoors unavailable: " + SafeFailure.Brief(e) +
                        ". The ladders are unaffected.");
                    try { _trapdoors.Dispose(); }
                    catch { }
                    _trapdoors = null;
                }
            }
            _cellarDoorsEnabled = Config.Bind(
                "CellarDoors", "Enabled", true,
                "Adds the nine sloped cellar doors to the hammer's Building tab. Both leaves open and close together with the door's Use, and wait instead of moving into a player, a creature, an item, a cart or another building piece. A Concerned Builder ladder aimed at one in Auto or Top hangs inside its opening and climbs through it only while both leaves are open; ladders never treat one as a floor. Turning it off again, or uninstalling, makes the game delete every placed cellar door the next time a world loads, with no refund. In multiplayer every player and the host or server must have the same value: a host or server with it off deletes the cellar doors other players place, during the session. Restart after changing it.");
            // Uses the same pattern as the trapdoors: a failure disposes and nulls only the
            // cellar-door registration.
            if (_cellarDoorsEnabled.Value)
            {
                _cellarDoors = new CellarDoorPieceRegistration(m => Logger.LogInfo(m));
                try
                {
                    _cellarDoors.Install();
                }
                catch (Exception e)
                {
                    Logger.LogError("Cellar doors unavailable: " + SafeFailure.Brief(e) +
                        ". The ladders are unaffected.");
                    try { _cellarDoors.Dispose(); }
                    catch { }
                    _cellarDoors = null;
                }
            }
            _railingsEnabled = Config.Bind(
                "Railings", "Enabled", true,
                "Adds railings to the hammer's Building tab in eight materials (wood, copper, iron, darkwood, ashwood, flametal, dvergr and log): half (1 m) and full (2 m) level railings, 27 for the game's stairs (26.57 degrees), 45 for the step ladder (45 degrees), and a newel post. Turning it off again, or uninstalling, makes the game delete every placed railing the next time a world loads, with no refund. In multiplayer every player and the host or server must have the same value. Restart after changing it.");
            // Uses the same pattern again for railings, so any mix of the three optional sets can
            // be missing while the ladders still load.
            if (_railingsEnabled.Value)
            {
                _railings = new RailingPieceRegistration(m => Logger.LogInfo(m));
                try
                {
                    _railings.Install();
                }
                catch (Exception e)
                {
                    Logger.LogError("Railings unavailable: " + SafeFailure.Brief(e) +
                        ". The ladders are unaffected.");
                    try { _railings.Dispose(); }
                    catch { }
                    _railings = null;
                }
            }
            // The skill is registered before the runtime is built, because the runtime takes it in
            // its constructor.
            _skill = new LadderSkill(m => Logger.LogInfo(m));
            _skill.Register();
            _runtime = new LadderRuntime(m => Logger.LogInfo(m), _skill);
            _presenter = new OriginalClimbPresenter(m => Logger.LogInfo(m));
            bool presentationReady;
            // Install can report failure by returning false or by throwing. Both paths end with
            // presentationReady false, so the fallback below runs once.
            try { presentationReady = _presenter.Install(PluginGuid + ".presentation"); }
            catch (Exception e)
            {
                Logger.LogInfo("Original climbing animation unavailable (" + SafeFailure.Brief(e) +
                    "); the walking pose is used.");
                presentationReady = false;
            }
            if (presentationReady)
            {
                // The presenter is handed to the runtime only after a successful install.
                // Otherwise it is disposed and nulled, and the runtime keeps the walking pose the
                // log message names.
                _runtime.SetPresenter(_presenter);
                Logger.LogInfo("Climbing gait source LadderGait.blend " +
                    "50bc77aeab206126c363b88bd8b3801e5bd1b471a018c447a310344df2b20a16".Substring(0, 12) + " (Blender 5.1.2).");
            }
            else
            {
                try { _presenter.Dispose(); }
                catch { }
                _presenter = null;
            }
            // Climbing needs both the config switch and ready ladder pieces. If the pieces aren't
            // ready, climbing stays off whatever the config says. The value is set before Install
            // and then recomputed every frame in Update.
            _runtime.Enabled = _enabled.Value && _pieces.IsReady;
            _runtime.Install(PluginGuid + ".motor");
            InstallExcavation();
            // The assembly's informational version is logged when present, otherwise the constant
            // PluginVersion.
            string version = typeof(Plugin).Assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion ?? PluginVersion;
            Logger.LogInfo("Concerned Builder " + version + " loaded.");
        }

        private void Update()
        {
            // If Awake threw after binding _enabled but before _runtime was built, _runtime is
            // null and every frame returns here without doing anything.
            if (_runtime == null || _enabled == null) return;
            // `_pieces?.IsReady == true` treats a null registration as not ready, so climbing
            // can't switch on without the pieces.
            _runtime.Enabled = _enabled.Value && _pieces?.IsReady == true;
            _runtime.Update(Time.deltaTime);
            // Each excavation-side object is optional and null after a failed or skipped install,
            // hence the null-conditional calls.
            _excavation?.Update();
            _earthFill?.ApplyTerrainLook();
            _preview?.Update();
        }

        // The shovel is its own feature: a failure here must not take the ladders down with
        // it, and restarting re-evaluates the config, so no in-flight recovery is needed.
        private void InstallExcavation()
        {
            ConfigEntry<bool> excavation = Config.Bind(
                "Excavation", "Enabled", true,
                "Adds the Iron Shovel (Forge: Iron and Wood). The wheel chooses a ready-made hole (1x1x1 to 4x4x4 m), and attack digs it through the game's own terrain operations; a hole lines up with the holes just dug beside it. Pressing secondary attack twice fills the last hole back in. Also adds the read-only cl_excavate console diagnostic. Every player needs the same version and the same setting. Turning it off again removes the item from the game, and the game discards unknown items from inventories and chests when it loads them. Restart after changing.");
            ConfigEntry<bool> earthFill = Config.Bind(
                "Excavation", "EarthFill", true,
                "Effective only with Excavation/Enabled: each hole the Iron Shovel digs gets straight earth sides. The sloping 1 m border around the hole is filled with earth blocks up to the ground beside it, so a wall built on the floor's edge stands against flat earth. The hammer removes a block (no cost, no refund). Turning Excavation off again, or uninstalling, makes the game delete every earth block the next time a world loads.");
            try
            {
                // The runtime is built and installed even when excavation is disabled, with the
                // setting passed in. Everything else in this block is set up only when the setting
                // is on.
                _excavation = new ExcavationRuntime(m => Logger.LogInfo(m), excavation.Value);
                _excavation.Install();
                if (excavation.Value)
                {
                    _excavation.Report = Announce;
                    _earthFill = new EarthFillPieceRegistration(m => Logger.LogInfo(m));
                    _earthFill.Install();
                    // The lambda reads _earthFill at each call, so after a teardown nulls the
                    // field it yields null rather than a disposed registration's prefab.
                    _excavation.FillPrefab = () => _earthFill?.Prefab;
                    _earthTools = new EarthFillTerrainTools();
                    // The terrain tools are optional. If Install returns false the field is nulled
                    // and hole filling goes on without them.
                    if (!_earthTools.Install(Plugin.PluginGuid + ".earthfill", m => Logger.LogInfo(m)))
                        _earthTools = null;
                    // EarthFill is applied only inside this branch, which matches its description:
                    // it has effect only with Excavation enabled.
                    _excavation.FillEnabled = earthFill.Value;
                    // The command gets a getter rather than the object, so after a failed setup it
                    // sees the nulled field.
                    CommandManager.Instance.AddConsoleCommand(
                        new ExcavationCommand(() => _excavation));
                    _shovelInput = new ExcavationShovelInput(m => Logger.LogInfo(m));
                    if (!_shovelInput.Install(PluginGuid + ".excavation", _excavation))
                        _shovelInput = null;
                    // The shovel's constructor gets a flag that is true only if the input hook
                    // installed and the runtime reports itself available.
                    _shovel = new IronShovelItem(m => Logger.LogInfo(m),
                        _shovelInput != null && _excavation.Available);
                    _shovel.Install();
                    // A restoration failure hides the shovel; it never deletes it.
                    _excavation.Faulted = () => _shovel?.DisableRecipe();
                    // The preview depends on the shovel input. Without the input it is never
                    // built, and the wheel and panel hooks below fall back to false and null.
                    _preview = _shovelInput != null
                        ? new ExcavationPreview(m => Logger.LogInfo(m), _excavation) : null;
                    _preview?.Install();
                    // This static hook reports false whenever there is no preview, so the camera
                    // is held only while the preview's wheel is in use.
                    ExcavationShovelInput.HoldCamera = () => _preview?.UsingWheel ?? false;
                    _toolPanel = new ExcavationToolPanel();
                    // Info is wired only after the panel installs. A failed panel is nulled and
                    // leaves the hook as it was.
                    if (_toolPanel.Install(PluginGuid + ".shovelpanel", m => Logger.LogInfo(m)))
                        ExcavationToolPanel.Info = () => _preview?.PanelInfo;
                    else
                        _toolPanel = null;
                }
            }
            catch (Exception e)
            {
                // The teardown disables the recipe before disposing the input and the shovel, and
                // each step is isolated so one throwing Dispose does not stop the rest. Nulling
                // every field afterwards makes the getters above (FillPrefab, the console command,
                // HoldCamera, Info) return null or false.
                Logger.LogInfo("Excavation unavailable (" + SafeFailure.Brief(e) +
                    "); ladders are unaffected.");
                try { _preview?.Dispose(); } catch { }
                try { _earthFill?.Dispose(); } catch { }
                try { _earthTools?.Dispose(); } catch { }
                try { _toolPanel?.Dispose(); } catch { }
                try { _shovel?.DisableRecipe(); } catch { }
                try { _shovelInput?.Dispose(); } catch { }
                try { _shovel?.Dispose(); } catch { }
                try { _excavation?.Dispose(); } catch { }
                _preview = null;
                _earthFill = null;
                _earthTools = null;
                _toolPanel = null;
                _shovelInput = null;
                _shovel = null;
                _excavation = null;
            }
        }

        /// <summary>
        /// A report from the excavation runtime goes both to the console command's output and to
        /// the on-screen message.
        /// </summary>
        private static void Announce(string text)
        {
            ExcavationCommand.Print(text);
            ExcavationShovelInput.Show(text);
        }

        /// <summary>
        /// Excavation is torn down first, in the same order as the failure path, with each Dispose
        /// swallowing its own exception.
        /// </summary>
        private void OnDestroy()
        {
            try { _preview?.Dispose(); } catch { }
            try { _earthFill?.Dispose(); } catch { }
            try { _earthTools?.Dispose(); } catch { }
            try { _toolPanel?.Dispose(); } catch { }
            try { _shovelInput?.Dispose(); } catch { }
            try { _shovel?.Dispose(); } catch { }
            try { _excavation?.Dispose(); } catch { }
            _preview = null;
            _earthFill = null;
            _earthTools = null;
            _toolPanel = null;
            _shovelInput = null;
            _shovel = null;
            _excavation = null;
            // The runtime and presenter share one try, and a failure there is logged as an error
            // instead of being ignored.
            try { _runtime?.Dispose(); _presenter?.Dispose(); }
            catch (Exception e) { Logger.LogError("Ladder cleanup failed: " + SafeFailure.Brief(e)); }
            // These disposals have no try blocks. Null fields from failed or skipped installs are
            // passed over by the null-conditional calls.
            _snap?.Dispose();
            _pieces?.Dispose();
            _trapdoors?.Dispose();
            _trapdoors = null;
            _cellarDoors?.Dispose();
            _cellarDoors = null;
            _railings?.Dispose();
            _railings = null;
            _snap = null;
            _runtime = null;
            _pieces = null;
        }
    }
}
