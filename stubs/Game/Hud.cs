// Stand-in for the game's HUD (Hud): the build panel that shows the selected piece while the
// local player is in place mode, the stamina-bar flash, and the piece-selection/radial probes.
// Its Update calls the patched UpdateBuild(player, bool) each frame.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The heads-up display; nothing is drawn, but the panel's texts, icon and
/// active states are set as the game sets them.</summary>
public class Hud : MonoBehaviour
{
    public static Hud instance;
    internal static bool s_pieceSelection, s_radial;

    public GameObject m_rootObject;
    public GameObject m_buildHud;
    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;
    public Image m_buildIcon;
    public GameObject[] m_requirementItems;
    private Image m_snappingIcon;
    /// <summary>How often the stamina bar was flashed empty.</summary>
    internal int _staminaFlashes;

    private void Awake()
    {
        instance = this;
        // The panel is built here when the scene did not provide it.
        if (m_rootObject == null) m_rootObject = Child(gameObject, "hudroot");
        if (m_buildHud == null) m_buildHud = Child(m_rootObject, "BuildHud");
        if (m_buildSelection == null) m_buildSelection = Child(m_buildHud, "SelectedPiece").AddComponent<TextMeshProUGUI>();
        if (m_pieceDescription == null) m_pieceDescription = Child(m_buildHud, "PieceDescription").AddComponent<TextMeshProUGUI>();
        if (m_buildIcon == null) m_buildIcon = Child(m_buildHud, "BuildIcon").AddComponent<Image>();
        if (m_snappingIcon == null) m_snappingIcon = Child(m_buildHud, "SnappingIcon").AddComponent<Image>();
        if (m_requirementItems == null)
        {
            m_requirementItems = new GameObject[5];
            for (int i = 0; i < m_requirementItems.Length; i++) m_requirementItems[i] = Child(m_buildHud, "Requirement" + i);
        }
        m_buildHud.SetActive(false);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player != null) UpdateBuild(player, false);
    }

    /// <summary>Shows the selected piece's name, description, icon and requirement slots in
    /// place mode; hides the panel otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        bool place = player.InPlaceMode();
        m_buildHud.SetActive(place);
        if (!place) return;
        Piece piece = player.GetSelectedPiece();
        Localization words = Localization.instance;
        m_buildSelection.text = piece != null ? words.Localize(piece.m_name) : "";
        m_pieceDescription.text = piece != null ? words.Localize(piece.m_description) : "";
        m_buildIcon.sprite = piece != null ? piece.m_icon : null;
        m_buildIcon.enabled = m_buildIcon.sprite != null;
        m_snappingIcon.enabled = player.ManualSnapPoint >= 0;
        int needed = piece != null && piece.m_resources != null ? piece.m_resources.Length : 0;
        for (int i = 0; i < m_requirementItems.Length; i++)
            if (m_requirementItems[i] != null) m_requirementItems[i].SetActive(i < needed);
    }

    public void StaminaBarEmptyFlash() => _staminaFlashes++;
    public static bool IsPieceSelectionVisible() => s_pieceSelection;
    public static bool InRadial() => s_radial;
}
