// The combo chain editor: editing and storing a chain through the panel, and the catalog's rules.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimArmory;
using ValheimArmory.Combat;
using ValheimArmory.Duals;

public class EditorTests
{
    /// <summary>
    /// Finds a strip button by its full object name; the lookup searches only active objects, so a
    /// closed picker's buttons give null.
    /// </summary>
    private static Button Btn(string name) => Loaded.Button("VGA_Btn_" + name);

    private static void Click(string name) => Loaded.Press(Btn(name));

    /// <summary>
    /// Reads a button's caption even when the caption object is inactive.
    /// </summary>
    private static string Caption(string name) => Btn(name).GetComponentInChildren<TextMeshProUGUI>(true).text;

    /// <summary>
    /// Only active texts are listed, so a status message counts only while it is shown.
    /// </summary>
    private static IEnumerable<string> Texts() =>
        Loaded.Strip().GetComponentsInChildren<TextMeshProUGUI>(false).Select(t => t.text);

    [Fact]
    public void EditorSetsAThreeLinkChainThatIsStoredAndShownAfterARebuild()
    {
        Player p = Loaded.Player;
        ItemDrop.ItemData sword = Loaded.Give("SwordIron");
        try
        {
            // Lets the strip appear before the test looks it up.
            Host.Run(0.4f);
            Assert.NotNull(Loaded.Strip());
            CombatStrip.PickComboWeapon(sword);
            Host.Run(0.4f);
            Assert.Same(sword, CombatStrip.ComboWeapon);
            // A newly given sword has no stored primary chain.
            Assert.Null(ComboCatalog.Read(sword, false));

            // Paste before anything was copied (another test may have pressed Copy: clear and restore).
            var clip = HarmonyLib.Traverse.Create(typeof(CombatStrip)).Field("_clip");
            object saved = clip.GetValue();
            clip.SetValue(null);
            Click("Paste");
            clip.SetValue(saved);
            Assert.Contains("Nothing copied.", Texts());
            Assert.Null(ComboCatalog.Read(sword, false));

            // Three links through the pickers: open a link, click an option.
            string[] want = { "SW2", "SW3", "SW1" };
            for (int i = 0; i < want.Length; i++)
            {
                // LinkP plus an index opens the picker for that link; the OptNone button is
                // present only while a picker is open.
                Click("LinkP" + i);
                Assert.NotNull(Btn("OptNone"));
                Click("Opt_" + want[i]);
                Assert.Null(Btn("OptNone"));   // the picker closes after a choice
            }

            string[] stored = ComboCatalog.Read(sword, false);
            // Read always gives eight slots, null for each empty one, and the stored string writes
            // an empty slot as '-'.
            Assert.Equal(new[] { "SW2", "SW3", "SW1", null, null, null, null, null }, stored);
            Assert.Equal("v1|SW2,SW3,SW1,-,-,-,-,-", sword.m_customData[ComboCatalog.KeyP]);
            Assert.Equal(3, ComboCatalog.StoredCount(sword, false));

            // Rebuild: hide the inventory (the panel hides) and show it again.
            int before = CombatStrip.Refreshes;
            InventoryGui.instance.Hide();
            Host.Run(0.4f);
            InventoryGui.instance.Show();
            Host.Run(0.4f);
            Assert.True(CombatStrip.Refreshes > before);
            for (int i = 0; i < want.Length; i++)
                Assert.StartsWith((i + 1) + ". " + ComboCatalog.Row(want[i]).Name, Caption("LinkP" + i));
            // The primary chain's heading is marked as custom.
            Assert.Contains(Texts(), t => t.StartsWith("PRIMARY") && t.Contains("(custom)"));

            // Copy and paste carry the chain to another one-handed weapon.
            Click("Copy");
            ItemDrop.ItemData knife = Loaded.Bag("KnifeFlint")[0];
            CombatStrip.PickComboWeapon(knife);
            Host.Run(0.4f);
            Click("Paste");
            Assert.Contains("Pasted.", Texts());
            Assert.Equal(stored, ComboCatalog.Read(knife, false));
            // Reset on the knife takes the pasted chain off it again, leaving that bag item as it
            // was.
            Click("Reset");
            CombatStrip.PickComboWeapon(sword);
            Host.Run(0.4f);

            // Reset gives the weapon's own chain back.
            Click("Reset");
            // Reset removes the stored key entirely instead of writing an empty chain.
            Assert.Null(ComboCatalog.Read(sword, false));
            Assert.False(sword.m_customData.ContainsKey(ComboCatalog.KeyP));
            Assert.Contains("Back to the weapon's own chain.", Texts());

            // The D-pad steps the selected link as the wheel does; with no link selected a press
            // changes nothing.
            string first = Caption("LinkP1");
            // No link is selected here, so the press must leave the caption unchanged.
            ZInput.Press("JoyDPadRight");
            Host.Run(0.2f);
            Assert.Equal(first, Caption("LinkP1"));
            // The link is selected again before each press, and the right step is then undone by
            // the left step.
            EventSystem.current.SetSelectedGameObject(Btn("LinkP1").gameObject);
            ZInput.Press("JoyDPadRight");
            Host.Run(0.2f);
            string next = Caption("LinkP1");
            Assert.NotEqual(first, next);
            EventSystem.current.SetSelectedGameObject(Btn("LinkP1").gameObject);
            ZInput.Press("JoyDPadLeft");
            Host.Run(0.2f);
            Assert.Equal(first, Caption("LinkP1"));
            // A scroll with delta -1 must step the link the same way as D-pad right, giving the
            // same caption.
            Btn("LinkP1").GetComponent<IScrollHandler>().OnScroll(new PointerEventData(null) { scrollDelta = new Vector2(0f, -1f) });
            Host.Run(0.2f);
            Assert.Equal(next, Caption("LinkP1"));
        }
        finally
        {
            // Closes the combo panel and removes the test sword so later tests start without them.
            CombatStrip.SetComboOpen(false);
            p.GetInventory().RemoveItem(sword);
            Host.Run(0.4f);
        }
    }

