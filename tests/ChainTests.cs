/*
 * Tests the combo chain runtime on an iron sword swung at a dummy target whose health drop gives
 * each swing's damage. With gives every scenario a fresh sword holding the stored chain SW2, SW3,
 * SW1, equips it, and undoes all of it afterwards; Swing plays one attack at a time. The scenarios
 * cover play order and damage growth, a dodge resetting the chain (or not, with KeepChainOnDodge),
 * the editor's Try run, Combos disabled, and the damage caps against a boss and a player. Every
 * config value a scenario changes is put back in a finally block, so later scenarios and tests see
 * the defaults.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimArmory.Combat;

public class ChainTests
{
    // One attack on the target, run to its end; returns the damage it dealt.
    private static float Swing(Player p, Character target, List<string> anims = null)
    {
        // The health before the attack; the difference after the attack has run is the damage
        // returned.
        float hp = target.m_health;
        // Stamina is refilled before every swing, so no link of a longer chain fails to start for
        // lack of stamina.
        p.m_stamina = 100f;
        Attack.s_target = target;
        Assert.True(p.StartAttack(null, false));
        // Records the animation of the attack just started, which tells which chain link played.
        anims?.Add(ComboRuntime.CurrentAttack(p).m_attackAnimation);
        Host.Run(1f);
        return hp - target.m_health;
    }

    /// <summary>
    /// Runs body with a player holding a newly given sword whose primary chain is stored as SW2,
    /// SW3, SW1, against a new target with 100000 health, so no number of swings here kills it;
    /// boss marks the target as a boss.
    /// </summary>
    private static T With<T>(System.Func<Player, ItemDrop.ItemData, Character, T> body, bool boss = false)
    {
        Player p = Loaded.Player;
        float stamina = p.m_stamina;
        ItemDrop.ItemData sword = Loaded.Give("SwordIron");
        ComboCatalog.Write(sword, false, new[] { "SW2", "SW3", "SW1" });
        Character target = new GameObject("Target").AddComponent<Character>();
        target.m_health = 100000f;
        target.m_boss = boss;
        p.EquipItem(sword);
        try { return body(p, sword, target); }
        finally
        {
            // Waits two seconds before cleanup so the last attack ends before the sword is
            // unequipped and removed.
            Host.Run(2f);
            Attack.s_target = null;
            p.UnequipItem(sword);
            p.GetInventory().RemoveItem(sword);
            Object.Destroy(target.gameObject);
            // Puts back the stamina the player had before, since Swing refills it.
            p.m_stamina = stamina;
        }
    }

    [Fact]
    public void StoredThreeLinkChainPlaysInOrderWithGrowingDamage()
    {
        var anims = new List<string>();
        float[] dmg = With((p, sword, target) => new[] { Swing(p, target, anims), Swing(p, target, anims), Swing(p, target, anims) });
        // The stored order SW2, SW3, SW1 maps to these triggers by row (SW1 triggers
        // swing_longsword0), so this proves the stored chain and not the sword's own chain played.
        Assert.Equal(new[] { "swing_longsword1", "swing_longsword2", "swing_longsword0" }, anims);
        Assert.True(dmg[0] > 0f);
        Assert.True(dmg[1] >= dmg[0]);
        // Link 3 must deal more than one and a half times link 2's damage.
        Assert.True(dmg[2] > dmg[1] * 1.5f);
    }

    [Fact]
    public void DodgeResetsTheChainAndPlayerAndBossTargetsAreCapped()
    {
        // A dodge sends the chain back to link 1; KeepChainOnDodge keeps it going.
        With((p, sword, target) =>
        {
            Swing(p, target);
            p.DoDodge(Vector3.forward);
            Swing(p, target);
            // Index 0 means the swing after the dodge started the chain again at link 1.
            Assert.Equal(0, ComboRuntime.LastIndexStarted);
            ComboRuntime.KeepChainOnDodge.Value = true;
            try
            {
                p.DoDodge(Vector3.forward);
                Swing(p, target);
                // With the setting on, the swing after the dodge starts index 1, the second link,
                // continuing from the swing before it.
                Assert.Equal(1, ComboRuntime.LastIndexStarted);
            }
            finally { ComboRuntime.KeepChainOnDodge.Value = false; }
            return 0;
        });

        // The editor's Try plays the whole stored chain at no stamina cost and with no damage.
        With((p, sword, target) =>
        {
            Attack.s_target = target;
            p.m_stamina = 50f;
            float hp = target.m_health;
            bool shown = InventoryGui.IsVisible();
            var tried = new List<string>();
            Attack last = null;
            try
            {
                // The test expects Try to return null for this sword, then polls every 0.1 s for
                // six seconds; an attack is recorded only when it differs from the last poll, so
                // each link counts once.
                Assert.Null(ComboRuntime.Try(p, sword, false));
                for (int i = 0; i < 60; i++)
                {
                    Host.Run(0.1f);
                    Attack a = ComboRuntime.CurrentAttack(p);
                    if (a != null && a != last) tried.Add(a.m_attackAnimation);
                    last = a;
                }
            }
            finally { if (shown) InventoryGui.instance.Show(); }
            // After the run, Try mode is off again, the full chain played in stored order, and
            // neither the target's health nor the player's stamina of 50 changed.
            Assert.False(ComboRuntime.TryMode);
            Assert.Equal(new[] { "swing_longsword1", "swing_longsword2", "swing_longsword0" }, tried);
            Assert.Equal(hp, target.m_health);
            Assert.Equal(50f, p.m_stamina);
            return 0;
        });

        // With Combos off the sword swings its own attack, not the stored chain.
        ComboRuntime.Enabled.Value = false;
        try
        {
            var own = new List<string>();
            // vanilla is the sword's own primary animation; both swings must use it.
            string vanilla = With((p, sword, target) => { Swing(p, target, own); Swing(p, target, own); return sword.m_shared.m_attack.m_attackAnimation; });
            Assert.Equal(new[] { vanilla, vanilla }, own);
            Assert.DoesNotContain("swing_longsword1", own);
        }
        finally { ComboRuntime.Enabled.Value = true; }

        // Link 3 (x2) against a boss is held to MaxLinkDamageBoss, against a player to PvpPositionCap.
        float boss = ComboRuntime.MaxLinkDamageBoss.Value, pvp = ComboRuntime.PvpPositionCap.Value;
        // With both caps at 1, the capped link 3 is expected to deal the same damage as link 1, to
        // three decimal places.
        ComboRuntime.MaxLinkDamageBoss.Value = 1f;
        ComboRuntime.PvpPositionCap.Value = 1f;
        try
        {
            float[] vsBoss = With((p, sword, target) => new[] { Swing(p, target), Swing(p, target), Swing(p, target) }, boss: true);
            Assert.Equal(vsBoss[0], vsBoss[2], 3);

            GameObject go = new GameObject("OtherPlayer");
            Player other = go.AddComponent<Player>();
            try
            {
                float[] vsPlayer = With((p, sword, target) =>
                {
                    // Two swings at the dummy bring the chain to link 3, which is then aimed at
                    // the other player; its damage is compared with link 1's.
                    float a = Swing(p, target), b = Swing(p, target);
                    float hp = other.m_health;
                    Swing(p, other);
                    return new[] { a, b, hp - other.m_health };
                });
                Assert.Equal(vsPlayer[0], vsPlayer[2], 3);
            }
            finally
            {
                // The other player is taken out of Player.s_players before its object is
                // destroyed.
                Player.s_players.Remove(other);
                Object.Destroy(go);
            }
        }
        finally
        {
            ComboRuntime.MaxLinkDamageBoss.Value = boss;
            ComboRuntime.PvpPositionCap.Value = pvp;
        }
    }
}
