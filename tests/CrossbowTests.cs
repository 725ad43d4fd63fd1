/*
 * Checks that the CrossbowLoaded feature keeps a crossbow loaded across a weapon switch. The bow
 * is loaded over 2.5 seconds, the player's loaded state clears while the sword is held, and it
 * returns when the bow is equipped again; firing clears it along with the bow's CrossbowLoaded
 * custom data key. With the setting off, the same switch leaves the bow unloaded.
 */
using HarmonyLib;

public class CrossbowTests
{
    /// <summary>
    /// Reads the private m_weaponLoaded field; any non-null value counts as loaded.
    /// </summary>
    private static bool IsLoaded(Player p) => Traverse.Create(p).Field("m_weaponLoaded").GetValue() != null;

    [Fact]
    public void CrossbowStaysLoadedAcrossASwitchUntilFired()
    {
        Player p = Loaded.Player;
        ItemDrop.ItemData bow = Loaded.Bag("CrossbowArbalest")[0], sword = Loaded.Bag("SwordIron")[0];
        p.EquipItem(bow);
        Host.Run(2.5f);
        Assert.True(IsLoaded(p));
        p.EquipItem(sword);
        Host.Run(0.2f);
        Assert.False(IsLoaded(p));
        p.EquipItem(bow);
        Host.Run(0.1f);
        Assert.True(IsLoaded(p));
        Attack.s_target = null;
        Assert.True(p.StartAttack(null, false));
        Host.Run(1f);
        Assert.False(IsLoaded(p));
        Assert.False(bow.m_customData.ContainsKey(ValheimArmory.Combat.CrossbowLoaded.Key));

        // With the setting off the game's own behaviour stands: a switch unloads it.
        ValheimArmory.Combat.CrossbowLoaded.Enabled.Value = false;
        Host.Run(2.5f);
        Assert.True(IsLoaded(p));
        p.EquipItem(sword);
        Host.Run(0.2f);
        p.EquipItem(bow);
        Host.Run(0.1f);
        Assert.False(IsLoaded(p));
        ValheimArmory.Combat.CrossbowLoaded.Enabled.Value = true;
        p.UnequipItem(bow);
    }
}