    [Fact]
    public void CatalogParsesTheTableOffersPerClassStoresChainsAndGradesJoins()
    {
        Player p = Loaded.Player;

        // Table parsing: every table row, plus a left-hand copy of each mirror key.
        AtkRow sw1 = ComboCatalog.Row("SW1");
        // SW1's row fields come from the table as strings; NextS is compared within 0.001.
        Assert.Equal("swing_longsword0", sw1.Trigger);
        Assert.Equal("sword_mace", sw1.Family);
        Assert.Equal("P", sw1.Slot);
        Assert.Equal("1H-R", sw1.Hands);
        Assert.Equal(0.73f, sw1.NextS, 0.001f);
        Assert.True(sw1.Linkable);
        Assert.Equal("SW1", sw1.BaseKey);
        AtkRow sws = ComboCatalog.Row("SWs");
        Assert.Equal(3f, sws.Dmg);
        Assert.Equal(2f, sws.StamRatio);
        // FIs is marked Verify but cannot be linked, so it must not show up in chain options
        // below.
        AtkRow fis = ComboCatalog.Row("FIs");
        Assert.False(fis.Linkable);
        Assert.True(fis.Verify);
        // A mirror row is the base row with the suffix added to its key: hands, hit hand, start
        // and leave point move to the left side, BaseKey stays SW1, and the name gains " (left)".
        AtkRow sw1m = ComboCatalog.Row("SW1" + ComboCatalog.MirrorSuffix);
        Assert.True(sw1m.Mirrored);
        Assert.Equal("SW1", sw1m.BaseKey);
        Assert.Equal("1H-L", sw1m.Hands);
        Assert.Equal("L", sw1m.HitHand);
        Assert.Equal("L-low", sw1m.Start);
        Assert.Equal("L-mid", sw1m.Leave);
        Assert.Equal(sw1.Name + " (left)", sw1m.Name);
        // Lookup by trigger returns the very same row instance as lookup by key.
        Assert.Same(sw1, ComboCatalog.RowByTrigger("swing_longsword0"));
        // Apart from rows keyed with a G_ prefix, All holds one row per table attack plus one
        // mirrored row per mirror key.
        Assert.Equal(ComboTable.Attacks.Length, ComboCatalog.All.Count(r => !r.Mirrored && !r.Key.StartsWith("G_")));
        Assert.Equal(ComboCatalog.MirrorKeys.Length, ComboCatalog.All.Count(r => r.Mirrored));
        Assert.Null(ComboCatalog.Row("nope"));

        // Options per weapon class.
        ItemDrop.ItemData sword = Loaded.Bag("SwordIron")[0];
        Assert.Equal(WClass.OneHand, ComboCatalog.ClassOf(sword));
        Assert.Equal(new List<string> { "SW1", "SW2", "SW3" }, ComboCatalog.DefaultChain(sword, false));
        Assert.Equal(new List<string> { "SWs" }, ComboCatalog.DefaultChain(sword, true));
        List<ComboEntry> prim = ComboCatalog.Options(sword, false, null);
        // The first three options are the sword's default chain in order; the list also holds rows
        // of other groups such as SL1, but no mirrored rows and no unlinkable FIs.
        Assert.Equal(new[] { "SW1", "SW2", "SW3" }, prim.Take(3).Select(e => e.Row.Key));
        Assert.Contains(prim, e => e.Row.Key == "SL1");
        Assert.DoesNotContain(prim, e => e.Row.Mirrored);
        Assert.DoesNotContain(prim, e => e.Row.Key == "FIs");
        // Both slots list the same merged menu; heavy (secondary) moves sort after a group's swings.
        List<ComboEntry> secs = ComboCatalog.Options(sword, true, null);
        // Primary and secondary slots give the same keys in the same order; SWs, the heavy move,
        // comes after SW3.
        Assert.Equal(prim.Select(e => e.Row.Key), secs.Select(e => e.Row.Key));
        Assert.True(prim.FindIndex(e => e.Row.Key == "SWs") > prim.FindIndex(e => e.Row.Key == "SW3"));

        ItemDrop.ItemData bow = Loaded.Bag("CrossbowArbalest")[0];
        // The crossbow has no weapon class, so it cannot be edited and has no options.
        Assert.Equal(WClass.None, ComboCatalog.ClassOf(bow));
        Assert.False(ComboCatalog.Editable(bow));
        Assert.Empty(ComboCatalog.Options(bow, false, null));

        // A synthetic two-handed sword: the Swords skill with a two-handed item type makes the
        // TwoHandBlade class, and the three-level chain on the greatsword animation gives the
        // default chain GS1 to GS3.
        var great = new ItemDrop.ItemData();
        great.m_shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        great.m_shared.m_skillType = Skills.SkillType.Swords;
        great.m_shared.m_attack.m_attackAnimation = "greatsword";
        great.m_shared.m_attack.m_attackChainLevels = 3;
        great.m_shared.m_secondaryAttack.m_attackAnimation = "greatsword_secondary";
        Assert.Equal(WClass.TwoHandBlade, ComboCatalog.ClassOf(great));
        Assert.Equal(new List<string> { "GS1", "GS2", "GS3" }, ComboCatalog.DefaultChain(great, false));
        Assert.Equal("greatsword", ComboCatalog.GroupOf(ComboCatalog.Options(great, false, null)[0].Row));
        Assert.Contains(ComboCatalog.Options(great, true, null), e => e.Row.Key == "GSs");

        // A pair offers the twin rows and left-hand (mirrored) moves.
        ItemDrop.ItemData r = Loaded.Give("SwordIron"), l = Loaded.Give("KnifeFlint");
        // The tag marks both weapons so the finally block can find and remove them after the pair
        // is split.
        r.m_customData["editor_test"] = "1";
        l.m_customData["editor_test"] = "1";
        ItemDrop.ItemData pair = Loaded.Pair(r, l);
        try
        {
            Assert.Equal(WClass.Pair, ComboCatalog.ClassOf(pair));
            List<ComboEntry> po = ComboCatalog.Options(pair, false, null);
            Assert.Contains(po, e => e.Row.Key == "DK1");
            Assert.Contains(po, e => e.Row.Key == "DA4");
            Assert.Contains(po, e => e.Row.Mirrored);
        }
        finally
        {
            // Split must succeed; its message is shown if it fails.
            Assert.True(PairCore.Split(p, pair, out string msg), msg);
            foreach (var it in p.GetInventory().GetAllItems().Where(i => i.m_customData.ContainsKey("editor_test")).ToList())
                p.GetInventory().RemoveItem(it);
        }

        // Stored-chain round trip.
        Assert.Equal("v1|SW1,KN2,-,-,-,-,-,-", ComboCatalog.Format(new[] { "SW1", "KN2" }));
        // Parse fills '-' and missing slots with null; an empty string parses to null.
        Assert.Equal(new[] { "SW1", null, "AX2", null, null, null, null, null }, ComboCatalog.Parse("v1|SW1,-,AX2"));
        Assert.Null(ComboCatalog.Parse(""));
        ItemDrop.ItemData w = Loaded.Give("SwordIron");
        try
        {
            ComboCatalog.Write(w, false, new[] { "SW2", "KN2", "SW3" });
            Assert.Equal("v1|SW2,KN2,SW3,-,-,-,-,-", w.m_customData[ComboCatalog.KeyP]);
            Assert.Equal(new[] { "SW2", "KN2", "SW3", null, null, null, null, null }, ComboCatalog.Read(w, false));
            Assert.Equal(3, ComboCatalog.StoredCount(w, false));
            // Only the primary chain was written, so the secondary slot reads null.
            Assert.Null(ComboCatalog.Read(w, true));
            // Effective gives the stored rows, with custom set to true because a stored chain was
            // used.
            List<AtkRow> eff = ComboCatalog.Effective(w, false, null, out bool custom);
            Assert.True(custom);
            Assert.Equal("SW2", eff[0].Key);
            // Writing the weapon's own default chain removes the key instead of storing a copy.
            ComboCatalog.Write(w, false, new[] { "SW1", "SW2", "SW3" });   // the weapon's own chain is not stored
            Assert.False(w.m_customData.ContainsKey(ComboCatalog.KeyP));
            // Each call cycles the hand of link index 2 from A to R to L and back to A; with R the
            // stored string becomes v1| plus eight letters with R at index 2, and once every link
            // is back at A the key is removed.
            Assert.Equal('R', ComboCatalog.CycleHand(w, false, 2));
            Assert.Equal("v1|AARAAAAA", w.m_customData[ComboCatalog.KeyHP]);
            Assert.Equal('L', ComboCatalog.CycleHand(w, false, 2));
            Assert.Equal('A', ComboCatalog.CycleHand(w, false, 2));
            Assert.False(w.m_customData.ContainsKey(ComboCatalog.KeyHP));
        }
        finally { p.GetInventory().RemoveItem(w); }

        // Grade and Blend of a join.
        Assert.Equal(1.39f, ComboCatalog.Distance(sw1, ComboCatalog.Row("SW2"), out bool est), 0.001f);
        Assert.False(est);
        Assert.Equal("C", ComboCatalog.Grade(1.39f));
        Assert.Equal(0.3085f, ComboCatalog.Blend(1.39f), 0.001f);
        Assert.Equal(1.39f, ComboCatalog.Distance(sw1m, ComboCatalog.Row("SW2m"), out est), 0.001f);
        Assert.False(est);
        // The reverse join SW2 to SW1 has no measured value, so it is estimated: 0.15 + 0.55 × √8
        // ≈ 1.706, which grades "!" and blends at 0.35.
        float back = ComboCatalog.Distance(ComboCatalog.Row("SW2"), sw1, out est);
        Assert.True(est);
        Assert.Equal(0.15f + 0.55f * Mathf.Sqrt(8f), back, 0.001f);
        Assert.Equal("!", ComboCatalog.Grade(back));
        Assert.Equal(0.35f, ComboCatalog.Blend(back), 0.001f);
        // Blend is 0.10 at distance 0; a distance of 0.71 grades B and AX2 to AX3 grades A.
        Assert.Equal("A", ComboCatalog.Grade(ComboCatalog.Distance(ComboCatalog.Row("AX2"), ComboCatalog.Row("AX3"), out est)));
        Assert.Equal(0.10f, ComboCatalog.Blend(0f), 0.001f);
        Assert.Equal("B", ComboCatalog.Grade(0.71f));
    }
}
