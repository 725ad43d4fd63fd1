using ValheimArmory.Duals;

public class PairTests
{
    [Fact]
    public void PairSwapRestyleSplitGivesBothWeaponsBack()
    {
        Player p = Loaded.Player;
        ItemDrop.ItemData sword = Loaded.Give("SwordIron"), axe = Loaded.Give("AxeBronze");
        sword.m_quality = 2; sword.m_durability = 77f; sword.m_customData["mine"] = "kept";
        int count = p.GetInventory().GetAllItems().Count;

        Assert.True(DualPairs.Pair(p, sword, axe, out string msg), msg);
        Assert.Equal(count - 1, p.GetInventory().GetAllItems().Count);
        ItemDrop.ItemData c = p.GetInventory().GetAllItems().Find(PairCore.IsPair);
        PairInfo pi = PairCore.Get(c);
        Assert.Equal("SwordIron", pi.R.Prefab);
        Assert.Equal("AxeBronze", pi.L.Prefab);
        Assert.Equal(2, pi.R.Q);

        Assert.True(DualPairs.SwapHands(p, c, out msg), msg);
        c = p.GetInventory().GetAllItems().Find(PairCore.IsPair);
        Assert.Equal("AxeBronze", PairCore.Get(c).R.Prefab);
        Assert.True(DualPairs.SetStyle(p, c, PairStyle.TwinKnives, out msg), msg);
        c = p.GetInventory().GetAllItems().Find(PairCore.IsPair);
        Assert.Equal(PairStyle.Knives, PairCore.StyleOf(c));
        Assert.Equal("AxeBronze", PairCore.Get(c).R.Prefab);

        Assert.True(PairCore.Split(p, c, out msg), msg);
        Assert.Null(p.GetInventory().GetAllItems().Find(PairCore.IsPair));
        ItemDrop.ItemData back = System.Array.Find(Loaded.Bag("SwordIron"), i => i.m_customData.ContainsKey("mine"));
        Assert.Equal(2, back.m_quality);
        Assert.Equal(77f, back.m_durability);
        Assert.Equal("kept", back.m_customData["mine"]);
        Assert.Equal(count, p.GetInventory().GetAllItems().Count);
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
        Assert.False(DualPairs.Pair(p, sword, sword, out string msg));
        Assert.False(string.IsNullOrEmpty(msg));
        Assert.Equal(count, p.GetInventory().GetAllItems().Count);
    }
}
