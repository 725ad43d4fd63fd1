// Plain stand-in for the engine's text package (TMPro): only the members the add-on uses.
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514,
    }

    [System.Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        /// <summary>
        /// Only stores the string; TextMeshPro's setter also schedules a mesh and layout rebuild.
        /// </summary>
        public virtual string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
