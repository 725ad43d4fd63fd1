/*
 * Checks that the loaded combat plugin is active with its Harmony patches and hook in place, that
 * the pair panel's drag bar moves the panel and remembers where it was put, and that stopping the
 * host removes the patches until the plugin loads again.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using ValheimArmory;
using ValheimArmory.Combat;

public class PluginTests
{
    private static bool Patched(System.Type t, string method, params System.Type[] args)
    {
        // With no argument types, AccessTools looks the method up by name alone; with them it
        // picks one overload, as for GetDamage(int, float).
        Patches info = Harmony.GetPatchInfo(AccessTools.Method(t, method, args.Length > 0 ? args : null));
        // Only patches owned by this plugin's GUID count.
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

        // The strip's drag bar moves the panel and stores the offset; the panel keeps it when the
        // inventory opens again; a right click and the resets put it back.
        Host.Run(0.4f);
        RectTransform strip = (RectTransform)Loaded.Strip();
        Vector2 home = strip.anchoredPosition;
        GameObject bar = strip.Find("VGA_DragBar").gameObject;
        var e = new PointerEventData(null) { position = new Vector2(100f, 100f) };
        bar.GetComponent<IBeginDragHandler>().OnBeginDrag(e);
        e.position = new Vector2(160f, 70f);
        bar.GetComponent<IDragHandler>().OnDrag(e);
        // Dragging from (100, 100) to (160, 70) is a move of (60, -30), which is stored as the
        // offset and added to the panel's home position.
        Assert.Equal(new Vector2(60f, -30f), WinPos.PairCombo.Value);
        Assert.Equal(home + new Vector2(60f, -30f), strip.anchoredPosition);
        InventoryGui.instance.Hide();
        Host.Run(0.4f);
        InventoryGui.instance.Show();
        Host.Run(0.4f);
        Assert.Equal(home + new Vector2(60f, -30f), strip.anchoredPosition);
        e.button = PointerEventData.InputButton.Right;
        bar.GetComponent<IPointerClickHandler>().OnPointerClick(e);
        Assert.Equal(Vector2.zero, WinPos.PairCombo.Value);
        Assert.Equal(home, strip.anchoredPosition);
        // A non-zero value is set first, so that the resets can be seen to clear it.
        WinPos.PairCombo.Value = new Vector2(3f, 4f);
        foreach (System.Action reset in WinPos.Resets) reset();
        Assert.Equal(Vector2.zero, WinPos.PairCombo.Value);

        Host.Stop();
        Assert.False(Patched(typeof(Humanoid), "StartAttack"));
        Assert.False(Patched(typeof(TreeBase), "Damage"));
        // Loading again restores the patches for the tests that follow.
        Host.LoadPlugin();
        Assert.True(Patched(typeof(Humanoid), "StartAttack"));
    }
}
