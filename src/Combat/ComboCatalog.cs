/*
 * Builds a lazily filled catalogue of combo attack rows and answers every question about which
 * rows a weapon may chain and which it actually plays. Ensure parses the text table, adds a
 * mirrored copy of each listed base row and loads the timing joins, then Discover adds rows for
 * game swings the table lacks once the item database and local player exist. ClassOf, DefaultChain
 * and OptionsFor decide per weapon class what is offered, and Options merges and orders that list
 * for the menu. Chains and per-link hand choices are stored as short "v1|" strings in the item's
 * custom data, and Effective turns the stored keys back into rows. Distance, Grade and Blend rate
 * how well one row flows into the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ValheimArmory.Combat;

/// <summary>The catalogue of combo attack rows, and the combo chains and
/// hand settings each weapon saves in its custom data.</summary>
internal static class ComboCatalog
{
    /// <summary>A saved chain holds at most this many links.</summary>
    internal const int MaxLinks = 8;

    /// <summary>
    /// Custom-data keys for the saved primary and secondary chains. Renaming one leaves chains
    /// already saved on items unread.
    /// </summary>
    internal const string KeyP = "vga_combo_p";
    internal const string KeyS = "vga_combo_s";
    internal const string KeyPairLast = "vga_combo_pair_last";

    /// <summary>
    /// Appended to a base key to name its mirrored row, e.g. "SW1" becomes "SW1m". SwingsDefault
    /// and PairSingles build left-hand keys the same way.
    /// </summary>
    internal const string MirrorSuffix = "m";

    /// <summary>
    /// Custom-data keys for the per-link hand strings that CycleHand writes and HandSetting reads.
    /// </summary>
    internal const string KeyHP = "vga_combo_hp";
    internal const string KeyHS = "vga_combo_hs";

    /// <summary>Base rows that get a mirrored (left-hand) copy.</summary>
    internal static readonly string[] MirrorKeys =
        { "SW1", "SW2", "SW3", "AX1", "AX2", "AX3", "KN1", "KN2", "KN3", "SP1",
          "SWs", "AXs", "MAs", "KNs", "PK1", "SL1" };

    /// <summary>
    /// Every row by key, mirrored and discovered ones included. A later row with the same key
    /// replaces the earlier one here but not in _all.
    /// </summary>
    private static Dictionary<string, AtkRow> _byKey;
    /// <summary>
    /// First row per animator trigger only. Mirrored copies share their base's trigger and are
    /// never added, so a trigger lookup always yields the right-hand row.
    /// </summary>
    private static Dictionary<string, AtkRow> _byTrigger;
    /// <summary>
    /// Rows in insertion order: table rows, then mirrored copies, then discovered rows. AddFamily
    /// and Options walk this order, so it shapes menu order.
    /// </summary>
    private static List<AtkRow> _all;
    /// <summary>
    /// Measured gap between two rows, keyed "FROM&gt;TO", e.g. "SW1&gt;SW2" maps to 1.39.
    /// </summary>
    private static Dictionary<string, float> _joins;
    /// <summary>
    /// Set before the discovery work starts, so a run that throws is not retried.
    /// </summary>
    private static bool _discovered;
    /// <summary>
    /// Counters for the discovery log line and diagnostics. LengthMisses grows on every LengthOf
    /// call that finds no mesh, because misses are not cached.
    /// </summary>
    internal static int DiscoveredRows;
    internal static int DiscoverSkipped;
    internal static int LengthMisses;

    /// <summary>
    /// Invariant culture, so table numbers with a decimal point parse the same whatever the
    /// player's locale.
    /// </summary>
    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    /// <summary>
    /// One entry per discovered row added ("add …") or skipped for lack of an Animator trigger
    /// ("skip …").
    /// </summary>
    internal static readonly List<string> DiscoverLog = new();
    /// <summary>
    /// When several weapons share a trigger, the one whose prefab name comes earliest here becomes
    /// the donor. Names are matched exactly.
    /// </summary>
    private static readonly string[] PreferredDonors =
        { "MaceSilver", "SledgeDemolisher", "THSwordKrom", "SwordMistwalker", "AxeJotunBane",
          "KnifeSkollAndHati", "AtgeirHimminAfl", "AxeBerzerkr", "KnifeSkollAndHati",
          "FistFenrirClaw", "SpearCarapace", "BattleaxeCrystal", "Scythe", "PickaxeIron",
          "Torch", "Club" };

    /// <summary>
    /// Empty or unparseable cells become 0. Ensure then lifts a zero Dmg, StamRatio or LastChain to
    /// 1, while Stagger, Force, Range and the timing fields stay at 0.
    /// </summary>
    private static float F(string s) => float.TryParse(s, NumberStyles.Float, IC, out float v) ? v : 0f;

    /// <summary>Build the rows from the attack table, add the left-hand
    /// copies and the timing joins, then read the game's own weapons.</summary>
    private static void Ensure()
    {
        // Once the rows exist, every later call only retries Discover. Rows are usable before the
        // world loads, and discovery happens on the first access after ObjectDB and the player
        // appear.
        if (_byKey != null) { if (!_discovered) Discover(); return; }
        _byKey = new Dictionary<string, AtkRow>(StringComparer.Ordinal);
        _byTrigger = new Dictionary<string, AtkRow>(StringComparer.Ordinal);
        _all = new List<AtkRow>();
        foreach (string ln in ComboTable.Attacks)
        {
            string[] c = ln.Split('|');
            // A line with fewer than 23 pipe-separated cells is dropped silently rather than read
            // with missing fields.
            if (c.Length < 23) continue;
            // The key is the row's id. Never rename one, as it lives in
            // saved weapons.
            AtkRow r = new()
            {
                Key = c[0], Trigger = c[1], Name = c[2], Family = c[3], Slot = c[4],
                Hands = c[5], HitHand = c[6], Donor = c[7],
                DonorStamina = F(c[8]), ChainLevels = (int)F(c[9]), Dmg = F(c[10]),
                StamRatio = F(c[11]), LastChain = F(c[12]), Stagger = F(c[13]),
                Force = F(c[14]), Range = F(c[15]), Angle = F(c[16]),
                HitS = c[17], NextS = F(c[18]), LockS = F(c[19]),
                Start = c[20], Leave = c[21],
                Linkable = c[22] == "Y", Verify = c[22] == "VERIFY"
            };
            // Non-positive multipliers become 1, so a blank cell leaves damage and stamina
            // unscaled rather than zeroed.
            if (r.StamRatio <= 0f) r.StamRatio = 1f;
            if (r.Dmg <= 0f) r.Dmg = 1f;
            if (r.LastChain <= 0f) r.LastChain = 1f;
            // Base rows listed in MirrorKeys carry their own key as BaseKey, so IsSlam and the
            // mirrored-join lookup treat base and copy alike.
            if (Array.IndexOf(MirrorKeys, r.Key) >= 0) r.BaseKey = r.Key;
            _byKey[r.Key] = r;
            // First row wins a trigger; later table rows on the same trigger are reachable by key
            // only.
            if (!_byTrigger.ContainsKey(r.Trigger)) _byTrigger[r.Trigger] = r;
            _all.Add(r);
        }
        // A left-hand copy of every mirrored swing.
        foreach (string k in MirrorKeys)
        {
            // A mirror key with no table row gets no copy.
            if (!_byKey.TryGetValue(k, out AtkRow b)) continue;
            AtkRow m = new()
            {
                Key = k + MirrorSuffix, Trigger = b.Trigger, Name = b.Name + " (left)",
                Family = b.Family, Slot = b.Slot,
                // A two-handed left-hand copy stays two-handed.
                Hands = b.Hands == "2H" ? "2H" : "1H-L",
                HitHand = b.HitHand.Contains("2H grip") ? "L" : FlipHand(b.HitHand),
                Donor = b.Donor, DonorStamina = b.DonorStamina,
                ChainLevels = b.ChainLevels, Dmg = b.Dmg, StamRatio = b.StamRatio,
                LastChain = b.LastChain, Stagger = b.Stagger, Force = b.Force,
                Range = b.Range, Angle = b.Angle, HitS = b.HitS, NextS = b.NextS, LockS = b.LockS,
                Start = FlipPose(b.Start), Leave = FlipPose(b.Leave),
                Linkable = b.Linkable, Verify = b.Verify, Mirrored = true, BaseKey = k
            };
            // Mirrored rows go into _byKey and _all only, keeping trigger lookups on the base row.
            _byKey[m.Key] = m; _all.Add(m);
        }

        // The timing joins. Mirrored joins reuse the base pair (handled in
        // Distance).
        _joins = new Dictionary<string, float>(StringComparer.Ordinal);
        // Each token is FROM>TO=seconds. Only the listed direction is stored, so "AX1>AX2" gives
        // no value for "AX2>AX1".
        foreach (string tok in ComboTable.Joins.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = tok.IndexOf('=');
            // A token with no '=' or with '=' first is ignored. A duplicate pair keeps the last
            // value.
            if (eq > 0) _joins[tok.Substring(0, eq)] = F(tok.Substring(eq + 1));
        }
        // Ensure finishes by trying Discover straight away. If the game is not ready, the retry
        // happens on the next access.
        Discover();
    }

    /// <summary>
    /// Turns an animation name into a short verb for discovered row names. The checks run in order
    /// and match substrings case-sensitively, so the longer names come first: "battleaxe_secondary"
    /// also contains "axe_secondary" and would otherwise read "overhead". An unmatched name gives
    /// "special" for a secondary and "swing" otherwise.
    /// </summary>
    private static string Verb(string anim, bool sec)
    {
        string a = anim ?? "";
        if (a.Contains("mace_secondary")) return "uppercut";
        if (a.Contains("sledge")) return "slam";
        if (a.Contains("atgeir_secondary")) return "spin";
        if (a.Contains("dualaxes_secondary")) return "whirl";
        if (a.Contains("dual_knives_secondary")) return "twin leap";
        if (a.Contains("greatsword_secondary")) return "heavy strike";
        if (a.Contains("battleaxe_secondary")) return "shove";
        if (a.Contains("knife_secondary")) return "leap stab";
        if (a.Contains("sword_secondary")) return "lunge";
        if (a.Contains("axe_secondary")) return "overhead";
        if (a.Contains("kick")) return "kick";
        if (a.Contains("scyth")) return "sweep";
        if (a.Contains("spear") || a.Contains("atgeir")) return "thrust";
        if (a.Contains("unarmed") || a.Contains("fist")) return "jab";
        if (a.Contains("stab")) return "stab";
        return sec ? "special" : "swing";
    }

    /// <summary>
    /// Accepts only horizontal, vertical or area attacks with an animation name. Any name
    /// containing one of the listed words, compared in lower case, is rejected, e.g. "Throw_Spear"
    /// fails on "throw"; "eat" counts only as a whole word between underscores, so "greatsword" passes.
    /// </summary>
    private static bool MeleeAttack(Attack a)
    {
        if (a == null || string.IsNullOrEmpty(a.m_attackAnimation)) return false;
        if (a.m_attackType != Attack.AttackType.Horizontal && a.m_attackType != Attack.AttackType.Vertical &&
            a.m_attackType != Attack.AttackType.Area) return false;
        string an = a.m_attackAnimation.ToLowerInvariant();
        foreach (string bad in new[] { "bow", "throw", "staff", "block", "crossbow", "fishing", "magic", "spell", "summon", "eat", "emote" })
            if (bad == "eat" ? an.Split('_').Contains(bad) : an.Contains(bad)) return false;
        return true;
    }

    /// <summary>Read every melee weapon from the game (ObjectDB) and add a
    /// row for any swing not already in the table, if the player's Animator
    /// has its trigger. Rows from the table keep their values. Runs once
    /// ObjectDB and the local player exist.</summary>
    private static void Discover()
    {
        // Waits until the item list is filled and the local player exists, because triggers are
        // read from the player's Animator. Until then it returns without setting _discovered.
        if (_discovered || ObjectDB.instance == null || ObjectDB.instance.m_items == null ||
            ObjectDB.instance.m_items.Count == 0 || Player.m_localPlayer == null) return;
        _discovered = true;
        try
        {
            Animator anim = Player.m_localPlayer.GetComponentInChildren<Animator>();
            // Trigger parameters of the player's Animator. A discovered swing is only added if its
            // trigger is among them; with no Animator, every new trigger is skipped.
            var playerTriggers = new HashSet<string>(StringComparer.Ordinal);
            if (anim != null)
                foreach (AnimatorControllerParameter p in anim.parameters)
                    if (p.type == AnimatorControllerParameterType.Trigger) playerTriggers.Add(p.name);

            // Groups every candidate (weapon, secondary?) by the trigger it would fire.
            // triggerOrder keeps the first-seen order so rows are added in a stable sequence.
            var byTrigger = new Dictionary<string, List<KeyValuePair<ItemDrop, bool>>>(StringComparer.Ordinal);
            var triggerOrder = new List<string>();
            foreach (GameObject o in ObjectDB.instance.m_items)
            {
                ItemDrop drop = o != null ? o.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData s = drop?.m_itemData?.m_shared;
                if (s == null) continue;
                bool? vanilla = VgHooks.IsVanillaItem?.Invoke(o.name);
                // The hook decides when it is set and returns a value. Otherwise the item is
                // skipped if its instance id is negative.
                bool unverifiable = vanilla.HasValue ? !vanilla.Value : o.GetInstanceID() < 0;
                if (unverifiable) continue;
                switch (s.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                    case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    case ItemDrop.ItemData.ItemType.Torch:
                    // Only weapon, torch and tool items are read. Everything else moves to the
                    // next item.
                    case ItemDrop.ItemData.ItemType.Tool: break;
                    default: continue;
                }
                // Build tools share a SkillType with the weapon they mimic.
                if (s.m_buildPieces != null) continue;
                // Prefab names containing "cheat" or "debug" in any case are ignored.
                if (o.name.IndexOf("cheat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    o.name.IndexOf("debug", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // Ranged and magic skills have no melee swing.
                switch (s.m_skillType)
                {
                    case Skills.SkillType.Bows:
                    case Skills.SkillType.Crossbows:
                    case Skills.SkillType.ElementalMagic:
                    case Skills.SkillType.BloodMagic: continue;
                }
                foreach (bool sec in new[] { false, true })
                {
                    // Both attacks of each weapon are examined; an attack that fails MeleeAttack
                    // is left out.
                    Attack a = sec ? s.m_secondaryAttack : s.m_attack;
                    if (!MeleeAttack(a)) continue;
                    var triggers = new List<string>();
                    // A chained primary fires one trigger per level, and a secondary or single
                    // primary with random variants fires one per variant, each named animation
                    // plus index. For example, three levels on "anim" give "anim0", "anim1",
                    // "anim2". Otherwise the bare animation name is the trigger.
                    int chain = !sec && a.m_attackChainLevels > 1 ? a.m_attackChainLevels
                              : a.m_attackRandomAnimations > 1 ? a.m_attackRandomAnimations : 0;
                    if (chain > 1)
                        for (int i = 0; i < chain; i++)
                            triggers.Add(a.m_attackAnimation + i);
                    else triggers.Add(a.m_attackAnimation);
                    foreach (string tr in triggers)
                    {
                        if (!byTrigger.TryGetValue(tr, out List<KeyValuePair<ItemDrop, bool>> lst))
                        {
                            byTrigger[tr] = lst = new List<KeyValuePair<ItemDrop, bool>>();
                            triggerOrder.Add(tr);
                        }
                        lst.Add(new KeyValuePair<ItemDrop, bool>(drop, sec));
                    }
                }
            }

            // Picks one donor weapon per trigger to supply the row's numbers.
            foreach (string tr in triggerOrder)
            {
                List<KeyValuePair<ItemDrop, bool>> donors = byTrigger[tr];
                var donor = donors[0];
                // A listed preferred donor wins by position. With none listed, the highest total
                // damage wins, and ties keep the first weapon found because OrderByDescending is
                // stable.
                int best = int.MaxValue;
                foreach (var kv in donors)
                {
                    int i = Array.IndexOf(PreferredDonors, kv.Key.gameObject.name);
                    if (i >= 0 && i < best) { best = i; donor = kv; }
                }
                if (best == int.MaxValue)
                    donor = donors.OrderByDescending(kv => kv.Key.m_itemData.m_shared.m_damages.GetTotalDamage()).First();
                ItemDrop drop = donor.Key;
                bool sec = donor.Value;
                ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
                Attack a = sec ? s.m_secondaryAttack : s.m_attack;
                string name = Localization.instance != null ? Localization.instance.Localize(s.m_name) : drop.gameObject.name;
                string verb = Verb(a.m_attackAnimation, sec);

                // A trigger already covered by the table keeps the table's numbers. Only
                // secondaries taken from a donor and SL1 get the localized weapon name and verb
                // put in front, and their mirrored copy is renamed to match.
                if (_byTrigger.TryGetValue(tr, out AtkRow existing))
                {
                    // The table's values stay; only the weapon's real name
                    // is put in front of the row's own description.
                    if (existing.FromDonorSecondary || existing.Key == "SL1")
                    {
                        existing.Name = name + " " + verb + " (" + existing.Name + ")";
                        if (_byKey.TryGetValue(existing.Key + MirrorSuffix, out AtkRow mirror))
                            mirror.Name = existing.Name + " (left)";
                    }
                    continue;
                }
                // Without a matching Animator trigger the swing could not play, so it is logged
                // and counted instead of added.
                if (!playerTriggers.Contains(tr))
                {
                    DiscoverSkipped++;
                    DiscoverLog.Add("skip " + tr + " (no Animator trigger) from " + drop.gameObject.name);
                    continue;
                }
                // Discovered secondaries never chain. A primary keeps the game's chain level
                // count, or 0 when it has at most one level.
                int chainOutput = !sec && a.m_attackChainLevels > 1
                    ? a.m_attackChainLevels
                    : 0;
                // The trigger's index suffix becomes a 1-based number in the name, e.g. trigger
                // "anim1" on animation "anim" adds " 2". A bare trigger adds nothing.
                string chainText = tr.Length > a.m_attackAnimation.Length
                    ? " " + (int.Parse(tr.Substring(a.m_attackAnimation.Length)) + 1)
                    : "";
                // The family comes from the weapon's primary animation first, so a secondary swing
                // is grouped with its weapon. The raw animation name is used when neither
                // animation maps to a family.
                string fam = FamilyOfAnim(s.m_attack?.m_attackAnimation) ?? FamilyOfAnim(a.m_attackAnimation) ?? a.m_attackAnimation;
                bool twoH = s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                             s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
                bool dual = fam == "dual_axes" || fam == "dual_knives";
                bool fist = s.m_skillType == Skills.SkillType.Unarmed;
                // Stamina ratio vs the weapon's own primary swing.
                float pbase = s.m_attack != null && s.m_attack.m_attackStamina > 0f ? s.m_attack.m_attackStamina : a.m_attackStamina;
                var row = new AtkRow
                {
                    Key = "G_" + tr, Trigger = tr, Name = name + " " + verb + chainText, Family = fam,
                    Slot = sec ? "S" : "P", Hands = dual ? "DUAL" : fist ? "FIST" : twoH ? "2H" : "1H-R",
                    HitHand = dual || fist ? "R+L" : twoH ? "BOTH (2H grip)" : "R", Donor = drop.gameObject.name,
                    DonorStamina = a.m_attackStamina,
                    ChainLevels = chainOutput,
                    Dmg = a.m_damageMultiplier > 0f ? a.m_damageMultiplier : 1f,
                    StamRatio = sec && pbase > 0f ? Mathf.Max(0.25f, a.m_attackStamina / pbase) : 1f,
                    LastChain = a.m_lastChainDamageMultiplier > 0f ? a.m_lastChainDamageMultiplier : 1f,
                    Stagger = a.m_staggerMultiplier, Force = a.m_forceMultiplier,
                    Range = a.m_attackRange, Angle = a.m_attackAngle,
                    // Defaults: a mid-swing hit and a neutral start and end pose.
                    HitS = "0.5", NextS = 0.8f, LockS = 1f, Start = "C-mid", Leave = "C-mid", Linkable = true
                };
                // Discovered rows are keyed "G_" plus the trigger. They get no mirrored copy.
                _byKey[row.Key] = row; _byTrigger[tr] = row; _all.Add(row);
                DiscoveredRows++;
                DiscoverLog.Add("add " + row.Key + " '" + row.Name + "' " + fam + " " + row.Slot + " from " + drop.gameObject.name);
            }
            CombatPlugin.Log.LogInfo("Combo attacks from the game: " + DiscoveredRows +
                " new rows, " + DiscoverSkipped + " skipped (no trigger), " + _all.Count + " rows in total.");
        }
        catch (Exception ex) { CombatPlugin.Log.LogWarning("Combo attack discovery failed: " + ex.Message); }
    }

    /// <summary>Rows that end on a ground slam: the slam keys (and their
    /// mirrored copies) and every sledge swing.</summary>
    internal static bool IsSlam(AtkRow r)
    {
        // Mirrored copies resolve through BaseKey, so "SW3m" counts as a slam like "SW3". Any row
        // of the sledge family counts too.
        return r != null && (SlamKeys.Contains(r.BaseKey ?? r.Key) || r.Family == "sledge");
    }
    internal static readonly HashSet<string> SlamKeys = new(StringComparer.Ordinal)
        { "SL1", "SW3", "AX3", "GS3", "MAs", "AXs", "GSs", "DAs" };

    /// <summary>The menu group of a row: swords and maces share one, every
    /// other family is its own.</summary>
    internal static string GroupOf(AtkRow r)
    {
        // A null row maps to "", which GroupLabel shows as "Other".
        return r == null ? "" : (r.Family == "sword" || r.Family == "mace") ? "sword_mace" : r.Family;
    }
    internal static string GroupLabel(string g)
    {
        if (g == "sword_mace") return "Sword / mace";
        if (g == "dual_knives") return "Twin knives";
        if (g == "dual_axes") return "Twin axes";
        if (g == "fists") return "Fists / claws";
        if (g == "") return "Other";
        // Other groups are title-cased with underscores as spaces, e.g. "battleaxe" shows as
        // "Battleaxe".
        return char.ToUpperInvariant(g[0]) + g.Substring(1).Replace('_', ' ');
    }

    internal static string FlipHand(string h)
    {
        string v = h ?? "R";
        // Swaps the single-hand labels and the two "/" orders. A null label is read as "R" and
        // gives "L". Any other label, such as "R+L", is returned unchanged.
        return v == "R" ? "L" : v == "L" ? "R" : v == "L/R" ? "R/L" : v == "R/L" ? "L/R" : h;
    }
    internal static string FlipPose(string p)
    {
        if (string.IsNullOrEmpty(p)) return p;
        // Swaps a leading R or L and keeps the rest of the label. Labels starting with anything
        // else, and null or empty ones, come back unchanged.
        return p.StartsWith("R") ? "L" + p.Substring(1) : p.StartsWith("L") ? "R" + p.Substring(1) : p;
    }
    /// <summary>
    /// Rotating key for a single weapon's swing at chain position i. Axes and knives cycle 1–3,
    /// e.g. axe at i = 2 gives "AX3". Spear always gives "SP1". Every other family, sword_mace
    /// included, cycles the "SW" keys.
    /// </summary>
    internal static string SingleKey(string family, int i)
    {
        switch (family)
        {
            case "axe": return "AX" + (i % 3 + 1);
            case "knife": return "KN" + (i % 3 + 1);
            case "spear": return "SP1";
            default: return "SW" + (i % 3 + 1);
        }
    }

    /// <summary>The menu family for a single (or masterwork) weapon, or
    /// null if the weapon's animations don't belong to one.</summary>
    internal static string SingleFamily(ItemDrop.ItemData it)
    {
        string f = OwnFamily(it);
        // Restricts OwnFamily to the four one-handed families offered for single weapons.
        // Two-handed and special families give null.
        return f == "sword_mace" || f == "axe" || f == "knife" || f == "spear" ? f : null;
    }

    /// <summary>The menu family of one dual-pair half; a knife longer
    /// than 1 m, or a half with no family, counts as sword / mace.</summary>
    internal static string HalfFamily(ItemDrop.ItemData it)
    {
        string f = it != null ? SingleFamily(it) : null;
        // A knife-family half measured longer than 1 m is reclassed. Any half without a
        // single-weapon family, a null half included, falls back to sword / mace.
        if (f == "knife" && LengthOf(it) > 1f) f = null;
        return f ?? "sword_mace";
    }

    /// <summary>The heavy swing of one dual-pair half, or the axe (else
    /// sword) secondary when it has none of its own.</summary>
    internal static string HalfSecondary(ItemDrop.ItemData it)
    {
        string s = it != null ? SingleSecondary(it) : null;
        // A knife heavy is refused for a half over 1 m. The fallback then follows HalfFamily,
        // which has already turned that long knife into sword / mace, so it becomes "SWs".
        if (s == "KNs" && LengthOf(it) > 1f) s = null;
        return s ?? (HalfFamily(it) == "axe" ? "AXs" : "SWs");
    }

    /// <summary>
    /// Each accessor runs Ensure first, so the first touch builds the table and later ones can
    /// still trigger discovery. Lookups on a null or unknown key or trigger return null.
    /// </summary>
    internal static IReadOnlyList<AtkRow> All { get { Ensure(); return _all; } }
    internal static AtkRow Row(string key) { Ensure(); return key != null && _byKey.TryGetValue(key, out AtkRow r) ? r : null; }
    internal static AtkRow RowByTrigger(string trigger) { Ensure(); return trigger != null && _byTrigger.TryGetValue(trigger, out AtkRow r) ? r : null; }

    /// <summary>The combo weapon family a weapon's primary attack animation
    /// belongs to, or null if it has none.</summary>
    internal static string FamilyOfAnim(string anim)
    {
        string a = anim ?? "";
        // Exact, case-sensitive match on the primary animation name. A variant or chained trigger
        // such as "swing_axe0" maps to nothing.
        switch (a)
        {
            case "swing_longsword": return "sword_mace";
            case "swing_axe": return "axe";
            case "knife_stab": return "knife";
            case "spear_poke": return "spear";
            case "dual_knives": return "dual_knives";
            case "dualaxes": return "dual_axes";
            case "greatsword": return "greatsword";
            case "battleaxe_attack": return "battleaxe";
            case "atgeir_attack": return "atgeir";
            case "swing_sledge": return "sledge";
            case "scything": return "scythe";
            case "swing_pickaxe": return "pickaxe";
            case "unarmed_attack": return "fists";
            default: return null;
        }
    }

    private static Attack Prim(ItemDrop.ItemData it) => it?.m_shared?.m_attack;
    private static Attack Sec(ItemDrop.ItemData it) => it?.m_shared?.m_secondaryAttack;

    /// <summary>The combo family a weapon's OWN primary animation belongs
    /// to, or null if that animation isn't one of the combo families.</summary>
    internal static string OwnFamily(ItemDrop.ItemData it) => FamilyOfAnim(Prim(it)?.m_attackAnimation);

    /// <summary>What kind of weapon this is, or None if it can't use the
    /// combo editor at all.</summary>
    internal static WClass ClassOf(ItemDrop.ItemData it)
    {
        // A weapon without shared data has no class. Pairs are classed before anything else, so a
        // pair never reaches the family checks.
        if (it?.m_shared == null) return WClass.None;
        if (ValheimArmory.Duals.PairCore.IsPair(it)) return WClass.Pair;
        ItemDrop.ItemData.SharedData s = it.m_shared;
        string f = OwnFamily(it);
        if (f == null) return WClass.None;
        // A pickaxe-skill weapon is only usable when its primary animation is the pickaxe swing.
        if (s.m_skillType == Skills.SkillType.Pickaxes)
            return f == "pickaxe" ? WClass.Pick : WClass.None;
        // Torches count as one-handed. A TwoHandedWeaponLeft item counts as neither one- nor
        // two-handed, so most families then give None.
        bool one = s.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon || s.m_itemType == ItemDrop.ItemData.ItemType.Torch;
        bool two = s.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        switch (f)
        {
            case "spear": return one ? WClass.Spear : WClass.None;
            case "fists": return WClass.Fists;
            case "atgeir": return two ? WClass.Atgeir : WClass.None;
            case "sledge": return two ? WClass.Sledge : WClass.None;
            case "greatsword":
            case "battleaxe":
            case "scythe":
                return two ? WClass.TwoHandBlade : WClass.None;
            case "sword_mace":
            case "axe":
            case "knife":
                if (one) return WClass.OneHand;
                // A two-handed weapon with a one-handed family animation is treated as a
                // two-handed blade only under the sword or axe skill.
                if (two &&
                    (s.m_skillType == Skills.SkillType.Swords || s.m_skillType == Skills.SkillType.Axes))
                    return WClass.TwoHandBlade;
                return WClass.None;
        }
        return WClass.None;
    }

    internal static bool Editable(ItemDrop.ItemData it)
    {
        // Editable needs both a combo class and a primary chain whose every step has a row.
        return ClassOf(it) != WClass.None && DefaultChain(it, false) != null;
    }

    /// <summary>The weapon's own swing as a chain of rows, or null if a
    /// step of it has no row.</summary>
    internal static List<string> DefaultChain(ItemDrop.ItemData it, bool secondary)
    {
        Ensure();
        if (it == null) return null;
        if (ValheimArmory.Duals.PairCore.IsPair(it))
        {
            // A scythelike pair cycles its halves' own swings.
            ValheimArmory.Duals.PairStyle st = ValheimArmory.Duals.PairCore.StyleOf(it);
            // Scythe-style pairs use their halves' swings. Knife and axe pairs get fixed chains:
            // three DK or four DA rows, or a single DKs / DAs heavy.
            if (st == ValheimArmory.Duals.PairStyle.Scythe) return SwingsDefault(it, secondary);
            bool knives = st == ValheimArmory.Duals.PairStyle.Knives;
            if (secondary) return new List<string> { knives ? "DKs" : "DAs" };
            return knives ? new List<string> { "DK1", "DK2", "DK3" } : new List<string> { "DA1", "DA2", "DA3", "DA4" };
        }
        Attack attack = secondary ? Sec(it) : Prim(it);
        if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return null;
        var keys = new List<string>();
        // A chained primary looks up one row per level trigger (animation plus index). One missing
        // level rejects the whole chain rather than returning part of it.
        if (!secondary && attack.m_attackChainLevels > 1)
            for (int i = 0; i < attack.m_attackChainLevels; i++)
            {
                AtkRow rr = RowByTrigger(attack.m_attackAnimation + i);
                if (rr == null) return null;
                keys.Add(rr.Key);
            }
        else
        {
            AtkRow r = RowByTrigger(attack.m_attackAnimation);
            if (r == null) return null;
            // A secondary must resolve to a secondary row, or to SL1. A primary row found on the
            // secondary trigger gives null.
            if (secondary && !r.IsSecondary && r.Key != "SL1") return null;
            keys.Add(r.Key);
        }
        return keys;
    }

    /// <summary>The default chain of a dual pair: the halves' own swings,
    /// handed off right, left, right, left. Pair secondaries are one swing
    /// per half; a scythelike pair cycles its own sweep.</summary>
    internal static List<string> SwingsDefault(ItemDrop.ItemData pair, bool secondary)
    {
        ValheimArmory.Duals.PairInfo pi = ValheimArmory.Duals.PairCore.Get(pair);
        // A scythe pair's primary is just its sweep.
        if (!secondary && ValheimArmory.Duals.PairCore.IsScythePair(pair))
            return new List<string> { "SC1" };
        string R = HalfFamily(pi?.RI), L = HalfFamily(pi?.LI);
        if (secondary)
            return new List<string> { HalfSecondary(pi?.RI), HalfSecondary(pi?.LI) + MirrorSuffix };
        // Alternates the halves across four links. With an axe on the right and a knife on the
        // left this gives ["AX1", "KN2m", "AX3", "KN1m"]. A missing half counts as sword / mace.
        return new List<string> { SingleKey(R, 0), SingleKey(L, 1) + MirrorSuffix, SingleKey(R, 2), SingleKey(L, 0) + MirrorSuffix };
    }

    /// <summary>Heavy swing of a single (or masterwork) weapon: only keys
    /// that run that weapon's own game swing, or null.</summary>
    internal static string SingleSecondary(ItemDrop.ItemData it)
    {
        Attack sec = Sec(it);
        AtkRow r = sec != null ? RowByTrigger(sec.m_attackAnimation) : null;
        // Only the four one-handed heavy keys are accepted. Any other row on the secondary trigger
        // gives null.
        return r != null && (r.Key == "SWs" || r.Key == "AXs" || r.Key == "MAs" || r.Key == "KNs") ? r.Key : null;
    }

    internal static int VanillaLen(ItemDrop.ItemData it)
    {
        // Never below 1, even when the weapon has no default chain.
        return Math.Max(1, DefaultChain(it, false)?.Count ?? 1);
    }

    /// <summary>
    /// Measured lengths by prefab name. Only successful measurements are stored.
    /// </summary>
    private static readonly Dictionary<string, float> _len = new(StringComparer.Ordinal);

    /// <summary>The longest extent of the meshes under the weapon's "attach"
    /// nodes, measured once per prefab; 1 m if none is found.</summary>
    internal static float LengthOf(ItemDrop.ItemData it)
    {
        // No drop prefab means the 1 m default.
        GameObject p = it?.m_dropPrefab;
        if (p == null) return 1f;
        if (_len.TryGetValue(p.name, out float v)) return v;
        v = 1f; bool found = false;
        try
        {
            foreach (Transform t in p.GetComponentsInChildren<Transform>(true))
            {
                // Only transforms named exactly "attach" are measured; every one found counts.
                if (t.name != "attach") continue;
                bool any = false; Bounds b = default;
                foreach (MeshFilter mf in t.GetComponentsInChildren<MeshFilter>(true))
                {
                    Renderer r = mf.GetComponent<Renderer>();
                    // Meshes without a renderer, or with a disabled one, are skipped.
                    if (!mf.sharedMesh || r == null || !r.enabled) continue;
                    Bounds lb = mf.sharedMesh.bounds;
                    // Takes each mesh's bounds corner into the attach node's space, so the length
                    // is measured along the node's own axes whatever the mesh's rotation or scale.
                    Matrix4x4 m = t.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                    for (int i = 0; i < 8; i++)
                    {
                        // Bits 0, 1 and 2 of i pick the minus or plus side on x, y and z, covering
                        // all eight corners of the local bounds.
                        Vector3 c = lb.center + Vector3.Scale(lb.extents,
                            new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 q = m.MultiplyPoint3x4(c);
                        if (!any) { b = new Bounds(q, Vector3.zero); any = true; } else b.Encapsulate(q);
                    }
                }
                if (any)
                {
                    // The longest side of the combined box is the length. With several attach
                    // nodes, the largest wins.
                    float L = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
                    if (!found || L > v) { v = L; found = true; }
                }
            }
        }
        catch { }
        // A miss is not cached, so it is measured again and counted again on the next call.
        if (found) _len[p.name] = v;
        else LengthMisses++;
        return v;
    }

    private static float Skill(Player p, ItemDrop.ItemData it)
    {
        // A missing player or shared data gives skill level 0.
        return p != null && it?.m_shared != null ? p.GetSkills().GetSkillLevel(it.m_shared.m_skillType) : 0f;
    }

    private static string SkillName(ItemDrop.ItemData it)
    {
        return it?.m_shared == null ? "skill" : it.m_shared.m_skillType.ToString();
    }

    private static void Add(List<ComboEntry> l, ItemDrop.ItemData it, Player p, string key, int unlock)
    {
        AtkRow r = Row(key);
        if (r == null) return;
        // Rows not marked linkable are offered only when marked for verification and the kick
        // display setting exists and is on.
        if (!r.Linkable && (!r.Verify || ComboRuntime.ShowKick == null || !ComboRuntime.ShowKick.Value)) return;
        // A row already listed is never added twice, so the first call fixes its place and lock
        // state. Calling Add again with the same key has no effect.
        if (l.Any(e => e.Row == r)) return;
        // Locking applies only while unlocks are active and a player is given. A locked entry
        // carries the text explaining what unlocks it.
        bool locked = AttackUnlocks.Active && p != null && !AttackUnlocks.Usable(p, it, r);
        l.Add(new ComboEntry { Row = r, Locked = locked, Unlock = locked ? AttackUnlocks.LockText(p, it, r) : null });
    }
    private static void AddFamily(List<ComboEntry> l, ItemDrop.ItemData it, Player p, string family, string slotKind, int unlock)
    {
        foreach (AtkRow r in All)
            if (!r.Mirrored && r.Family == family && (slotKind == "P" ? r.IsPrimary && r.Slot != "S" : r.Slot == "S"))
                Add(l, it, p, r.Key, unlock);
    }

    /// <summary>Every attack this weapon may chain, in menu order: its own
    /// options first, then the rest, grouped by family.</summary>
    internal static List<ComboEntry> Options(ItemDrop.ItemData it, bool secondary, Player p)
    {
        List<ComboEntry> own = OptionsFor(it, false, p);
        List<ComboEntry> sec = OptionsFor(it, true, p);
        // No options for the requested slot yields an empty menu. The exception is a secondary
        // while unlocks are active and the weapon is a pick or has a secondary on its unlock
        // track.
        if ((secondary ? sec : own).Count == 0 && (!secondary || !AttackUnlocks.Active ||
            (ClassOf(it) != WClass.Pick && !HasTrackSecondary(it)))) return new List<ComboEntry>();
        var d = new List<ComboEntry>();
        // Merges both slots' options. When a row appears twice, an unlocked entry replaces a
        // locked one in the earlier position.
        foreach (ComboEntry e in own.Concat(sec))
        {
            ComboEntry dup = d.FirstOrDefault(x => x.Row == e.Row);
            if (dup == null) d.Add(e);
            else if (dup.Locked && !e.Locked) d[d.IndexOf(dup)] = e;
        }

        bool pair = ValheimArmory.Duals.PairCore.IsPair(it);
        // Every other catalogue row is appended after the weapon's own, through the same Add
        // filters. Only pairs may also list mirrored rows.
        foreach (AtkRow r in All) if (pair || !r.Mirrored) Add(d, it, p, r.Key, 0);

        // One grouped family order.
        var gsrc = new List<string>();
        // Seed group order: the weapon's own families first (for a pair, right half, left half,
        // then its dual style; a scythe pair adds none), then sledge for clubs, then every entry's
        // group in list order.
        if (pair)
        {
            ValheimArmory.Duals.PairInfo pi = ValheimArmory.Duals.PairCore.Get(it);
            gsrc.Add(HalfFamily(pi?.RI));
            gsrc.Add(HalfFamily(pi?.LI));
            gsrc.Add(ValheimArmory.Duals.PairCore.StyleOf(it) ==
                ValheimArmory.Duals.PairStyle.Knives ? "dual_knives" :
                ValheimArmory.Duals.PairCore.StyleOf(it) ==
                ValheimArmory.Duals.PairStyle.Scythe ? null : "dual_axes");
        }
        else gsrc.Add(OwnFamily(it));
        if (it.m_shared.m_skillType == Skills.SkillType.Clubs) gsrc.Add("sledge");
        foreach (ComboEntry e in d) gsrc.Add(GroupOf(e.Row));
        // Distinct keeps first appearances, so the seeded families come first. Every entry's group
        // is in the list, so none sort to the end by a missing index.
        var ord = gsrc.Where(g => g != null).Distinct().ToList();
        // Sort by group, then non-secondary moves before secondary ones, then original position to
        // keep the rest of the order stable.
        return d.Select((e, i) => new { e, i })
                .OrderBy(x => ord.IndexOf(GroupOf(x.e.Row))).ThenBy(x => x.e.SecMove ? 1 : 0).ThenBy(x => x.i)
                .Select(x => x.e).ToList();
    }

    private static List<ComboEntry> OptionsFor(ItemDrop.ItemData it, bool secondary, Player p)
    {
        Ensure();
        var l = new List<ComboEntry>();
        WClass c = ClassOf(it);
        if (c == WClass.None) return l;
        string fam = OwnFamily(it);
        // The weapon's own secondary key, if any, is put first in secondary lists.
        List<string> d = DefaultChain(it, true);
        string own = d != null && d.Count > 0 ? d[0] : null;
        // Blades up to 1 m count as short, and unmeasured weapons default to exactly 1 m. Longer
        // ones get knife warnings.
        bool single = LengthOf(it) <= 1f;
        Skills.SkillType sk = it.m_shared.m_skillType;
        switch (c)
        {
            case WClass.Pair:
                if (!secondary)
                    foreach (string k in new[] { "DK1", "DK2", "DK3", "DA1", "DA2", "DA3", "DA4" })
                        Add(l, it, p, k, 0);
                else { Add(l, it, p, "DKs", 0); Add(l, it, p, "DAs", 0); }
                // Dual-knife entries are flagged when either half is over 1 m, but stay offered.
                if (ValheimArmory.Duals.DualPairs.LongestHalf(it) > 1f)
                    foreach (ComboEntry e in l)
                        if (e.Row.Family == "dual_knives") e.Warn = "a half is over 1.0 m";
                PairSingles(l, it, p, secondary);
                break;
            case WClass.OneHand:
                if (!secondary)
                {
                    AddFamily(l, it, p, fam, "P", 0);
                    // Clubs get the slam and pick enders right after their own family. The Heavy
                    // call at the end is then a no-op, because Add ignores rows already listed.
                    if (sk == Skills.SkillType.Clubs) Heavy(l, it, p);
                    // Other one-handed families follow the weapon's own, in this fixed order.
                    foreach (string f in new[] { "sword_mace", "axe", "knife", "spear" })
                        if (f != fam) AddFamily(l, it, p, f, "P", 0);
                    Heavy(l, it, p);
                }
                else
                {
                    if (own != null) Add(l, it, p, own, 0);
                    // The own heavy comes first, then the remaining one-handed heavies in fixed
                    // order.
                    foreach (string k in new[] { "SWs", "AXs", "MAs", "KNs" })
                        if (k != own) Add(l, it, p, k, 0);
                }
                if (!single)
                    foreach (ComboEntry e in l)
                        if (e.Row.Family == "knife") e.Warn = "blade over 1.0 m";
                break;
            case WClass.Pick:
                if (!secondary)
                {
                    Add(l, it, p, "PK1", 0);
                    AddFamily(l, it, p, "sword_mace", "P", 0);
                    AddFamily(l, it, p, "axe", "P", 0);
                    Add(l, it, p, "SL1", 0);
                }
                else if (own != null)
                {
                    Add(l, it, p, own, 0);
                    foreach (string k in new[] { "SWs", "AXs", "MAs", "SL1" })
                        Add(l, it, p, k, 0);
                }
                break;
            case WClass.Spear:
                if (!secondary) { Add(l, it, p, "SP1", 0); AddFamily(l, it, p, "sword_mace", "P", 0); Heavy(l, it, p); }
                break;
            case WClass.TwoHandBlade:
                if (!secondary)
                {
                    AddFamily(l, it, p, fam, "P", 0);
                    foreach (string f in new[] { "greatsword", "battleaxe" })
                        if (f != fam) AddFamily(l, it, p, f, "P", 0);
                    // A two-handed sword or axe that uses a different animation family also gets
                    // its skill's one-handed swings. Axe-skill weapons also get the scythe sweep.
                    if (sk == Skills.SkillType.Swords && fam != "sword_mace") AddFamily(l, it, p, "sword_mace", "P", 0);
                    if (sk == Skills.SkillType.Axes && fam != "axe") AddFamily(l, it, p, "axe", "P", 0);
                    if (sk == Skills.SkillType.Axes) Add(l, it, p, "SC1", 0);
                    Heavy(l, it, p);
                }
                else
                {
                    if (own != null) Add(l, it, p, own, 0);
                    foreach (string k in new[] { "GSs", "BAs", "SL1", "ATs" })
                        if (k != own) Add(l, it, p, k, 0);
                }
                break;
            case WClass.Atgeir:
                if (!secondary) { AddFamily(l, it, p, "atgeir", "P", 0); AddFamily(l, it, p, "greatsword", "P", 0); Heavy(l, it, p); }
                else Add(l, it, p, own ?? "ATs", 0);
                break;
            case WClass.Sledge:
                if (!secondary) { Add(l, it, p, "SL1", 0); AddFamily(l, it, p, "battleaxe", "P", 0); Heavy(l, it, p); }
                else
                {
                    if (own != null) Add(l, it, p, own, 0);
                    Add(l, it, p, "SL1", 0); Add(l, it, p, "BAs", 0);
                }
                break;
            case WClass.Fists:
                if (!secondary) AddFamily(l, it, p, "fists", "P", 0);
                else if (own != null) Add(l, it, p, own, 0);
                break;
        }
        return l;
    }

    /// <summary>The slam and pickaxe enders.</summary>
    private static void Heavy(List<ComboEntry> l, ItemDrop.ItemData it, Player p)
    {
        // Slam first, then pickaxe ender. Both go through Add, so repeated calls add nothing new.
        Add(l, it, p, "SL1", 0);
        Add(l, it, p, "PK1", 0);
    }

    /// <summary>The single-weapon swings for a pair's halves, right and
    /// left.</summary>
    private static void PairSingles(List<ComboEntry> l, ItemDrop.ItemData it, Player p, bool secondary)
    {
        ValheimArmory.Duals.PairInfo pi = ValheimArmory.Duals.PairCore.Get(it);
        // Both halves must be present, or no single-weapon swings are added.
        if (pi?.RI == null || pi.LI == null) return;
        string R = HalfFamily(pi.RI), L = HalfFamily(pi.LI);
        string Rs = HalfSecondary(pi.RI), Ls = HalfSecondary(pi.LI);
        // From the measured length of each half.
        float Rl = LengthOf(pi.RI), Ll = LengthOf(pi.LI);
        if (!secondary)
        {
            // For each family in this order, right-hand rows come before their mirrored copies.
            // Donor-secondary rows are kept out of the primary list.
            foreach (string fam in new[] { "sword_mace", "axe", "knife", "spear", "sledge", "pickaxe" })
                foreach (bool m in new[] { false, true })
                    foreach (AtkRow r in All)
                        if (r.Single && r.Family == fam && r.IsPrimary && !r.FromDonorSecondary && r.Mirrored == m)
                        {
                            Add(l, it, p, r.Key, 0);
                            // A knife row is flagged when the hand it plays on holds a half over 1
                            // m: the left half for mirrored rows, the right for the rest.
                            if (fam == "knife" && (m ? Ll : Rl) > 1f)
                            {
                                ComboEntry entry = l.FirstOrDefault(x => x.Row == r);
                                if (entry != null) entry.Warn = "a half is over 1.0 m";
                            }
                        }
            return;
        }
        foreach (string k in new[] { "SWs", "AXs", "MAs", "KNs" })
            foreach (bool m in new[] { false, true })
            {
                // Each heavy is offered for the right hand, then for the left as its mirrored key.
                Add(l, it, p, m ? k + MirrorSuffix : k, 0);
                if (k == "KNs" && (m ? Ll : Rl) > 1f)
                {
                    // Checks the last entry so the warning lands on the KNs entry just added. The
                    // BaseKey test stops it landing on another row when that Add was skipped.
                    ComboEntry last = l.LastOrDefault();
                    if (last != null && last.Row.BaseKey == "KNs") last.Warn = "a half is over 1.0 m";
                }
            }
    }

    /// <summary>A pose label as a point: side from its R/L start, height
    /// from its low/high end.</summary>
    private static Vector2 Pose(string pose)
    {
        // Side is +1 for a label starting R, -1 for L, else 0. Height is -1 for one ending "low",
        // +1 for "high", else 0. So "C-mid" and an empty label both sit at the origin.
        if (string.IsNullOrEmpty(pose)) return Vector2.zero;
        float x = pose.StartsWith("R") ? 1f : pose.StartsWith("L") ? -1f : 0f;
        float y = pose.EndsWith("low") ? -1f : pose.EndsWith("high") ? 1f : 0f;
        return new Vector2(x, y);
    }

    /// <summary>Gap between two swings: the measured join if there is one
    /// (mirrored pairs reuse their base pair), else an estimate from how far
    /// the body moves between the one's end pose and the other's start.</summary>
    internal static float Distance(AtkRow a, AtkRow b, out bool estimated)
    {
        Ensure();
        estimated = false;
        if (a == null || b == null) return 0f;
        // Measured joins are looked up only in the stored direction.
        if (_joins.TryGetValue(a.Key + ">" + b.Key, out float v)) return v;
        // Only a pair where both rows are mirrored borrows the base pair's join. A mixed pair
        // falls through to the estimate.
        if (a.Mirrored && b.Mirrored && _joins.TryGetValue(a.BaseKey + ">" + b.BaseKey, out v)) return v;
        estimated = true;
        Vector2 l = Pose(a.Leave), s = Pose(b.Start);
        // Estimate is 0.15 plus 0.55 per unit of pose distance. An end and start both at "C-mid"
        // give 0.15. An end labelled R…high against a start labelled L…low are about 2.83 apart
        // and give about 1.71.
        return 0.15f + 0.55f * Vector2.Distance(l, s);
    }
    /// <summary>
    /// Up to 0.5 grades A, up to 1 grades B, up to 1.45 grades C, and anything longer "!". For
    /// example, SW1&gt;KN2 at 0.71 is B and SW2&gt;SW3 at 2.27 is "!".
    /// </summary>
    internal static string Grade(float d) => d <= 0.5f ? "A" : d <= 1f ? "B" : d <= 1.45f ? "C" : "!";
    /// <summary>
    /// Crossfade time rises 0.15 per unit of gap from a 0.10 base, clamped to 0.10–0.35. A gap of
    /// 1.39 gives about 0.31, and 2.27 would give 0.44 before the clamp cuts it to 0.35.
    /// </summary>
    internal static float Blend(float d) => Mathf.Clamp(0.10f + 0.15f * d, 0.10f, 0.35f);

    /// <summary>A chain as "v1|" and eight comma-separated keys, "-" for an
    /// empty link.</summary>
    internal static string Format(string[] links)
    {
        // Always writes exactly MaxLinks slots. Links past eight are dropped, and null or empty
        // ones become "-". ["SW1", "KN2"] becomes "v1|SW1,KN2,-,-,-,-,-,-".
        var parts = new string[MaxLinks];
        for (int i = 0; i < MaxLinks; i++)
            parts[i] = links != null && i < links.Length && !string.IsNullOrEmpty(links[i]) ? links[i] : "-";
        return "v1|" + string.Join(",", parts);
    }

    internal static string[] Parse(string s)
    {
        // Null or empty text reads as no saved chain.
        if (string.IsNullOrEmpty(s)) return null;
        int bar = s.IndexOf('|');
        // Everything before the first '|' is skipped. Text with no '|' is read whole as the key
        // list.
        string[] tok = (bar >= 0 ? s.Substring(bar + 1) : s).Split(',');
        var res = new string[MaxLinks];
        // Always returns MaxLinks slots. Tokens past eight are ignored, and "-" or blank tokens
        // become null, so "v1|SW1,-" gives SW1 followed by seven nulls.
        for (int i = 0; i < MaxLinks && i < tok.Length; i++)
        {
            string x = tok[i].Trim();
            res[i] = x == "-" || x.Length == 0 ? null : x;
        }
        return res;
    }

    internal static string[] Read(ItemDrop.ItemData it, bool secondary)
    {
        if (it?.m_customData == null) return null;
        // Returns null when the item has no custom data or no saved chain for that slot.
        return it.m_customData.TryGetValue(secondary ? KeyS : KeyP, out string s) ? Parse(s) : null;
    }

    /// <summary>Store a whole chain, or remove its entry when it is empty or
    /// equals the weapon's own swing.</summary>
    internal static void Write(ItemDrop.ItemData it, bool secondary, string[] links)
    {
        if (it == null) return;
        it.m_customData ??= new Dictionary<string, string>();
        string key = secondary ? KeyS : KeyP;
        List<string> def = DefaultChain(it, secondary);
        // The comparison is on formatted text, so a chain equal to the default, gaps included, is
        // not stored. The key is removed only for a null array or an exact match with the default.
        string val = Format(links), defVal = def != null ? Format(def.ToArray()) : null;
        if (links == null || val == defVal) { it.m_customData.Remove(key); return; }
        it.m_customData[key] = val;
    }

    /// <summary>The chain a weapon actually plays, or null if the weapon
    /// can't combo.</summary>
    internal static List<AtkRow> Effective(ItemDrop.ItemData it, bool secondary, Player p, out bool custom)
    {
        custom = false;
        if (ClassOf(it) == WClass.None) return null;
        // Combos are on when the setting is missing or enabled, and pairs always take this path.
        if (ComboRuntime.Enabled == null || ComboRuntime.Enabled.Value || ValheimArmory.Duals.PairCore.IsPair(it))
        {
        // Secondaries with no default chain, no utility use and no track secondary cannot combo.
        if (secondary && DefaultChain(it, true) == null && !AttackUnlocks.Utility(it) && !HasTrackSecondary(it)) return null;
        custom = true;
        string[] data = Read(it, secondary);
        // Utility weapons always play their unlock default on the secondary, ignoring any saved
        // chain.
        if (secondary && AttackUnlocks.Utility(it)) return AttackUnlocks.DefaultPlay(p, it, true);
        if (data == null) return AttackUnlocks.DefaultPlay(p, it, secondary);
        var all = Options(it, secondary, p);
        var chain = new List<AtkRow>();
        // Stops at the first empty slot. A key missing from the menu options leaves a null link in
        // the chain rather than ending it, and AttackUnlocks.Filter gets the final say.
        foreach (string k in data)
        {
            if (string.IsNullOrEmpty(k) || chain.Count >= MaxLinks) break;
            ComboEntry o = all.FirstOrDefault(x => x.Row.Key == k);
            chain.Add(o?.Row);   // unknown key: left open
        }
        return AttackUnlocks.Filter(p, it, secondary, chain);
        }
        // Combos are disabled for this non-pair weapon: a saved chain is still honoured, but only
        // as far as it is playable.
        string[] d = Read(it, secondary);
        List<string> def = DefaultChain(it, secondary);
        if (def == null) return null;
        custom = d != null;
        string[] keys = d ?? def.ToArray();

        var options = Options(it, secondary, p);
        var res = new List<AtkRow>();
        foreach (string k in keys)
        {
            if (string.IsNullOrEmpty(k) || res.Count >= MaxLinks) break;
            ComboEntry o = options.FirstOrDefault(x => x.Row.Key == k);
            // Unlike the enabled path, the walk ends at the first key that is not offered or is
            // locked, so later links never play.
            if (o == null || o.Locked) break;   // stops at the first unknown or locked key
            res.Add(o.Row);
        }
        // A saved chain whose first link is unusable falls back to the weapon's own default rows.
        // An empty result is returned only when no custom chain is saved.
        if (res.Count == 0 && custom)
        {
            // Nothing playable: fall back to the weapon's own chain.
            foreach (string k in def)
            {
                AtkRow r = Row(k);
                if (r != null) res.Add(r);
            }
        }
        return res;
    }

    /// <summary>True if the weapon has a secondary combo: a dual pair, or an
    /// unlock track with a secondary row.</summary>
    internal static bool HasTrackSecondary(ItemDrop.ItemData it)
    {
        if (ValheimArmory.Duals.PairCore.IsPair(it)) return true;
        AtkTrack t = AttackUnlocks.TrackOf(it);
        // A track counts when any of its rows is marked "S" or "P/S" in its fourth field.
        return t != null && t.Rows.Any(x => x.Placement == "S" || x.Placement == "P/S");
    }

    /// <summary>HandSetting value for one index: 'A' (alternate), 'R' or 'L'.
    /// Missing or empty data means every index alternates.</summary>
    internal static char HandSetting(ItemDrop.ItemData it, bool secondary, int i)
    {
        string d;
        // No custom data, no saved hand string, or an empty one all read as alternate.
        if (it?.m_customData == null || !it.m_customData.TryGetValue(secondary ? KeyHS : KeyHP, out d) ||
            string.IsNullOrEmpty(d)) return 'A';
        int bar = d.IndexOf('|');
        // Characters after the first '|' map one per link. An index outside the string or any
        // character other than R or L reads as 'A', e.g. "v1|ARL" gives 'R' at index 1 and 'A' at
        // index 5.
        string body = bar >= 0 ? d.Substring(bar + 1) : d;
        return i >= 0 && i < body.Length && (body[i] == 'R' || body[i] == 'L') ? body[i] : 'A';
    }

    /// <summary>Step one index A -> R -> L -> A. Default (all A) removes the
    /// key entirely, like the chain saves do.</summary>
    internal static char CycleHand(ItemDrop.ItemData it, bool secondary, int i)
    {
        // Indexes outside 0 to MaxLinks - 1 change nothing and report 'A'.
        if (it == null || i < 0 || i >= MaxLinks) return 'A';
        it.m_customData ??= new Dictionary<string, string>();
        var body = new char[MaxLinks];
        // Rebuilds all eight slots from the current setting, so a short or malformed stored string
        // is rewritten in full.
        for (int k = 0; k < MaxLinks; k++) body[k] = HandSetting(it, secondary, k);
        body[i] = body[i] == 'A' ? 'R' : body[i] == 'R' ? 'L' : 'A';
        string s = new string(body);
        string key = secondary ? KeyHS : KeyHP;
        // All eight back to 'A' removes the key. Cycling index 2 from the default stores
        // "v1|AARAAAAA" and returns 'R'.
        if (s.Trim('A').Length == 0) it.m_customData.Remove(key);
        else it.m_customData[key] = "v1|" + s;
        return body[i];
    }

    /// <summary>How many leading keys a saved chain holds.</summary>
    internal static int StoredCount(ItemDrop.ItemData it, bool secondary)
    {
        string[] d = Read(it, secondary);
        if (d == null) return 0;
        int n = 0;
        // Counts only up to the first empty link. Keys after a gap are not counted, so SW1, empty,
        // AX2 counts as 1.
        foreach (string k in d) { if (string.IsNullOrEmpty(k)) break; n++; }
        return n;
    }
}
