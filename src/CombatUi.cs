/*
 * Builds inventory-style widgets for the combat tab: a labelled equipment slot and a grid of item
 * buttons. The slot checks at click time whether the inventory GUI is dragging an item. If it is,
 * the drag ends and the item goes to onDrop; otherwise onClick runs. Name supplies the display
 * text for both builders' tooltips and captions. Callers own all behaviour through their
 * callbacks, and these methods hold no state.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ValheimArmory
{
    internal static class CombatUi
    {
        internal static readonly Color Red = new Color(0.890f, 0.290f, 0.230f);
        internal static readonly Color Green = new Color(0.550f, 0.820f, 0.420f);

        // Native equipment slot: [label][slot w/ icon][equipped name]; drop a dragged item or click.
        internal static void Slot(GameObject parent, string label, ItemDrop.ItemData item, System.Action<ItemDrop.ItemData> onDrop, System.Action onClick)
        {
            // The column stacks the label, the square slot and the caption from top to bottom,
            // with a preferred width of 120.
            var col = new GameObject("slotcol", typeof(RectTransform), typeof(VerticalLayoutGroup)).transform;
            col.SetParent(parent.transform, false);
            var vg = col.GetComponent<VerticalLayoutGroup>();
            vg.spacing = 2f; vg.childControlWidth = true; vg.childControlHeight = true; vg.childForceExpandHeight = false;
            vg.childAlignment = TextAnchor.UpperCenter;
            col.gameObject.AddComponent<LayoutElement>().preferredWidth = 120f;
            TabUi.Text(col.gameObject, label, 12f, NativeStyle.Gold, TextAlignmentOptions.Center, false);
            var slot = new GameObject("slot", typeof(RectTransform), typeof(Image), typeof(Button));
            slot.transform.SetParent(col, false);
            var le = slot.AddComponent<LayoutElement>(); le.minHeight = le.preferredHeight = 56f; le.preferredWidth = 56f;
            slot.GetComponent<Image>().color = item != null ? new Color(0.2f, 0.26f, 0.16f, 1f) : new Color(0.12f, 0.1f, 0.08f, 1f);
            TabUi.SlotLook(slot.GetComponent<Image>(), item != null, false, false);
            // The drag is read when the click happens, not when the slot is built, so one slot
            // serves both for dropping and for clicking. With no inventory GUI or nothing in hand,
            // the click goes to onClick, which may be null.
            slot.GetComponent<Button>().onClick.AddListener(() =>
            {
                InventoryGui gui = InventoryGui.instance;
                ItemDrop.ItemData inHand = gui != null ? VgDrag.DragItem(gui) : null;
                if (inHand != null) { VgDrag.EndDrag(gui); onDrop(inHand); }
                else if (onClick != null) onClick();
            });
            if (item != null)
            {
                // Only a filled slot gets a tooltip, and its "Click to clear" text depends on the
                // caller's onClick doing the clearing.
                var t = slot.AddComponent<UITooltip>(); t.m_topic = Name(item); t.m_text = "Click to clear.";
                var ic = new GameObject("ic", typeof(RectTransform), typeof(Image)); ic.transform.SetParent(slot.transform, false);
                // The icon stretches to fill the slot with a 4-unit inset. Because raycastTarget
                // is off, the icon does not swallow clicks meant for the button beneath it.
                var ir = (RectTransform)ic.transform; ir.anchorMin = Vector2.zero; ir.anchorMax = Vector2.one;
                ir.offsetMin = new Vector2(4, 4); ir.offsetMax = new Vector2(-4, -4);
                var img = ic.GetComponent<Image>(); img.sprite = item.GetIcon(); img.preserveAspect = true; img.raycastTarget = false;
            }
            // An empty slot shows a dim hint in place of an item name.
            TabUi.Text(col.gameObject, item != null ? Name(item) : "drop a weapon here", 11f, item != null ? NativeStyle.Light : NativeStyle.Dim, TextAlignmentOptions.Center, true);
        }

        internal static string Name(ItemDrop.ItemData it)
        {
            if (it == null) return "";
            string n;
            // A non-empty "rpg_name" in the item's custom data wins: a value of "Frostbite"
            // returns "Frostbite". An empty value falls through to the shared name, which is
            // localized when Localization exists and returned raw otherwise.
            if (it.m_customData != null && it.m_customData.TryGetValue("rpg_name", out n) && !string.IsNullOrEmpty(n)) return n;
            return global::Localization.instance != null ? global::Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name;
        }

        internal static void IconGrid(GameObject parent, System.Collections.Generic.IEnumerable<ItemDrop.ItemData> items, ItemDrop.ItemData selected, System.Action<ItemDrop.ItemData> pick)
        {
            var grid = TabUi.Grid(parent, 8, 44f, 44f);
            foreach (var i in items)
            {
                // Each button's listener captures this per-item copy, so pick receives the item of
                // the button that was clicked.
                var it = i;
                var b = new GameObject("ib", typeof(RectTransform), typeof(Image), typeof(Button));
                b.transform.SetParent(grid.transform, false);
                // Background priority is selected, then equipped, then plain. The selected item is
                // matched by reference, not by equality.
                b.GetComponent<Image>().color = it == selected ? new Color(0.34f, 0.46f, 0.26f, 1f) : (it.m_equipped ? new Color(0.26f, 0.22f, 0.12f, 1f) : new Color(0.12f, 0.1f, 0.08f, 1f));
                TabUi.SlotLook(b.GetComponent<Image>(), it == selected, false, false);
                b.GetComponent<Button>().onClick.AddListener(() => pick(it));
                // Tooltip text is the quality plus an equipped marker, for example "Q3
                // (equipped)".
                var t = b.AddComponent<UITooltip>(); t.m_topic = Name(it); t.m_text = "Q" + it.m_quality + (it.m_equipped ? " (equipped)" : "");
                var ic = new GameObject("ic", typeof(RectTransform), typeof(Image)); ic.transform.SetParent(b.transform, false);
                var ir = (RectTransform)ic.transform; ir.anchorMin = Vector2.zero; ir.anchorMax = Vector2.one;
                ir.offsetMin = new Vector2(3, 3); ir.offsetMax = new Vector2(-3, -3);
                var img = ic.GetComponent<Image>(); img.sprite = it.GetIcon(); img.preserveAspect = true; img.raycastTarget = false;
            }
        }
    }
}
