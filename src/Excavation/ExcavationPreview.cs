/*
 * Draws a terrain outline and a coloured HUD line while the local player holds the Iron Shovel
 * with no UI open, and hides both otherwise. Each frame Update applies wheel steps to the
 * runtime's size, asks the runtime to refresh its preview, and then reads the runtime's Shape and
 * Shown state to draw. The line renderers, material and label are built lazily on first use and
 * only deactivated when hidden. _shownLastFrame is shared with UsingWheel and PanelInfo. Install
 * registers key hints separately, and Dispose sets _faulted and destroys what was built.
 */
using System;
using RenroNor.ConcernedLadders.Domain.Excavation;
using Jotunn.Configs;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using RenroNor.Diagnostics;

namespace RenroNor.ConcernedLadders.Excavation;

// Terrain outlines while the Iron Shovel is in the hand, and one always-current
// line in the HUD naming the tool's state or refusal. Nothing here changes the
// ground. Every failure quiets the preview for its whole session.
internal sealed class ExcavationPreview : IDisposable
{
    /// <summary>
    /// Tried first because Material() can turn off depth testing for it; the fallback is used
    /// without those settings.
    /// </summary>
    private const string OverlayShader = "Hidden/Internal-Colored";
    private const string FallbackShader = "Sprites/Default";
    private const float LineWidth = 0.05f;

    /// <summary>
    /// Tone colours for lines and label; WaterColor is also worn by the water line whatever the
    /// tone.
    /// </summary>
    private static readonly Color ReadyColor = new Color(0.35f, 0.90f, 0.45f, 0.95f);
    private static readonly Color IdleColor = new Color(0.95f, 0.85f, 0.35f, 0.95f);
    private static readonly Color RefusedColor = new Color(0.95f, 0.35f, 0.30f, 0.95f);
    private static readonly Color WaterColor = new Color(0.30f, 0.60f, 1.00f, 0.95f);

    private readonly Action<string> _log;
    private readonly ExcavationRuntime _runtime;

    private GameObject _root;
    private Material _material;
    /// <summary>
    /// Set once neither shader is found, so Material() stops searching and logs the loss only once.
    /// </summary>
    private bool _shaderMissing;
    private TextMeshProUGUI _label;
    private KeyHintConfig _hint;

    // Whether the preview was drawn last frame, and the held tool's icon for the panel.
    private bool _shownLastFrame;
    private Sprite _icon;

    /// <summary>
    /// Set by a fault in Update or by Dispose; after that Update returns at once.
    /// </summary>
    private bool _faulted;

    // Seven line spans: four footprint edges, the outer rim, the floor rim, the water line.
    private readonly LineRenderer[] _lines = new LineRenderer[DigPreviewShape.LineCount];
    /// <summary>
    /// Arrays of length 0 through 4, indexed by point count, so DrawLines reuses one for counts up
    /// to 4.
    /// </summary>
    private readonly Vector3[][] _buffers = new Vector3[5][];
    /// <summary>
    /// Sentinel that no real version is expected to match, so the first state gets written to the
    /// label.
    /// </summary>
    private int _labelVersion = int.MinValue;

    internal ExcavationPreview(Action<string> log, ExcavationRuntime runtime)
    {
        _log = log;
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        // Position buffers, one per possible count, so a redraw fills a ready array
        // instead of allocating.
        for (int n = 0; n < _buffers.Length; n++)
        {
            _buffers[n] = new Vector3[n];
        }
    }

    internal void Install()
    {
        // Batch mode has no display, so no key hints are registered.
        if (Application.isBatchMode) { return; }
        try
        {
            _hint = new KeyHintConfig
            {
                Item = "tcc_iron_shovel",
                ButtonConfigs = new[]
                {
                    new ButtonConfig { Name = "Attack", HintToken = "$cl_hint_shovel_dig" },
                    new ButtonConfig { Name = "SecondaryAttack", HintToken = "$cl_hint_shovel_size" },
                },
            };
            // A refused hint is dropped, so Dispose does not try to remove it.
            if (!KeyHintManager.Instance.AddKeyHint(_hint))
            {
                _hint = null;
            }
        }
        catch (Exception failure)
        {
            _hint = null;
            _log("Iron Shovel key hints unavailable (" + SafeFailure.Brief(failure) + "); the HUD line still says what to do.");
        }
    }

