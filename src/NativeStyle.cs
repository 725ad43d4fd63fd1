/*
 * The game's look for the add-on's panels: Ensure copies the background sprite and colour of the
 * inventory's player panel, and the text colours match the game's palette.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValheimArmory
{
    internal static class NativeStyle
    {
        internal static readonly Color Gold = new Color(0.886f, 0.690f, 0.290f, 1f);
        internal static readonly Color Dim = new Color(0.706f, 0.682f, 0.620f, 1f);
        internal static readonly Color Light = new Color(0.910f, 0.886f, 0.831f, 1f);
        // Used when the game's panel sprite is not found.
        internal static readonly Color PanelFallback = new Color(0.10f, 0.08f, 0.06f, 0.92f);

        // Null until Ensure finds the game's panel sprite.
        internal static Sprite PanelSprite;
        internal static Color PanelColor = Color.white;

        internal static void Ensure()
        {
            // A sprite Unity has destroyed compares equal to null, so it is looked up again.
            if (PanelSprite != null) return;
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null) return;
            var img = gui.m_player.GetComponent<Image>();
            if (img == null || img.sprite == null) return;
            PanelSprite = img.sprite;
            PanelColor = img.color;
        }
    }
}
