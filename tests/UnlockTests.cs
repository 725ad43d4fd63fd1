/*
 * Checks how AttackUnlocks and ComboCatalog turn sword skill, the stored record, Saga keys and
 * settings into link caps, lock texts and named finishers. Fresh gives each test a clean record:
 * it copies the player's custom data, sword skill and stamina, clears the learned, used and peak
 * keys, gives a sword and sets the skill to 0. In its finally it waits, removes the sword and puts
 * every saved value back. Settings the tests change are each restored in a finally of their own.
 */
using System.Collections.Generic;
using System.Linq;
using ValheimArmory.Combat;

public class UnlockTests
{
    // Runs a body on a fresh record (sword skill 0, no learned moves), then puts the player back.
    private static void Fresh(System.Action<Player, ItemDrop.ItemData> body)
    {
        Player p = Loaded.Player;
        var saved = new Dictionary<string, string>(p.m_customData);
        float level = p.GetSkills().GetSkillLevel(Skills.SkillType.Swords), stamina = p.m_stamina;
        p.m_stamina = 100f;
        foreach (string k in new[] { AttackUnlocks.KLearned, AttackUnlocks.KUsed, AttackUnlocks.KPeak }) p.m_customData.Remove(k);
        ItemDrop.ItemData sword = Loaded.Give("SwordIron");
        try
        {
            p.GetSkills().SetLevel(Skills.SkillType.Swords, 0f);
            body(p, sword);
        }
        finally
        {
            // Time passes first so that a swing the body started can play out before the sword is
            // unequipped and removed.
            Host.Run(1f);
            p.UnequipItem(sword);
            p.GetInventory().RemoveItem(sword);
            p.GetSkills().SetLevel(Skills.SkillType.Swords, level);
            p.m_stamina = stamina;
            // Clearing before copying back also drops any keys the body added.
            p.m_customData.Clear();
            foreach (var kv in saved) p.m_customData[kv.Key] = kv.Value;
        }
    }

    [Fact]
    public void RaisingSwordSkillGrowsTheChainAndTheRecordIsSaved()
    {
        Fresh((p, sword) =>
        {
            // At sword skill 0 the primary chain allows three links; the first swing is recorded
            // as used and learns swing 1.
            Assert.Equal(3, AttackUnlocks.PrimaryCap(p, sword));
            p.EquipItem(sword);
            Assert.True(p.StartAttack(null, false));
            Assert.Contains("T_SWORD", p.m_customData[AttackUnlocks.KUsed]);
            Assert.Equal("Swords 0: Sword/mace swing 1 learned - set it in the Combo tab", MessageHud.instance.m_lastMessage);

            // A sword with a skill of its own and a five-swing chain has neither a track nor a
            // default chain: it can't combo, so it swings vanilla.
            ItemDrop.ItemData mod = sword.Clone();
            // The attack is cloned so that setting five chain levels leaves the real sword's
            // shared attack untouched.
            mod.m_shared = new ItemDrop.ItemData.SharedData { m_itemType = sword.m_shared.m_itemType, m_skillType = (Skills.SkillType)1001, m_attack = sword.m_shared.m_attack.Clone() };
            mod.m_shared.m_attack.m_attackChainLevels = 5;
            Assert.Null(ComboCatalog.Effective(mod, false, p, out _));

            // At skill 25 the cap rises to four, the effective chain grows to match, and the peak
            // and a learned key are written.
            p.GetSkills().SetLevel(Skills.SkillType.Swords, 25f);
            Assert.Equal(4, AttackUnlocks.PrimaryCap(p, sword));
            Assert.Equal(4, ComboCatalog.Effective(sword, false, p, out _).Count);
            Assert.Contains("Swords:25", p.m_customData[AttackUnlocks.KPeak]);
            Assert.Contains("SWs", p.m_customData[AttackUnlocks.KLearned]);

            // A reloaded player reads the record back: the peak holds even with the skill lower.
            var record = new Dictionary<string, string>(p.m_customData);
            p.GetSkills().SetLevel(Skills.SkillType.Swords, 0f);
            p.m_customData.Clear();
            // With skill 0 and no record, the cap falls back to three; copying the record back
            // restores four from the stored peak of 25.
            Assert.Equal(3, AttackUnlocks.PrimaryCap(p, sword));
            foreach (var kv in record) p.m_customData[kv.Key] = kv.Value;
            Assert.Equal(4, AttackUnlocks.PrimaryCap(p, sword));
        });
    }