    /// <summary>
    /// Any open overlay, focused chat, or an unlocked cursor counts as UI open and hides the
    /// preview.
    /// </summary>
    internal static bool UiOpen()
    {
        Chat chat = Chat.instance;
        return InventoryGui.IsVisible()
            || Menu.IsVisible()
            || Minimap.IsOpen()
            || Console.IsVisible()
            || TextInput.IsVisible()
            || StoreGui.IsVisible()
            || Hud.IsPieceSelectionVisible()
            || Hud.InRadial()
            || GameCamera.InFreeFly()
            || (chat != null && chat.HasFocus())
            || ZCursor.LockState != CursorLockMode.Locked;
    }

    // True while the preview was drawn last frame, so the wheel belongs to the shovel.
    internal bool UsingWheel
    {
        // Reflects the previous Update's decision, so a read before this frame's Update sees last
        // frame's state.
        get { return _shownLastFrame; }
    }

    // Size name, size description and tool icon for the panel while the preview shows.
    internal (string, string, Sprite)? PanelInfo
    {
        get
        {
            // Null whenever the preview was not drawn last frame.
            return _shownLastFrame
                ? (DigText.SizeName(_runtime.Session.Size), DigText.SizeDescription(_runtime.Session.Size), _icon)
                : ((string, string, Sprite)?)null;
        }
    }

    internal void Update()
    {
        if (_faulted) { return; }
        try
        {
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData weapon = player != null ? player.GetCurrentWeapon() : null;
            // Shown only for a living local player, out of build mode, holding a weapon whose
            // shared name is the shovel's, with no UI open.
            bool shown = player != null
                && !player.IsDead()
                && !player.InPlaceMode()
                && weapon != null && weapon.m_shared != null
                && IronShovel.IsShovelName(weapon.m_shared.m_name)
                && !UiOpen();

            if (!shown)
            {
                // The runtime is told to hide on every hidden frame; the visuals are only
                // deactivated on the change from shown to hidden.
                _runtime.HidePreview();
                if (_shownLastFrame) { HideVisuals(); }
                _shownLastFrame = false;
                return;
            }

            // Size changes first so this frame's refresh already reflects the new size.
            _runtime.ChangeSize(WheelSteps());
            bool changed = _runtime.RefreshPreview(player, weapon, Time.frameCount, Time.realtimeSinceStartup);

            bool linesChanged = EnsureLines();
            // Redraws on a runtime change, on the frame the lines are built, or on the first shown
            // frame after hiding, because HideVisuals deactivated the root and only DrawLines
            // reactivates it.
            if (changed || linesChanged || !_shownLastFrame)
            {
                DrawLines();
            }
            // Called every shown frame so the label is reactivated; its text is rewritten only
            // when the state version changes.
            UpdateLabel();
            // Stored for PanelInfo, which reads it on later calls.
            _icon = weapon.GetIcon();
            _shownLastFrame = true;
        }
        catch (Exception failure)
        {
            // Faulted is set before cleanup so no later frame resumes; the runtime's stop message
            // is handed to ExcavationShovelInput.Show.
            _faulted = true;
            try { HideVisuals(); } catch { /* Unity already gone is not worth a marker */ }
            ExcavationShovelInput.Show(_runtime.StopAfterFault(failure));
        }
    }

