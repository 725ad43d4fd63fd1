using System.Linq;
using HarmonyLib;
using UnityEngine;
using ValheimArmory;
using ValheimArmory.Combat;

public class PluginTests
{
    private static bool Patched(System.Type t, string method, params System.Type[] args)
    {
        Patches info = Harmony.GetPatchInfo(AccessTools.Method(t, method, args.Length > 0 ? args : null));
        return info != null && info.Owners.Contains(CombatPlugin.GUID);
    }

    [Fact]
    public void LoadsSettingsPatchesAndHooksThenUnpatchesOnDestroy()
    {
        Player p = Loaded.Player;
        Assert.True(CombatPlugin.Active);
        Assert.True(CrossbowLoaded.Enabled.Value);
        Assert.True(Patched(typeof(Humanoid), "StartAttack"));
        Assert.True(Patched(typeof(ItemDrop.ItemData), "GetDamage", typeof(int), typeof(float)));
        Assert.True(Patched(typeof(TreeBase), "Damage"));
        Assert.True(VgHooks.SlamNowHook(p));

        WinPos.PairCombo = Host.Plugin.Config.Bind("Test", "PairCombo", Vector2.zero, "");
        WinPos.PairCombo.Value = new Vector2(3f, 4f);
        foreach (System.Action reset in WinPos.Resets) reset();
        Assert.Equal(Vector2.zero, WinPos.PairCombo.Value);
        WinPos.PairCombo = null;

        Host.Stop();
        Assert.False(Patched(typeof(Humanoid), "StartAttack"));
        Assert.False(Patched(typeof(TreeBase), "Damage"));
        Host.LoadPlugin();
        Assert.True(Patched(typeof(Humanoid), "StartAttack"));
    }
}