    [Fact]
    public void CapsFollowSkillSagaAndSettingsAndLockedMovesSayWhy()
    {
        Fresh((p, sword) =>
        {
            AtkRow ax2 = ComboCatalog.Row("AX2"), sw2 = ComboCatalog.Row("SW2");
            Assert.Equal(1, AttackUnlocks.SecondaryCap(p, sword));
            Assert.Null(AttackUnlocks.LockText(p, sword, sw2));
            // At skill 0 the secondary cap is one. SW2 has no lock text, while AX2 and AX1 give
            // the reasons shown, and Options marks AX2 locked with the same text.
            Assert.Equal("Needs Axes 3 (you have 0)", AttackUnlocks.LockText(p, sword, ax2));
            Assert.Equal("Needs a swing with a axe (Axes 0)", AttackUnlocks.LockText(p, sword, ComboCatalog.Row("AX1")));
            ComboEntry e = ComboCatalog.Options(sword, false, p).First(x => x.Row == ax2);
            Assert.True(e.Locked);
            Assert.Equal("Needs Axes 3 (you have 0)", e.Unlock);

            float scale = AttackUnlocks.UnlockLevelScale.Value;
            // Halving UnlockLevelScale lowers the same requirement from Axes 3 to Axes 2; the
            // finally puts the setting back.
            AttackUnlocks.UnlockLevelScale.Value = 0.5f;
            try { Assert.Equal("Needs Axes 2 (you have 0)", AttackUnlocks.LockText(p, sword, ax2)); }
            finally { AttackUnlocks.UnlockLevelScale.Value = scale; }

            // Skill 40 gives caps of five and two, and skill 60 a primary cap of six; this Saga
            // links record raises that to eight.
            p.GetSkills().SetLevel(Skills.SkillType.Swords, 40f);
            Assert.Equal(5, AttackUnlocks.PrimaryCap(p, sword));
            Assert.Equal(2, AttackUnlocks.SecondaryCap(p, sword));
            p.GetSkills().SetLevel(Skills.SkillType.Swords, 60f);
            Assert.Equal(6, AttackUnlocks.PrimaryCap(p, sword));
            p.m_customData[AttackUnlocks.KSagaLinks] = "v1|ALL:1,Swords:5";
            Assert.Equal(8, AttackUnlocks.PrimaryCap(p, sword));
            p.m_customData.Remove(AttackUnlocks.KSagaLinks);

            // With the Saga keys set, a named finisher's full sequence (Wolf's Bite on a knife,
            // four links: one Saga link on top of the base three) gives its buff to the player.
            AttackUnlocks.Named bite = AttackUnlocks.NamedCombos.First(c => c.Id == "CMB_Ulfsbit");
            ItemDrop.ItemData knife = Loaded.Give("KnifeFlint");
            p.m_customData[AttackUnlocks.KSagaLinks] = "v1|ALL:1";
            p.m_customData[AttackUnlocks.KSagaNamed] = "v1|" + bite.Id;
            p.m_customData[AttackUnlocks.KLearned] = "v1|KN1,KN2,KN3,KNs";
            ComboCatalog.Write(knife, false, bite.Seq);
            p.EquipItem(knife);
            try
            {
                List<AtkRow> chain = ComboCatalog.Effective(knife, false, p, out _);
                Assert.Equal(bite.Seq, chain.Select(r => r.Key));
                // FinisherAt counts from zero, so only index 3, the fourth and last link of the
                // sequence, gives the finisher.
                Assert.Null(AttackUnlocks.FinisherAt(p, chain, 2));
                Assert.Same(bite, AttackUnlocks.FinisherAt(p, chain, 3));
                // One swing per link. The buff must be absent before each swing, and stamina is
                // topped up so that no swing is refused.
                for (int i = 0; i < bite.Seq.Length; i++)
                {
                    Assert.False(p.GetSEMan().HaveStatusEffect(bite.Name));
                    p.m_stamina = 1000f;   // the untrained leap stab costs over 100
                    Assert.True(p.StartAttack(null, false));
                    Host.Run(1f);
                }
                Assert.True(p.GetSEMan().HaveStatusEffect(bite.Name));
                // After its Ttl has run, the status effect is gone.
                Host.Run(bite.Ttl);
                Assert.False(p.GetSEMan().HaveStatusEffect(bite.Name));
            }
            finally
            {
                p.UnequipItem(knife);
                p.GetInventory().RemoveItem(knife);
                foreach (string k in new[] { AttackUnlocks.KSagaLinks, AttackUnlocks.KSagaNamed, AttackUnlocks.KLearned }) p.m_customData.Remove(k);
            }

            // With unlocks disabled, nothing is locked and the cap equals the BaseMaxLinks
            // setting.
            AttackUnlocks.Enabled.Value = false;
            try
            {
                Assert.Null(AttackUnlocks.LockText(p, sword, ax2));
                Assert.DoesNotContain(ComboCatalog.Options(sword, false, p), x => x.Locked);
                Assert.Equal(AttackUnlocks.BaseMaxLinks.Value, AttackUnlocks.PrimaryCap(p, sword));
            }
            finally { AttackUnlocks.Enabled.Value = true; }
        });
    }
}