    // Mouse wheel first. The gamepad zoom buttons answer only while alt-keys is
    // held and no radial is open over them.
    private static int WheelSteps()
    {
        // Any positive or negative scroll counts as one step, so one step at most per frame.
        float scroll = ZInput.GetMouseScrollWheel();
        if (scroll > 0f) { return 1; }
        if (scroll < 0f) { return -1; }
        // GetButtonDown gives one step per press, not per held frame.
        if (ZInput.GetButton("JoyAltKeys") && !Hud.InRadial())
        {
            if (ZInput.GetButtonDown("JoyCamZoomIn")) { return 1; }
            if (ZInput.GetButtonDown("JoyCamZoomOut")) { return -1; }
        }
        return 0;
    }

    private bool EnsureLines()
    {
        // Returns true only on the call that builds the lines, so Update redraws them once built;
        // with no material nothing is built and only the label shows.
        if (_root != null) { return false; }
        Material material = Material();
        if (material == null) { return false; }

        _root = new GameObject("tcc_excavation_preview");
        for (int i = 0; i < _lines.Length; i++)
        {
            var child = new GameObject("tcc_excavation_preview_line");
            // Lines use world space, so the root's transform does not move the drawn points.
            child.transform.SetParent(_root.transform, false);
            LineRenderer line = child.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.sharedMaterial = material;
            line.widthMultiplier = LineWidth;
            line.numCapVertices = 0;
            line.numCornerVertices = 0;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.positionCount = 0;
            // Lines start disabled; DrawLines enables only those with two or more points.
            line.enabled = false;
            _lines[i] = line;
        }
        return true;
    }

    private Material Material()
    {
        // Cached after the first build, so the fallback notice below is logged once.
        if (_material != null) { return _material; }
        if (_shaderMissing) { return null; }

        Shader shader = Shader.Find(OverlayShader);
        bool overlay = shader != null;
        if (!overlay) { shader = Shader.Find(FallbackShader); }
        if (shader == null)
        {
            _shaderMissing = true;
            _log("Iron Shovel preview outlines unavailable: neither " + OverlayShader + " nor " + FallbackShader
                + " is in this build. The HUD line still shows the plan.");
            return null;
        }

        _material = new Material(shader) { name = "tcc_excavation_preview" };
        if (overlay)
        {
            // Alpha blend, no culling, no depth write, always tested: the outline reads
            // through ground and hull alike, which is what an aim tool is for.
            _material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _material.SetInt("_ZWrite", 0);
            _material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        }
        else
        {
            _log("Iron Shovel preview: " + OverlayShader + " is not in this build; outlines below the ground will be hidden by it.");
        }
        // 3100 sits after Unity's default transparent queue, so the outline is drawn after most
        // transparent geometry.
        _material.renderQueue = 3100;
        return _material;
    }

    private void DrawLines()
    {
        // No root exists while no material could be made.
        if (_root == null) { return; }
        if (!_root.activeSelf) { _root.SetActive(true); }

        DigPreviewShape shape = _runtime.Shape;
        // One colour for the whole plan, from the tone of the runtime's current refusal.
        Color color = ColorFor(DigPreviewShape.ToneFor(_runtime.Shown.Refusal));
        for (int i = 0; i < _lines.Length; i++)
        {
            LineRenderer line = _lines[i];
            if (line == null) { continue; }
            int count = shape.Count(i);
            // Fewer than two points cannot form a segment, so that line is hidden.
            if (count < 2)
            {
                line.enabled = false;
                continue;
            }
            // The buffer length equals count, so SetPositions writes exactly count points.
            Vector3[] buffer = _buffers[count];
            for (int j = 0; j < count; j++)
            {
                buffer[j] = new Vector3(shape.X(i, j), shape.Y(i, j), shape.Z(i, j));
            }
            line.positionCount = count;
            line.SetPositions(buffer);
            // Looped spans are closed back to their first point.
            line.loop = shape.Loop(i);
            // Every line but the water line carries the plan's colour; the
            // water line wears the water colour.
            Color lineColor = i == DigPreviewShape.Water ? WaterColor : color;
            line.startColor = lineColor;
            line.endColor = lineColor;
            line.enabled = true;
        }
    }

