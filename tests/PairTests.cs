/*
 * Drives the pairing panel the way a player would, dragging items onto its hand cells and pressing
 * its buttons, and checks the pairing rules in DualPairs and PairCore directly. The first test
 * pairs a sword and an axe, then swaps hands, changes the moveset and splits. It then checks that
 * the returned sword kept its quality, durability and custom data. The second test checks that
 * bows, stackable items and one item used twice are refused, and that a pair of hoes keeps its
 * tool carrier and build pieces.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using ValheimArmory.Duals;

public class PairTests
{
    // The bag's drag: pick an item up, then click a cell of the panel to drop it there.
    private static void DropOn(ItemDrop.ItemData it, string cell)
    {
        // SetupDragItem is private on InventoryGui, so Traverse calls it by name to pick up the
        // item with an amount of 1; the press on the cell that follows drops it there.
        Traverse.Create(InventoryGui.instance).Method("SetupDragItem", it, Loaded.Player.GetInventory(), 1).GetValue();
        Loaded.Press(Loaded.Button(cell));
    }

    // The panel's message line starts and ends so.
    private static void Said(string start, string end)
    {
        // Passing false skips inactive texts, so only a message line that is actually shown can
        // match.
        Assert.Contains(Loaded.Strip().GetComponentsInChildren<TextMeshProUGUI>(false), t => t.text.StartsWith(start) && t.text.EndsWith(end));
    }

    [Fact]
    public void PanelPairsSwapsRestylesAndSplitsBackTheSameWeapons()
    {
        Player p = Loaded.Player;
        ItemDrop.ItemData sword = Loaded.Give("SwordIron"), axe = Loaded.Give("AxeBronze");
        // Non-default quality, durability and a custom key mark this sword, so the split at the
        // end can show that the same item came back.
        sword.m_quality = 2; sword.m_durability = 77f; sword.m_customData["mine"] = "kept";
        int count = p.GetInventory().GetAllItems().Count;
        Host.Run(0.4f);

        DropOn(sword, "VGA_Cell_Righthand");
        DropOn(axe, "VGA_Cell_Lefthand");
        Loaded.Press(Loaded.Button("VGA_Btn_MakePair"));
        // Two weapons go in and one carrier comes out: with n items before, there are n - 1 after.
        Assert.Equal(count - 1, p.GetInventory().GetAllItems().Count);
        Said("Paired: ", " - " + DualPairs.StyleName(PairCore.StyleOf(Loaded.Carrier())));
        // With this pair equipped, a knife pair is named by its own moveset.
        ItemDrop.ItemData pair = Loaded.Carrier();
        p.EquipItem(pair);
        DropOn(Loaded.Give("KnifeCopper"), "VGA_Cell_Righthand");
        DropOn(Loaded.Give("KnifeFlint"), "VGA_Cell_Lefthand");
        Loaded.Press(Loaded.Button("VGA_Btn_MakePair"));
        Said("Paired: ", " - twin knives");
        // The knife pair is the pair that is not the equipped one; after the split, the last
        // copper and flint knives in the bag are removed.
        Assert.True(PairCore.Split(p, p.GetInventory().GetAllItems().Find(i => PairCore.IsPair(i) && i != pair), out string msg), msg);
        p.GetInventory().RemoveItem(Loaded.Bag("KnifeCopper")[^1]);
        p.GetInventory().RemoveItem(Loaded.Bag("KnifeFlint")[^1]);
        p.UnequipItem(pair, false);
        PairInfo pi = PairCore.Get(Loaded.Carrier());
        Assert.Equal("SwordIron", pi.R.Prefab);
        Assert.Equal("AxeBronze", pi.L.Prefab);
        Assert.Equal(2, pi.R.Q);

        DropOn(Loaded.Carrier(), "VGA_Cell_Righthand");
        Loaded.Press(Loaded.Button("VGA_Btn_SwapHands"));
        Assert.Equal("AxeBronze", PairCore.Get(Loaded.Carrier()).R.Prefab);
        DropOn(Loaded.Carrier(), "VGA_Cell_Righthand");
        // The moveset button is matched by its label ending in Knives; the restyle keeps the axe
        // on the right, as the next check shows.
        Loaded.Press(Loaded.Button(b => b.GetComponentInChildren<TextMeshProUGUI>()?.text?.EndsWith("Knives") == true));
        Assert.Equal(PairStyle.Knives, PairCore.StyleOf(Loaded.Carrier()));
        Assert.Equal("AxeBronze", PairCore.Get(Loaded.Carrier()).R.Prefab);

        DropOn(Loaded.Carrier(), "VGA_Cell_Righthand");
        Loaded.Press(Loaded.Button("VGA_Btn_SeparatePair"));
        Assert.Null(Loaded.Carrier());
        // The returned sword is found by its custom key, not by position, because the bag holds
        // other iron swords as well.
        ItemDrop.ItemData back = System.Array.Find(Loaded.Bag("SwordIron"), i => i.m_customData.ContainsKey("mine"));
        Assert.Equal(2, back.m_quality);
        Assert.Equal(77f, back.m_durability);
        Assert.Equal("kept", back.m_customData["mine"]);
        Assert.Equal(count, p.GetInventory().GetAllItems().Count);
        p.GetInventory().RemoveItem(back);
        p.GetInventory().RemoveItem(Loaded.Bag("AxeBronze")[^1]);
    }

    [Fact]
    public void CanPairRefusesBowsStacksAndTheSameWeaponTwice()
    {
        Player p = Loaded.Player;
        Assert.False(DualPairs.CanPair(Loaded.Bag("CrossbowArbalest")[0], out string why));
        Assert.False(string.IsNullOrEmpty(why));
        ItemDrop.ItemData stack = Loaded.Give("KnifeFlint");
        stack.m_shared = new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon, m_maxStackSize = 20 };
        Assert.False(DualPairs.CanPair(stack, out why));
        p.GetInventory().RemoveItem(stack);
        ItemDrop.ItemData sword = Loaded.Bag("SwordIron")[0];
        int count = p.GetInventory().GetAllItems().Count;
        // Using the same item as both halves is refused, and the item count shows that nothing was
        // taken or added.
        Assert.False(DualPairs.Pair(p, sword, sword, out string msg));
        Assert.False(string.IsNullOrEmpty(msg));
        Assert.Equal(count, p.GetInventory().GetAllItems().Count);

        // With ToolPairs on, two hoes keep the hoe's carrier and build menu through Swap hands
        // and a moveset change, and split back into two hoes.
        if (ObjectDB.instance.GetItemPrefab("Hoe") == null)
        {
            // Built only when the game data lacks a hoe. The prefab is inactive, so Unity does not
            // run the added ItemDrop's Awake, and it is typed as a farming tool with a build piece
            // table. It is then registered so that RegisterCarriers can make a hoe carrier.
            GameObject hoe = new GameObject("Hoe");
            hoe.SetActive(false);
            ItemDrop.ItemData.SharedData s = hoe.AddComponent<ItemDrop>().m_itemData.m_shared;
            s.m_name = "$item_hoe";
            s.m_itemType = ItemDrop.ItemData.ItemType.Tool;
            s.m_skillType = Skills.SkillType.Farming;
            s.m_buildPieces = new GameObject("_HoePieces").AddComponent<PieceTable>();
            ObjectDB.instance.m_items.Add(hoe);
            ObjectDB.instance.UpdateRegisters();
            PairCore.RegisterCarriers(ObjectDB.instance);
        }
        var before = new System.Collections.Generic.List<ItemDrop.ItemData>(p.GetInventory().GetAllItems());
        DualPairs.ToolPairs.Value = true;
        try
        {
            ItemDrop.ItemData c = Loaded.Pair(Loaded.Give("Hoe"), Loaded.Give("Hoe"));
            Assert.Equal("VA_Pair_Tool_Hoe", c.m_dropPrefab.name);
            Assert.True(DualPairs.SwapHands(p, c, out msg), msg);
            Assert.True(DualPairs.SetStyle(p, Loaded.Carrier(), PairStyle.Knives, out msg), msg);
            c = Loaded.Carrier();
            Assert.Equal("VA_Pair_Tool_Hoe", c.m_dropPrefab.name);
            Assert.Equal("_HoePieces", c.m_shared.m_buildPieces.name);
            Assert.True(PairCore.Split(p, c, out msg), msg);
            Assert.Equal(2, Loaded.Bag("Hoe").Length);
        }
        finally
        {
            DualPairs.ToolPairs.Value = false;
            // Runs even if an assert fails, so the setting and the inventory snapshot are put back
            // for the tests that follow.
            Loaded.Restore(before);
        }
    }
}
