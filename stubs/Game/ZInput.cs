// Stand-in for the game's input layer (ZInput) and its cursor state (ZCursor): named buttons,
// the mouse wheel and the movement axes, fed by the driver (StandIn.Input) instead of a device.
using System.Collections.Generic;
using UnityEngine;

/// <summary>Named buttons as the game reads them. A press counts as "down" (and held) for one
/// frame; a hold lasts until released. Presses made during a frame take effect in the next.</summary>
public class ZInput
{
    private static readonly HashSet<string> _held = new HashSet<string>();
    private static HashSet<string> _down = new HashSet<string>(), _pending = new HashSet<string>();
    private static float _scroll, _pendingScroll;
    private static int _frame = int.MinValue;

    /// <summary>Walk input: x right, z forward, as a stick or WASD gives it.</summary>
    internal static Vector3 s_move;
    internal static bool s_gamepad, s_nonClassic;

    /// <summary>Rolls pending presses into this frame's "down" set once per frame.</summary>
    private static void Sync()
    {
        if (_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        (_down, _pending) = (_pending, _down);
        _pending.Clear();
        _scroll = _pendingScroll;
        _pendingScroll = 0f;
    }

    internal static void Press(string name) { Sync(); _pending.Add(name); }
    internal static void Hold(string name, bool held) { if (held) _held.Add(name); else _held.Remove(name); }
    internal static void Scroll(float amount) { Sync(); _pendingScroll += amount; }
    internal static void Reset()
    {
        _held.Clear(); _down.Clear(); _pending.Clear();
        _scroll = _pendingScroll = 0f; _frame = int.MinValue;
        s_move = Vector3.zero; s_gamepad = s_nonClassic = false;
    }

    public static bool GetButton(string name) { Sync(); return _held.Contains(name) || _down.Contains(name); }
    public static bool GetButtonDown(string name) { Sync(); return _down.Contains(name); }
    public static float GetMouseScrollWheel() { Sync(); return _scroll; }
    public static bool IsGamepadActive() => s_gamepad;
    public static bool IsNonClassicFunctionality() => s_nonClassic;
}

/// <summary>The cursor: locked to the game view unless a window that needs the mouse is open.</summary>
public class ZCursor
{
    public static CursorLockMode LockState =>
        InventoryGui.IsVisible() || Menu.IsVisible() || Minimap.IsOpen() || Console.IsVisible()
        || TextInput.IsVisible() || StoreGui.IsVisible() || Hud.IsPieceSelectionVisible()
            ? CursorLockMode.None : CursorLockMode.Locked;
}