    private void UpdateLabel()
    {
        TextMeshProUGUI label = Label();
        if (label == null) { return; }
        if (!label.gameObject.activeSelf) { label.gameObject.SetActive(true); }

        DigPreviewState state = _runtime.Shown;
        // The version check follows the reactivation, so the label reappears after hiding even
        // when its text is unchanged.
        if (state.Version == _labelVersion) { return; }
        _labelVersion = state.Version;
        // With no target the label is in idle colour whatever the refusal says.
        DigTone tone = state.HasTarget ? DigPreviewShape.ToneFor(state.Refusal) : DigTone.Idle;
        // RGB only; the colour tag carries no alpha.
        string html = ColorUtility.ToHtmlStringRGB(ColorFor(tone));
        // <noparse>: names in the line are shown as text, never read as markup.
        label.text = "<color=#" + html + "><noparse>" + state.Line + "</noparse></color>";
    }

    private TextMeshProUGUI Label()
    {
        if (_label != null) { return _label; }
        Hud hud = Hud.instance;
        MessageHud messageHud = MessageHud.instance;
        // Returns null while the HUD is not ready, and is tried again next frame.
        if (hud == null || hud.m_rootObject == null || messageHud == null || messageHud.m_messageText == null)
        {
            return null;
        }

        // Rooted once, under the HUD root, just below the centre of the screen,
        // in the message font.
        var go = new GameObject("tcc_excavation_label", typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(hud.m_rootObject.transform, false);
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        // Pivot at the top edge and 70 units below centre, so the text hangs downward from that
        // point.
        rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, -70f);
        rect.sizeDelta = new Vector2(700f, 32f);

        var text = go.AddComponent<TextMeshProUGUI>();
        TMP_Text source = messageHud.m_messageText;
        text.font = source.font;
        text.spriteAsset = source.spriteAsset;
        text.fontSize = 18f;
        text.alignment = TextAlignmentOptions.Top;
        text.richText = true;
        text.raycastTarget = false;
        text.color = new Color(0.95f, 0.92f, 0.86f, 1f);
        text.text = "";
        _label = text;
        // Reset so the new label receives the current state even if the version was already
        // recorded.
        _labelVersion = int.MinValue;
        return _label;
    }

    /// <summary>
    /// Any tone other than the three named ones gets the refused colour.
    /// </summary>
    private static Color ColorFor(DigTone tone)
    {
        switch (tone)
        {
            case DigTone.Ready: return ReadyColor;
            case DigTone.Idle: return IdleColor;
            case DigTone.Water: return WaterColor;
            default: return RefusedColor;
        }
    }

    private void HideVisuals()
    {
        // Deactivated, not destroyed, so the next shown frame reuses them.
        if (_root != null && _root.activeSelf) { _root.SetActive(false); }
        if (_label != null && _label.gameObject.activeSelf) { _label.gameObject.SetActive(false); }
    }

    public void Dispose()
    {
        // Marks the preview faulted so any Update after disposal returns at once.
        _faulted = true;
        _shownLastFrame = false;
        try { _runtime.HidePreview(); } catch { /* nothing left to hide */ }
        try { HideVisuals(); } catch { /* ditto */ }
        try
        {
            // Unity's Destroy takes effect at the end of the frame, not immediately.
            if (_root != null) { UnityEngine.Object.Destroy(_root); }
            if (_label != null) { UnityEngine.Object.Destroy(_label.gameObject); }
            if (_material != null) { UnityEngine.Object.Destroy(_material); }
        }
        catch { /* ditto */ }
        try
        {
            // Removed only when registration had succeeded in Install.
            if (_hint != null) { KeyHintManager.Instance.RemoveKeyHint(_hint); }
        }
        catch { /* ditto */ }
        _hint = null;
    }
}
