using ValheimArmory.Duals;

public class PairFightTests
{
    private static ItemDrop.ItemData MakePair(Player p, out ItemDrop.ItemData sword, out ItemDrop.ItemData axe)
    {
        sword = Loaded.Give("SwordIron");
        axe = Loaded.Give("AxeBronze");
        Assert.True(DualPairs.Pair(p, sword, axe, out string msg), msg);
        return p.GetInventory().GetAllItems().Find(PairCore.IsPair);
    }

    private static void Remove(Player p, ItemDrop.ItemData c)
    {
        p.UnequipItem(c);
        Assert.True(PairCore.Split(p, c, out string msg), msg);
        p.GetInventory().RemoveItem(Loaded.Bag("SwordIron")[^1]);
        p.GetInventory().RemoveItem(Loaded.Bag("AxeBronze")[^1]);
    }

    [Fact]
    public void PairHitDealsTheStrikingHalfsDamageAndWearsOnlyThatHalf()
    {
        Player p = Loaded.Player;
        ItemDrop.ItemData c = MakePair(p, out _, out _);
        p.EquipItem(c);
        Character target = new UnityEngine.GameObject("Target").AddComponent<Character>();
        Attack.s_target = target;
        PairInfo before = PairCore.Get(c);
        float rDur = before.R.Dur, lDur = before.L.Dur;

        Assert.True(p.StartAttack(null, false));
        Host.Run(1f);
        Attack.s_target = null;
        PairInfo after = PairCore.Get(c);
        Assert.Equal(55f, 100f - target.m_health);
        Assert.Equal(rDur - 1f, after.R.Dur);
        Assert.Equal(lDur, after.L.Dur);
        Remove(p, c);
    }

    [Fact]
    public void CarrierStatsComeFromTheHalves()
    {
        Player p = Loaded.Player;
        ItemDrop.ItemData c = MakePair(p, out ItemDrop.ItemData sword, out ItemDrop.ItemData axe);
        Assert.Equal(sword.GetWeight() + axe.GetWeight(), c.GetWeight());
        Assert.Equal(sword.GetDamage().GetTotalDamage(), c.GetDamage().GetTotalDamage());
        Assert.True(DualPairs.SwapHands(p, c, out string msg), msg);
        c = p.GetInventory().GetAllItems().Find(PairCore.IsPair);
        Assert.Equal(axe.GetDamage().GetTotalDamage(), c.GetDamage().GetTotalDamage());
        Remove(p, c);
    }
}
