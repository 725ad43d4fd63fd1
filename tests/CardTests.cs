// The hover card of a pair: a header over two columns, then a plain item's one-column card.
using HarmonyLib;
using TMPro;
using UnityEngine;
using ValheimArmory.Duals;

public class CardTests
{
    /// <summary>
    /// Reads the private static m_tooltip field by reflection, so the test can look inside the
    /// tooltip object that a hover shows.
    /// </summary>
    private static GameObject Tip() => (GameObject)AccessTools.Field(typeof(UITooltip), "m_tooltip").GetValue(null);

    /// <summary>
    /// Sets the topic and text from the item's name and GetTooltip, as an inventory slot would,
    /// then starts the hover so the tooltip is built for this item; the test reuses one UITooltip
    /// so the second hover shows whether the pair layout is removed.
    /// </summary>
    private static void Hover(UITooltip ui, ItemDrop.ItemData item)
    {
        ui.m_topic = item.m_shared.m_name;
        ui.m_text = item.GetTooltip();
        ui.OnHoverStart(ui.gameObject);
    }

    [Fact]
    public void PairCardHasHeaderAndTwoColumnsThenPlainCardHasOne()
    {
        Player p = Loaded.Player;
        // Snapshot of the bag; Restore in the finally block splits any pair and removes every item
        // not in this list, including the sword and axe given below.
        var before = new System.Collections.Generic.List<ItemDrop.ItemData>(p.GetInventory().GetAllItems());
        ItemDrop.ItemData sword = Loaded.Give("SwordIron"), axe = Loaded.Give("AxeBronze");
        ItemDrop.ItemData c = Loaded.Pair(sword, axe);
        var go = new GameObject("slot", typeof(RectTransform));
        UITooltip ui = go.AddComponent<UITooltip>();
        try
        {
            Hover(ui, c);
            Transform text = Utils.FindChild(Tip().transform, "Text", Utils.IterativeSearchType.DepthFirst);
            string head = text.GetComponent<TMP_Text>().text;
            Assert.StartsWith("<color=#FFDF6B>Paired weapons</color>", head);
            // The header keeps only the pair title; the per-hand details must sit in the columns,
            // not in the header text.
            Assert.DoesNotContain("Right hand:", head);
            // The columns object is looked up as a sibling of Text under the same parent; child 0
            // holds the right hand and child 1 the left.
            Transform cols = text.parent.Find(PairTooltipUI.ColsName);
            Assert.NotNull(cols);
            Assert.Equal(2, cols.childCount);
            string right = cols.GetChild(0).GetComponent<TMP_Text>().text, left = cols.GetChild(1).GetComponent<TMP_Text>().text;
            // Each column starts with its label minus the label's first two characters.
            Assert.StartsWith(PairTooltipUI.RightLabel.Substring(2), right);
            Assert.Contains("$item_swordiron", right);
            Assert.DoesNotContain("Left hand:", right);
            Assert.StartsWith(PairTooltipUI.LeftLabel.Substring(2), left);
            Assert.Contains("$item_axebronze", left);

            // Takes a mace already in the bag, so Restore leaves it there.
            ItemDrop.ItemData plain = Loaded.Bag("MaceBronze")[0];
            Hover(ui, plain);
            text = Utils.FindChild(Tip().transform, "Text", Utils.IterativeSearchType.DepthFirst);
            Assert.Equal(plain.GetTooltip(), text.GetComponent<TMP_Text>().text);
            // After a plain hover, no column object is left, neither beside Text nor anywhere
            // under the tooltip.
            Assert.Null(text.parent.Find(PairTooltipUI.ColsName));
            Assert.Null(Utils.FindChild(Tip().transform, "vga_pair_col"));
        }
        finally
        {
            Object.Destroy(go);
            Loaded.Restore(before);
        }
    }
}
