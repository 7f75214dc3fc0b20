// Stands in for UnityEngine.UI (Graphic, MaskableGraphic, Image) and TextMeshPro (TMP_Text,
// TextMeshProUGUI and its assets) as data holders: what the mod writes is kept, nothing is drawn.

namespace UnityEngine.UI
{
    /// <summary>Base of UI visuals.</summary>
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public abstract class MaskableGraphic : Graphic { }

    /// <summary>UI image showing a sprite.</summary>
    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516 }

    public class TMP_FontAsset : UnityEngine.Object { }
    public class TMP_SpriteAsset : UnityEngine.Object { }

    /// <summary>Text component; the text and its styling are kept.</summary>
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
