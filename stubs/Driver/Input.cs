// Driver surface for the game stand-in (stubs/Game): what a player's hands would do (buttons,
// wheel, movement, aim, equip, build mode, piece and snap-point choice, typed console lines,
// windows opening) and what the screen would show back. Example and tests use only this.
using System.Collections.Generic;
using UnityEngine;

namespace StandIn
{
    /// <summary>Input the game reads through ZInput and the player's look; presses take effect in the next frame.</summary>
    public static class Input
    {
        /// <summary>Presses a button for one frame (names as the game's: Attack, SecondaryAttack,
        /// Use, Jump, Crouch, Run, AltPlace, Block, Dodge, AutoRun, Joy...).</summary>
        public static void Press(string button) => ZInput.Press(button);
        /// <summary>Holds a button down until released.</summary>
        public static void Hold(string button, bool held = true) => ZInput.Hold(button, held);
        /// <summary>Turns the mouse wheel for the next frame (positive = up).</summary>
        public static void Scroll(float amount) => ZInput.Scroll(amount);
        /// <summary>Walk input kept until changed: right and forward in -1..1, relative to the look direction.</summary>
        public static void Move(float right, float forward) => ZInput.s_move = new Vector3(right, 0f, forward);
        public static void Gamepad(bool active, bool nonClassic = false) { ZInput.s_gamepad = active; ZInput.s_nonClassic = nonClassic; }
        /// <summary>Releases every button, stops walking, drops pending presses, closes every window.</summary>
        public static void Reset()
        {
            ZInput.Reset();
            foreach (string window in new[] { "inventory", "menu", "map", "console", "textinput", "store", "pieceselection", "radial", "freefly", "chat" })
                ShowUi(window, false);
        }

        /// <summary>Looks along a direction; the camera follows at once.</summary>
        public static void Look(Vector3 direction)
        {
            Player player = Player.m_localPlayer;
            if (player == null || direction.sqrMagnitude < 1e-8f) return;
            player._lookDir = direction.normalized;
            if (player.m_eye != null) player.m_eye.rotation = Quaternion.LookRotation(player._lookDir);
            if (GameCamera.instance != null) GameCamera.instance.Snap();
        }

        /// <summary>Looks at a point from the eye; the camera, on the same line, then aims at it too.</summary>
        public static void Aim(Vector3 target)
        {
            Player player = Player.m_localPlayer;
            if (player != null) Look(target - player.GetEyePoint());
        }

        /// <summary>Puts an item in the right hand (null empties it); a building tool enters place mode.</summary>
        public static void Equip(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            if (item != null && !player._inventory.Contains(item)) player._inventory.Add(item);
            player._rightItem = item;
            player.BuildPieces = item?.m_shared.m_buildPieces;
        }

        /// <summary>Leaves or (with a building tool in hand) enters place mode; false when there is no tool.</summary>
        public static bool SetBuildMode(bool on)
        {
            Player player = Player.m_localPlayer;
            PieceTable table = player?.GetCurrentWeapon()?.m_shared.m_buildPieces;
            if (player == null || (on && table == null)) return false;
            player.BuildPieces = on ? table : null;
            return true;
        }

        /// <summary>Selects the piece to place by prefab name; false when the tool's table lacks it.</summary>
        public static bool SelectPiece(string prefabName)
        {
            Player player = Player.m_localPlayer;
            PieceTable table = player?.GetCurrentWeapon()?.m_shared.m_buildPieces;
            if (table == null || !table.SetSelected(prefabName)) return false;
            player.ManualSnapPoint = -1;
            return true;
        }

        /// <summary>Chooses the ghost's snap point by index (-1 = automatic).</summary>
        public static void SelectSnapPoint(int index) { if (Player.m_localPlayer != null) Player.m_localPlayer.ManualSnapPoint = index; }

        /// <summary>Opens or closes a window: inventory, menu, map, console, textinput, store, pieceselection, radial, freefly, chat.</summary>
        public static void ShowUi(string window, bool open)
        {
            switch (window.ToLowerInvariant())
            {
                case "inventory": InventoryGui.s_visible = open; break;
                case "menu": Menu.s_visible = open; break;
                case "map": Minimap.s_open = open; break;
                case "console": global::Console.s_visible = open; break;
                case "textinput": TextInput.s_visible = open; break;
                case "store": StoreGui.s_visible = open; break;
                case "pieceselection": Hud.s_pieceSelection = open; break;
                case "radial": Hud.s_radial = open; break;
                case "freefly": GameCamera.s_freeFly = open; break;
                case "chat": if (Chat.instance != null) Chat.instance._focus = open; break;
                default: throw new System.ArgumentException("Unknown window " + window);
            }
        }

        /// <summary>Types a line into the game's console (it runs the named command).</summary>
        public static void Command(string line) { if (global::Console.instance != null) global::Console.instance.TryRunCommand(line); }
    }

    /// <summary>What the game would show: messages, the build panel, the placement ghost, the player's state.</summary>
    public static class Screen
    {
        /// <summary>Every message MessageHud was asked to show, oldest first (localized).</summary>
        public static IReadOnlyList<(MessageHud.MessageType Type, string Text)> Messages =>
            MessageHud.instance != null ? MessageHud.instance._shown : new List<(MessageHud.MessageType, string)>();
        public static int StaminaFlashes => Hud.instance != null ? Hud.instance._staminaFlashes : 0;
        public static GameObject Ghost => Player.m_localPlayer?.PlacementGhost;
        public static Player.PlacementStatus Placement => Player.m_localPlayer != null ? Player.m_localPlayer.Status : Player.PlacementStatus.Invalid;
        public static bool GhostShownValid => Player.m_localPlayer != null && Player.m_localPlayer._ghostValid;
        public static GameObject Hovered => Player.m_localPlayer?.GetHoverObject();
        public static float Health => Player.m_localPlayer != null ? Player.m_localPlayer._hp : 0f;
        public static float AnimFloat(string name) => Player.m_localPlayer?.GetComponent<ZSyncAnimation>()?.GetFloat(name) ?? 0f;
        public static bool AnimBool(string name) => Player.m_localPlayer?.GetComponent<ZSyncAnimation>()?.GetBool(name) ?? false;
        /// <summary>The lines drawn now (enabled line renderers of active objects), each as its points.</summary>
        public static List<Vector3[]> Lines
        {
            get
            {
                var lines = new List<Vector3[]>();
                foreach (GameObject go in UnityEngine.Scene.Objects)
                    foreach (LineRenderer line in go != null && go.activeInHierarchy ? go.GetComponents<LineRenderer>() : new LineRenderer[0])
                        if (line.enabled)
                        {
                            var points = new Vector3[line.positionCount];
                            for (int i = 0; i < points.Length; i++) points[i] = line.GetPosition(i);
                            lines.Add(points);
                        }
                return lines;
            }
        }
    }
}
