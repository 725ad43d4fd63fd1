/*
 * Keeps a per-character record of which attack rows are learned, which skill tracks have been used
 * and the highest raw level reached on each skill, and from that record decides which moves a
 * weapon may use and how long its chains may be. The record is stored as strings in the player's
 * custom data; Get parses it into a cached Data object, and Save writes it back after every
 * change. Harmony hooks drive the learning. A started attack marks the swinging weapon's tracks as
 * used and calls Evaluate, a level-up raises the stored peak and calls Evaluate, and spawning runs
 * FirstLoad, which seeds the peaks and can grant moves once. Chain builders call Usable, LockText,
 * PrimaryCap, SecondaryCap, Filter and DefaultPlay, and the Saga keys add extra links and named
 * finishers on top.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimArmory.Duals;
using Object = UnityEngine.Object;

namespace ValheimArmory.Combat
{
    // 0.22.0: attacks are LEARNED by using a weapon and training its vanilla skill, and
    // chain length grows with SKILL. The learning rule is the whole game: see a move, use the family,
    // reach the level -> learned (its ROW) and, for a primary, its TRACK becomes USED; from then on any
    // level reached on that skill teaches the move; with no gear / food bonuses so it cannot be bought cheap.
    // - Raw vanilla skill only. Mine / carry / run never lead to combo moves.
    internal static class AttackUnlocks
    {
        // ---------------- config ----------------
        internal static ConfigEntry<bool> Enabled, VeteranGrant, SagaLinks;
        /// <summary>
        /// BaseMaxLinks is the length limit that BaseCap and CapFor apply to the skill-based count.
        /// ForeignSkillLinks is the fixed length for weapons with a non-vanilla skill.
        /// SecondaryLinkSkill is the peak level that gives the secondary chain its second link.
        /// </summary>
        internal static ConfigEntry<int> BaseMaxLinks, ForeignSkillLinks, SecondaryLinkSkill;
        /// <summary>
        /// Both strings are parsed lazily, LinkSkillLevels by LinkLevels and SecondaryCurve by
        /// CurveS. Their cached results are dropped by the SettingChanged handlers in Bind.
        /// </summary>
        internal static ConfigEntry<string> LinkSkillLevels, SecondaryCurve;
        internal static ConfigEntry<float> UnlockLevelScale;
        internal static ConfigEntry<Display> LockedDisplay;
        internal static ConfigEntry<PovMode> PovSkillFreeze;
        internal enum Display { Grouped, Greyed, Hidden }
        internal enum PovMode { Auto, Off }

        /// <summary>
        /// Keys in Player.m_customData. Learned and used hold "v1|" followed by sorted
        /// comma-separated ids, and peak holds SkillType:level pairs in the same shape. KVer only
        /// marks that FirstLoad has already made its one-time decision.
        /// </summary>
        internal const string KLearned = "vga_atk_learned";
        internal const string KUsed = "vga_atk_used";
        internal const string KPeak = "vga_atk_peak";
        internal const string KVer = "vga_atk_v";
        /// <summary>
        /// These two keys are only read here. Entries under the links key are key:count pairs
        /// summed by SagaExtra, and entries under the named key are combo ids or TWIN. Both go
        /// through ReadSet, so any prefix before '|' is dropped.
        /// </summary>
        internal const string KSagaLinks = "vgs_combo_links";
        internal const string KSagaNamed = "vgs_combo_named";
        /// <summary>
        /// Kept in the item's own custom data: "U" forces utility mode and "C" forces combo mode.
        /// An absent key means the family default from DefaultUtility.
        /// </summary>
        internal const string KSecMode = "vga_combo_smode";

        /// <summary>
        /// Built on first use in Raw. It reads the private skill dictionary directly, so no level
        /// getter that adds modifiers is involved.
        /// </summary>
        private static AccessTools.FieldRef<Skills, Dictionary<Skills.SkillType, Skills.Skill>> _skillData;
        /// <summary>
        /// Resolved at most once: after the first PovFrozen read sets _povResolved, a missing
        /// property is never looked up again.
        /// </summary>
        private static PropertyInfo _povFrozen;
        private static bool _povResolved;
        private static int[] _linkLv;
        /// <summary>
        /// _curveSD and _curveSS hold the damage and stamina multipliers for secondary links 1-3.
        /// _curveS is only a built-or-not marker, and setting it to null forces a reparse.
        /// </summary>
        private static float[] _curveSD;
        private static float[] _curveSS;
        private static object _curveS;

        /// <summary>
        /// Diagnostic counters. Filter bumps Skipped, Evaluate adds to LearnedCount, Announce and
        /// OnLevelUp bump Messages, and FirstLoad bumps Grants. LastMessage holds the latest
        /// announced text.
        /// </summary>
        internal static int Skipped;
        internal static int LearnedCount;
        internal static int Messages;
        internal static int Grants;
        internal static string LastMessage = "";

        /// <summary>
        /// Registers every setting through VgConfig. It must run before the gates work, because
        /// Active stays false while Enabled is null.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = VgConfig.Bind(cfg, "Combos", "AttackUnlocks", true,
                "0.22.0 (Peter 12-10): attacks are learned by using a weapon and training its vanilla skill (raw level, no gear / food bonuses); chain length grows with skill (3 / 4 / 5 / 6 links at 0 / 20 / 40 / 60). Off = every attack open and every chain BaseMaxLinks long (the position damage curve still applies).");
            BaseMaxLinks = VgConfig.Bind(cfg, "Combos", "BaseMaxLinks", 6,
                new ConfigDescription("0.22.0: longest primary chain without Saga (Saga feats add up to 8).", new AcceptableValueRange<int>(1, ComboCatalog.MaxLinks)));
            // Entries 1-8 give the peak level each primary link needs, and '-' parses as -1. With
            // the default, peak 0 gives 3 links, 20 gives 4, 40 gives 5 and 60 gives 6. The last
            // two entries are filled only when BaseMaxLinks is 7 or 8.
            LinkSkillLevels = VgConfig.Bind(cfg, "Combos", "LinkSkillLevels", "0,0,0,20,40,60,-,-",
                "0.22.0: raw skill level that opens primary links 1-8 ('-' = only Saga or BaseMaxLinks).");
            SecondaryLinkSkill = VgConfig.Bind(cfg, "Combos", "SecondaryLinkSkill", 30,
                "0.22.0: raw skill level that opens the second link of the secondary (Combo mode) chain.");
            // Applied through Lv to each row's unlock level, both when learning and in lock texts.
            // The chain-length levels in LinkSkillLevels are compared unscaled.
            UnlockLevelScale = VgConfig.Bind(cfg, "Combos", "UnlockLevelScale", 1f,
                new ConfigDescription("0.22.0: multiplies every attack unlock level (0.5 = twice as fast).", new AcceptableValueRange<float>(0f, 4f)));
            LockedDisplay = VgConfig.Bind(cfg, "Combos", "LockedDisplay", Display.Grouped,
                "0.22.0: locked moves in the combo editor. Grouped = moves of your weapon's and used tracks greyed with their level, never-used tracks as one line each; Greyed = all greyed; Hidden = learned moves only.");
            VeteranGrant = VgConfig.Bind(cfg, "Combos", "VeteranGrant", true,
                "0.22.0: on the first load with this version, a character's trained skills (raw level 1+) count as used and every move up to that level is learned (one summary line).");
            PovSkillFreeze = VgConfig.Bind(cfg, "Combos", "PovSkillFreeze", PovMode.Auto,
                "0.22.0: Auto = when Path of Valheiman freezes skills, levels are ignored (the first swing learns a whole track) and the length is BaseMaxLinks.");
            ForeignSkillLinks = VgConfig.Bind(cfg, "Combos", "ForeignSkillLinks", 4,
                new ConfigDescription("0.22.0: chain length of weapons with a non-vanilla skill (their own moveset is open on that weapon).", new AcceptableValueRange<int>(1, ComboCatalog.MaxLinks)));
            // Parsed by CurveS as damage:stamina pairs for links 1-3. A pair that fails to parse
            // or is not positive keeps that link's built-in value.
            SecondaryCurve = VgConfig.Bind(cfg, "Combos", "SecondaryCurve", "2.5:2,3:2.6,3.5:3.2",
                "0.22.0: damage:stamina multipliers of secondary Combo links 1-3 (link 1 = about a vanilla power attack).");
            SagaLinks = VgConfig.Bind(cfg, "Combos", "SagaLinks", true,
                "0.22.0: read Renvitro Saga's extra links and named combos (player keys vgs_combo_links / vgs_combo_named) when Saga is installed.");
            // An override change invalidates the cached parses (Curve/Levels are rebuilt from these strings).
            SecondaryCurve.SettingChanged += (s, e) => { _curveS = null; };
            LinkSkillLevels.SettingChanged += (s, e) => { _linkLv = null; };
        }

        /// <summary>
        /// False until Bind has run or when disabled. Usable then returns true, the caps return
        /// BaseMaxLinks or 2, and no learning runs.
        /// </summary>
        internal static bool Active => Enabled != null && Enabled.Value;

        // ---------------- track catalog ----------------
        // A track = one vanilla skill on one weapon family: its attack rows, in learn order. A pair
        // weapon lists BOTH halves' tracks (using either widens access), and its twin-strike learning
        // lives on two synthetic rows (T_TWINKNIVES / T_TWINAXES) fed from both skills.
        internal static readonly List<AtkTrack> Tracks = new List<AtkTrack>();
        /// <summary>
        /// Lets Track resolve a track by id. T fills it in catalog order.
        /// </summary>
        private static readonly Dictionary<string, AtkTrack> ById = new Dictionary<string, AtkTrack>(StringComparer.Ordinal);
        // Unlock level and track of every attack row base, in track order.
        private static readonly Dictionary<string, List<(AtkTrack T, int Lv)>> ByKey = new Dictionary<string, List<(AtkTrack, int)>>(StringComparer.Ordinal);
        /// <summary>
        /// Pair rows that count as twin strikes. Evaluate requires both hands' tracks used and both
        /// raw skills at the level, and Usable also accepts them through the Saga TWIN entry. The
        /// other pair rows (DA1, DA2) are learned from either hand alone.
        /// </summary>
        internal static readonly HashSet<string> TwinKeys = new HashSet<string>(StringComparer.Ordinal)
        { "DK1", "DK2", "DK3", "DKs", "DA3", "DA4", "DAs" };
        /// <summary>
        /// One parsed Data per Player object; entries go away with the player. Get revalidates each
        /// hit against the three raw strings.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, Data> Cache = new ConditionalWeakTable<Player, Data>();

        /// <summary>
        /// Builds one track from "key:level:placement" strings and indexes each row in ByKey. A key
        /// that appears in several tracks, such as SW1 in both sword and club, lists all of them in
        /// catalog order.
        /// </summary>
        private static void T(string id, Skills.SkillType sk, string label, string noun, bool pair, params string[] rows)
        {
            var t = new AtkTrack { Id = id, Skill = sk, Label = label, Noun = noun, Pair = pair };
            int ord = 0;
            foreach (var s in rows)
            {
                // For example, "SW2:3:P" becomes key SW2, unlock level 3, learn order 2 (ord is
                // 1-based) and placement P.
                var p = s.Split(':');
                int lv = int.Parse(p[1], CultureInfo.InvariantCulture);
                t.Rows.Add((p[0], lv, ++ord, p[2]));
                List<(AtkTrack, int)> l;
                if (!ByKey.TryGetValue(p[0], out l))
                    ByKey[p[0]] = l = new List<(AtkTrack, int)>();
                l.Add((t, lv));
            }
            Tracks.Add(t);
            ById[id] = t;
        }

        /// <summary>
        /// The order here is the order of Tracks and of each ByKey list. Evaluate walks tracks in
        /// this order, and LockText's level tie-break keeps it. Placement P is primary, S is
        /// secondary, and P/S is both.
        /// </summary>
        static AttackUnlocks()
        {
            T("T_SWORD", Skills.SkillType.Swords, "Sword", "sword", false,
                "SW1:0:P", "SW2:3:P", "SW3:6:P", "SWs:10:S");
            T("T_CLUB", Skills.SkillType.Clubs, "Mace / club", "club", false,
                "SW1:0:P", "SW2:3:P", "SW3:6:P", "MAs:10:S");
            T("T_AXE", Skills.SkillType.Axes, "Axe", "axe", false,
                "AX1:0:P", "AX2:3:P", "AX3:6:P", "AXs:10:S");
            T("T_KNIFE", Skills.SkillType.Knives, "Knife", "knife", false,
                "KN1:0:P", "KN2:3:P", "KN3:6:P", "KNs:10:S");
            T("T_SPEAR", Skills.SkillType.Spears, "Spear", "spear", false,
                "SP1:0:P");
            T("T_GREATSWORD", Skills.SkillType.Swords, "Greatsword", "greatsword", false,
                "GS1:0:P", "GS2:4:P", "GS3:8:P", "GSs:14:S");
            T("T_BATTLEAXE", Skills.SkillType.Axes, "Battleaxe", "battleaxe", false,
                "BA1:0:P", "BA2:4:P", "BA3:8:P", "BAs:14:S");
            // P/S is counted as primary by VanillaLen (which counts rows that are not "S"), and
            // DefaultPlay also picks it as the defence slot.
            T("T_SLEDGE", Skills.SkillType.Clubs, "Sledge", "sledge", false,
                "SL1:0:P/S");
            T("T_ATGEIR", Skills.SkillType.Polearms, "Atgeir", "atgeir", false,
                "AT1:0:P", "AT2:4:P", "AT3:8:P", "ATs:14:S");
            T("T_FISTS", Skills.SkillType.Unarmed, "Fist", "fist", false,
                "FI1:0:P", "FI2:3:P", "FIs:10:S");
            // Pair = true keeps the two twin tracks out of Evaluate's main loop and FirstLoad's
            // skill scan. Their rows are learned only in Evaluate's pair branch.
            T("T_TWINKNIVES", Skills.SkillType.Knives, "Twin knives", "twin knife", true,
                "DK1:20:P", "DK2:23:P", "DK3:26:P", "DKs:35:S");
            T("T_TWINAXES", Skills.SkillType.Axes, "Twin axes", "twin axe", true,
                "DA1:20:P", "DA2:23:P", "DA3:28:P", "DA4:32:P", "DAs:40:S");
            // 0.23.0: the mining and hoeing families - default-playable groups given their own
            // tracks so the unused indicator can mark never-used ones.
            T("T_PICK", Skills.SkillType.Pickaxes, "Pickaxe", "pick", false,
                "PK1:0:P");
            T("T_SCYTHE", Skills.SkillType.Farming, "Scythe", "scythe", false,
                "SC1:0:P");
            // Both shovel rows open at level 0. TrackOf reaches this track through the attack
            // animation name rather than through a family, and it shares the Farming skill with
            // the scythe track.
            T("T_SHOVEL", Skills.SkillType.Farming, "Shovel", "shovel", false,
                "G_shovel0:0:P", "G_shovel1:0:P");
        }

        /// <summary>
        /// Returns null for a null or unknown id.
        /// </summary>
        internal static AtkTrack Track(string id)
        {
            AtkTrack t;
            return id != null && ById.TryGetValue(id, out t) ? t : null;
        }

        /// <summary>
        /// The catalog key: the row's BaseKey when set, otherwise its own Key, and null for a null
        /// row. Locks and learning work on this key, so a row and its variants share one entry.
        /// </summary>
        internal static string BaseKey(AtkRow r) => r?.BaseKey ?? r?.Key;
        internal static bool IsTwin(AtkRow r) => r != null && TwinKeys.Contains(BaseKey(r));
        // 0.23.0: Lockable now covers every family the editor
        // offers - the track indicator iterates TracksOf, so default-playable rows need their tracks.
        internal static bool Lockable(AtkRow r) => r != null && ByKey.ContainsKey(BaseKey(r));

        /// <summary>
        /// Scales and rounds up. The 0.0001 keeps an exact product from rounding up on float error:
        /// 20 × 1 gives 19.9999, which rounds to 20, while 3 × 0.5 = 1.5 rounds to 2. A negative
        /// scale clamps to 0, which opens every row at level 0.
        /// </summary>
        internal static int Lv(int level)
            => Mathf.CeilToInt(level * Mathf.Max(0f, UnlockLevelScale?.Value ?? 1f) - 0.0001f);

        /// <summary>
        /// Values of 1000 and above, undefined values and None count as non-vanilla. This decides
        /// both Foreign and whether TrackOf returns a track.
        /// </summary>
        internal static bool VanillaSkill(Skills.SkillType s)
            => Enum.IsDefined(typeof(Skills.SkillType), s) && s != Skills.SkillType.None && (int)s < 1000;

        // The single track that contains a weapon's ATTACKS (pairs and modded skills are not tracks and
        // use the default-playable rules below).
        internal static AtkTrack TrackOf(ItemDrop.ItemData it)
        {
            var sh = it?.m_shared;
            // Pairs and weapons with a non-vanilla skill have no single track. Callers such as
            // IsDefault and OwnTracks resolve each half of a pair separately.
            if (sh == null || PairCore.IsPair(it) || !VanillaSkill(sh.m_skillType))
                return null;
            string fam = ComboCatalog.OwnFamily(it);
            // A weapon with no family whose attack animation starts with "shovel" maps to the
            // shovel track. Any other unknown family falls through to null.
            if (fam == null && sh.m_attack?.m_attackAnimation is string anim && anim.StartsWith("shovel", StringComparison.Ordinal))
                return Track("T_SHOVEL");
            switch (fam)
            {
                // One family covers two tracks, chosen by skill: Clubs gives T_CLUB, and any other
                // skill gives T_SWORD.
                case "sword_mace": return Track(sh.m_skillType == Skills.SkillType.Clubs ? "T_CLUB" : "T_SWORD");
                case "axe": return Track("T_AXE");
                case "knife": return Track("T_KNIFE");
                case "spear": return Track("T_SPEAR");
                case "greatsword": return Track("T_GREATSWORD");
                case "battleaxe": return Track("T_BATTLEAXE");
                case "sledge": return Track("T_SLEDGE");
                case "atgeir": return Track("T_ATGEIR");
                case "fists": return Track("T_FISTS");
                case "pickaxe": return Track("T_PICK");
                case "scythe": return Track("T_SCYTHE");
                case "dual_knives": return Track("T_TWINKNIVES");
                case "dual_axes": return Track("T_TWINAXES");
            }
            return null;
        }

        // 0.21.0: a weapon whose skill is not vanilla is off the standard moveset - it plays
        // its own animations with its FULL primary chain.
        internal static bool Foreign(ItemDrop.ItemData it)
        {
            var sh = it?.m_shared;
            if (sh == null)
                return false;
            // A pair is foreign when its right item's skill is non-vanilla. The left item is not
            // checked, and a pair without a right item is not foreign.
            if (PairCore.IsPair(it))
            {
                var pd = PairCore.Get(it);
                return pd?.RI != null && !VanillaSkill(pd.RI.m_shared.m_skillType);
            }
            return !VanillaSkill(sh.m_skillType);
        }

        /// <summary>
        /// Parses "prefix|a,b,c" into a set. Text up to the first '|' is dropped, entries are
        /// trimmed, and blank entries are skipped. A missing key or empty value gives an empty set,
        /// so "v1|AX1, SW1" becomes {AX1, SW1}.
        /// </summary>
        private static HashSet<string> ReadSet(Dictionary<string, string> cd, string k)
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            string v;
            if (cd == null || !cd.TryGetValue(k, out v) || string.IsNullOrEmpty(v))
                return set;
            int bar = v.IndexOf('|');
            foreach (var x in (bar >= 0 ? v.Substring(bar + 1) : v).Split(','))
                if (x.Trim().Length > 0)
                    set.Add(x.Trim());
            return set;
        }

        /// <summary>
        /// A null player gets a fresh Data that nothing saves. Otherwise the three stored strings
        /// are read, with "" for any missing key.
        /// </summary>
        private static Data Get(Player p)
        {
            if (p == null)
                return new Data();
            var d = p.m_customData;
            string sl = d != null && d.TryGetValue(KLearned, out var a) ? a : "";
            string su = d != null && d.TryGetValue(KUsed, out var b) ? b : "";
            string sp = d != null && d.TryGetValue(KPeak, out var c) ? c : "";
            // The cached Data is reused only when all three strings still equal the ones it was
            // parsed from or last saved. Any outside edit of a key therefore forces a full
            // reparse.
            if (Cache.TryGetValue(p, out var hit) && hit.SigL == sl && hit.SigU == su && hit.SigP == sp)
                return hit;
            Cache.Remove(p);
            var n = new Data { SigL = sl, SigU = su, SigP = sp, Learned = ReadSet(d, KLearned), Used = ReadSet(d, KUsed) };
            // Peak entries are "SkillType:level"; for example "Swords:25" sets Swords to 25. An
            // entry without a colon, or with a name or number that does not parse, is skipped.
            foreach (var kv in ReadSet(d, KPeak))
            {
                int colon = kv.IndexOf(':');
                if (colon > 0 && Enum.TryParse(kv.Substring(0, colon), out Skills.SkillType ps)
                    && int.TryParse(kv.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int pl))
                    n.Peak[ps] = pl;
            }
            Cache.Add(p, n);
            return n;
        }

        /// <summary>
        /// Without custom data nothing is written, but the in-memory Data keeps its changes. Sig*
        /// is updated so the next Get sees a match and reuses this object.
        /// </summary>
        private static void Save(Player p, Data d)
        {
            if (p?.m_customData == null)
                return;
            // Ordinal sorting makes the same set always produce the same string. Get's signature
            // comparison relies on that.
            d.SigL = "v1|" + string.Join(",", d.Learned.OrderBy(x => x, StringComparer.Ordinal).ToArray());
            d.SigU = "v1|" + string.Join(",", d.Used.OrderBy(x => x, StringComparer.Ordinal).ToArray());
            d.SigP = "v1|" + string.Join(",", d.Peak.OrderBy(kv => kv.Key.ToString(), StringComparer.Ordinal)
                .Select(kv => kv.Key + ":" + kv.Value.ToString(CultureInfo.InvariantCulture)).ToArray());
            p.m_customData[KLearned] = d.SigL;
            p.m_customData[KUsed] = d.SigU;
            p.m_customData[KPeak] = d.SigP;
        }

        // Raw level of a skill (no gear / food / effect / rise - the basis tier and the learning basis;
        // the highest level ever reached on this character decides chain length).
        internal static int Raw(Player p, Skills.SkillType sk)
        {
            try
            {
                if (p == null || sk == Skills.SkillType.None)
                    return 0;
                // The accessor is created once and reused. Any exception in this method, including
                // a missing field, makes the level read as 0.
                if (_skillData == null)
                    _skillData = AccessTools.FieldRefAccess<Skills, Dictionary<Skills.SkillType, Skills.Skill>>("m_skillData");
                var dict = _skillData(p.GetSkills());
                // The 0.0001 makes 19.99995 read as 20. Only the stored level is read, so item,
                // food and effect modifiers never count.
                return dict != null && dict.TryGetValue(sk, out var s) && s != null
                    ? Mathf.FloorToInt(s.m_level + 0.0001f) : 0;
            }
            catch { return 0; }
        }

        internal static int Peak(Player p, Skills.SkillType sk)
        {
            var d = Get(p);
            int raw = Raw(p, sk);
            // The higher of the stored peak and the current raw level. A stored 40 with a current
            // 35 gives 40, so a lower current level does not shorten a chain.
            return d.Peak.TryGetValue(sk, out int peak) ? Math.Max(peak, raw) : raw;
        }

        // ---------------- Path of Valheiman skill freeze ----------------
        internal static bool PovFrozen
        {
            get
            {
                // Off makes PovFrozen false without scanning plugins.
                if (PovSkillFreeze == null || PovSkillFreeze.Value == PovMode.Off) return false;
                // The scan runs once and then keeps its result. It looks for a type named
                // Valheiman.Api.SkillFreeze in each loaded plugin's assembly and takes its public
                // static Frozen property.
                if (!_povResolved)
                {
                    _povResolved = true;
                    try
                    {
                        foreach (var kv in Chainloader.PluginInfos)
                        {
                            var asm = kv.Value?.Instance?.GetType().Assembly;
                            var t = asm == null ? null : asm.GetType("Valheiman.Api.SkillFreeze", false);
                            if (t != null) { _povFrozen = t.GetProperty("Frozen", BindingFlags.Public | BindingFlags.Static); break; }
                        }
                    }
                    catch { _povFrozen = null; }
                }
                // Any failure reading the property, or a value that is not a bool, counts as not
                // frozen.
                try { return _povFrozen != null && (bool)_povFrozen.GetValue(null, null); }
                catch { return false; }
            }
        }

        // ---------------- Saga links ----------------
        internal static bool SagaOn => SagaLinks != null && SagaLinks.Value;

        /// <summary>
        /// Returns an empty set when SagaLinks is off, so named finishers and the TWIN shortcut
        /// both disappear.
        /// </summary>
        internal static HashSet<string> SagaNamed(Player p)
            => SagaOn ? ReadSet(p?.m_customData, KSagaNamed) : new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Sums every entry whose key matches, ignoring case, and floors the total at 0. With
        /// "ALL:1,Swords:2,swords:1", the key Swords gives 3.
        /// </summary>
        internal static int SagaExtra(Player p, string key)
        {
            if (!SagaOn || p?.m_customData == null)
                return 0;
            int extra = 0;
            foreach (var part in ReadSet(p.m_customData, KSagaLinks))
            {
                int c = part.IndexOf(':');
                if (c > 0 && string.Equals(part.Substring(0, c), key, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(part.Substring(c + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int e))
                    extra += e;
            }
            return Math.Max(0, extra);
        }

        /// <summary>
        /// A TWIN entry in the Saga named set opens every TwinKeys row without learning.
        /// </summary>
        internal static bool SagaTwin(Player p) => SagaNamed(p).Contains("TWIN");

        // ---------------- chain caps ----------------
        private static PairInfo PairOf(ItemDrop.ItemData w) => PairCore.IsPair(w) ? PairCore.Get(w) : null;

        /// <summary>
        /// Rows a weapon may always play, with or without learning.
        /// </summary>
        internal static bool IsDefault(ItemDrop.ItemData w, AtkRow r)
        {
            if (w == null || r == null)
                return false;
            string bk = BaseKey(r);
            var pd = PairOf(w);
            if (pd != null)
            {
                // A pair with a missing half has no default rows.
                if (pd.RI == null || pd.LI == null)
                    return false;
                string rf = ComboCatalog.HalfFamily(pd.RI), lf = ComboCatalog.HalfFamily(pd.LI);
                // The right hand's default is the unmirrored first single key of its family. The
                // left hand's default is the mirrored key at index 1 when both halves share a
                // family, otherwise at index 0.
                if (!r.Mirrored && bk == ComboCatalog.SingleKey(rf, 0)) return true;
                if (r.Mirrored && bk == ComboCatalog.SingleKey(lf, rf == lf ? 1 : 0)) return true;
                var tr = TrackOf(pd.RI);
                var tl = TrackOf(pd.LI);
                // Rows on a half's own track are also default: unmirrored rows for the right half,
                // mirrored rows for the left. Twin rows sit on no half's track, so they stay
                // locked.
                if (!r.Mirrored && OwnRow(tr, bk)) return true;
                if (r.Mirrored && OwnRow(tl, bk)) return true;
                return false;
            }
            // For a single weapon, every row on its own track counts, secondaries included.
            // Learning therefore gates only rows borrowed from other tracks.
            return OwnRow(TrackOf(w), bk);
        }

        private static bool OwnRow(AtkTrack t, string bk)
        {
            if (t == null || bk == null)
                return false;
            for (int i = 0; i < t.Rows.Count; i++)
                if (t.Rows[i].Key == bk)
                    return true;
            return false;
        }

        // Primaries a weapon's own vanilla three-hit chain occupies (Farming tools have only swings).
        internal static int VanillaLen(ItemDrop.ItemData w)
        {
            // Pairs return 0. Otherwise it counts the track's rows that are not "S": 3 for a
            // sword, 2 for fists, 1 for spear or sledge (P/S counts), and 2 for the shovel.
            if (w == null || PairOf(w) != null)
                return 0;
            var t = TrackOf(w);
            return t != null ? t.Rows.Count(x => x.Placement != "S") : 0;
        }

        internal static bool Usable(Player p, ItemDrop.ItemData w, AtkRow r)
        {
            // The checks run from cheapest to most specific. Inactive locking, a missing row and
            // unlisted keys are open at once, and only then are defaults, twins and learned keys
            // consulted.
            if (!Active || r == null || p == null)
                return true;
            if (!Lockable(r))
                return true;
            // A foreign weapon keeps every row of its own group open, even rows its skill track
            // never taught.
            if (Foreign(w))
            {
                string fam = ComboCatalog.OwnFamily(w);
                if (fam != null && ComboCatalog.GroupOf(r) == fam)
                    return true;
            }
            if (IsDefault(w, r))
                return true;
            // Twin rows open when learned or when the Saga named set holds TWIN. All other rows
            // need their key in Learned.
            if (IsTwin(r))
                return Get(p).Learned.Contains(BaseKey(r)) || SagaTwin(p);
            return Get(p).Learned.Contains(BaseKey(r));
        }

        private static string SkillLabel(Skills.SkillType s) => s.ToString();

        // Why a move is locked (null when usable): learn-by-use needs the phrasing that proves the rule.
        internal static string LockText(Player p, ItemDrop.ItemData w, AtkRow r)
        {
            // Returns null for usable rows and for keys absent from ByKey, so callers show a
            // reason only for gated moves.
            if (Usable(p, w, r))
                return null;
            string bk = BaseKey(r);
            if (!ByKey.TryGetValue(bk, out var ks) || ks.Count == 0)
                return null;
            if (IsTwin(r))
            {
                // Each twin key belongs to one track only, so ks[0] is its row. The level is
                // scaled, and each hand still below it is then listed with its current raw level.
                int lv = Lv(ks[0].Lv);
                string msg = "Twin strike: needs " + SkillLabel(ks[0].T.Skill) + " " + lv +
                    " in both hands' skills and a swing with each, or the Saga feat Tvivigr";
                var pd = PairOf(w);
                if (pd?.RI != null && pd.LI != null)
                {
                    int rightRaw = Raw(p, pd.RI.m_shared.m_skillType), leftRaw = Raw(p, pd.LI.m_shared.m_skillType);
                    if (rightRaw < lv) msg += "; right hand: " + pd.RI.m_shared.m_skillType + " " + rightRaw + "/" + lv;
                    if (leftRaw < lv) msg += "; left hand: " + pd.LI.m_shared.m_skillType + " " + leftRaw + "/" + lv;
                }
                return msg;
            }
            var d = Get(p);
            // a move of the weapon's own family (that track) first, otherwise the first family that has it
            var own = OwnTracks(w).FirstOrDefault(t => ks.Any(x => x.T == t));
            // A track the weapon owns is preferred. Failing that, used tracks come first, then
            // lower levels, and ties keep catalog order. For SW2 on an axe with no track used,
            // T_SWORD and T_CLUB tie at 3, so T_SWORD is named.
            var show = own != null ? ks.First(x => x.T == own) : ks.OrderByDescending(x => d.Used.Contains(x.T.Id)).ThenBy(x => x.Lv).First();
            int need = Lv(show.Lv), have = Raw(p, show.T.Skill);
            // When the track is unused but the skill is already high enough, the missing swing is
            // the reason given. Otherwise the text names the level needed against the current raw
            // level.
            return !d.Used.Contains(show.T.Id) && have >= need
                ? "Needs a swing with a " + show.T.Noun + " (" + SkillLabel(show.T.Skill) + " " + need + ")"
                : "Needs " + SkillLabel(show.T.Skill) + " " + need + " (you have " + have + ")";
        }

        // The tracks that could supply this weapon's moves (its own half or its own family first, so an
        // obvious message names the right skill; a pair also offers its two weapons' tracks and twin rows).
        internal static List<AtkTrack> OwnTracks(ItemDrop.ItemData w)
        {
            // For a pair the list holds the right half's track, then the left half's if it
            // differs, then one twin track. PairStyle.Knives picks T_TWINKNIVES, and every other
            // style picks T_TWINAXES.
            var l = new List<AtkTrack>();
            var pd = PairOf(w);
            if (pd != null)
            {
                var tr = TrackOf(pd.RI);
                var tl = TrackOf(pd.LI);
                if (tr != null) l.Add(tr);
                if (tl != null && tl != tr) l.Add(tl);
                l.Add(Track(PairCore.StyleOf(w) == PairStyle.Knives ? "T_TWINKNIVES" : "T_TWINAXES"));
                return l;
            }
            var t = TrackOf(w);
            if (t != null) l.Add(t);
            return l;
        }

        /// <summary>
        /// Every track listing the row's base key, in catalog order; empty for null or unlisted
        /// rows.
        /// </summary>
        internal static IEnumerable<AtkTrack> TracksOf(AtkRow r)
            => r != null && ByKey.TryGetValue(BaseKey(r), out var l) ? l.Select(x => x.T) : Enumerable.Empty<AtkTrack>();

        /// <summary>
        /// False for a null track. Otherwise true when any swing has marked the track used, or when
        /// FirstLoad's grant has.
        /// </summary>
        internal static bool TrackUsed(Player p, AtkTrack t)
            => t != null && Get(p).Used.Contains(t.Id);

        // ---------------- caps ----------------
        private static int[] LinkLevels()
        {
            // The result is cached until LinkSkillLevels changes. Index i is the level for link
            // i+1.
            if (_linkLv != null) return _linkLv;
            var v = new int[ComboCatalog.MaxLinks];
            var s = (LinkSkillLevels?.Value ?? "0,0,0,20,40,60,-,-").Split(',');
            // A missing entry, '-' or any non-integer becomes -1, meaning the entry is filled only
            // by BaseMaxLinks. Negative numbers clamp to 0.
            for (int i = 0; i < ComboCatalog.MaxLinks; i++)
                v[i] = i < s.Length && int.TryParse(s[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int x) ? Math.Max(0, x) : -1;
            return _linkLv = v;
        }

        /// <summary>
        /// A pair measures length on its right item's skill. With no item the result is None, which
        /// Raw reads as 0.
        /// </summary>
        internal static Skills.SkillType LengthSkill(ItemDrop.ItemData w)
            => PairOf(w)?.RI?.m_shared.m_skillType ?? w?.m_shared?.m_skillType ?? Skills.SkillType.None;

        private static bool TwoHanded(ItemDrop.ItemData w)
        {
            var t = w?.m_shared?.m_itemType;
            return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        /// <summary>
        /// nextLevel reports the config level of the first link not yet reached, or -1 when none is
        /// pending. Saga bonuses are added by PrimaryCap, not here.
        /// </summary>
        internal static int BaseCap(Player p, ItemDrop.ItemData w, out int nextLevel)
        {
            nextLevel = -1;
            // BaseMaxLinks clamped to 1-8. It is returned unchanged when locking is inactive or
            // skills are frozen, and it limits the skill-based count below.
            int baseMax = Mathf.Clamp(BaseMaxLinks?.Value ?? 6, 1, ComboCatalog.MaxLinks);
            // 0.22.8: a foreign weapon gets its own animations, so it never needs the vanilla floor.
            if (!Active || PovFrozen)
                return baseMax;
            // A foreign weapon's length is the fixed ForeignSkillLinks and ignores skill entirely.
            if (Foreign(w))
                return Mathf.Clamp(ForeignSkillLinks?.Value ?? 4, 1, ComboCatalog.MaxLinks);
            // Length uses the peak, so a raw level that later drops keeps the longer chain.
            int lvl = Peak(p, LengthSkill(w));
            var lv = LinkLevels();
            int n = 0;
            // Counts links in order until the first unmet level. With the defaults and peak 25:
            // three 0-entries, then 20 gives 4, then 40 is unmet, so n is 4 and nextLevel is 40.
            for (int i = 0; i < ComboCatalog.MaxLinks; i++)
            {
                // A '-' adds a link only while every earlier entry counted and the index is below
                // the limit. With BaseMaxLinks 8 and peak 60, the two trailing '-' entries take n
                // from 6 to 8; with 6 they stop at 6.
                if (lv[i] < 0)
                {
                    if (i >= baseMax || n != i) // a '-' entry continues only below the configured maximum
                        break;
                    n++;
                }
                else if (lvl >= lv[i])
                    n++;
                else
                {
                    nextLevel = lv[i];
                    break;
                }
            }
            // A weapon whose own vanilla chain is longer never loses a swing to the settings.
            n = Math.Max(Math.Min(n, baseMax), VanillaLen(w));
            return Mathf.Clamp(n, 1, ComboCatalog.MaxLinks);
        }

        /// <summary>
        /// Adds up the Saga links that apply to this weapon: ALL always, PAIR for pairs, the length
        /// skill's enum name, and 2H when the right item or single weapon is two-handed.
        /// </summary>
        internal static int SagaPrimary(Player p, ItemDrop.ItemData w)
        {
            if (!SagaOn)
                return 0;
            int bonus = SagaExtra(p, "ALL");
            var pd = PairOf(w);
            if (pd != null)
                bonus += SagaExtra(p, "PAIR");
            var sk = LengthSkill(w);
            bonus += SagaExtra(p, sk.ToString());
            var sub = pd?.RI ?? w;
            if (TwoHanded(sub))
                bonus += SagaExtra(p, "2H");
            return bonus;
        }

        internal static int PrimaryCap(Player p, ItemDrop.ItemData w)
        {
            // The Saga bonus can lift the cap past BaseMaxLinks, up to 8. A base of 6 plus 3 Saga
            // links becomes 9 and is clamped to 8.
            int cap = BaseCap(p, w, out _) + SagaPrimary(p, w);
            return Mathf.Clamp(cap, 1, ComboCatalog.MaxLinks);
        }

        internal static int SecondaryCap(Player p, ItemDrop.ItemData w)
        {
            // One link by default. Two when locking is inactive, skills are frozen, or the peak
            // reaches SecondaryLinkSkill (default 30).
            int cap = 1;
            if (!Active || PovFrozen)
                cap = 2;
            else if (Peak(p, LengthSkill(w)) >= (SecondaryLinkSkill?.Value ?? 30))
                cap = 2;
            // SEC links, plus PAIR links on pairs, can add a third link. The final clamp keeps the
            // result within 1-3.
            if (SagaOn)
            {
                cap += SagaExtra(p, "SEC");
                if (PairOf(w) != null)
                    cap += SagaExtra(p, "PAIR");
            }
            return Mathf.Clamp(cap, 1, 3);
        }

        // ---------------- damage curve ----------------
        internal static void CurveS(int n, out float d, out float s)
        {
            // Built-in values are loaded first, and each configured pair overwrites only its own
            // link. With "2.5:2,x,3.5:3.2", link 2 keeps 3:2.6.
            if (_curveS == null)
            {
                _curveSD = new float[] { 2.5f, 3f, 3.5f };
                _curveSS = new float[] { 2f, 2.6f, 3.2f };
                var v = (SecondaryCurve?.Value ?? "").Split(',');
                for (int i = 0; i < 3 && i < v.Length; i++)
                {
                    var p = v[i].Split(':');
                    if (p.Length == 2
                        && float.TryParse(p[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float a)
                        && float.TryParse(p[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float b)
                        && a > 0f && b > 0f)
                    { _curveSD[i] = a; _curveSS[i] = b; }
                }
                _curveS = new object();
            }
            // n is 0-based and clamped, so any link past the third reuses the third link's values,
            // and a negative n uses the first.
            int k = Mathf.Clamp(n, 0, 2);
            d = _curveSD[k];
            s = _curveSS[k];
        }

        /// <summary>
        /// Primary multipliers by n: n up to 1 gives 1×/1×, and n = 2 gives 2× damage at 1×
        /// stamina. From n = 3 on, entry n-3 of ComboRuntime's ramp arrays is used, clamped to the
        /// last entry.
        /// </summary>
        internal static void CurveP(int n, out float d, out float s)
        {
            if (n <= 1)
            {
                d = 1f; s = 1f;
                return;
            }
            if (n == 2)
            {
                d = 2f; s = 1f;
                return;
            }
            var rd = ComboRuntime.RampD;
            var rs = ComboRuntime.RampS;
            int k = Mathf.Clamp(n - 3, 0, rd.Length - 1);
            d = rd[k];
            // The stamina ramp is indexed separately, so a stamina array shorter than the damage
            // array repeats its last value.
            s = rs[Mathf.Min(k, rs.Length - 1)];
        }

        // ---------------- utility modes ----------------
        // 0.22.4: Pickaxe and Sledge default to the utility mode (they are chopping tools);
        // the editor shows the mode and the player's own switch always wins.
        internal static bool DefaultUtility(ItemDrop.ItemData w)
        {
            // Pairs never default to utility mode.
            if (w == null || PairCore.IsPair(w))
                return false;
            string f = ComboCatalog.OwnFamily(w);
            return f == "pickaxe" || f == "sledge";
        }

        internal static bool Utility(ItemDrop.ItemData w)
        {
            if (!Active || w == null)
                return false;
            string v;
            // A stored choice overrides the family default in both directions. While locking is
            // inactive, no weapon is in utility mode.
            if (w.m_customData != null && w.m_customData.TryGetValue(KSecMode, out v))
                return v == "U";
            return DefaultUtility(w);
        }

        internal static void SetUtility(ItemDrop.ItemData w, bool on)
        {
            if (w == null)
                return;
            if (w.m_customData == null)
                w.m_customData = new Dictionary<string, string>();
            // Only a deviation from the family default is stored. Switching back to the default
            // removes the key rather than writing it.
            if (on == DefaultUtility(w))
                w.m_customData.Remove(KSecMode);
            else
                w.m_customData[KSecMode] = on ? "U" : "C";
        }

        // The single row a utility tool puts on its slot. A tool that defends with a vanilla combo chain
        // (guard with an unlocked follow-up) gets that shield strike instead - a pickaxe or a hand axe
        // has no shield move, so a slot that falls back to one keeps the weapon's own first strike.
        internal static AtkRow UtilityRow(Player p, ItemDrop.ItemData w)
        {
            // These four families always use their first strike, with no usability check.
            switch (ComboCatalog.OwnFamily(w))
            {
                case "pickaxe": return ComboCatalog.Row("PK1");
                case "axe": return ComboCatalog.Row("AX1");
                case "battleaxe": return ComboCatalog.Row("BA1");
                case "sledge": return ComboCatalog.Row("SL1");
            }
            var pd = PairOf(w);
            // A pair guards with its right half's secondary when usable, and otherwise falls back
            // to the right half's first single key.
            if (pd?.RI != null)
            {
                var shield = ComboCatalog.Row(ComboCatalog.HalfSecondary(pd.RI));
                return shield != null && Usable(p, w, shield)
                    ? shield
                    : ComboCatalog.Row(ComboCatalog.SingleKey(ComboCatalog.HalfFamily(pd.RI), 0));
            }
            var t = TrackOf(w);
            if (t != null)
            {
                // A value-tuple FirstOrDefault yields a null Key when the track has no "S" row.
                // The shield row is used only when it exists, is linkable and is usable; otherwise
                // the track's first row is used.
                var sec = t.Rows.FirstOrDefault(x => x.Placement == "S");
                var row = sec.Key != null ? ComboCatalog.Row(sec.Key) : null;
                return row != null && row.Linkable && Usable(p, w, row) ? row : ComboCatalog.Row(t.Rows[0].Key);
            }
            // Weapons without a track take the first key of their default secondary chain, or of
            // the primary chain when there is no secondary one.
            var keys = ComboCatalog.DefaultChain(w, true) ?? ComboCatalog.DefaultChain(w, false);
            return keys != null && keys.Count > 0 ? ComboCatalog.Row(keys[0]) : null;
        }

        // The learned play of a weapon whose chain is still empty (fresh items carry no unlocked moves).
        internal static List<AtkRow> DefaultPlay(Player p, ItemDrop.ItemData w, bool secondary)
        {
            // Builds the chain used when a weapon has no stored moves or Filter removed them all.
            // Its length respects PrimaryCap or SecondaryCap, and it adds only rows that Usable
            // accepts, with the few fallbacks noted below.
            var chain = new List<AtkRow>();
            if (w == null)
                return chain;
            var pd = PairOf(w);
            if (secondary)
            {
                // 0.22.4: the utility mode gives the whole secondary chain to the tool (or the weapon) alone.
                if (Utility(w))
                {
                    var ur = UtilityRow(p, w);
                    if (ur != null)
                        chain.Add(ur);
                    return chain;
                }
                int sc = SecondaryCap(p, w);
                if (pd != null)
                {
                    if (pd.RI == null || pd.LI == null)
                        return chain;
                    var style = PairCore.StyleOf(w);
                    // A usable twin stab for a knife or axe pair replaces the whole secondary
                    // chain.
                    var stab = style == PairStyle.Knives ? "DKs" : style == PairStyle.Axes ? "DAs" : null;
                    var tr = stab != null ? ComboCatalog.Row(stab) : null;
                    if (tr != null && Usable(p, w, tr)) { chain.Add(tr); return chain; }
                    var shr = ComboCatalog.Row(ComboCatalog.HalfSecondary(pd.RI));
                    // The left guard is the mirrored ("m") secondary of the left half. It is added
                    // only while the chain is below SecondaryCap, so with a cap of 1 only the
                    // right guard appears.
                    var shl = ComboCatalog.Row(ComboCatalog.HalfSecondary(pd.LI) + ComboCatalog.MirrorSuffix);
                    if (shr != null && Usable(p, w, shr)) chain.Add(shr);
                    if (shl != null && Usable(p, w, shl) && chain.Count < sc) chain.Add(shl);
                    return chain;
                }
                var t = TrackOf(w);
                if (t != null)
                {
                    // the defence slot only (a utility axe keeps its axe attacks)
                    var sec = t.Rows.FirstOrDefault(x => x.Placement == "S" || x.Placement == "P/S");
                    var row = sec.Key != null ? ComboCatalog.Row(sec.Key) : null;
                    // A defence row that is not linkable (other than SL1) makes this return null
                    // instead of an empty chain. A usable linkable row, or SL1, becomes the single
                    // secondary.
                    if (row != null && !row.Linkable && row.Key != "SL1")
                        return null;
                    if (row != null && Usable(p, w, row))
                        chain.Add(row);
                    return chain;
                }
                // a foreign weapon with a vanilla shield baseline can still guard with its chain's second
                // link; anything without one has none at all
                var dc = ComboCatalog.DefaultChain(w, true);
                // Each usable key of the default secondary chain is kept. A foreign weapon with no
                // default secondary chain returns an empty chain.
                if (dc != null)
                    foreach (var k in dc)
                    {
                        var r = ComboCatalog.Row(k);
                        if (r != null && Usable(p, w, r)) chain.Add(r);
                    }
                return chain;
            }
            // For a knife or axe pair (not Mixed, not a scythe pair), the usable twin rows are
            // taken in order up to PrimaryCap. A pair with none learned continues to the per-hand
            // rules.
            int pc = PrimaryCap(p, w);
            if (pd != null)
            {
                if (pd.RI == null || pd.LI == null)
                    return chain;
                var style = PairCore.StyleOf(w);
                if (style != PairStyle.Mixed && !PairCore.IsScythePair(w))
                {
                    var keys = style == PairStyle.Knives ? new[] { "DK1", "DK2", "DK3" } : new[] { "DA1", "DA2", "DA3", "DA4" };
                    foreach (var k in keys)
                    {
                        var r = ComboCatalog.Row(k);
                        if (r != null && Usable(p, w, r) && chain.Count < pc)
                            chain.Add(r);
                    }
                    if (chain.Count > 0)
                        return chain;
                }
                // A scythe pair always plays a single SC1 swing.
                if (PairCore.IsScythePair(w))
                {
                    chain.Add(ComboCatalog.Row("SC1"));
                    return chain;
                }
                var rf = ComboCatalog.HalfFamily(pd.RI);
                var lf = ComboCatalog.HalfFamily(pd.LI);
                var ra = Moves(p, w, rf, false);
                var la = Moves(p, w, lf, true);
                bool same = rf == lf;
                var used = new HashSet<string>(StringComparer.Ordinal);
                // Both halves share a family, so the pool holds each family key whose right or
                // mirrored version is usable.
                if (same)
                {
                    var pool = new List<string>();
                    foreach (var k in FamilyKeys(rf))
                    {
                        var r = ComboCatalog.Row(k);
                        var l = ComboCatalog.Row(k + ComboCatalog.MirrorSuffix);
                        if ((r != null && Usable(p, w, r)) || (l != null && Usable(p, w, l)))
                            pool.Add(k);
                    }
                    if (pool.Count == 0) // scythe-type slot, or nothing learned: the two constructed attacks
                        pool.Add(ComboCatalog.SingleKey(rf, 0));
                    // Even links use the plain key and odd links the mirrored one, cycling the
                    // pool, and the chain stops at the first repeat or missing row. Pool SW1-SW3
                    // with cap 6 gives SW1, SW2m, SW3, SW1m, SW2, SW3m; pool SW1-SW2 gives SW1,
                    // SW2m and then stops on SW1.
                    for (int i = 0; i < pc; i++)
                    {
                        string k = pool[i % pool.Count] + (i % 2 == 1 ? ComboCatalog.MirrorSuffix : "");
                        var r = ComboCatalog.Row(k);
                        if (r == null || !used.Add(k))
                            break;
                        chain.Add(r);
                    }
                }
                else
                    for (int i = 0; i < pc; i++)
                    {
                        // Different families alternate the right list (even links) and the left
                        // list (odd links), advancing every second link, and stop on an empty side
                        // or a repeat. Right AX1, AX2 with left KN1m gives AX1, KN1m, AX2, then
                        // stops.
                        var pool = i % 2 == 0 ? ra : la;
                        if (pool.Count == 0)
                            break;
                        var r = pool[(i / 2) % pool.Count];
                        if (!used.Add(r.Key))
                            break;
                        chain.Add(r);
                    }
                return chain;
            }
            var track = TrackOf(w);
            // Single weapon: avail holds the usable primary rows of its track, or the usable keys
            // of its default chain when it has no track.
            var avail = new List<AtkRow>();
            if (track != null)
            {
                foreach (var r in track.Rows)
                    if (r.Placement != "S")
                    {
                        var row = ComboCatalog.Row(r.Key);
                        if (row != null && Usable(p, w, row))
                            avail.Add(row);
                    }
            }
            else
            {
                var dc = ComboCatalog.DefaultChain(w, false);
                if (dc != null)
                    foreach (var k in dc)
                    {
                        var r = ComboCatalog.Row(k);
                        if (r != null && Usable(p, w, r))
                            avail.Add(r);
                    }
            }
            if (avail.Count == 0) // a weapon with no swing on its track still plays its first vanilla swing
            {
                var dc = ComboCatalog.DefaultChain(w, false);
                if (dc != null && dc.Count > 0)
                    avail.Add(ComboCatalog.Row(dc[0]));
                else if (track == null) // nor a default chain: nothing to play, so it can't combo and swings vanilla
                    return null;
            }
            // When every primary row of the track is available, the rows repeat cyclically to fill
            // PrimaryCap: a sword with cap 5 plays SW1, SW2, SW3, SW1, SW2. When some are missing,
            // the chain is cut to the available count.
            int len = track != null ? track.Rows.Count(r => r.Placement != "S") : avail.Count;
            int n = avail.Count >= len ? pc : Math.Min(pc, avail.Count);
            for (int i = 0; i < n; i++)
                chain.Add(avail[i % avail.Count]);
            return chain;
        }

        // The family's keys in its chain order.
        private static IEnumerable<string> FamilyKeys(string fam)
        {
            // Families other than axe, knife and spear fall back to the sword keys.
            switch (fam)
            {
                case "axe": return new[] { "AX1", "AX2", "AX3" };
                case "knife": return new[] { "KN1", "KN2", "KN3" };
                case "spear": return new[] { "SP1" };
                default: return new[] { "SW1", "SW2", "SW3" };
            }
        }

        /// <summary>
        /// The left hand uses the mirrored "m" keys. A row is kept only when it exists and Usable
        /// accepts it, in family order.
        /// </summary>
        private static List<AtkRow> Moves(Player p, ItemDrop.ItemData w, string fam, bool left)
        {
            var l = new List<AtkRow>();
            foreach (var k in FamilyKeys(fam))
            {
                var r = ComboCatalog.Row(left ? k + ComboCatalog.MirrorSuffix : k);
                if (r != null && Usable(p, w, r))
                    l.Add(r);
            }
            return l;
        }

        /// <summary>
        /// Trims a stored chain to what the player may use now. Rows are read in order up to the
        /// cap (1 in utility mode), and locked or null rows are skipped and counted in Skipped.
        /// </summary>
        internal static List<AtkRow> Filter(Player p, ItemDrop.ItemData w, bool secondary, List<AtkRow> stored)
        {
            int cap = secondary ? (Utility(w) ? 1 : SecondaryCap(p, w)) : PrimaryCap(p, w);
            var l = new List<AtkRow>();
            foreach (var r in stored)
            {
                if (l.Count >= cap)
                    break;
                if (r == null || !Usable(p, w, r))
                {
                    Skipped++;
                    continue;
                }
                // A row is dropped when the previous kept row has the same Trigger but a different
                // Key. Repeating the same key back to back is kept.
                if (l.Count > 0 && l[l.Count - 1].Trigger == r.Trigger && l[l.Count - 1].Key != r.Key)
                {
                    Skipped++;
                    continue;
                }
                l.Add(r);
            }
            // If nothing survives, the learned default chain is returned instead of an empty list.
            return l.Count > 0 ? l : DefaultPlay(p, w, secondary);
        }

        // ---------------- learning ----------------
        // 0.21.0: LEARN BY USE. A move is learned when the character PERFORMS it
        // with the weapon that has its skill (the exact field: weapon skill == move skill) AND reaches
        // the level. Using a family once unlocks that family's moves as the skill reaches the levels.
        // Nothing is bought with gear: only the RAW level counts, never item or food modifiers.
        // Used tracks and learned rows persist; levels only ever add.
        internal static void OnAttackStarted(Player p, ItemDrop.ItemData w, AtkRow row)
        {
            // Only the local player learns. Remote players' swings change nothing.
            if (!Active || p == null || p != Player.m_localPlayer || w == null)
                return;
            var d = Get(p);
            bool changed = false;
            var pd = PairOf(w);
            if (pd != null)
            {
                if (pd.RI == null || pd.LI == null)
                    return;
                // The hand comes from ComboRuntime. Hand 1 marks only the right half's track, hand
                // 2 only the left's, and any other value, including a null row, marks both.
                int hand = row != null ? ComboRuntime.HandOf(row) : 0;
                // 0.22.0: a dual-weapon swing trains and learns the HAND's own skill only.
                if (hand != 2)
                {
                    var t = TrackOf(pd.RI);
                    if (t != null) changed |= d.Used.Add(t.Id);
                }
                if (hand != 1)
                {
                    var t = TrackOf(pd.LI);
                    if (t != null) changed |= d.Used.Add(t.Id);
                }
                // Every swing with a pair marks both twin tracks used, whatever the pair's style.
                // The twin rows still need Evaluate's per-hand checks.
                changed |= d.Used.Add("T_TWINKNIVES") | d.Used.Add("T_TWINAXES");
            }
            else
            {
                var t = TrackOf(w);
                if (t == null)
                    return;
                changed |= d.Used.Add(t.Id);
            }
            // Save runs only when a track is newly marked. Evaluate runs after every tracked
            // swing, so a level reached before the first swing is learned at once.
            if (changed)
                Save(p, d);
            Evaluate(p, w);
        }

        // Move families are PROVEN, not preset (0.21.3): a move is learned only when a track has
        // been used AND the character's raw skill reaches the move's level. Every eligible move is
        // announced; a pair also grants its twin-strike rows from either skill (each also needs its own
        // track used, so a colt in the right hand never reveals a foreign family).
        internal static List<string> Evaluate(Player p, ItemDrop.ItemData pairItem, bool silent = false)
        {
            // Returns the keys learned by this call. The list is empty when nothing new was
            // learned or locking is inactive.
            var named = new List<string>();
            if (!Active || p == null)
                return named;
            var d = Get(p);
            bool froz = PovFrozen;
            var fresh = new List<(AtkTrack T, string Key, int Lv)>();
            foreach (var t in Tracks)
            {
                // Only non-pair tracks that have been used are scanned here. The current raw level
                // is used, not the stored peak.
                if (t.Pair || !d.Used.Contains(t.Id))
                    continue;
                int lvl = Raw(p, t.Skill);
                foreach (var r in t.Rows)
                {
                    if (d.Learned.Contains(r.Key))
                        continue;
                    // the defence kick is hidden outside graded pair dodging (0.22.0), so it stays unlearned
                    if (r.Key == "FIs" && !(ComboRuntime.ShowKick?.Value ?? false))
                        continue;
                    // For example, with the sword track used, Swords 7 and scale 1, SW1 (0), SW2
                    // (3) and SW3 (6) are learned and SWs (10) waits. Frozen skills learn every
                    // row of a used track regardless of level.
                    if (froz || lvl >= Lv(r.Lv))
                    {
                        d.Learned.Add(r.Key);
                        fresh.Add((t, r.Key, r.Lv));
                    }
                }
            }
            // The pair branch runs only when a full pair item is passed. OnLevelUp passes the
            // current weapon, and FirstLoad passes each pair found in the inventory.
            var pd = PairOf(pairItem);
            if (pd?.RI != null && pd.LI != null)
            {
                var tr = TrackOf(pd.RI);
                var tl = TrackOf(pd.LI);
                // Twin rows need both halves' tracks used. TrackOf returns null for a half with a
                // non-vanilla skill, so such a half never counts as used.
                bool both = tr != null && tl != null && d.Used.Contains(tr.Id) && d.Used.Contains(tl.Id);
                int rw = Raw(p, pd.RI.m_shared.m_skillType);
                int lw = Raw(p, pd.LI.m_shared.m_skillType);
                foreach (var id in new[] { "T_TWINKNIVES", "T_TWINAXES" })
                {
                    var t = Track(id);
                    foreach (var r in t.Rows)
                    {
                        if (d.Learned.Contains(r.Key))
                            continue;
                        int need = Lv(r.Lv);
                        bool ok;
                        // Twin keys need the level in both hands. Other rows of the pair tracks
                        // open when either hand's used track has its raw skill at the level.
                        if (TwinKeys.Contains(r.Key))
                            ok = both && (froz || (rw >= need && lw >= need)); // Tvivigr: in both hands
                        else // the jab / finale: the family track in either hand (a colt never leads here)
                            ok = tr != null && d.Used.Contains(tr.Id) && (froz || rw >= need)
                              || tl != null && d.Used.Contains(tl.Id) && (froz || lw >= need);
                        if (ok)
                        {
                            d.Learned.Add(r.Key);
                            fresh.Add((t, r.Key, r.Lv));
                        }
                    }
                }
            }
            // Nothing is saved or announced when no row was newly learned.
            if (fresh.Count == 0)
                return named;
            Save(p, d);
            LearnedCount += fresh.Count;
            foreach (var f in fresh)
                named.Add(f.Key);
            if (!silent)
                Announce(p, fresh);
            return named;
        }

        private static string NameOf(string key)
        {
            var r = ComboCatalog.Row(key);
            return r != null ? r.Name : key;
        }

        private static void Announce(Player p, List<(AtkTrack T, string Key, int Lv)> rows)
        {
            try
            {
                var hud = MessageHud.instance;
                if (hud == null)
                    return;
                // A single new row gets its own centre message, with twin wording for TwinKeys
                // rows. Several rows share one counted centre message.
                if (rows.Count == 1)
                {
                    var f = rows[0];
                    bool twin = TwinKeys.Contains(f.Key);
                    hud.ShowMessage(MessageHud.MessageType.Center,
                        twin ? "Your hands strike as one: " + NameOf(f.Key)
                             : "You have become proficient with the " + NameOf(f.Key));
                }
                else
                {
                    // The track noun is included only when every new row came from the same track;
                    // three sword rows read "3 sword moves".
                    string noun = rows.Select(x => x.T.Noun).Distinct().Count() == 1 ? rows[0].T.Noun + " " : "";
                    hud.ShowMessage(MessageHud.MessageType.Center,
                        "You have become proficient with " + rows.Count + " " + noun + "moves");
                }
                foreach (var f in rows)
                {
                    int lv = Lv(f.Lv);
                    string msg = TwinKeys.Contains(f.Key)
                        ? "Twin strike learned (" + f.T.Skill + " " + lv + " in both hands) - set it in the Combo tab"
                        : f.T.Skill + " " + lv + ": " + NameOf(f.Key) + " learned - set it in the Combo tab";
                    hud.ShowMessage(MessageHud.MessageType.TopLeft, msg);
                    LastMessage = msg;
                    ++Messages;
                }
                // A line is logged at top left for each learned row, and the skill level-up effect
                // plays once at the player for the whole batch. Any exception here is logged as a
                // warning instead of stopping the learning.
                p.m_skillLevelupEffects?.Create(p.transform.position + Vector3.up * 1.6f, p.transform.rotation, p.transform, 1f, -1, p.GetZDOID());
            }
            catch (Exception e) { CombatPlugin.Log.LogWarning("[unlocks] message: " + e.Message); }
        }

        /// <summary>
        /// Any skill without its own entry, such as Pickaxes or Farming, reads as "weapon-play".
        /// </summary>
        private static string PlayNoun(Skills.SkillType s)
        {
            switch (s)
            {
                case Skills.SkillType.Swords: return "sword-play";
                case Skills.SkillType.Axes: return "axe-play";
                case Skills.SkillType.Clubs: return "club-play";
                case Skills.SkillType.Knives: return "knife-play";
                case Skills.SkillType.Spears: return "spear-play";
                case Skills.SkillType.Polearms: return "polearm-play";
                case Skills.SkillType.Unarmed: return "fist-play";
                default: return "weapon-play";
            }
        }

        internal static void OnLevelUp(Player p, Skills.SkillType sk)
        {
            // Only the local player's level-ups are handled.
            if (!Active || p == null || p != Player.m_localPlayer)
                return;
            var d = Get(p);
            int raw = Raw(p, sk);
            d.Peak.TryGetValue(sk, out int old);
            // old is 0 when no peak is stored. The peak is only raised and saved when the new raw
            // level exceeds the stored one.
            if (raw > old)
            {
                // 0.22.0: chain length depends on Peak alone, so a longer chain is visible as a LENGTH
                // change and must be announced here (not only inside Evaluate).
                int oldCap = CapFor(old), cap = CapFor(raw);
                // For example, with the defaults, old 19 gives 3 links and raw 20 gives 4, so "4
                // links in a chain" is announced. A rise that changes no link count is saved
                // silently.
                d.Peak[sk] = raw;
                Save(p, d);
                if (cap > oldCap && MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                        "Your " + PlayNoun(sk) + " grows: " + cap + " links in a chain");
                    LastMessage = "length " + sk + " " + cap;
                    ++Messages;
                }
            }
            // Evaluate runs even when the peak did not change, using the current weapon so its
            // pair rows are checked too.
            Evaluate(p, p.GetCurrentWeapon());
        }

        /// <summary>
        /// A simpler count for the announcement: numeric entries from the start are counted up to
        /// the first '-' or unmet level, then limited by BaseMaxLinks. Foreign weapons, VanillaLen
        /// and Saga links are not considered here.
        /// </summary>
        private static int CapFor(int peak)
        {
            int baseMax = Mathf.Clamp(BaseMaxLinks?.Value ?? 6, 1, ComboCatalog.MaxLinks);
            var lv = LinkLevels();
            int n = 0;
            for (int i = 0; i < ComboCatalog.MaxLinks && lv[i] >= 0 && peak >= lv[i]; i++)
                n++;
            return Math.Min(n, baseMax);
        }

        // ---------------- 0.22.0: veteran grant at first load ----------------
        // A character that already trained its skills playing a pre-tracks version keeps its moves: on
        // the first load with the version, every trained skill (raw 1+) counts as used and its moves
        // learn up to that level, once.
        internal static void FirstLoad(Player p)
        {
            // Needs the local player and its custom data, since both the marker and the record
            // live there.
            if (p == null || p != Player.m_localPlayer || p.m_customData == null)
                return;
            var d = Get(p);
            // Runs on every spawn and raises each stored peak to the current raw level, so a level
            // gained while this code was not running still lengthens chains.
            foreach (Skills.SkillType sv in Enum.GetValues(typeof(Skills.SkillType)))
            {
                if (sv == Skills.SkillType.None)
                    continue;
                int raw = Raw(p, sv);
                d.Peak.TryGetValue(sv, out int old);
                if (raw > old)
                    d.Peak[sv] = raw;
            }
            // When the marker is already present, only the peak update is saved.
            if (p.m_customData.ContainsKey(KVer))
            {
                Save(p, d);
                return;
            }
            // The marker is set before the grant checks. A character first loaded with
            // VeteranGrant off or locking disabled therefore never gets the grant later.
            p.m_customData[KVer] = "1";
            if (!(VeteranGrant?.Value ?? true) || !Active)
            {
                Save(p, d);
                return;
            }
            // Each non-pair track whose skill has raw level 1 or more becomes used. The sword and
            // greatsword tracks share Swords, so both are marked.
            foreach (var t in Tracks)
                if (!t.Pair && Raw(p, t.Skill) >= 1)
                    d.Used.Add(t.Id);
            // Any pair anywhere in the inventory marks both twin tracks used. Each such pair item
            // is then evaluated for its twin rows.
            var pairs = p.GetInventory()?.GetAllItems().Where(PairCore.IsPair).ToList() ?? new List<ItemDrop.ItemData>();
            if (pairs.Count > 0)
            {
                d.Used.Add("T_TWINKNIVES");
                d.Used.Add("T_TWINAXES");
            }
            Save(p, d);
            // Evaluate runs silently here and returns only newly learned keys, so the sum counts
            // each move once. One summary message follows instead of per-move lines.
            int n = Evaluate(p, null, silent: true).Count;
            foreach (var it in pairs)
                n += Evaluate(p, it, silent: true).Count;
            ++Grants;
            if (n > 0 && MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    "Renvitro Armory: your training carries over - " + n + " attack moves known.");
            CombatPlugin.Log.LogInfo("[unlocks] first load: " + (n > 0 ? n + " moves granted from trained skills" : "nothing to grant (new character)") + ", tracks used " + d.Used.Count + ".");
        }

        // ---------------- Saga named combos ----------------
        // A combo fires when its FULL sequence was just performed; each distinct finisher with a
        // duration gets a placeholder status effect.
        private static readonly Dictionary<string, SE_Stats> FinisherSe
            = new Dictionary<string, SE_Stats>(StringComparer.Ordinal);

        /// <summary>
        /// A named combo: Seq lists exact row keys in order. A Ttl above 0 makes FinisherBuff apply
        /// a timed status effect carrying StamRegen and SneakStam.
        /// </summary>
        internal sealed class Named
        {
            public string Id, Name;
            public string[] Seq;
            public float Stagger = 1f, Force = 1f, StamRegen = 1f, SneakStam, Ttl;
            public bool BothHands;
        }
        /// <summary>
        /// Seq is compared against each row's Key, not its BaseKey, so mirrored "m" keys such as
        /// SW1m must match exactly.
        /// </summary>
        internal static readonly Named[] NamedCombos =
        {
            new Named { Id = "CMB_Bjarnarhogg", Name = "Bear's Blow",  Seq = new[] { "SW1", "SW2", "SW3", "MAs" }, Stagger = 2f },
            new Named { Id = "CMB_Jarnregn",    Name = "Iron Rain",    Seq = new[] { "SW1", "SW3", "SW2", "SWs" }, Force = 2f },
            new Named { Id = "CMB_Skjaldbrot",  Name = "Shield-Break", Seq = new[] { "AX1", "AX2", "AXs" },       Stagger = 2f },
            new Named { Id = "CMB_Ulfsbit",     Name = "Wolf's Bite",  Seq = new[] { "KN1", "KN2", "KN3", "KNs" }, StamRegen = 1.5f, Ttl = 3f },
            new Named { Id = "CMB_Myrkstunga",  Name = "Dark Sting",   Seq = new[] { "DK1", "DK2", "DK3", "DKs" }, SneakStam = -0.5f, Ttl = 5f },
            new Named { Id = "CMB_Hringvindr",  Name = "Ring-Wind",    Seq = new[] { "AT1", "AT2", "AT3", "ATs" }, Force = 1.5f },
            new Named { Id = "CMB_Tvihogg",     Name = "Twin Blow",    Seq = new[] { "SW1", "SW1m", "AX2", "AX2m" }, BothHands = true },
            new Named { Id = "CMB_Jotunfall",   Name = "Giant's Fall", Seq = new[] { "GS1", "GS2", "GS3", "SL1" }, Stagger = 2f },
        };
        /// <summary>
        /// Counts finishers triggered through FinisherBuff.
        /// </summary>
        internal static int Finishers;

        /// <summary>
        /// n is the 0-based index of the link just performed. A combo matches only when its
        /// sequence has exactly n+1 keys and the first n+1 chain keys equal it, so it fires on its
        /// final link. Shield-Break fires at n = 2 after AX1, AX2, AXs.
        /// </summary>
        internal static Named FinisherAt(Player p, List<AtkRow> chain, int n)
        {
            if (!SagaOn || chain == null || p == null)
                return null;
            var named = SagaNamed(p);
            if (named.Count == 0)
                return null;
            foreach (var c in NamedCombos)
            {
                // A combo must be listed in the player's Saga named set. Combos of the wrong
                // length, or a chain still too short, are passed over.
                if (!named.Contains(c.Id) || c.Seq.Length != n + 1 || chain.Count < n + 1)
                    continue;
                bool ok = true;
                for (int k = 0; k <= n && ok; k++)
                    ok = chain[k].Key == c.Seq[k];
                if (ok)
                    return c;
            }
            return null;
        }

        /// <summary>
        /// Always counts the finisher and shows its name. Only combos with a positive Ttl, on a
        /// real player, also get a status effect.
        /// </summary>
        internal static void FinisherBuff(Player p, Named c)
        {
            try
            {
                ++Finishers;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, c.Name + "!");
                if (c.Ttl <= 0f || p == null)
                    return;
                // One SE_Stats is created per combo id and reused on later triggers.
                if (!FinisherSe.TryGetValue(c.Id, out var se) || se == null)
                {
                    se = ScriptableObject.CreateInstance<SE_Stats>();
                    se.name = "VA_" + c.Id;
                    se.m_name = c.Name;
                    se.m_ttl = c.Ttl;
                    se.m_staminaRegenMultiplier = c.StamRegen;
                    se.m_sneakStaminaUseModifier = c.SneakStam;
                    FinisherSe[c.Id] = se;
                }
                // resetTime restarts the duration when the same finisher fires while its effect is
                // still active.
                p.GetSEMan().AddStatusEffect(se, resetTime: true);
            }
            catch (Exception e) { CombatPlugin.Log.LogWarning("[unlocks] finisher buff: " + e.Message); }
        }

        // ---------------- data ----------------
        private sealed class Data
        {
            /// <summary>
            /// The raw custom-data strings this object was parsed from or last saved as. Get
            /// compares them to decide whether the cache is still current.
            /// </summary>
            public string SigL, SigU, SigP;
            public HashSet<string> Learned = new HashSet<string>(StringComparer.Ordinal);
            public HashSet<string> Used = new HashSet<string>(StringComparer.Ordinal);
            public Dictionary<Skills.SkillType, int> Peak = new Dictionary<Skills.SkillType, int>();
        }

        // ---------------- hooks ----------------
        [HarmonyPatch]
        private static class Hooks
        {
            // Level-ups raise the peak: the chain's length and (in locked mode) newly learned attacks.
            [HarmonyPatch(typeof(Player), "OnSkillLevelup")]
            [HarmonyPostfix]
            private static void LevelUp(Player __instance, Skills.SkillType skill)
            {
                // Exceptions are caught and logged as warnings so they do not propagate into the
                // game's level-up handling.
                try { OnLevelUp(__instance, skill); }
                catch (Exception e) { CombatPlugin.Log.LogWarning("[unlocks] level-up: " + e.Message); }
            }

            // Training and the per-weapon learning both run at swing START: an attack the stamina cost
            // turns away never swings, so a post-swing hook would let spam train a skill, and the pair
            // swap decides the hand there too (the track goes to the hand that swings, not to the right
            // hand always).
            [HarmonyPatch(typeof(Humanoid), "StartAttack")]
            [HarmonyFinalizer]
            [HarmonyPriority(190)] // the combat finalizer's result view must have fired first
            private static void Started(Humanoid __instance, bool __result)
            {
                // A false result means the attack did not start, so nothing is trained. Only the
                // local player's attacks count.
                if (!__result || !(__instance is Player p) || p != Player.m_localPlayer)
                    return;
                // The row of the attack that just started decides the hand. With no combo info the
                // row is null, and both halves are treated as swinging.
                try { OnAttackStarted(p, p.GetCurrentWeapon(), ComboRuntime.InfoOf(ComboRuntime.CurrentAttack(p))?.Row); }
                catch (Exception e) { CombatPlugin.Log.LogWarning("[unlocks] attack: " + e.Message); }
            }

            // The very first load evaluates the veteran grant.
            [HarmonyPatch(typeof(Player), "OnSpawned")]
            [HarmonyPostfix]
            private static void Spawned(Player __instance)
            {
                // Runs on each spawn. FirstLoad itself decides whether the one-time grant still
                // applies.
                try { FirstLoad(__instance); }
                catch (Exception e) { CombatPlugin.Log.LogWarning("[unlocks] first load: " + e.Message); }
            }
        }
    }
}
