using ValheimArmory.Combat;
using ValheimArmory.Duals;

public class PairFightTests
{
    private static ItemDrop.ItemData MakePair(Player p, out ItemDrop.ItemData sword, out ItemDrop.ItemData axe)
    {
        sword = Loaded.Give("SwordIron");
        axe = Loaded.Give("AxeBronze");
        return Loaded.Pair(sword, axe);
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
        // Link 1 set to the right hand, so the sword half swings whatever hand swung last.
        Assert.Equal('R', ComboCatalog.CycleHand(c, false, 0));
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

        // On a tree the axe half (the better chop) strikes instead of the sword: the tree takes the
        // axe's damage after its resistances and the axe half, not the sword half, wears.
        TreeBase tree = new UnityEngine.GameObject("Tree").AddComponent<TreeBase>();
        tree.m_damageModifiers.m_slash = HitData.DamageModifier.Immune;
        tree.m_minToolTier = 1;
        float stamina = p.m_stamina;
        p.EquipItem(c);
        // Link 1 set to the right hand, so the sword half is the one swinging whatever hand swung last.
        Assert.Equal('R', ComboCatalog.CycleHand(c, false, 0));
        PairInfo before = PairCore.Get(c);
        float rDur = before.R.Dur, lDur = before.L.Dur;
        int routed = DualPairs.ToolRouted;
        Attack.s_toolTarget = tree;
        try
        {
            Assert.True(p.StartAttack(null, false));
            Host.Run(1f);
        }
        finally { Attack.s_toolTarget = null; p.m_stamina = stamina; p.UnequipItem(c); }
        PairInfo after = PairCore.Get(c);
        Assert.Equal(routed + 1, DualPairs.ToolRouted);
        Assert.StartsWith("TreeBase Right->Left AxeBronze", DualPairs.LastToolHit);
        Assert.Equal(axe.GetDamage().m_chop, 100f - tree.m_health);
        Assert.Equal(rDur, after.R.Dur);
        Assert.Equal(lDur - 1f, after.L.Dur);
        UnityEngine.Object.Destroy(tree.gameObject);
        Assert.Equal('L', ComboCatalog.CycleHand(c, false, 0));
        Assert.Equal('A', ComboCatalog.CycleHand(c, false, 0));

        Assert.True(DualPairs.SwapHands(p, c, out string msg), msg);
        c = Loaded.Carrier();
        Assert.Equal(axe.GetDamage().GetTotalDamage(), c.GetDamage().GetTotalDamage());
        Remove(p, c);

        // With ExperimentalTwoHandPairs on, a two-handed half (the mace, made two-handed for the
        // test) gives the carrier TwoHandDamage of its own damage, the value a hit reads.
        ItemDrop.ItemData.SharedData maceShared = ObjectDB.instance.GetItemPrefab("MaceBronze").GetComponent<ItemDrop>().m_itemData.m_shared;
        ItemDrop.ItemData.ItemType maceType = maceShared.m_itemType;
        bool twoHandPairs = DualPairs.TwoHandPairs.Value;
        float twoHandDamage = DualPairs.TwoHandDamage.Value;
        try
        {
            maceShared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            DualPairs.TwoHandPairs.Value = true;
            DualPairs.TwoHandDamage.Value = 0.5f;
            ItemDrop.ItemData mace = Loaded.Give("MaceBronze"), blade = Loaded.Give("SwordIron");
            c = Loaded.Pair(mace, blade);
            Assert.Equal(0.5f * mace.GetDamage().GetTotalDamage(), c.GetDamage().GetTotalDamage());
            Assert.True(PairCore.Split(p, c, out msg), msg);
            p.GetInventory().RemoveItem(Loaded.Bag("MaceBronze")[^1]);
            p.GetInventory().RemoveItem(Loaded.Bag("SwordIron")[^1]);
        }
        finally
        {
            maceShared.m_itemType = maceType;
            DualPairs.TwoHandPairs.Value = twoHandPairs;
            DualPairs.TwoHandDamage.Value = twoHandDamage;
        }
    }
}
