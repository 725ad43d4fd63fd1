/*
 * Joins two weapons into one inventory item, the carrier, whose halves are stored in its custom
 * data, and can later swap the halves or re-create the carrier with another moveset. Harmony
 * postfixes replace the carrier's damage, weight, block, deflection, movement modifier and repair
 * check with values taken from the halves. During each melee or area hit, PrepareHit picks the
 * striking hand and Begin copies that half's weapon fields onto the carrier. End restores the
 * carrier and charges wear to the half that struck. When both hands strike, the attack is run a
 * second time for the other hand, and a rock or tree hit may switch to the half with the better
 * tool. The thread-static ActiveHand, _cur and _toolHalf carry the current pass from the attack
 * patches to the damage, tool and skill lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using ValheimArmory;
using ValheimArmory.Combat;
using ValheimArmory.Duals;

namespace ValheimArmory.Duals
{
    /// <summary>
    /// Paired weapons. A pair is one inventory item whose halves each keep their own weapon, quality and durability:
    /// stats come from each weapon, each hand strikes with its own weapon, and a swing where both strike is two hits.
    /// </summary>
    [HarmonyPatch]
    static class DualPairs
    {
        /// <summary>
        /// These stay null until Bind runs, so most readers test for null and fall back to a fixed
        /// value.
        /// </summary>
        internal static ConfigEntry<bool> Enabled, TwoHandPairs, ToolPairs, SyncedSwing;
        internal static ConfigEntry<float> TwoHandDamage, CrossAngle, KnivesMaxWeight;

        /// <summary>
        /// Running totals: Pairs counts successful pairings, HandHits counts melee passes handled
        /// for a pair, BothHits counts second-hand reruns that completed, and SyncedHits counts
        /// mirrored reruns. Nothing in this class resets them.
        /// </summary>
        internal static int Pairs, HandHits, BothHits, SyncedHits;

        // one prefix for every pair prefab
        internal const string Prefix = "VA_Pair_";


        /// <summary>
        /// Registers every switch through VgConfig.Bind against the same config file name. Enabled,
        /// TwoHandPairs and TwoHandDamage sit under "Duals" and the rest under "Pairs". CrossAngle
        /// is limited to 0–60 and KnivesMaxWeight to 0–5.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            // one switch that hides the Pairs tab; existing pairs keep working even with the switch off, they can always be split.
            Enabled = VgConfig.Bind<bool>(cfg, "Duals", "Pairing", true,
                "0.19.0: pair any two weapons into one dual item in the inventory (Pairs tab). Off = the Pairs tab is hidden; existing pairs still work and can still be split.", "com.melsatix.valheimarmory.cfg");
            TwoHandPairs = VgConfig.Bind<bool>(cfg, "Duals", "ExperimentalTwoHandPairs", false,
                "EXPERIMENTAL (Melsatix 12-06): allow two-handed weapons in a pair. A two-hander held in one hand deals x TwoHandDamage on its swings and swings slower by its weight. Expect clipping.", "com.melsatix.valheimarmory.cfg");
            ToolPairs = VgConfig.Bind<bool>(cfg, "Pairs", "ToolPairs", false,
                "0.21.5 (test, default off): hoes and cultivators can be paired with each other (the pair keeps the RIGHT tool's build menu, both tools in the hands), and scythes with scythes (both harvest, wider sweep).", "com.melsatix.valheimarmory.cfg");
            SyncedSwing = VgConfig.Bind<bool>(cfg, "Pairs", "SyncedSwing", false,
                "0.21.5 (test, default off): both halves of a pair swing at the same time: the right arm plays the link, the left arm copies it mirrored, and both weapons hit (the left on the mirrored arc). Works with any link.", "com.melsatix.valheimarmory.cfg");
            TwoHandDamage = VgConfig.Bind<float>(cfg, "Duals", "TwoHandDamage", 1f,
                "Damage factor of a two-handed weapon's swings when it is one half of a pair (experimental). 0.20.0 default 1 (Melsatix: full damage, being slow is bad enough).", "com.melsatix.valheimarmory.cfg");
            // how far the crossed X is rotated, on the ground, on item stands and in the icon.
            // Right half turns -angle, left half +angle, the same for every length.
            CrossAngle = VgConfig.Bind<float>(cfg, "Pairs", "CrossAngle", 15f, new ConfigDescription(
                "0.20.0: angle of the crossed X of a pair on the ground, on item stands and in its icon (right half -angle, left half +angle), the same for all lengths.", new AcceptableValueRange<float>(0f, 60f)), "com.melsatix.valheimarmory.cfg");
            // A new pair starts on the twin knives moveset when its heavier half weighs up to this and
            // both halves are up to 1 m long; otherwise on the twin axes. The player switches in the equipment panel.
            KnivesMaxWeight = VgConfig.Bind<float>(cfg, "Pairs", "KnivesMaxWeight", 0.6f, new ConfigDescription(
                "0.21.0: a new pair starts on the twin knives moveset when its heavier half weighs up to this (kg) and both halves are up to 1.0 m long; otherwise on the twin axes. The player can switch in the equipment panel.", new AcceptableValueRange<float>(0f, 5f)), "com.melsatix.valheimarmory.cfg");
        }

        /// <summary>
        /// Any style other than Swings or Knives, including an undefined enum value, is named "twin
        /// axes".
        /// </summary>
        internal static string StyleName(PairStyle s)
        {
            switch (s)
            {
                case PairStyle.Swings: return "single swings (left mirrored)";
                case PairStyle.Knives: return "twin knives";
                default: return "twin axes";
            }
        }

        /// <summary>The moveset a new pair starts with: twin knives for two light shorts, twin axes otherwise.</summary>
        internal static PairStyle DefaultStyle(ItemDrop.ItemData right, ItemDrop.ItemData left)
        {
            // Example with the default cap of 0.6: halves of 0.5 kg and 0.4 kg, both 0.8 m long,
            // give Knives. Halves of 0.5 kg and 0.8 kg give TwinAxes, because 0.8 is over the cap.
            float heavy = Mathf.Max(right.m_shared.m_weight, left.m_shared.m_weight);
            // Falls back to 0.6 when Bind has not run yet.
            float cap = KnivesMaxWeight != null ? KnivesMaxWeight.Value : 0.6f;
            // The 0.0001 tolerance lets a weight equal to the cap pass despite float rounding.
            // Both length checks must hold as well as the weight check.
            return heavy <= cap + 0.0001f && ComboCatalog.LengthOf(right) <= 1f && ComboCatalog.LengthOf(left) <= 1f
                ? PairStyle.Knives : PairStyle.TwinAxes;
        }

        // These forward to PairCore so existing callers are unchanged.

        internal static int Repairs { get => PairCore.Repairs; set => PairCore.Repairs = value; }

        internal static int Splits { get => PairCore.Splits; set => PairCore.Splits = value; }

        internal static string[] SkillNames => PairCore.SkillNames;

        internal static bool IsTwoHanded(ItemDrop.ItemData it)
        {
            // A two-handed pickaxe is not counted here, so it pairs without the experimental
            // switch and its swings are not scaled by TwoHandDamage.
            return it != null && it.m_shared != null
                && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                && it.m_shared.m_skillType != Skills.SkillType.Pickaxes; // not the pickaxes
        }

        // the game's own dual axes and dual knives. Kept out so the moveset links cannot fire on an already-dual weapon.
        static bool IsFixedDual(ItemDrop.ItemData it)
        {
            // A null attack gives a null animation name, which matches neither name.
            string a = it.m_shared.m_attack?.m_attackAnimation;
            return a == "dualaxes" || a == "dual_knives";
        }

        /// <summary>
        /// The checks run in order and the first failure sets why, so on false why always holds a
        /// reason and on true it is null. With ToolPairs on, hoes, cultivators and scythes return
        /// true before the weapon-type, melee-swing and build-piece checks.
        /// </summary>
        internal static bool CanPair(ItemDrop.ItemData it, out string why)
        {
            why = null;
            if (it == null || it.m_shared == null || it.m_dropPrefab == null) { why = "not an item"; return false; }
            var s = it.m_shared;
            if (PairCore.IsPair(it)) { why = "already a pair"; return false; }
            // Anything with a stack size above one is refused, because the carrier stores exactly
            // one item per half.
            if (s.m_maxStackSize > 1) { why = "stackable"; return false; }
            // 0.21.5: ToolPairs opens tools AND scythes, while a hoe still pairs only with a hoe.
            if (ToolPairs != null && ToolPairs.Value && (PairCore.IsFieldTool(it) || PairCore.IsScythe(it))) return true;
            // Torches are accepted here alongside one- and two-handed weapons.
            if (s.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon
                && s.m_itemType != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                && s.m_itemType != ItemDrop.ItemData.ItemType.Torch) { why = "not a weapon"; return false; }
            var atk = s.m_attack;
            // Only horizontal, vertical and area attacks pass. Any other attack type, or a missing
            // animation name, is refused.
            if (atk == null || string.IsNullOrEmpty(atk.m_attackAnimation)
                || (atk.m_attackType != Attack.AttackType.Horizontal && atk.m_attackType != Attack.AttackType.Vertical && atk.m_attackType != Attack.AttackType.Area))
            { why = "no melee swing (bows, staffs)"; return false; }
            // Weapons with a build menu are refused unless the ToolPairs shortcut above already
            // returned true.
            if (s.m_buildPieces != null) { why = "a tool"; return false; }
            if (IsFixedDual(it)) { why = "already a dual weapon"; return false; }
            if (IsTwoHanded(it) && !(TwoHandPairs != null && TwoHandPairs.Value)) { why = "two-handed (turn on [Duals] ExperimentalTwoHandPairs)"; return false; }
            return true;
        }

        /// <summary>
        /// Steps, in order: validate both items, unequip them, read each half, pick the moveset,
        /// build the carrier, copy one half's enchantment, restore remembered chains, store the
        /// halves, read them back, and only then touch the inventory. Every failure before the
        /// inventory step returns with both weapons still in the bag.
        /// </summary>
        internal static bool Pair(Player p, ItemDrop.ItemData right, ItemDrop.ItemData left, out string msg)
        {
            msg = null;
            var inv = p?.GetInventory();
            if (inv == null || right == null || left == null) { msg = "Drop two weapons on the slots."; return false; }
            // The same item dropped on both slots cannot be both halves.
            if (ReferenceEquals(right, left)) { msg = "Pick two different weapons."; return false; }
            if (!inv.ContainsItem(right) || !inv.ContainsItem(left)) { msg = "Both weapons must be in your bag."; return false; }
            if (!CanPair(right, out var why)) { msg = "Right: " + why + "."; return false; }
            if (!CanPair(left, out var why2)) { msg = "Left: " + why2 + "."; return false; }
            bool tR = PairCore.IsFieldTool(right), tL = PairCore.IsFieldTool(left);
            bool scR = PairCore.IsScythe(right), scL = PairCore.IsScythe(left);
            // Field tools and scythes can only pair with their own kind, so either both halves are
            // tools or neither is. A hoe with a sword fails here even though each half passed
            // CanPair alone.
            if (tR != tL) { msg = "A hoe or cultivator pairs only with another hoe or cultivator."; return false; }
            if (scR != scL) { msg = "A scythe pairs only with another scythe."; return false; }

            // Unequipping first keeps the player from holding a weapon that is about to be removed
            // from the bag.
            if (right.m_equipped) p.UnequipItem(right, false);
            if (left.m_equipped) p.UnequipItem(left, false);

            Half rHalf = PairCore.FromItem(right), lHalf = PairCore.FromItem(left);
            // Tool and scythe pairs always use single swings. Weapon pairs get the weight and
            // length rule from DefaultStyle.
            PairStyle style = (tR || scR) ? PairStyle.Swings : DefaultStyle(right, left); // 0.21.5: tools pair single-swing, keeping the right tool's build menu
            // The carrier prefab depends on the style and on the right weapon.
            ItemDrop.ItemData carrier = PairCore.NewCarrier(PairCore.CarrierFor(style, right));
            if (carrier == null) { msg = "Pair item not registered (restart the game)."; return false; }
            // Only one half's enchantment moves onto the carrier, and the right half wins when
            // both are enchanted. The "telririx_pair_ench" marker records which half it came from,
            // so the tooltip can show it on that side.
            var enchR = PairCore.Enchant(rHalf.Cd);
            var enchL = PairCore.Enchant(lHalf.Cd);
            if (enchR.Count > 0) { foreach (var kv in enchR) carrier.m_customData[kv.Key] = kv.Value; carrier.m_customData[PairCore.KeyEnch] = "R"; }
            else if (enchL.Count > 0) { foreach (var kv in enchL) carrier.m_customData[kv.Key] = kv.Value; carrier.m_customData[PairCore.KeyEnch] = "L"; }
            // Runs before Store, so the chain keys copied from the right half's record are already
            // on the carrier when the halves are written.
            RestorePairCombos(carrier, rHalf, lHalf);
            PairCore.Store(carrier, rHalf, lHalf);
            if (style == PairStyle.Swings) carrier.m_customData[PairCore.KeyStyle] = nameof(PairStyle.Swings); // tools pair single-swing
            var pi = PairCore.Get(carrier);
            // Reading the carrier back checks that Store wrote halves PairCore can rebuild. If it
            // cannot, nothing in the bag has changed yet.
            if (pi?.RI == null || pi.LI == null) { msg = "Could not read the weapons."; return false; }
            // Sets the carrier's own durability from the halves' stored durability before it
            // enters the inventory.
            PairCore.SyncDurability(carrier, pi);

            // The pair takes the right weapon's grid slot when that slot is free after both
            // weapons are removed.
            Vector2i pos = right.m_gridPos;
            inv.RemoveItem(right);
            inv.RemoveItem(left);
            // If the pair fits neither at that slot nor anywhere else, both weapons are added back
            // to any free slots and the pair is dropped.
            if (!inv.AddItem(carrier, pos) && !inv.AddItem(carrier)) { inv.AddItem(right); inv.AddItem(left); msg = "No room for the pair."; return false; }
            Pairs++;
            // The message is the carrier's generated name, with the preset name in brackets when
            // PresetOf matched one.
            msg = carrier.m_customData[PairCore.KeyName] + (pi.Preset != null ? " (" + pi.Preset + ")" : "");
            return true;
        }


        static void RestorePairCombos(ItemDrop.ItemData c, Half r, Half l)
        {
            string fromR = PairCore.G(r.Cd, ComboCatalog.KeyPairLast), fromL = PairCore.G(l.Cd, ComboCatalog.KeyPairLast);
            if (string.IsNullOrEmpty(fromR) || string.IsNullOrEmpty(fromL)) return;
            var a = fromR.Split('\u0002');
            var b = fromL.Split('\u0002');
            if (a.Length < 3 || b.Length < 3 || a[0] != l.Prefab || b[0] != r.Prefab) return;
            if (a[1].Length > 0) c.m_customData[ComboCatalog.KeyP] = a[1];
            if (a[2].Length > 0) c.m_customData[ComboCatalog.KeyS] = a[2];
        }


        /// <summary>
        /// Builds a fresh carrier for the given style and copies every custom-data key of the old
        /// one, which keeps the enchantment, chains and anything else stored there. It then writes
        /// the halves in the order given, replaces the old item in its grid slot, or any slot, and
        /// re-equips it if it was equipped.
        /// </summary>
        static bool Recarry(Player p, ItemDrop.ItemData c, PairStyle style, Half r, Half l, out string msg)
        {
            msg = null;
            var inv = p.GetInventory();
            // The carrier kind is chosen from the right half's prefab as found in ObjectDB. If
            // that prefab is missing, CarrierFor receives null.
            ItemDrop.ItemData carrier = PairCore.NewCarrier(PairCore.CarrierFor(style, ObjectDB.instance.GetItemPrefab(r.Prefab)?.GetComponent<ItemDrop>()?.m_itemData));
            if (carrier == null) { msg = "Pair item not registered."; return false; }
            // A new dictionary, so removing the old carrier from the inventory leaves the copied
            // data intact. Store and the style write below overwrite the copied half and style
            // keys.
            carrier.m_customData = new Dictionary<string, string>(c.m_customData);
            bool wasEquipped = c.m_equipped;
            if (wasEquipped) p.UnequipItem(c, false);
            PairCore.Store(carrier, r, l);
            carrier.m_customData[PairCore.KeyStyle] = style.ToString();
            var pi = PairCore.Get(carrier);
            PairCore.SyncDurability(carrier, pi);
            Vector2i pos = c.m_gridPos;
            inv.RemoveItem(c);
            if (!inv.AddItem(carrier, pos)) inv.AddItem(carrier);
            if (wasEquipped) p.EquipItem(carrier, true);
            msg = carrier.m_customData[PairCore.KeyName];
            return true;
        }

        /// <summary>Exchange left and right weapons, enchantments included, in place.</summary>
        internal static bool SwapHands(Player p, ItemDrop.ItemData c, out string msg)
        {
            msg = null;
            var pi = PairCore.Get(c);
            if (pi == null) { msg = "Drop a pair on the slot."; return false; }
            PairCore.G(c.m_customData, PairCore.KeyEnch);
            // Passes the left half as the new right and the right half as the new left, keeping
            // the current moveset.
            return Recarry(p, c, PairCore.StyleOf(c), pi.L, pi.R, out msg);
        }

        /// <summary>0.21.0: the equipment panel's moveset switch. Re-creates the pair in place with the other moveset;
        /// halves, enchant and repair progress are kept. Also drops a stale chain configuration (it belongs to the
        /// old style's slots).</summary>
        internal static bool SetStyle(Player p, ItemDrop.ItemData c, PairStyle style, out string msg)
        {
            msg = null;
            var pi = PairCore.Get(c);
            if (pi == null) { msg = "Drop a pair on the slot."; return false; }
            // An unchanged style counts as success but nothing is re-created.
            if (PairCore.StyleOf(c) == style) { msg = "Already that moveset."; return true; }
            // The chain keys are removed from the old carrier before Recarry copies its data, so
            // the new carrier starts on the default chain.
            c.m_customData.Remove(ComboCatalog.KeyP);
            c.m_customData.Remove(ComboCatalog.KeyS);
            bool ok = Recarry(p, c, style, pi.R, pi.L, out msg);
            // The moveset name is appended to the carrier name that Recarry put in msg.
            if (ok) msg += ": " + StyleName(style);
            return ok;
        }


        /// <summary>
        /// Ids starting with "GA_" are cut just after their last underscore, so variants that
        /// differ only in the last part compare equal. For example, "GA_Sword_Iron" becomes
        /// "GA_Sword_". "GA_Sword" stays whole because its last underscore is at index 2, not above
        /// 3. All other ids, and null, pass through unchanged.
        /// </summary>
        static string Family(string id)
        {
            if (id == null || !id.StartsWith("GA_", StringComparison.Ordinal)) return id;
            int i = id.LastIndexOf('_');
            return i > 3 ? id.Substring(0, i + 1) : id;
        }

        /// <summary>
        /// Preset rows are parsed once, on first use, from PairPresetTable.Rows into name, right id
        /// and left id fields. Rows with fewer than three '|' fields are dropped.
        /// </summary>
        static List<string[]> _presets;
        internal static string PresetOf(string r, string l)
        {
            _presets = _presets ?? PairPresetTable.Rows.Select(x => x.Split('|')).Where(x => x.Length >= 3).ToList();
            // The first row matching the pair in either order wins, and families are compared
            // rather than exact ids.
            foreach (var row in _presets)
            {
                bool orderOne = Family(row[1]) == Family(r) && Family(row[2]) == Family(l);
                bool swapped = Family(row[1]) == Family(l) && Family(row[2]) == Family(r);
                if (orderOne || swapped) return row[0];
            }
            return null;
        }
        /// <summary>
        /// Counts raw table rows, including any that parsing dropped.
        /// </summary>
        internal static int PresetCount => PairPresetTable.Rows.Length;

        // ---------------------------------------------------------- moveset links

        internal static float LongestHalf(ItemDrop.ItemData c)
        {
            var pi = PairCore.Get(c);
            // Returns 0 when either half cannot be read.
            return pi?.RI == null || pi.LI == null ? 0f : Mathf.Max(ComboCatalog.LengthOf(pi.RI), ComboCatalog.LengthOf(pi.LI));
        }

        /// <summary>
        /// Keeps only the first word of a hit-hand map. Null or blank input becomes "R".
        /// </summary>
        internal static string HandMap(string map)
        {
            string x = (map ?? "R").Trim();
            int sp = x.IndexOf(' ');
            if (sp > 0) x = x.Substring(0, sp); // "R+L hijack-native" -> "R+L", "L all live" -> "L"
            return x.Length == 0 ? "R" : x;
        }

        /// <summary>The hand(s) of the first hit of a link. L/R starts left; both-hand maps put BOTH on the first hit.</summary>
        static IEnumerable<Hand> FirstHands(string map)
        {
            switch (HandMap(map))
            {
                // "L/R" starts on the left, so its first hit belongs to the left hand alone.
                case "L": case "L/R": return new[] { Hand.Left };
                case "R+L": case "BOTH": return new[] { Hand.Right, Hand.Left };
                default: return new[] { Hand.Right }; // "R", "R/L", empty
            }
        }

        /// <summary>
        /// The stamina one packet drains: per its HandMap, the stamina of the hand(s) that actually swing, so a
        /// both-hand swing takes both halves' needs.
        /// </summary>
        internal static float LinkBaseStamina(ItemDrop.ItemData c, AtkRow row, bool bothHands = false)
        {
            // Sums the attack stamina of each hand that swings, using the row's donor stamina for
            // a half with none. Example: right 10 and left 8 give 18 on an "R+L" row and 8 on an
            // "L/R" row. Unreadable halves, or a total of 0, fall back to the donor value.
            var pi = PairCore.Get(c);
            if (pi?.RI == null || pi.LI == null) return row.DonorStamina;
            float total = 0f;
            foreach (var h in bothHands ? new[] { Hand.Right, Hand.Left } : FirstHands(row.HitHand))
            {
                var it = h == Hand.Left ? pi.LI : pi.RI;
                total += it.m_shared.m_attack != null && it.m_shared.m_attack.m_attackStamina > 0f ? it.m_shared.m_attack.m_attackStamina : row.DonorStamina;
            }
            return total > 0f ? total : row.DonorStamina;
        }

        /// <summary>
        /// One packet runs at the SLOWEST hand that actually swings (FirstHands), so a light short never drags a
        /// heavy long, and the lightest hand is never pushed above natural speed.
        /// </summary>
        internal static float LinkSpeed(ItemDrop.ItemData c, AtkRow row)
        {
            // Each swinging hand's factor is 1/sqrt(weight / family base weight), clamped to
            // 0.6–1, and the smallest factor wins. Example with a base of 1: a 0.5 kg hand gives
            // 1.41, clamped to 1, and a 2 kg hand gives 0.707, so the packet runs at 0.707. A 4 kg
            // hand would give 0.5, raised to 0.6.
            var pi = PairCore.Get(c);
            if (pi?.RI == null || pi.LI == null) return 1f;
            float bw = ComboRuntime.NativeWeight(row.Family), f = 1f;
            foreach (var h in FirstHands(row.HitHand))
            {
                var it = h == Hand.Left ? pi.LI : pi.RI;
                // When every swinging hand is skipped this way, the speed stays at 1.
                if (row.Single && ComboCatalog.SingleFamily(it) == SingleFamilyOf(row)) continue; // a SAME-TYPE single is the swing, not a relay
                // The 0.05 floor keeps a weightless half from dividing to zero.
                float w = Mathf.Max(0.05f, it.m_shared.m_weight);
                f = Mathf.Min(f, Mathf.Clamp(1f / Mathf.Sqrt(w / bw), 0.6f, 1f));
            }
            return f;
        }

        /// <summary>The single-weapon family of a row; swords and maces share one.</summary>
        internal static string SingleFamilyOf(AtkRow row)
        {
            // Used by the speed and weight-factor rules to decide whether a hand is the same type
            // as a single row.
            return row.Family == "sword" || row.Family == "mace" ? "sword_mace" : row.Family;
        }

        /// <summary>
        /// The weight factor for a row: the largest factor of the hands that actually swing. A SAME-TYPE single is
        /// excluded.
        /// </summary>
        internal static float LinkWeightFactor(ItemDrop.ItemData c, AtkRow row)
        {
            // Starts at 1 and takes the largest factor of the swinging hands, so the result is
            // never below 1. Same-type singles are skipped, as in LinkSpeed.
            var pi = PairCore.Get(c);
            if (pi?.RI == null || pi.LI == null) return 1f;
            float f = 1f;
            foreach (var h in FirstHands(row.HitHand))
            {
                var it = h == Hand.Left ? pi.LI : pi.RI;
                if (row.Single && ComboCatalog.SingleFamily(it) == SingleFamilyOf(row)) continue;
                f = Mathf.Max(f, ComboRuntime.WeightFactor(it.m_shared.m_weight, row.Family));
            }
            return f;
        }

        /// <summary>
        /// The weapon range used for a row: the longest attack range of the hands that swing (never added).
        /// </summary>
        internal static float LinkRange(ItemDrop.ItemData c, AtkRow row)
        {
            // Returns 0 when the halves cannot be read, and 0 stays if neither swinging half has
            // an attack.
            var pi = PairCore.Get(c);
            if (pi?.RI == null || pi.LI == null) return 0f;
            float r = 0f;
            foreach (var h in FirstHands(row.HitHand))
            {
                var it = h == Hand.Left ? pi.LI : pi.RI;
                if (it.m_shared.m_attack != null) r = Mathf.Max(r, it.m_shared.m_attack.m_attackRange);
            }
            return r;
        }

        /// <summary>
        /// Bit mask of the arms that trail: 1 is right, 2 is left. A null row maps to "R" and gives
        /// 1. "R/L", "L/R", "R+L" and "BOTH" all give 3.
        /// </summary>
        internal static int TrailMask(AtkRow row)
        {
            switch (HandMap(row?.HitHand))
            {
                case "R": return 1;
                case "L": return 2;
                default: return 3; // shared swing: both arms trail
            }
        }

        // ------------------------------------------------------------ stats (per weapon)

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new[] { typeof(int), typeof(float) })]
        static class DamagePatch
        {
            // A priority of -1 is below Priority.Last, so this postfix runs after the others and
            // its per-half result replaces theirs.
            [HarmonyPriority(-1)]
            static void Postfix(ItemDrop.ItemData __instance, float worldLevel, ref HitData.DamageTypes __result)
            {
                // Outside a pair hit ActiveHand is null, so the right half's damage is reported,
                // for example in the UI.
                if (!PairCore.IsPair(__instance)) return;
                try
                {
                    var pi = PairCore.Get(__instance);
                    if (pi?.RI == null || pi.LI == null) return;
                    bool left = ActiveHand == Hand.Left;
                    var it = left ? pi.LI : pi.RI;
                    // The half's own damage at its own quality. Halves are not pairs, so this call
                    // returns through the early check instead of re-entering the replacement.
                    // HalfDamage computes the same value, and the two must change together.
                    var d = it.GetDamage(left ? pi.L.Q : pi.R.Q, worldLevel);
                    // TwoHandDamage is clamped to 0.1–1, so a setting of 0.5 halves a two-hander's
                    // swings and a setting of 3 still gives full damage.
                    if (IsTwoHanded(it)) d.Modify(Mathf.Clamp(TwoHandDamage?.Value ?? 1f, 0.1f, 1f));
                    __result = d;
                }
                catch (Exception e) { LogOnce("damage", e); }
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetWeight")]
        static class WeightPatch
        {
            /// <summary>
            /// The pair weighs the sum of its halves, for example 2 + 1.5 = 3.5. The carrier's own
            /// weight is discarded.
            /// </summary>
            static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (!PairCore.IsPair(__instance)) return;
                try
                {
                    var pi = PairCore.Get(__instance);
                    if (pi?.RI != null && pi.LI != null) __result = pi.RI.GetWeight() + pi.LI.GetWeight();
                }
                catch { }
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBlockPower", new[] { typeof(int), typeof(float) })]
        static class BlockPatch
        {
            // Blocking uses the better half's block power, not the sum.
            static void Postfix(ItemDrop.ItemData __instance, float skillFactor, ref float __result)
            {
                if (!PairCore.IsPair(__instance)) return;
                try
                {
                    var pi = PairCore.Get(__instance);
                    if (pi?.RI != null && pi.LI != null) __result = Mathf.Max(pi.RI.GetBlockPower(pi.R.Q, skillFactor), pi.LI.GetBlockPower(pi.L.Q, skillFactor));
                }
                catch { }
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDeflectionForce", new[] { typeof(int) })]
        static class DeflectPatch
        {
            // Deflection also takes the larger of the two halves.
            static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (!PairCore.IsPair(__instance)) return;
                try
                {
                    var pi = PairCore.Get(__instance);
                    if (pi?.RI != null && pi.LI != null) __result = Mathf.Max(pi.RI.GetDeflectionForce(pi.R.Q), pi.LI.GetDeflectionForce(pi.L.Q));
                }
                catch { }
            }
        }

        /// <summary>The equipped movement modifier is summed once per equipped item; a pair is ONE item, so the
        /// carrier's share is replaced by both weapons' shares.</summary>
        static int _moveIdx = -2;

        [HarmonyPatch(typeof(Player), "UpdateModifiers")]
        [HarmonyPostfix]
        static void Modifiers_Post(Player __instance)
        {
            try
            {
                ItemDrop.ItemData w = __instance.GetCurrentWeapon();
                if (!PairCore.IsPair(w)) return;
                if (_moveIdx == -2)
                {
                    // The static list of modifier field names gives the slot index of
                    // m_movementModifier in the per-player value array.
                    var fSrc = AccessTools.Field(typeof(Player), "s_equipmentModifierSources");
                    var arr = fSrc?.GetValue(null) as string[];
                    _moveIdx = arr != null ? Array.IndexOf(arr, "m_movementModifier") : -1;
                    _modValues = AccessTools.FieldRefAccess<Player, float[]>("m_equipmentModifierValues");
                }
                if (_moveIdx < 0) return;
                var pi = PairCore.Get(w);
                if (pi?.RI == null || pi.LI == null) return;
                var vals = _modValues(__instance);
                if (vals == null || _moveIdx >= vals.Length) return;
                vals[_moveIdx] += pi.RI.m_shared.m_movementModifier + pi.LI.m_shared.m_movementModifier - w.m_shared.m_movementModifier;
            }
            catch { }
        }
        static AccessTools.FieldRef<Player, float[]> _modValues;

        [HarmonyPatch(typeof(InventoryGui), "CanRepair")]
        [HarmonyPostfix]
        static void CanRepair_Post(InventoryGui __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (_inRepairCheck || !PairCore.IsPair(item)) return;
            try
            {
                var pi = PairCore.Get(item);
                if (pi?.RI == null || pi.LI == null) { __result = false; return; }
                if (_canRepair == null)
                    _canRepair = AccessTools.MethodDelegate<Func<InventoryGui, ItemDrop.ItemData, bool>>(AccessTools.Method(typeof(InventoryGui), "CanRepair"));
                _inRepairCheck = true;
                // The flag is cleared in finally, so a throwing check cannot leave later checks
                // skipped.
                try { __result = _canRepair(__instance, pi.RI) && _canRepair(__instance, pi.LI); }
                finally { _inRepairCheck = false; }
            }
            catch { _inRepairCheck = false; }
        }
        static Func<InventoryGui, ItemDrop.ItemData, bool> _canRepair;
        static bool _inRepairCheck;

        // --------------------------------------------------------------------- attacks
        //
        // A pair is ONE inventory item, so one Attack.DoMeleeAttack / DoAreaAttack runs per hit. The patches below
        // swap every weapon-dependent field (tool tier, backstab, force, effects, skill, status effect) from the
        // striking half for the pass, and rerun the attack for the second hand when both strike. Any problem here
        // falls back to a normal single swing for that hit and is logged once.

        static Action<Attack> _doMelee, _doArea;

        /// <summary>
        /// Begin keeps at most 40 entries, removing the oldest.
        /// </summary>
        internal static readonly List<string> HitLog = new List<string>(); // recent per-hit lines

        /// <summary>
        /// Gives the target's damage modifiers and minimum tool tier, and whether it counts as rock
        /// or wood. A Destructible counts as rock when only chopping is immune, and as wood when
        /// only pickaxe damage is immune. It counts as neither when both or neither are immune. Any
        /// other object returns false and the hit is not rerouted.
        /// </summary>
        static bool ModsOf(object o, out HitData.DamageModifiers mods, out int tier, out bool rock, out bool wood)
        {
            mods = default; tier = 0; rock = wood = false;
            switch (o)
            {
                case MineRock5 r: mods = r.m_damageModifiers; tier = r.m_minToolTier; rock = true; return true;
                case MineRock r: mods = r.m_damageModifiers; tier = r.m_minToolTier; rock = true; return true;
                case TreeBase t: mods = t.m_damageModifiers; tier = t.m_minToolTier; wood = true; return true;
                case TreeLog g: mods = g.m_damages; tier = g.m_minToolTier; wood = true; return true;
                case Destructible d:
                    mods = d.m_damages; tier = d.m_minToolTier;
                    rock = d.m_damages.m_pickaxe != HitData.DamageModifier.Immune && d.m_damages.m_chop == HitData.DamageModifier.Immune;
                    wood = d.m_damages.m_chop != HitData.DamageModifier.Immune && d.m_damages.m_pickaxe == HitData.DamageModifier.Immune;
                    return true;
            }
            return false;
        }

        // The tool half is decided on the damage each half ACTUALLY deals to the rock/wood (after the target's
        // resistances), not on the tool tier alone.

        static float Effective(HitData.DamageTypes d, HitData.DamageModifiers mods, int toolTier, int minTier)
        {
            if (toolTier < minTier) return 0f;
            var probe = new HitData { m_damage = d.Clone() };
            probe.ApplyResistance(mods, out _);
            return probe.m_damage.GetTotalDamage();
        }

        /// <summary>Quality-scaled damage of one pair half at its level, scaled the way GetDamage would scale it.</summary>
        static HitData.DamageTypes HalfDamage(PairInfo pi, Hand hand, float wl)
        {
            var it = hand == Hand.Left ? pi.LI : pi.RI;
            var d = it.GetDamage(hand == Hand.Left ? pi.L.Q : pi.R.Q, wl);
            if (IsTwoHanded(it)) d.Modify(Mathf.Clamp(TwoHandDamage?.Value ?? 1f, 0.1f, 1f));
            return d;
        }

        /// <summary>On a rock or a tree the OTHER half may strike with its own tool.</summary>
        static void ToolHit_Pre(object __instance, HitData hit)
        {
            var st = _cur;
            // Cleared on every entry, so a routed half from an earlier hit cannot carry over.
            _toolHalf = null; // set only when the other half strikes
            if (st == null || hit == null || st.Second != null || st.Area || _nested || ActiveHand == null) return;
            try
            {
                if (hit.GetAttacker() == null || hit.GetAttacker() != Player.m_localPlayer) return;
                if (!ModsOf(__instance, out var mods, out int minTier, out bool rock, out bool wood)) return;
                Hand a = st.Hand, b = a == Hand.Left ? Hand.Right : Hand.Left;
                var itA = a == Hand.Left ? st.Pi.LI : st.Pi.RI;
                var itB = b == Hand.Left ? st.Pi.LI : st.Pi.RI;
                float wl = st.C.m_worldLevel;
                var dA = HalfDamage(st.Pi, a, wl);
                var dB = HalfDamage(st.Pi, b, wl);
                float sA = Effective(dA, mods, itA.m_shared.m_toolTier, minTier);
                float sB = Effective(dB, mods, itB.m_shared.m_toolTier, minTier);
                // A tie, or a difference of no more than 0.01 %, keeps the striking half. Even
                // then, a pickaxe or axe half trains Pickaxes or WoodCutting on matching targets.
                if (sB <= sA * 1.0001f || sB <= 0f)
                {
                    if (rock && itA.m_shared.m_skillType == Skills.SkillType.Pickaxes) hit.m_skill = Skills.SkillType.Pickaxes;
                    else if (wood && itA.m_shared.m_skillType == Skills.SkillType.Axes) hit.m_skill = Skills.SkillType.WoodCutting;
                    return; // blade half wins (the normal case)
                }
                float total = dA.GetTotalDamage();
                // The ratio keeps the multipliers already applied to the hit. Example: the
                // striking half's raw damage is 40 and the hit carries 60, so the ratio is 1.5,
                // and the other half's 30 pickaxe becomes 45.
                float ratio = total > 0.001f ? (hit.m_damage.GetTotalDamage() / total) : 1f; // scaling other prefixes added to the A damage
                // Zero, NaN or infinite ratios fall back to 1, leaving the other half's raw
                // damage.
                if (ratio <= 0f || float.IsNaN(ratio) || float.IsInfinity(ratio)) ratio = 1f;
                dB.Modify(ratio);
                hit.m_damage = dB;
                // Read through StrikingHalf and HitWeapon until End clears it.
                _toolHalf = itB; // so the tool tier compared is the striking tool's, not the blade half's
                hit.m_toolTier = (short)itB.m_shared.m_toolTier;
                if (rock && itB.m_shared.m_skillType == Skills.SkillType.Pickaxes) { hit.m_skill = Skills.SkillType.Pickaxes; ToolRoutedPick++; }
                else if (wood && itB.m_shared.m_skillType == Skills.SkillType.Axes) { hit.m_skill = Skills.SkillType.WoodCutting; ToolRoutedChop++; }
                ToolRouted++;
                // A diagnostic line: target type, hand switch, tool, tier, damage and skill.
                LastToolHit = __instance.GetType().Name + " " + a + "->" + b + " " + itB.m_dropPrefab?.name + " tier " + hit.m_toolTier + " pick " + hit.m_damage.m_pickaxe.ToString("0.#") + " chop " + hit.m_damage.m_chop.ToString("0.#") + " skill " + hit.m_skill;
            }
            catch (Exception e) { LogOnce("tool hit", e); }
        }
        /// <summary>
        /// Routing counters for all routed hits and for those that trained Pickaxes or WoodCutting.
        /// They are never reset here.
        /// </summary>
        internal static int ToolRouted, ToolRoutedPick, ToolRoutedChop;
        internal static string LastToolHit = "";

        /// <summary>The weapon whose skill and tier the CURRENT hit rolls: the striking half during a pair hit,
        /// otherwise the current weapon.</summary>
        internal static ItemDrop.ItemData HitWeapon(Player p)
        {
            var w = p != null ? p.GetCurrentWeapon() : null;
            if (!PairCore.IsPair(w)) return w;
            return StrikingHalf ?? w;
        }

        /// <summary>Returns the half that strikes the current hit: the routed tool half if set, else the active hand's.</summary>
        internal static ItemDrop.ItemData StrikingHalf => _cur == null ? null : (_toolHalf ?? (ActiveHand == Hand.Left ? _cur.Pi.LI : _cur.Pi.RI)); // null only with no hit underway
        /// <summary>
        /// Thread-static so a routed half stays with the thread running the hit.
        /// </summary>
        [ThreadStatic] static ItemDrop.ItemData _toolHalf;

        /// <summary>
        /// Patches Damage(HitData) only where each of the five types declares it. Missing methods
        /// are skipped and the count is logged. Priority.First lets the rerouted damage reach later
        /// prefixes.
        /// </summary>
        internal static void ToolPatch(Harmony h)
        {
            var pre = new HarmonyMethod(typeof(DualPairs).GetMethod(nameof(ToolHit_Pre), BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.First };
            int n = 0;
            foreach (var t in new[] { typeof(MineRock), typeof(MineRock5), typeof(Destructible), typeof(TreeBase), typeof(TreeLog) })
            {
                var m = AccessTools.DeclaredMethod(t, "Damage", new[] { typeof(HitData) });
                if (m != null) { h.Patch(m, prefix: pre); n++; }
            }
            CombatPlugin.Log.LogInfo($"[pairs] tool-hit hooks: {n} of 5.");
        }

        /// <summary>
        /// Read by DamagePatch to pick which half's damage to report.
        /// </summary>
        [ThreadStatic] internal static Hand? ActiveHand; // current hit's hand (null = not pair-handled)
        /// <summary>
        /// Set by Begin and cleared by End. StrikingHalf and ToolHit_Pre use it to tell whether a
        /// pair hit is underway.
        /// </summary>
        [ThreadStatic] static HitState _cur;     // swap bookkeeping for the hit underway

        /// <summary>
        /// Per-pass state: which hand strikes, any hand still to rerun, and every carrier value
        /// Begin overwrote so End can put it back.
        /// </summary>
        sealed class HitState
        {
            public ItemDrop.ItemData C;          // the carrier
            public PairInfo Pi;
            public Hand Hand;                    // hand of THIS pass
            public Hand? Second;                 // hand of the relayed pass, or null
            public bool Area;
            /// <summary>
            /// Carrier durability at Begin. End compares against it to find wear done during the
            /// pass.
            /// </summary>
            public float DurBefore;
            // shared fields borrowed for the pass, restored in End
            public ItemDrop.ItemData.SharedData S;
            public int Tool;
            public float Backstab, Force;
            public EffectList HitFx, TerrainFx, TriggerFx;
            public GameObject SpawnOnHit, SpawnOnHitTerrain;
            public Skills.SkillType Skill, SpecialSkill;
            public DestructibleType SpecialType;
            public StatusEffect AtkSe;
            public float AtkSeChance;
            public short Variant;
            public int Quality;         // the carrier's own quality
            public int WorldLevel;      // the carrier's own world level
            public Attack Atk;          // the attack whose special skill/type were borrowed
        }

        /// <summary>Everything a weapon can change, copied for one pass of the two-weapon swing.</summary>
        static void Begin(HitState st, Attack atk)
        {
            var it = st.Hand == Hand.Left ? st.Pi.LI : st.Pi.RI;
            var half = st.Hand == Hand.Left ? st.Pi.L : st.Pi.R;
            var s = st.S = st.C.m_shared;
            st.Tool = s.m_toolTier;
            st.Backstab = s.m_backstabBonus;
            st.Force = s.m_attackForce;
            st.HitFx = s.m_hitEffect;
            st.TerrainFx = s.m_hitTerrainEffect;
            st.TriggerFx = s.m_triggerEffect;
            st.SpawnOnHit = s.m_spawnOnHit;
            st.SpawnOnHitTerrain = s.m_spawnOnHitTerrain;
            st.Skill = s.m_skillType;
            st.AtkSe = s.m_attackStatusEffect;
            st.AtkSeChance = s.m_attackStatusEffectChance;
            st.Variant = s.m_hitVariant;
            st.Quality = st.C.m_quality;
            st.WorldLevel = st.C.m_worldLevel;

            var si = it.m_shared;
            s.m_toolTier = si.m_toolTier;
            s.m_backstabBonus = si.m_backstabBonus;
            s.m_attackForce = si.m_attackForce;
            s.m_hitEffect = si.m_hitEffect;
            s.m_hitTerrainEffect = si.m_hitTerrainEffect;
            s.m_triggerEffect = si.m_triggerEffect;
            s.m_spawnOnHit = si.m_spawnOnHit;
            s.m_spawnOnHitTerrain = si.m_spawnOnHitTerrain;
            s.m_skillType = si.m_skillType;
            s.m_attackStatusEffect = si.m_attackStatusEffect;
            s.m_attackStatusEffectChance = si.m_attackStatusEffectChance;
            s.m_hitVariant = si.m_hitVariant;
            // Quality is kept at 1 or more even if the stored half has 0.
            st.C.m_quality = Math.Max(1, half.Q);
            st.C.m_worldLevel = half.WL;
            st.Atk = atk;
            if (atk != null)
            {
                // the Attack carries the striking half's special-hit skill and type for this pass
                st.SpecialSkill = atk.m_specialHitSkill;
                st.SpecialType = atk.m_specialHitType;
                var a = si.m_attack;
                // A half without its own special hit clears the attack's special skill and type
                // for this pass instead of keeping the carrier's.
                if (a != null && a.m_specialHitSkill != Skills.SkillType.None)
                {
                    atk.m_specialHitSkill = a.m_specialHitSkill;
                    atk.m_specialHitType = a.m_specialHitType;
                }
                else { atk.m_specialHitSkill = Skills.SkillType.None; atk.m_specialHitType = DestructibleType.None; }
            }
            st.DurBefore = st.C.m_durability;
            // One line per pass: attack kind, hand, prefab, quality, skill and tier, marked when
            // it is the relayed second hand.
            HitLog.Add((st.Area ? "area " : "melee ") + st.Hand + " " + half.Prefab + " Q" + half.Q + " skill " + si.m_skillType + " tier " + si.m_toolTier + (_nested ? " (second hand)" : ""));
            if (HitLog.Count > 40) HitLog.RemoveAt(0);
            ActiveHand = st.Hand;
            _cur = st;
        }

        /// <summary>
        /// Puts back every borrowed field and clears the thread statics. If the carrier lost
        /// durability during the pass, that wear is charged to the striking half instead.
        /// </summary>
        static void End(HitState st)
        {
            // A null state, or one End already handled, is skipped. This lets both SecondHit and
            // the finalizer call End on the same state.
            if (st?.S == null) return;
            var s = st.S;
            s.m_toolTier = st.Tool;
            s.m_backstabBonus = st.Backstab;
            s.m_attackForce = st.Force;
            s.m_hitEffect = st.HitFx;
            s.m_hitTerrainEffect = st.TerrainFx;
            s.m_triggerEffect = st.TriggerFx;
            s.m_spawnOnHit = st.SpawnOnHit;
            s.m_spawnOnHitTerrain = st.SpawnOnHitTerrain;
            s.m_skillType = st.Skill;
            s.m_attackStatusEffect = st.AtkSe;
            s.m_attackStatusEffectChance = st.AtkSeChance;
            s.m_hitVariant = st.Variant;
            st.C.m_quality = st.Quality;
            st.C.m_worldLevel = st.WorldLevel;
            if (st.Atk != null) { st.Atk.m_specialHitSkill = st.SpecialSkill; st.Atk.m_specialHitType = st.SpecialType; st.Atk = null; }
            ActiveHand = null;
            _cur = null;
            // A routed tool half struck, so it takes the wear.
            if (_toolHalf != null) st.Hand = _toolHalf == st.Pi.LI ? Hand.Left : Hand.Right;
            _toolHalf = null;
            // Wear is 1 for an area pass and the half's own drain for melee, times the game rate.
            // Example: drain 1 and rate 1 take a half from 100 to 99. A half without durability
            // loses nothing, but its item is still set from the stored value.
            if (st.C.m_durability < st.DurBefore - 0.0001f)
            {
                var half = st.Hand == Hand.Left ? st.Pi.L : st.Pi.R;
                var hitItem = st.Hand == Hand.Left ? st.Pi.LI : st.Pi.RI;
                if (hitItem.m_shared.m_useDurability)
                    half.Dur = Mathf.Max(0f, half.Dur - (st.Area ? 1f : hitItem.m_shared.m_useDurabilityDrain) * Game.m_durabilityRate);
                hitItem.m_durability = half.Dur;
                PairCore.WriteHalf(st.C.m_customData, st.Hand == Hand.Left ? "L" : "R", half);
                // Updating the signature keeps the next PairCore.Get from rebuilding the pair for
                // data this method wrote itself.
                st.Pi.Sig = PairCore.Sig(st.C.m_customData); // don't rebuild next frame
                // Sets the carrier's durability from the halves again, which replaces the wear the
                // game took from the carrier.
                PairCore.SyncDurability(st.C, st.Pi);
            }
            st.S = null;
        }

        /// <summary>
        /// True only while SecondHit reruns the attack. PrepareHit then uses _nestedHand, and the
        /// postfixes skip a further rerun.
        /// </summary>
        static bool _nested;     // inside a relayed pass (the nested hit takes _nestedHand)
        static Hand _nestedHand;

        /// <summary>
        /// Returns null, leaving the game's normal swing, for non-pairs, unreadable halves and
        /// catalog trial attacks. Otherwise it picks the striking hand and begins the pass.
        /// </summary>
        static HitState PrepareHit(Attack atk, bool area)
        {
            var carrier = atk.GetWeapon();
            if (!PairCore.IsPair(carrier)) return null;
            var pi = PairCore.Get(carrier);
            if (pi?.RI == null || pi.LI == null) return null;
            var info = ComboRuntime.InfoOf(atk);
            if (info != null && info.Try) return null; // the catalog's trial attacks run pair-blind
            var st = new HitState { C = carrier, Pi = pi, Area = area };
            if (_nested)
                st.Hand = _nestedHand;
            else if (info != null && (info.Sync || info.BothHands))
            {
                // Sync: the right arm's swing strikes for both hands; the left pass reruns its hit mirrored.
                st.Hand = Hand.Right;
                st.Second = Hand.Left;
            }
            else if (info != null)
            {
                // The first hit event takes the map's first hand, later events the other one; both-hand maps
                // strike with both halves.
                string map = HandMap(info.Row?.HitHand);
                // Counts hit events within one attack. With "R/L", event 0 strikes right and
                // events 1, 2 and on strike left; "L/R" is the reverse.
                int k = info.HitEvents++;
                switch (map)
                {
                    case "L": st.Hand = Hand.Left; break;
                    case "L/R": st.Hand = k == 0 ? Hand.Left : Hand.Right; break;
                    case "R/L": st.Hand = k == 0 ? Hand.Right : Hand.Left; break;
                    // Both-hand maps strike right first and queue left for the rerun.
                    case "R+L": case "BOTH": st.Hand = Hand.Right; st.Second = Hand.Left; break;
                    default: st.Hand = Hand.Right; break;
                }
            }
            else st.Hand = Hand.Right;
            Begin(st, atk);
            return st;
        }

        /// <summary>
        /// Reruns the attack for the queued hand. The rerun passes through these same patches: the
        /// prefix begins the second hand, the postfix sees _nested and stops, and the finalizer
        /// ends that pass.
        /// </summary>
        static void SecondHit(Attack atk, HitState st, bool area)
        {
            // Ending first means the second Begin saves the carrier's own values rather than the
            // first half's borrowed ones.
            End(st); // restore the carrier before the next hand is prepared

            try
            {
                var method = area ? (_doArea ?? (_doArea = AccessTools.MethodDelegate<Action<Attack>>(AccessTools.Method(typeof(Attack), "DoAreaAttack"))))
                                  : (_doMelee ?? (_doMelee = AccessTools.MethodDelegate<Action<Attack>>(AccessTools.Method(typeof(Attack), "DoMeleeAttack"))));
                _nested = true;
                _nestedHand = st.Second.Value;
                var info = ComboRuntime.InfoOf(atk);
                bool mirror = info != null && info.Sync;
                // a synced swing reruns on the mirrored arc: offset inverted, origin joint on the other arm
                string joint = atk.m_attackOriginJoint;
                float off = atk.m_attackOffset;
                if (mirror)
                {
                    // Example: an offset of 0.3 becomes -0.3, and a joint name with "Right" swaps
                    // to "Left", or the other way round. Both are restored in finally even if the
                    // rerun throws.
                    atk.m_attackOffset = -off;
                    if (!string.IsNullOrEmpty(joint))
                        atk.m_attackOriginJoint = joint.Contains("Right") ? joint.Replace("Right", "Left") : joint.Replace("Left", "Right");
                    SyncedHits++;
                }
                try { method(atk); }
                finally
                {
                    if (mirror) { atk.m_attackOffset = off; atk.m_attackOriginJoint = joint; }
                }
                // Counted only when the rerun returns without throwing.
                BothHits++;
                if (area) AreaBothHits++;
            }
            catch (Exception e) { LogOnce(area ? "second area hit" : "second hit", e); }
            finally { _nested = false; }
        }

        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        static class PairHitPatch
        {
            /// <summary>
            /// The state is handed on to the postfix and finalizer. If preparing throws, the hit
            /// runs as a normal single swing and the error is logged once.
            /// </summary>
            static void Prefix(Attack __instance, out HitState __state)
            {
                __state = null;
                try { __state = PrepareHit(__instance, false); if (__state != null) HandHits++; }
                catch (Exception e) { __state = null; ActiveHand = null; LogOnce("hit", e); }
            }

            /// <summary>
            /// Priority.Last so the second hand's rerun starts after the other postfixes have run
            /// for the first.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(Attack __instance, HitState __state)
            {
                if (__state == null || _nested || __state.Second == null) return;
                SecondHit(__instance, __state, false);
            }

            /// <summary>
            /// Runs after every call, even one that throws, so the carrier is always restored. For
            /// a both-hand swing SecondHit already ended this state and End does nothing. The
            /// exception, if any, is returned unchanged.
            /// </summary>
            static Exception Finalizer(Exception __exception, HitState __state)
            {
                try
                {
                    End(__state);
                }
                catch { } // the restore must not mask the original exception
                return __exception;
            }
        }

        // an area attack is one packet too; it reruns once per hand the same way.
        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        static class PairAreaPatch
        {
            static void Prefix(Attack __instance, out HitState __state)
            {
                __state = null;
                // Area passes are counted separately in AreaHandHits.
                try { __state = PrepareHit(__instance, true); if (__state != null) AreaHandHits++; }
                catch (Exception e) { __state = null; ActiveHand = null; LogOnce("area hit", e); }
            }

            [HarmonyPriority(Priority.Last)]
            static void Postfix(Attack __instance, HitState __state)
            {
                if (__state == null || _nested || __state.Second == null) return;
                SecondHit(__instance, __state, true);
            }

            static Exception Finalizer(Exception __exception, HitState __state)
            {
                try
                {
                    End(__state);
                }
                catch { } // must not mask the original exception
                return __exception;
            }
        }
        /// <summary>
        /// Area counterparts of HandHits and BothHits, never reset here.
        /// </summary>
        internal static int AreaHandHits, AreaBothHits;

        // ------------------------------------------------------------ tooltip

        internal static string Tooltip(ItemDrop.ItemData c, float worldLevel)
        {
            var pi = PairCore.Get(c);
            if (pi == null) return null;
            var sb = new StringBuilder();
            sb.Append("<color=#FFDF6B>Paired weapons</color> - ").Append(StyleName(PairCore.StyleOf(c))).Append(" moveset");
            if (pi.Preset != null) sb.Append(" - <color=#C8742A>").Append(pi.Preset).Append("</color>");
            sb.Append("\nEach hand strikes with its own weapon; a swing where both strike is two hits. Skill: ").Append(c.m_shared.m_skillType).Append(" (right hand).");
            int prim = ComboCatalog.StoredCount(c, false), sec = ComboCatalog.StoredCount(c, true);
            sb.Append("\nCombo: ").Append(prim + sec > 0 ? "custom (" + prim + " + " + sec + " links)" : "default");
            var ench = PairCore.Enchant(c.m_customData);
            string side = ench.Count > 0 ? (PairCore.G(c.m_customData, PairCore.KeyEnch) ?? "R") : null;
            AppendHalf(sb, "Right hand", pi.R, WithEnchant(pi.RI, side == "R" ? ench : null), worldLevel);
            AppendHalf(sb, "Left hand", pi.L, WithEnchant(pi.LI, side == "L" ? ench : null), worldLevel);
            return sb.ToString();
        }

        /// <summary>
        /// Works on a clone with its own copy of the custom data, so the enchant keys never reach
        /// the stored half item.
        /// </summary>
        static ItemDrop.ItemData WithEnchant(ItemDrop.ItemData it, Dictionary<string, string> ench)
        {
            if (it == null || ench == null || ench.Count == 0) return it;
            var copy = it.Clone();
            copy.m_customData = new Dictionary<string, string>(it.m_customData ?? new Dictionary<string, string>());
            foreach (var kv in ench) copy.m_customData[kv.Key] = kv.Value;
            return copy;
        }

        /// <summary>
        /// A half whose item is not loaded gets a red note only. Durability shows as a percentage
        /// of the half's maximum, for example 75 of 150 is 50 %. The 1 floor avoids dividing by
        /// zero.
        /// </summary>
        static void AppendHalf(StringBuilder sb, string label, Half h, ItemDrop.ItemData it, float worldLevel)
        {
            sb.Append("\n\n<color=#FFDF6B><b>").Append(label).Append(": ").Append(PairCore.NameOf(h)).Append("</b></color>");
            if (it == null)
            {
                sb.Append("\n<color=#E24A3A>").Append(h.Prefab).Append(" is not loaded (its mod is missing). Kept safe until it is back.</color>");
                return;
            }
            sb.Append("  Q").Append(h.Q);
            if (it.m_shared.m_useDurability)
                sb.Append("  ").Append(Mathf.RoundToInt(100f * h.Dur / Mathf.Max(1f, it.GetMaxDurability()))).Append("%");
            if (IsTwoHanded(it) && TwoHandDamage.Value < 0.999f)
                sb.Append("  <color=#E24A3A>two-handed in one hand: x").Append(PairCore.S(TwoHandDamage.Value)).Append(" damage</color>");
            try
            {
                // The game's static tooltip is called by reflection. The first five arguments are
                // filled by position and any further ones get false, their default value or null.
                // Any failure leaves the section without the game's text.
                var m = GameSigs.StaticTooltip;
                if (m == null) return;
                var ps = m.GetParameters();
                var args = new object[ps.Length];
                args[0] = it;
                args[1] = h.Q;
                args[2] = false;
                args[3] = worldLevel;
                args[4] = 1;
                for (int i = 5; i < ps.Length; i++)
                    args[i] = ps[i].ParameterType == typeof(bool) ? (object)false : ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
                var text = m.Invoke(null, args) as string;
                if (!string.IsNullOrEmpty(text)) sb.Append('\n').Append(text.Trim());
            }
            catch { }
        }

        /// <summary>
        /// Installs the tool-hit hooks first, so they go in even when the tooltip method is not
        /// found.
        /// </summary>
        internal static void TooltipPatch(Harmony h)
        {
            ToolPatch(h);
            var m = GameSigs.StaticTooltip;
            if (m == null) { CombatPlugin.Log.LogWarning("[pairs] tooltip hook not found"); return; }
            h.Patch(m, postfix: new HarmonyMethod(typeof(DualPairs).GetMethod(nameof(Tooltip_Post), BindingFlags.NonPublic | BindingFlags.Static)) { priority = Priority.Last });
        }

        /// <summary>
        /// _inTip stops re-entry: AppendHalf calls the same tooltip method, and without the flag
        /// each half's own text would be replaced. World level comes from the fourth argument when
        /// it is a float, otherwise 0. Pairs get their whole tooltip replaced, and other items with
        /// a stored chain get one line appended.
        /// </summary>
        static void Tooltip_Post(ItemDrop.ItemData item, object[] __args, ref string __result)
        {
            if (_inTip || item == null || GameSigs.IsAppendedTooltip(__args)) return;
            try
            {
                _inTip = true;
                float wl = __args != null && __args.Length > 3 && __args[3] is float f ? f : 0f;
                if (PairCore.IsPair(item))
                {
                    string tip = Tooltip(item, wl);
                    if (tip != null) __result = tip;
                    return;
                }
                int prim = ComboCatalog.StoredCount(item, false), sec = ComboCatalog.StoredCount(item, true);
                if (prim + sec > 0) __result = __result + "\n<color=#FFDF6B>Combo: custom (" + prim + " + " + sec + " links)</color>";
            }
            catch (Exception e) { LogOnce("tooltip", e); }
            finally { _inTip = false; }
        }
        static bool _inTip;

        /// <summary>
        /// True for every pair item.
        /// </summary>
        internal static bool BlockSacrifice(ItemDrop.ItemData it) => PairCore.IsPair(it);

        static readonly HashSet<string> Logged = new HashSet<string>();

        /// <summary>
        /// Warns once per location key. Later exceptions under the same key are silent for the rest
        /// of the session.
        /// </summary>
        internal static void LogOnce(string where, Exception e)
        {
            if (Logged.Add(where))
                CombatPlugin.Log.LogWarning("[pairs] " + where + ": " + e.GetType().Name + ": " + e.Message + " (reported once)");
        }
    }
}
