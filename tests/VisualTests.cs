// How an equipped pair looks: a copy of each half in its hand, and the pair key on the player's ZDO.
using System.Linq;
using UnityEngine;
using ValheimArmory.Duals;

public class VisualTests
{
    /// <summary>
    /// Finds the copies of a half by their name, vga_half_ plus the prefab name, including inactive
    /// children.
    /// </summary>
    private static Transform[] Halves(Transform hand, string prefab) =>
        hand.GetComponentsInChildren<Transform>(true).Where(t => t.name == "vga_half_" + prefab).ToArray();

    [Fact]
    public void EquippedPairShowsEachHalfInItsHandAndPublishesItsKey()
    {
        Player p = Loaded.Player;
        // A snapshot of the inventory, so that Restore can remove the test's items afterwards.
        var before = new System.Collections.Generic.List<ItemDrop.ItemData>(p.GetInventory().GetAllItems());
        VisEquipment vis = p.GetComponent<VisEquipment>();
        ZDO zdo = p.GetComponent<ZNetView>().GetZDO();
        ItemDrop.ItemData sword = Loaded.Give("SwordIron"), axe = Loaded.Give("AxeBronze");
        ItemDrop.ItemData c = Loaded.Pair(sword, axe);
        try
        {
            p.EquipItem(c);
            Host.Run(0.5f);
            // Each half shows only in its own hand: the sword in the right, the axe in the left.
            Assert.Single(Halves(vis.m_rightHand, "SwordIron"));
            Assert.Empty(Halves(vis.m_rightHand, "AxeBronze"));
            Assert.Single(Halves(vis.m_leftHand, "AxeBronze"));
            Assert.Empty(Halves(vis.m_leftHand, "SwordIron"));
            // The key starts with the right half's prefab and is the value published on the
            // player's ZDO.
            string key = PairVisuals.KeyFor(c);
            Assert.StartsWith("SwordIron|", key);
            Assert.Equal(key, zdo.GetString(PairVisuals.ZKey));

            // Sheathed: both halves hang on the back, none in the hands.
            p.HideHandItems();
            Host.Run(0.5f);
            Assert.Empty(Halves(vis.m_rightHand, "SwordIron"));
            // Sheathed, the sword hangs in the back melee slot and the axe in the back tool slot.
            Assert.Single(Halves(vis.m_backMelee, "SwordIron"));
            Assert.Single(Halves(vis.m_backTool, "AxeBronze"));

            // Unequipping clears the halves from both hands and both back slots, and sets the ZDO
            // key to an empty string.
            p.UnequipItem(c);
            Host.Run(0.5f);
            Assert.Empty(Halves(vis.m_backMelee, "SwordIron"));
            Assert.Empty(Halves(vis.m_backTool, "AxeBronze"));
            Assert.Empty(Halves(vis.m_rightHand, "SwordIron"));
            Assert.Empty(Halves(vis.m_leftHand, "AxeBronze"));
            Assert.Equal("", zdo.GetString(PairVisuals.ZKey));
        }
        finally
        {
            // Unequipped again here in case an assert stopped the test early.
            p.UnequipItem(c);
            Loaded.Restore(before);
        }
    }

    [Fact]
    public void DroppedOrHungPairShowsTheCrossedHalves()
    {
        Player p = Loaded.Player;
        var before = new System.Collections.Generic.List<ItemDrop.ItemData>(p.GetInventory().GetAllItems());
        ItemDrop.ItemData sword = Loaded.Give("SwordIron"), axe = Loaded.Give("AxeBronze");
        ItemDrop.ItemData c = Loaded.Pair(sword, axe);
        try
        {
            // A drop made from the pair's prefab and given a copy of the pair item shows the
            // crossed composite after a short run.
            GameObject drop = Object.Instantiate(c.m_dropPrefab);
            drop.GetComponent<ItemDrop>().m_itemData = c.Clone();
            Host.Run(0.1f);
            Assert.NotNull(drop.transform.Find("vga_pair_x"));

            // The item stand is created with a ZNetView beside it; setting the pair on it builds
            // exactly one composite.
            GameObject standGo = new GameObject("itemstand", typeof(ZNetView), typeof(ItemStand));
            standGo.GetComponent<ItemStand>().SetItem(c);
            Assert.Single(standGo.GetComponentsInChildren<Transform>(true), t => t.name == "vga_pair_x");
            // The stand's periodic refresh sets the same item again: still one composite.
            standGo.GetComponent<ItemStand>().SetItem(c);
            Assert.Single(standGo.GetComponentsInChildren<Transform>(true), t => t.name == "vga_pair_x");
            Object.Destroy(drop);
            Object.Destroy(standGo);
        }
        finally
        {
            Loaded.Restore(before);
        }
    }
}
