/*
 * The pair core: how two weapons live inside one carrier item. Each half (prefab, quality,
 * durability, world level, variant and its own custom data) is written
 * as one text record in the carrier's m_customData, next to the style, enchant-side and name keys
 * the callers use. Get reads both records back, rebuilds a live ItemData for each half from its
 * prefab in ObjectDB and caches the result per carrier until the records change (Sig). Split
 * puts both weapons back in the bag and removes the carrier. The carrier prefabs that CarrierFor
 * names are clones of plain game weapons, made and registered in ObjectDB by the Awake postfix at
 * the end of this file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using UnityEngine;
using ValheimArmory.Combat;

namespace ValheimArmory.Duals
{
    /// <summary>
    /// The moveset of a pair. There are three: twin axes, twin knives and single swings (each
    /// half's own swing, the left mirrored). The other names are the ones some callers use for the
    /// same movesets: the panel's buttons (TwinKnives, TwinSwings), the unlock rules (Axes, Mixed:
    /// a pair that plays its halves' own swings) and the combo catalog (Scythe: a pair that cycles
    /// its halves' own swings, scythe pairs included). They share the values, so a pair restyled
    /// from the panel is the same moveset everywhere.
    /// </summary>
    internal enum PairStyle
    {
        TwinAxes = 0,
        Knives = 1,
        Swings = 2,
        Axes = TwinAxes,
        TwinKnives = Knives,
        TwinSwings = Swings,
        Scythe = Swings,
        Mixed = Swings,
    }

    internal enum Hand { Right, Left }

    /// <summary>One stored half of a pair: everything needed to rebuild the weapon as it was.</summary>
    internal sealed class Half
    {
        /// <summary>Prefab name of the weapon, as ObjectDB knows it.</summary>
        public string Prefab;
        public int Q = 1;
        public float Dur;
        public int WL;
        public int Var;
        /// <summary>The weapon's own custom data (its enchantment, name, chains, ...).</summary>
        public Dictionary<string, string> Cd = new Dictionary<string, string>();
    }

    /// <summary>What PairCore.Get reads back from a carrier.</summary>
    internal sealed class PairInfo
    {
        public Half R, L;
        /// <summary>Live items rebuilt from each half; null when that half's prefab is not loaded.</summary>
        public ItemDrop.ItemData RI, LI;
        /// <summary>Name of the preset row the two halves match, or null.</summary>
        public string Preset;
        /// <summary>Signature of the stored halves this info was read from (see PairCore.Sig).</summary>
        public string Sig;
    }

    internal static class PairCore
    {
        // Custom-data keys of the carrier. Style, enchant side and name are the callers' keys.
        internal const string KeyStyle = "telririx_pair_style";
        internal const string KeyEnch = "telririx_pair_ench";
        internal const string KeyName = "rpg_name";
        /// <summary>The right and left half records.</summary>
        internal const string KeyR = "telririx_pair_r";
        internal const string KeyL = "telririx_pair_l";
        /// <summary>The carrier durability SyncDurability last set; a higher one means the game repaired the carrier.</summary>
        internal const string KeyDur = "telririx_pair_dur";
        /// <summary>Prefix of every key the core owns; these never count as an enchantment.</summary>
        const string OwnPrefix = "telririx_pair_";
        /// <summary>Version tag leading each half record.</summary>
        const string RecordTag = "v1";

        static readonly CultureInfo IC = CultureInfo.InvariantCulture;

        /// <summary>Counters: pairs split, and carrier repairs passed on to the halves.</summary>
        internal static int Splits, Repairs;

        /// <summary>
        /// The right half's skill picks the carrier, so the pair trains and shows that skill. A
        /// skill the running game lacks gets no carrier; other skills fall back to the first.
        /// </summary>
        internal static readonly string[] SkillNames =
            { "Swords", "Axes", "Knives", "Clubs", "Spears", "Polearms", "Pickaxes", "Unarmed", "Farming" };

        /// <summary>Preset row name for (right prefab, left prefab); CombatPlugin sets it to DualPairs.PresetOf.</summary>
        internal static Func<string, string, string> PresetResolver;

        // ------------------------------------------------------------------ identity

        internal static bool IsPairPrefab(string name)
            => name != null && name.StartsWith(DualPairs.Prefix, StringComparison.Ordinal);

        /// <summary>
        /// An item whose drop prefab is a pair prefab; an item without a drop prefab counts when
        /// it holds both half records.
        /// </summary>
        internal static bool IsPair(ItemDrop.ItemData it)
        {
            if (it == null) return false;
            if (it.m_dropPrefab != null) return IsPairPrefab(Utils.GetPrefabName(it.m_dropPrefab));
            var cd = it.m_customData;
            return cd != null && cd.ContainsKey(KeyR) && cd.ContainsKey(KeyL);
        }

        /// <summary>A scythe: its own primary swing is the scything sweep.</summary>
        internal static bool IsScythe(ItemDrop.ItemData it)
            => it?.m_shared != null && !IsPair(it) && ComboCatalog.OwnFamily(it) == "scythe";

        /// <summary>A hoe or a cultivator: a tool whose build menu or prefab is named after one (not a hammer).</summary>
        internal static bool IsFieldTool(ItemDrop.ItemData it)
        {
            if (it?.m_shared == null || IsPair(it)) return false;
            return IsFieldTool(it.m_shared, it.m_dropPrefab != null ? Utils.GetPrefabName(it.m_dropPrefab) : "");
        }

        static bool IsFieldTool(ItemDrop.ItemData.SharedData s, string prefab)
        {
            if (s == null || s.m_buildPieces == null) return false;
            return FieldName(s.m_buildPieces.name) || FieldName(prefab);
        }

        static bool FieldName(string n)
        {
            n = (n ?? "").ToLowerInvariant();
            return n.Contains("hoe") || n.Contains("cultivat");
        }

        /// <summary>Both halves are scythes.</summary>
        internal static bool IsScythePair(ItemDrop.ItemData it)
        {
            if (!IsPair(it)) return false;
            var pi = Get(it);
            return pi?.RI != null && pi.LI != null && IsScythe(pi.RI) && IsScythe(pi.LI);
        }

        /// <summary>
        /// The stored moveset; without one, the carrier prefab's (a knives or swings carrier, a
        /// tool carrier swings), else twin axes.
        /// </summary>
        internal static PairStyle StyleOf(ItemDrop.ItemData it)
        {
            if (it == null) return PairStyle.TwinAxes;
            string s = G(it.m_customData, KeyStyle);
            if (!string.IsNullOrEmpty(s) && Enum.TryParse(s, out PairStyle st))
                return st;
            return StyleOfPrefab(it.m_dropPrefab != null ? Utils.GetPrefabName(it.m_dropPrefab) : null);
        }

        static PairStyle StyleOfPrefab(string prefab)
        {
            if (!IsPairPrefab(prefab)) return PairStyle.TwinAxes;
            string rest = prefab.Substring(DualPairs.Prefix.Length);
            if (rest.StartsWith(KindKnives + "_", StringComparison.Ordinal)) return PairStyle.Knives;
            if (rest.StartsWith(KindSwings + "_", StringComparison.Ordinal) || rest.StartsWith(KindTool + "_", StringComparison.Ordinal)) return PairStyle.Swings;
            return PairStyle.TwinAxes;
        }

        // ------------------------------------------------------------------ carriers

        const string KindAxes = "Axes", KindKnives = "Knives", KindSwings = "Swings", KindTool = "Tool";

        static string Kind(PairStyle style)
        {
            switch (style)
            {
                case PairStyle.Knives: return KindKnives;
                case PairStyle.Swings: return KindSwings;
                default: return KindAxes;
            }
        }

        /// <summary>
        /// The carrier prefab for a moveset and a right weapon: "VA_Pair_Tool_Hoe" for a field
        /// tool (it keeps that tool's build menu), else "VA_Pair_{Axes|Knives|Swings}_{skill}" after
        /// the right weapon's skill, e.g. "VA_Pair_Knives_Swords". A null right weapon, or a skill
        /// without a carrier, takes the first of SkillNames. The right weapon is a bag item or an
        /// item database prefab's own item data, which names no drop prefab.
        /// </summary>
        internal static string CarrierFor(PairStyle style, ItemDrop.ItemData right)
        {
            var prefab = IsFieldTool(right) ? right.m_dropPrefab ?? ObjectDB.instance?.m_items.Find(go => go.GetComponent<ItemDrop>()?.m_itemData == right) : null;
            if (prefab != null)
                return DualPairs.Prefix + KindTool + "_" + Utils.GetPrefabName(prefab);
            string skill = right?.m_shared != null ? right.m_shared.m_skillType.ToString() : null;
            if (skill == null || Array.IndexOf(SkillNames, skill) < 0) skill = SkillNames[0];
            return DualPairs.Prefix + Kind(style) + "_" + skill;
        }

        /// <summary>A fresh carrier item of a registered carrier prefab, or null when it is not registered.</summary>
        internal static ItemDrop.ItemData NewCarrier(string prefab)
        {
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null) return null;
            var go = ObjectDB.instance.GetItemPrefab(prefab);
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null) return null;
            var c = drop.m_itemData.Clone();
            c.m_customData = new Dictionary<string, string>();
            c.m_dropPrefab = go;
            c.m_stack = 1;
            c.m_quality = 1;
            c.m_variant = 0;
            c.m_equipped = false;
            c.m_durability = c.GetMaxDurability();
            return c;
        }

        // ------------------------------------------------------------------ halves

        /// <summary>A half taken from a weapon: prefab, quality, durability, world level, variant, and a copy of its custom data.</summary>
        internal static Half FromItem(ItemDrop.ItemData it)
        {
            if (it == null) return null;
            return new Half
            {
                Prefab = it.m_dropPrefab != null ? Utils.GetPrefabName(it.m_dropPrefab) : null,
                Q = it.m_quality,
                Dur = it.m_durability,
                WL = it.m_worldLevel,
                Var = it.m_variant,
                Cd = new Dictionary<string, string>(it.m_customData ?? new Dictionary<string, string>()),
            };
        }

        /// <summary>Writes one half record, side "R" or "L".</summary>
        internal static void WriteHalf(Dictionary<string, string> cd, string side, Half h)
        {
            if (cd == null || h == null) return;
            cd[SideKey(side)] = Encode(h);
        }

        static string SideKey(string side) => side == "L" ? KeyL : KeyR;

        /// <summary>
        /// Writes both halves onto a carrier, names it after them ("rpg_name"), records the moveset
        /// of its prefab when none is stored, and points the enchant side at the half that owns
        /// the carrier's enchantment. Drops the old durability mark, so the next SyncDurability
        /// starts the repair watch afresh.
        /// </summary>
        internal static void Store(ItemDrop.ItemData carrier, Half r, Half l)
        {
            if (carrier == null || r == null || l == null) return;
            var cd = carrier.m_customData ?? (carrier.m_customData = new Dictionary<string, string>());
            WriteHalf(cd, "R", r);
            WriteHalf(cd, "L", l);
            cd.Remove(KeyDur);
            cd[KeyName] = PairName(r, l);
            if (string.IsNullOrEmpty(G(cd, KeyStyle)))
                cd[KeyStyle] = StyleOfPrefab(carrier.m_dropPrefab != null ? Utils.GetPrefabName(carrier.m_dropPrefab) : null).ToString();
            var ench = Enchant(cd);
            if (ench.Count > 0)
            {
                bool inR = Holds(r.Cd, ench), inL = Holds(l.Cd, ench);
                if (inR && !inL) cd[KeyEnch] = "R";
                else if (inL && !inR) cd[KeyEnch] = "L";
            }
            Forget(carrier);
        }

        static bool Holds(Dictionary<string, string> cd, Dictionary<string, string> part)
        {
            if (cd == null) return false;
            foreach (var kv in part)
                if (!cd.TryGetValue(kv.Key, out string v) || v != kv.Value) return false;
            return true;
        }

        static string PairName(Half r, Half l)
        {
            string a = NameOf(r), b = NameOf(l);
            return a == b ? a + " x2" : a + " & " + b;
        }

        /// <summary>The display name of a half: its own "rpg_name", else its prefab's localized name, else the prefab name.</summary>
        internal static string NameOf(Half h)
        {
            if (h == null) return "";
            string own = G(h.Cd, KeyName);
            if (!string.IsNullOrEmpty(own)) return own;
            var go = ObjectDB.instance != null && h.Prefab != null ? ObjectDB.instance.GetItemPrefab(h.Prefab) : null;
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            string n = drop?.m_itemData?.m_shared?.m_name;
            if (!string.IsNullOrEmpty(n))
                return Localization.instance != null ? Localization.instance.Localize(n) : n;
            return h.Prefab ?? "?";
        }

        // ------------------------------------------------------------------ reading back

        static readonly ConditionalWeakTable<ItemDrop.ItemData, PairInfo> Cache = new ConditionalWeakTable<ItemDrop.ItemData, PairInfo>();

        static void Forget(ItemDrop.ItemData c) { if (c != null) Cache.Remove(c); }

        /// <summary>The signature of a carrier's stored halves; Get rebuilds only when it changes.</summary>
        internal static string Sig(Dictionary<string, string> cd)
            => (G(cd, KeyR) ?? "") + "\u0001" + (G(cd, KeyL) ?? "");

        /// <summary>
        /// Both halves of a carrier, with a live item per half. Null for a non-pair or a carrier
        /// without two readable half records. A half whose prefab is not loaded keeps its record
        /// with a null item. Cached per carrier until its records change.
        /// </summary>
        internal static PairInfo Get(ItemDrop.ItemData it)
        {
            if (it == null || it.m_customData == null || !IsPair(it)) return null;
            var cd = it.m_customData;
            string sig = Sig(cd);
            if (Cache.TryGetValue(it, out PairInfo pi) && pi.Sig == sig)
            {
                WatchRepair(it, pi);
                return pi;
            }
            var r = Decode(G(cd, KeyR));
            var l = Decode(G(cd, KeyL));
            if (r == null || l == null) { Forget(it); return null; }
            pi = new PairInfo { R = r, L = l, RI = Build(r), LI = Build(l), Sig = sig };
            try { pi.Preset = PresetResolver?.Invoke(r.Prefab, l.Prefab); }
            catch (Exception e) { DualPairs.LogOnce("preset", e); }
            Forget(it);
            // A half that did not load is looked up again next time, in case ObjectDB was not ready.
            if (pi.RI != null && pi.LI != null) Cache.Add(it, pi);
            WatchRepair(it, pi);
            return pi;
        }

        /// <summary>A live weapon rebuilt from a half, or null when its prefab is not in ObjectDB.</summary>
        static ItemDrop.ItemData Build(Half h)
        {
            if (h?.Prefab == null || ObjectDB.instance == null) return null;
            var go = ObjectDB.instance.GetItemPrefab(h.Prefab);
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null) return null;
            var it = drop.m_itemData.Clone();
            it.m_dropPrefab = go;
            it.m_stack = 1;
            it.m_equipped = false;
            it.m_quality = Math.Max(1, h.Q);
            it.m_durability = h.Dur;
            it.m_worldLevel = h.WL;
            it.m_variant = h.Var;
            it.m_customData = new Dictionary<string, string>(h.Cd ?? new Dictionary<string, string>());
            return it;
        }

        // ------------------------------------------------------------------ durability

        /// <summary>
        /// The carrier's durability is its maximum times the fraction left on the more worn half
        /// (halves without durability count as whole), so the carrier breaks when a half does.
        /// The value set is remembered to tell a later repair of the carrier.
        /// </summary>
        internal static void SyncDurability(ItemDrop.ItemData carrier, PairInfo pi)
        {
            if (carrier == null) return;
            pi = pi ?? Get(carrier);
            if (pi == null) return;
            float frac = Mathf.Min(Fraction(pi.R, pi.RI), Fraction(pi.L, pi.LI));
            carrier.m_durability = frac * carrier.GetMaxDurability();
            if (carrier.m_customData == null) carrier.m_customData = new Dictionary<string, string>();
            carrier.m_customData[KeyDur] = carrier.m_durability.ToString("R", IC);
        }

        static float Fraction(Half h, ItemDrop.ItemData it)
        {
            if (h == null || it?.m_shared == null || !it.m_shared.m_useDurability) return 1f;
            float max = it.GetMaxDurability(Math.Max(1, h.Q));
            return max > 0f ? Mathf.Clamp01(h.Dur / max) : 1f;
        }

        /// <summary>
        /// The game repairs the carrier as one item: a durability above the one last synced means
        /// a repair, which is passed on to both halves in full.
        /// </summary>
        static void WatchRepair(ItemDrop.ItemData c, PairInfo pi)
        {
            if (pi?.RI == null || pi.LI == null) return;
            string mark = G(c.m_customData, KeyDur);
            if (mark == null || !float.TryParse(mark, NumberStyles.Float, IC, out float last)) return;
            if (c.m_durability <= last + 0.01f) return;
            bool any = false;
            for (int i = 0; i < 2; i++)
            {
                var h = i == 0 ? pi.R : pi.L;
                var it = i == 0 ? pi.RI : pi.LI;
                if (!it.m_shared.m_useDurability) continue;
                float max = it.GetMaxDurability(Math.Max(1, h.Q));
                if (h.Dur < max) { h.Dur = max; any = true; }
                it.m_durability = h.Dur;
                WriteHalf(c.m_customData, i == 0 ? "R" : "L", h);
            }
            if (any) Repairs++;
            pi.Sig = Sig(c.m_customData);
            SyncDurability(c, pi);
        }

        // ------------------------------------------------------------------ enchantment

        /// <summary>
        /// The enchantment keys in a custom-data set: enchant and magic-item data and the RPG
        /// item's rolled "rpg_" values, not its name nor any of the pair's own keys.
        /// </summary>
        internal static Dictionary<string, string> Enchant(Dictionary<string, string> cd)
        {
            var e = new Dictionary<string, string>();
            if (cd == null) return e;
            foreach (var kv in cd)
                if (IsEnchantKey(kv.Key)) e[kv.Key] = kv.Value;
            return e;
        }

        static bool IsEnchantKey(string k)
        {
            if (string.IsNullOrEmpty(k) || k == KeyName || k.StartsWith(OwnPrefix, StringComparison.Ordinal)) return false;
            if (k.StartsWith("rpg_", StringComparison.Ordinal)) return true;
            string low = k.ToLowerInvariant();
            return low.Contains("ench") || low.Contains("epicloot") || low.Contains("magicitem");
        }

        // ------------------------------------------------------------------ split

        /// <summary>
        /// Puts both weapons back in the bag with their quality, durability and custom data, the
        /// carrier's enchantment on the half it belongs to and the pair's chains remembered in each
        /// half, and removes the carrier. False, with the reason in msg, leaves everything as it was.
        /// </summary>
        internal static bool Split(Player p, ItemDrop.ItemData c, out string msg)
        {
            msg = null;
            var inv = p != null ? p.GetInventory() : null;
            if (inv == null) { msg = "No player."; return false; }
            if (c == null || !IsPair(c)) { msg = "Pick a pair to separate."; return false; }
            if (!inv.ContainsItem(c)) { msg = "The pair must be in your bag."; return false; }
            var pi = Get(c);
            if (pi == null) { msg = "Could not read the pair's weapons."; return false; }
            var r = Build(pi.R);
            var l = Build(pi.L);
            if (r == null || l == null)
            {
                msg = (r == null ? pi.R.Prefab : pi.L.Prefab) + " is not loaded (its mod is missing); the pair is kept until it is back.";
                return false;
            }
            // The carrier's slot takes one weapon; the other needs a free one.
            if (inv.GetEmptySlots() < 1) { msg = "Need a free slot in your bag to separate the pair."; return false; }

            var cd = c.m_customData;
            // The enchantment may have changed while paired: its current values go to the half it sits on.
            var ench = Enchant(cd);
            if (ench.Count > 0)
            {
                var owner = G(cd, KeyEnch) == "L" ? l : r;
                foreach (var kv in ench) owner.m_customData[kv.Key] = kv.Value;
            }
            // Each half remembers its partner and the pair's chains, which DualPairs restores when
            // the same two are paired again.
            string cp = G(cd, ComboCatalog.KeyP) ?? "", cs = G(cd, ComboCatalog.KeyS) ?? "";
            r.m_customData[ComboCatalog.KeyPairLast] = pi.L.Prefab + "\u0002" + cp + "\u0002" + cs;
            l.m_customData[ComboCatalog.KeyPairLast] = pi.R.Prefab + "\u0002" + cp + "\u0002" + cs;

            if (c.m_equipped) p.UnequipItem(c, false);
            Vector2i pos = c.m_gridPos;
            inv.RemoveItem(c);
            bool okR = inv.AddItem(r, pos) || inv.AddItem(r);
            bool okL = okR && inv.AddItem(l);
            if (!okR || !okL)
            {
                if (okR) inv.RemoveItem(r);
                if (!inv.AddItem(c, pos)) inv.AddItem(c);
                msg = "No room in your bag to separate the pair.";
                return false;
            }
            Forget(c);
            Splits++;
            msg = "Separated: " + NameOf(pi.R) + " and " + NameOf(pi.L) + ".";
            return true;
        }

        // ------------------------------------------------------------------ small helpers

        /// <summary>A custom-data value, or null when the set or the key is missing.</summary>
        internal static string G(Dictionary<string, string> cd, string key)
            => cd != null && key != null && cd.TryGetValue(key, out string v) ? v : null;

        /// <summary>A number for display: up to two decimals, invariant culture ("0.5", "1").</summary>
        internal static string S(float v) => v.ToString("0.##", IC);

        // ------------------------------------------------------------------ record format
        //
        // A half record is "v1|prefab|Q|Dur|WL|Var|data" where data is "key=value;..." of the
        // half's custom data. Prefab, keys and values are percent-escaped (Uri.EscapeDataString),
        // so no field holds a raw separator. Numbers use the invariant culture.

        static string Encode(Half h)
        {
            var sb = new StringBuilder(RecordTag);
            sb.Append('|').Append(Esc(h.Prefab ?? ""));
            sb.Append('|').Append(h.Q.ToString(IC));
            sb.Append('|').Append(h.Dur.ToString("R", IC));
            sb.Append('|').Append(h.WL.ToString(IC));
            sb.Append('|').Append(h.Var.ToString(IC));
            sb.Append('|').Append(Pairs(h.Cd));
            return sb.ToString();
        }

        static Half Decode(string rec)
        {
            if (string.IsNullOrEmpty(rec)) return null;
            var f = rec.Split('|');
            if (f.Length < 7 || f[0] != RecordTag) return null;
            var h = new Half { Prefab = Unesc(f[1]) };
            if (string.IsNullOrEmpty(h.Prefab)) return null;
            int.TryParse(f[2], NumberStyles.Integer, IC, out h.Q);
            float.TryParse(f[3], NumberStyles.Float, IC, out h.Dur);
            int.TryParse(f[4], NumberStyles.Integer, IC, out h.WL);
            int.TryParse(f[5], NumberStyles.Integer, IC, out h.Var);
            h.Cd = Unpairs(f[6]);
            return h;
        }

        static string Pairs(Dictionary<string, string> d)
        {
            if (d == null || d.Count == 0) return "";
            var sb = new StringBuilder();
            foreach (var kv in d)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(Esc(kv.Key)).Append('=').Append(Esc(kv.Value ?? ""));
            }
            return sb.ToString();
        }

        static Dictionary<string, string> Unpairs(string s)
        {
            var d = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(s)) return d;
            foreach (var part in s.Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                d[Unesc(part.Substring(0, eq))] = Unesc(part.Substring(eq + 1));
            }
            return d;
        }

        static string Esc(string s) => Uri.EscapeDataString(s ?? "");

        static string Unesc(string s) => Uri.UnescapeDataString(s ?? "");

        // ------------------------------------------------------------------ registration

        // Plain weapons the carriers are cloned from, per kind, in order of preference.
        static readonly string[] AxesBase = { "AxeBerzerkr", "AxeIron", "AxeBronze", "AxeFlint", "SwordIron", "Club" };
        static readonly string[] KnivesBase = { "KnifeSkollAndHati", "KnifeFlint", "KnifeCopper", "SwordIron", "Club" };
        static readonly string[] SwingsBase = { "SwordIron", "SwordBronze", "AxeIron", "Club" };

        /// <summary>Carrier prefabs made for the current ObjectDB, by name.</summary>
        static readonly Dictionary<string, GameObject> Made = new Dictionary<string, GameObject>();

        /// <summary>
        /// Clones one plain weapon per carrier name under an inactive holder and adds the clones to
        /// the item database: every moveset for every skill the game has, and one per hoe or
        /// cultivator (a clone of that tool, so it keeps the build menu).
        /// </summary>
        internal static void RegisterCarriers(ObjectDB db)
        {
            if (db == null || db.m_items == null) return;
            GameObject holder = null;
            int added = 0;
            var kinds = new[] { (KindAxes, AxesBase), (KindKnives, KnivesBase), (KindSwings, SwingsBase) };
            foreach (var (kind, bases) in kinds)
            {
                var template = Template(db, bases);
                if (template == null) continue;
                foreach (var skillName in SkillNames)
                {
                    if (!Enum.TryParse(skillName, out Skills.SkillType skill)) continue;
                    string name = DualPairs.Prefix + kind + "_" + skillName;
                    if (Add(db, ref holder, template, name, skill, false)) added++;
                }
            }
            foreach (var go in db.m_items.ToArray())
            {
                var it = go != null ? go.GetComponent<ItemDrop>()?.m_itemData : null;
                if (it == null || IsPairPrefab(go.name) || !IsFieldTool(it.m_shared, Utils.GetPrefabName(go))) continue;
                if (Add(db, ref holder, go, DualPairs.Prefix + KindTool + "_" + Utils.GetPrefabName(go), it.m_shared.m_skillType, true)) added++;
            }
            if (added == 0) return;
            RefreshHashes(db);
            CombatPlugin.Log?.LogInfo("[pairs] registered " + added + " pair item(s).");
        }

        static GameObject Template(ObjectDB db, string[] names)
        {
            foreach (var n in names)
            {
                var go = db.GetItemPrefab(n);
                if (go != null && go.GetComponent<ItemDrop>() != null) return go;
            }
            foreach (var go in db.m_items)
            {
                var s = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (s != null && s.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon && s.m_attack != null && !IsPairPrefab(go.name)) return go;
            }
            return null;
        }

        static bool Add(ObjectDB db, ref GameObject holder, GameObject template, string name, Skills.SkillType skill, bool tool)
        {
            if (db.GetItemPrefab(name) != null) return false;
            if (holder == null)
            {
                holder = new GameObject("VA_PairCarriers");
                holder.SetActive(false);
            }
            var go = UnityEngine.Object.Instantiate(template, holder.transform, false);
            go.name = name;
            var drop = go.GetComponent<ItemDrop>();
            var it = drop.m_itemData.Clone();
            var s = Copy(it.m_shared);
            if (s.m_attack != null) s.m_attack = s.m_attack.Clone();
            if (s.m_secondaryAttack != null) s.m_secondaryAttack = s.m_secondaryAttack.Clone();
            s.m_name = "Paired weapons";
            s.m_skillType = skill;
            s.m_maxStackSize = 1;
            s.m_maxQuality = 1;
            s.m_useDurability = true;
            s.m_maxDurability = 100f;
            s.m_durabilityPerLevel = 0f;
            if (!tool)
            {
                // Both hands hold a weapon, so the pair is a two-handed item without a build menu.
                s.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
                s.m_buildPieces = null;
            }
            it.m_shared = s;
            it.m_customData = new Dictionary<string, string>();
            it.m_dropPrefab = go;
            it.m_stack = 1;
            it.m_quality = 1;
            it.m_variant = 0;
            it.m_durability = s.m_maxDurability;
            drop.m_itemData = it;
            db.m_items.Add(go);
            Made[name] = go;
            return true;
        }

        static T Copy<T>(T o) where T : class
            => o == null ? null : (T)MemberwiseCloneMethod.Invoke(o, null);
        static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>Rebuilds ObjectDB's name-hash lookup after items were added, whichever name the game gives that step.</summary>
        static void RefreshHashes(ObjectDB db)
        {
            var m = AccessTools.Method(typeof(ObjectDB), "UpdateItemHashes") ?? AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");
            try { m?.Invoke(db, null); }
            catch (Exception e) { DualPairs.LogOnce("objectdb hashes", e); }
            // Any carrier still not found by name goes straight into the lookup.
            var byHash = AccessTools.Field(typeof(ObjectDB), "m_itemByHash")?.GetValue(db) as Dictionary<int, GameObject>;
            if (byHash == null) return;
            foreach (var kv in Made)
                if (kv.Value != null && db.GetItemPrefab(kv.Key) == null) byHash[kv.Key.GetStableHashCode()] = kv.Value;
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class ObjectDbAwakePatch
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(ObjectDB __instance)
            {
                try
                {
                    // A new database holds none of the carriers made for the last one.
                    Made.Clear();
                    RegisterCarriers(__instance);
                }
                catch (Exception e) { DualPairs.LogOnce("register pair items", e); }
            }
        }
    }
}
