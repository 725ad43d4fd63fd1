/*
 * Builds each swing of the local player's weapon on demand: when Humanoid.StartAttack runs, the
 * prefix works out the chain position, builds a fresh Attack for that link and swaps it into the
 * weapon's shared data for the duration of the vanilla call, and the finaliser puts the original
 * back. The postfix keys a LinkInfo to the started Attack through a weak table and advances the
 * static chain state (item, attack kind, index, last active time). Later hooks read that LinkInfo
 * from the player's current attack: Attack.Update arms the next link, CharacterAnimEvent.Speed
 * rescales the animator, Character.Damage caps damage against players and bosses, and tool targets
 * strip the position multiplier. Dodge, jump, stagger, block, unequip and sheathe send the chain
 * back to link 1, and try mode runs a whole chain on a coroutine with zero stamina and no damage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using BepInEx.Configuration;
using ValheimArmory.Duals;

namespace ValheimArmory.Combat;

/// <summary>0.19.0 weapon combos: a player-editable ordered list of attacks per weapon, built on demand when a swing STARTS and
/// restored in the Attack finaliser - vanilla animator flow, stamina, hit pacing, parry and block stay vanilla.</summary>

internal static class ComboRuntime
{
    /// <summary>
    /// Config entries stay null until Bind runs, which is why most readers below fall back to a
    /// literal default with ?. and ??.
    /// </summary>
    internal static ConfigEntry<bool> Enabled, HideWarningJoins, ShowKick;
    internal static ConfigEntry<float> StrainSkill, MaxLinkDamage, MaxLinkDamageBoss, PvpPositionCap, HeavyLinkSpeed, WeightStaminaMax;
    internal static ConfigEntry<string> RampDamage, RampStamina;
    internal static ConfigEntry<bool> KeepChainOnDodge;
    internal static ConfigEntry<float> ChainWindow;

    /// <summary>
    /// Binds every Combos setting and hooks the two ramp strings so that an edited value is parsed
    /// again on next use.
    /// </summary>
    internal static void Bind(ConfigFile cfg)
    {
        Enabled = VgConfig.Bind(cfg, "Combos", "Enabled", true, "0.19.0: per-weapon attack chains (combo editor in the equipment panel). Off = every weapon swings its vanilla chain (stored combos are kept). Pairs always resolve their swings per hand.", "com.example.valheimarmory.cfg");
        StrainSkill = VgConfig.Bind(cfg, "Combos", "StrainSkill", 50f, "Untrained strain: ramp links (link 4 on, twin axes / Swings pairs link 5 on) cost stamina x (1 + max(0, 1 - skill / StrainSkill)).", "com.example.valheimarmory.cfg");
        MaxLinkDamage = VgConfig.Bind(cfg, "Combos", "MaxLinkDamage", 8.0f, new ConfigDescription("0.21.0 ramp v2: largest damage multiplier of a single link (replaces HitCap 3.0). Lower it to flatten links 4-8 on a server without touching saved combos.", new AcceptableValueRange<float>(1f, 8f)), "com.example.valheimarmory.cfg");
        MaxLinkDamageBoss = VgConfig.Bind(cfg, "Combos", "MaxLinkDamageBoss", 8.0f, new ConfigDescription("0.21.0: the same cap against vanilla bosses (Character.IsBoss). 8 = no change; 5 if Q20 bursts melt bosses.", new AcceptableValueRange<float>(1f, 8f)), "com.example.valheimarmory.cfg");
        PvpPositionCap = VgConfig.Bind(cfg, "Combos", "PvpPositionCap", 2f, "Against players, a link's chain-position multiplier is capped at this value (x2 = the vanilla last hit).", "com.example.valheimarmory.cfg");
        HeavyLinkSpeed = VgConfig.Bind(cfg, "Combos", "HeavyLinkSpeed", 1f, "0.21.0: animation speed of links 6-8 (lower = slower heavy links).", "com.example.valheimarmory.cfg");
        WeightStaminaMax = VgConfig.Bind(cfg, "Combos", "WeightStaminaMax", 2.5f, new ConfigDescription("0.21.0: weight-scaled stamina, stamina x clamp(sqrt(weapon weight / moveset weight), 1, this). A heavy weapon swung in a light moveset (a mace on twin knives) costs more; 1 = off.", new AcceptableValueRange<float>(1f, 4f)), "com.example.valheimarmory.cfg");
        RampDamage = VgConfig.Bind(cfg, "Combos", "RampDamage", "3,4,5.2,6.5,8", "0.21.0 ramp v2: damage x of links 4-8 (twin axes / Swings pairs: link 4 is their vanilla x2 and links 5-8 use the last four).", "com.example.valheimarmory.cfg");
        RampStamina = VgConfig.Bind(cfg, "Combos", "RampStamina", "2,2.6,3.3,4.1,5", "0.21.0 ramp v2: stamina x of links 4-8 before the family factor, strain and weight.", "com.example.valheimarmory.cfg");
        ChainWindow = VgConfig.Bind(cfg, "Combos", "ChainWindow", 1.0f, new ConfigDescription("0.21.4: seconds after a link ends in which the next press (or a held button) continues the chain with the next link; later = back to link 1. Held buttons chain through every link and loop.", new AcceptableValueRange<float>(0.25f, 3f)), "com.example.valheimarmory.cfg");
        KeepChainOnDodge = VgConfig.Bind(cfg, "Combos", "KeepChainOnDodge", false, "0.21.0: a dodge keeps the chain going (default: a dodge resets it to link 1, like a block, stagger, jump or weapon swap).", "com.example.valheimarmory.cfg");
        HideWarningJoins = VgConfig.Bind(cfg, "Combos", "HideWarningJoins", false, "Hide the '!' (awkward) joins from the dropdowns instead of showing them with a warning.", "com.example.valheimarmory.cfg");
        ShowKick = VgConfig.Bind(cfg, "Combos", "ShowKick", false, "Offer the kick (unarmed_kick) as a fist secondary link. Its clip is a 0.03 s stub in game data; off until verified.", "com.example.valheimarmory.cfg");
        // Clearing the cache is enough: the RampD and RampS getters parse the current string the
        // next time they are read.
        RampDamage.SettingChanged += (_, __) => { _rampD = null; };
        RampStamina.SettingChanged += (_, __) => { _rampS = null; };
    }

    /// <summary>
    /// Maps each Attack built by this runtime to the LinkInfo describing its link; the weak table
    /// lets an entry go once its Attack is collected, and Attacks not built here never have an
    /// entry, so every hook below ignores them.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, LinkInfo> Infos = new();
    /// <summary>
    /// Field references into the game's private fields: the humanoid's running attack, the attack's
    /// next chain level and in-attack flag, and the character's anim-event component with its
    /// animator and owner.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, Attack> CurAttackRef =
        AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    private static readonly AccessTools.FieldRef<Attack, int> NextLevelRef =
        AccessTools.FieldRefAccess<Attack, int>("m_nextAttackChainLevel");
    private static readonly AccessTools.FieldRef<Attack, bool> WasInAttackRef =
        AccessTools.FieldRefAccess<Attack, bool>("m_wasInAttack");
    private static readonly AccessTools.FieldRef<Character, CharacterAnimEvent> AnimEventRef =
        AccessTools.FieldRefAccess<Character, CharacterAnimEvent>("m_animEvent");

    private static readonly AccessTools.FieldRef<CharacterAnimEvent, Animator> AnimRef =
        AccessTools.FieldRefAccess<CharacterAnimEvent, Animator>("m_animator");

    private static readonly AccessTools.FieldRef<CharacterAnimEvent, Character> AnimCharRef =
        AccessTools.FieldRefAccess<CharacterAnimEvent, Character>("m_character");
    /// <summary>
    /// Chain state for the local player: the index of the last started link (-1 = no chain), the
    /// weapon and whether it was a secondary chain. A press continues only when item and attack
    /// kind both match.
    /// </summary>
    private static int _lastIndex = -1;
    private static ItemDrop.ItemData _lastItem;
    private static bool _lastSec;
    /// <summary>
    /// Set only while TryRun is firing a chain; it zeroes stamina in Build, lets the prefix build
    /// links without a stored combo, and keeps the last link from looping.
    /// </summary>
    internal static bool TryMode;
    internal static int LastIndexStarted = -1;
    /// <summary>
    /// Diagnostic counters, only ever incremented here; none of them feeds back into combat logic.
    /// </summary>
    internal static int ToolHand, SledgeSlams, ScythePairSweeps, OwnShapeLinks, Refused, ToolCapped, LinksStarted, PairLinksStarted, MirroredLinksStarted;
    internal static int Resets;        // 0.21.0 diagnostics: chain resets and why (block/stagger/jump/sheathe/dodge/unequip/stamina/...)
    internal static string LastResetWhy = "";
    internal static string LastTrigger;
    internal static float LastStamina, LastDamageMul, LastSpeed;
    /// <summary>
    /// Time of the last 'no attack learned' message, used to throttle it to one every three
    /// seconds; -99 lets the first one show at once.
    /// </summary>
    private static float _refuseMsg = -99f;
    /// <summary>
    /// Parsed ramp multipliers, cached lazily; null means parse again from config.
    /// </summary>
    private static float[] _rampD, _rampS;
    /// <summary>
    /// 1 = right, 2 = left, 0 = none yet. HandFor alternates from it when no hand is set; the
    /// postfix commits it only after a swing has actually started.
    /// </summary>
    private static int _lastHand;          // 0.19.5: hand of the last swing (R/L)
    /// <summary>
    /// Tentative hand and log text chosen by HandFor during the prefix; held back until the postfix
    /// knows the swing started, then reset to -1.
    /// </summary>
    private static int _tentHand = -1;
    private static string _tentLog;
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> LeftRef =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_leftItem");
    /// <summary>
    /// Refreshed when a link starts and on every Attack.Update of a tracked attack, so ChainWindow
    /// is measured from the end of the last link's activity; -99 means nothing is recent.
    /// </summary>
    private static float _lastActive = -99f;
    internal static int Swapped;
    /// <summary>
    /// Rolling log of pair swings, kept to the 60 newest entries.
    /// </summary>
    internal static readonly List<string> HandLog = new(); // 0.19.5: swing#:trigger>hit:slot:hand
    /// <summary>
    /// Places that have already logged an exception, so each place warns at most once per session.
    /// </summary>
    private static readonly HashSet<string> Logged = new();

    /// <summary>
    /// Carries what the StartAttack prefix changed to its postfix and finaliser: the shared data
    /// and original attack to restore, which slot was swapped, the link info, the index, the built
    /// stamina cost and whether a mirror message went out.
    /// </summary>
    private sealed class Swap
    {
        public ItemDrop.ItemData.SharedData S;
        public Attack Old;
        public float Stamina;
        public bool IsSec;
        public LinkInfo Info;
        public int Index;
        public bool SentMirror;
    }

    internal static Attack CurrentAttack(Humanoid h)
    {
        return h != null ? CurAttackRef(h) : null;
    }

    /// <summary>
    /// Returns null both for a null attack and for any attack this runtime did not build.
    /// </summary>
    internal static LinkInfo InfoOf(Attack a)
    {
        return a != null && Infos.TryGetValue(a, out var i) ? i : null;
    }

    /// <summary>
    /// Does nothing when no chain is active, so repeated resets (for example a jump right after a
    /// dodge) count and name only the first cause.
    /// </summary>
    internal static void ResetChain(string why)
    {
        if (_lastIndex < 0) return;
        _lastIndex = -1;
        Resets++;
        LastResetWhy = why;
    }

    /// <summary>
    /// Stamina factor for untrained use of ramp links: 1 + max(0, 1 - skill / StrainSkill). With
    /// the default 50: skill 0 gives 2, skill 25 gives 1.5, skill 50 or more gives 1. A null player
    /// counts as skill 0, so the factor is 2.
    /// </summary>
    internal static float Strain(Player p, ItemDrop.ItemData w)
    {
        var lvl = p != null ? p.GetSkills().GetSkillLevel(w.m_shared.m_skillType) : 0f;
        // The divisor is floored at 1 so a zero or negative setting cannot divide by zero.
        var sk = Mathf.Max(1f, StrainSkill?.Value ?? 50f);
        return 1f + Mathf.Max(0f, 1f - lvl / sk);
    }

    /// <summary>
    /// Starts from a copy of the defaults and overwrites position by position; entries that fail
    /// invariant-culture parsing or are not positive keep their default, extra entries are ignored
    /// and missing ones keep the default tail. Example: "3,x,-1" yields 3, 4, 5.2, 6.5, 8.
    /// </summary>
    private static float[] ParseRamp(string s, float[] def)
    {
        // Cloning keeps the caller's default array untouched, so the defaults stay intact across
        // reparses.
        var r = (float[])def.Clone();
        if (string.IsNullOrEmpty(s)) return r;
        var parts = s.Split(',');
        for (var i = 0; i < r.Length && i < parts.Length; i++)
            if (float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0) r[i] = v;
        return r;
    }
    internal static float[] RampD
    {
        get
        {
            // Reads the field into a local first so a SettingChanged that nulls the cache in
            // between cannot make this getter return null.
            var r = _rampD;
            if (r == null) { r = ParseRamp(RampDamage?.Value, new[] { 3f, 4f, 5.2f, 6.5f, 8f }); _rampD = r; }
            return r;
        }
    }

    internal static float[] RampS
    {
        get
        {
            var r = _rampS;
            if (r == null) { r = ParseRamp(RampStamina?.Value, new[] { 2f, 2.6f, 3.3f, 4.1f, 5f }); _rampS = r; }
            return r;
        }
    }

    // 0.21.0: native moveset weight per family
    internal static float NativeWeight(string family) => family switch
    {
        "knife" or "dual_knives" => 0.3f, "spear" => 1.5f, "battleaxe" or "atgeir" => 2.5f,
        "greatsword" or "sledge" => 4f, _ => 2f,
    };

    /// <summary>
    /// Stamina factor for swinging a weapon in a moveset from another family: clamp(sqrt(weight /
    /// native moveset weight), 1, WeightStaminaMax). Example: weight 2.5 on the knife moveset (0.3)
    /// gives sqrt(8.33) ≈ 2.89, capped to 2.5; weight 1 on the sledge moveset (4) gives 0.5, raised
    /// to 1.
    /// </summary>
    internal static float WeightFactor(float weight, string family)
    {
        var cap = WeightStaminaMax != null ? WeightStaminaMax.Value : 2.5f;
        // A cap of 1 (within float tolerance) switches the factor off entirely.
        if (cap <= 1.0001f) return 1f;
        // The weight is floored at 0.01 so a weightless item still yields a positive ratio.
        return Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0.01f, weight) / NativeWeight(family)), 1f, cap);
    }

    /// <summary>
    /// Damage multiplier of the vanilla last hit: 1 for Swings pairs, 2 for other pairs, and for
    /// single weapons the chain's last-hit multiplier (at least 1), or 1 when the primary is
    /// missing or not a chain.
    /// </summary>
    internal static float VanillaLast(ItemDrop.ItemData w)
    {
        if (PairCore.IsPair(w)) return PairCore.StyleOf(w) == PairStyle.Swings ? 1f : 2f;
        var a = w?.m_shared?.m_attack;
        return a == null || a.m_attackChainLevels <= 1 ? 1f : Mathf.Max(1f, a.m_lastChainDamageMultiplier);
    }

    /// <summary>
    /// Returns 1.33 for Swings pairs and for the knife, spear, sledge and scythe families, 1.07 for
    /// other pairs, and 1 otherwise.
    /// </summary>
    internal static float FamilyK(ItemDrop.ItemData w)
    {
        if (PairCore.IsPair(w)) return PairCore.StyleOf(w) == PairStyle.Swings ? 1.33f : 1.07f;
        var f = ComboCatalog.OwnFamily(w);
        return f == "knife" || f == "spear" || f == "sledge" || f == "scythe" ? 1.33f : 1f;
    }

    /// <summary>
    /// Maps a zero-based link index to damage and stamina position multipliers. Indices at or past
    /// max(3, vanilla chain length) read the ramp tables at n - 3; earlier ones keep vanilla
    /// values, where only the vanilla last hit gets VanillaLast.
    /// </summary>
    internal static void Position(ItemDrop.ItemData w, int n, out float posD, out float posS, out bool ramp)
    {
        var vanillaLen = ComboCatalog.VanillaLen(w);
        // Example with a vanilla 4-hit chain: index 3 is still vanilla and gets VanillaLast, and
        // indices 4-7 read ramp entries 1-4. With a 3-hit chain, index 3 already reads ramp entry
        // 0.
        var vanillaBase = Math.Max(3, vanillaLen);   // links 4+ are the ramp v2
        // The index must also fit the damage table; past it (index 8 and up with five entries) the
        // else branch applies and, being beyond the vanilla chain, gets 1.
        if (n >= vanillaBase && n - 3 < RampD.Length)
        {
            // Stamina is clamped to its own table's last entry in case RampS is shorter than
            // RampD.
            posD = RampD[n - 3]; posS = RampS[Mathf.Min(n - 3, RampS.Length - 1)]; ramp = true;
        }
        else
        {
            ramp = false; posS = 1f;
            posD = n < vanillaLen && n == vanillaLen - 1 && vanillaLen > 1 ? VanillaLast(w) : 1f;
        }
    }

    /// <summary>
    /// Thin wrapper over Calc for callers that want only the damage and stamina numbers.
    /// </summary>
    internal static void Numbers(ItemDrop.ItemData w, AtkRow row, int n, int len, bool secondary, Player p, out float dmg, out float stamina)
    {
        var c = Calc(w, row, n, secondary, p);
        dmg = c.Dmg;
        stamina = c.Stamina;
    }

    /// <summary>The runtime's own coefficient math (0.21.0): every dropdown number, the animations log and the
    /// combat meter read this one function. When a damage number is wrong, THIS is where it is computed.</summary>
    internal static LinkCalc Calc(ItemDrop.ItemData w, AtkRow row, int n, bool secondary, Player p)
    {
        // Every factor starts at 1 so paths that skip a step (utility links, secondaries without
        // strain) leave it neutral in the products below.
        var r = new LinkCalc { K = 1f, Strain = 1f, Weight = 1f, PosDmg = 1f, PosStam = 1f };
        var s = w.m_shared;
        var pair = PairCore.IsPair(w);
        // Pairs get their base stamina per link from DualPairs, told whether this is a synced
        // right-hand link; single weapons use their primary's stamina, or 10 when it has none or
        // it is zero.
        var baseSt = pair ? DualPairs.LinkBaseStamina(w, row, SyncOn(w) && HandOf(row) == 1)
            : s.m_attack != null && s.m_attack.m_attackStamina > 0 ? s.m_attack.m_attackStamina : 10f;
        var baseDmg = !pair && s.m_attack != null && s.m_attack.m_damageMultiplier > 0 ? s.m_attack.m_damageMultiplier : 1f;
        // True when the link's group is the weapon's own family; such links pay no weight factor
        // and, on utility secondaries, keep the weapon's own damage.
        var ownFam = !pair && ComboCatalog.GroupOf(row) == ComboCatalog.OwnFamily(w);   // post family = own group
        // Pairs weigh the link through DualPairs; other weapons pay WeightFactor only for a
        // foreign moveset, measured against the row's family.
        r.Weight = pair ? DualPairs.LinkWeightFactor(w, row) : ownFam ? 1f : WeightFactor(s.m_weight, row.Family);
        var capV = MaxLinkDamage?.Value ?? 8f;
        var lastCapV = PvpPositionCap?.Value ?? 2f;
        var bossCapV = MaxLinkDamageBoss?.Value ?? 8f;
        // Utility secondaries skip the position curve, strain and weight: damage and stamina come
        // straight from the weapon's own secondary when the row is the first of its default
        // secondary chain and taken from the donor's secondary, otherwise from the weapon's base
        // or the donor's multiplier.
        if (secondary && AttackUnlocks.Utility(w))
        {
            var baseList = ComboCatalog.DefaultChain(w, true);
            var ownSecondary = !pair && baseList != null && baseList.Count > 0 && baseList[0] == row.Key && s.m_secondaryAttack != null && row.FromDonorSecondary;
            r.Dmg = ownSecondary ? s.m_secondaryAttack.m_damageMultiplier : ownFam ? baseDmg : DonorMul(row);
            r.Stamina = ownSecondary ? s.m_secondaryAttack.m_attackStamina : baseSt;
            r.Weight = 1f;
            r.Utility = true;
            // All three damage figures are the same capped value, so the player and boss caps at
            // hit time never reduce a utility link below its plain damage.
            r.PvpDmg = r.BossDmg = r.Dmg = Mathf.Min(r.Dmg, capV);
            return r;
        }
        // Secondaries read their own position curve and never get strain; primaries from index 3
        // (link 4) on, or past a longer vanilla chain (link 5 for twin axes and Swings pairs),
        // count as ramp links and pay Strain.
        if (secondary) AttackUnlocks.CurveS(n, out r.PosDmg, out r.PosStam);
        else
        {
            AttackUnlocks.CurveP(n, out r.PosDmg, out r.PosStam);
            r.Ramp = n >= Math.Max(3, ComboCatalog.VanillaLen(w));
            r.Strain = r.Ramp ? Strain(p, w) : 1f;
        }
        r.Dmg = baseDmg * r.PosDmg;
        // For primaries the player cap limits the position multiplier to PvpPositionCap; for
        // secondaries max(cap, PosDmg) is at least PosDmg, so the cap has no effect.
        r.PvpDmg = baseDmg * Mathf.Min(r.PosDmg, Mathf.Max(lastCapV, secondary ? r.PosDmg : 0f));
        r.BossDmg = baseDmg * Mathf.Min(r.PosDmg, bossCapV);
        r.Stamina = baseSt * r.PosStam * r.Strain * r.Weight;
        // Order matters: the absolute cap applies after the player and boss figures are formed,
        // then those are clamped to it. Example if a link has base damage 1 and position 6.5 with
        // defaults: Dmg 6.5, PvpDmg 2, BossDmg 6.5; with MaxLinkDamageBoss 5, BossDmg becomes 5.
        // With base stamina 10, position stamina 4.1, strain 1.5 and weight 1, stamina is 61.5.
        r.Dmg = Mathf.Min(r.Dmg, capV);
        r.PvpDmg = Mathf.Min(r.PvpDmg, r.Dmg);
        r.BossDmg = Mathf.Min(r.BossDmg, r.Dmg);
        return r;
    }

    // 0.21.3: the real number a donor's link resolves to
    private static float DonorMul(AtkRow row)
    {
        // Looks up the donor prefab's primary or secondary (as the row says) and returns its
        // multiplier, or 1 when the prefab, attack or a positive multiplier is missing.
        var sh = ObjectDB.instance?.GetItemPrefab(row.Donor)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
        var a = sh == null ? null : row.FromDonorSecondary ? sh.m_secondaryAttack : sh.m_attack;
        return a != null && a.m_damageMultiplier > 0 ? a.m_damageMultiplier : 1f;
    }

    /// <summary>0=both, 1=swing hand (right), 2=left.</summary>
    internal static int HandOf(AtkRow r)
    {
        // Anything not marked as both hands and not starting with L counts as the right hand.
        var hm = DualPairs.HandMap(r?.HitHand);
        if (hm.StartsWith("R+L", StringComparison.Ordinal) || hm == "BOTH") return 0;
        return hm.StartsWith("L", StringComparison.Ordinal) ? 2 : 1;
    }

    /// <summary>0.21.0 settings R/L beat the alternating hand toggle (a sync setting forces the right hand).</summary>
    private static AtkRow HandFor(ItemDrop.ItemData w, AtkRow row, int n, bool secondary)
    {
        // Picks the hand for a pair link and may swap the row for a variant that swings from that
        // hand. It also prepares the hand-log entry, which the StartAttack postfix keeps only if
        // the swing starts.
        var hs = ComboCatalog.HandSetting(w, secondary, n);
        // An explicit R or L setting wins; otherwise the hand alternates from the last committed
        // swing, and before any swing it is 0, meaning no preference.
        var h = hs == 'R' ? 1 : hs == 'L' ? 2 : _lastHand == 1 ? 2 : _lastHand == 2 ? 1 : 0;
        // Sync forces the right hand and marks the log slot S, overriding any R/L setting.
        if (SyncOn(w)) { h = 1; hs = 'S'; }
        // differ-rule extension: sledge/pickaxe mirror pairs use the KEPT variant's own animation - the other hand's clip and
        // hit shape would make it visually and mechanically mismatch the actual hand (a left-hand sledge link swinging clean overhead)
        else if (hs != 'R' && hs != 'L' && row.Single && PairCore.Get(w) is { RI: not null, LI: not null } pp)
        {
            // When exactly one hand holds an item of the row's family, that hand is forced so the
            // link plays that item's own clip and shape; if both or neither match, the alternation
            // stands.
            if (row.Family == "sledge" || row.Family == "pickaxe")
            {
                var ri = ComboCatalog.OwnFamily(pp.RI) == row.Family;
                var li = ComboCatalog.OwnFamily(pp.LI) == row.Family;
                if (ri != li) { h = ri ? 1 : 2; ToolHand++; }
            }
        }
        var own = row;
        // A swap is looked for only when a hand was chosen and the row is tied to the other hand;
        // rows for both hands are never swapped.
        if (h != 0 && HandOf(row) != 0 && HandOf(row) != h)
        {
            AtkRow alt = null;
            // Candidate for the other hand: a mirrored row goes back to its base row, a single row
            // tries its key with "m" appended, and dual-axe rows pick DA1 or DA2 by hand.
            if (row.Mirrored) alt = ComboCatalog.Row(row.BaseKey);
            else if (row.Single) alt = ComboCatalog.Row(row.Key + ComboCatalog.MirrorSuffix);
            else if (row.Family == "dual_axes") alt = ComboCatalog.Row(h == 2 ? "DA2" : "DA1");
            // The candidate is used only if it really swings from the wanted hand; otherwise the
            // original row stays.
            if (alt != null && HandOf(alt) == h) { own = alt; Swapped++; }
        }
        _tentHand = HandOf(own);
        // swing#:started>hit:slot:hand(R/L/B)
        _tentLog = n + ":" + row.Key + ">" + own.Key + ":" + hs + (_tentHand == 1 ? "R" : _tentHand == 2 ? "L" : "B");
        return own;
    }

    /// <summary>
    /// Sync applies only to non-scythe pairs, with the SyncedSwing setting on, whose shared data
    /// has no build pieces.
    /// </summary>
    internal static bool SyncOn(ItemDrop.ItemData w) =>
        (DualPairs.SyncedSwing?.Value ?? false) && PairCore.IsPair(w) && !PairCore.IsScythePair(w)
        && w.m_shared.m_buildPieces == null;

    internal static bool IsOneHandItem(ItemDrop.ItemData w) =>
        w?.m_shared?.m_itemType is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Torch;

    /// <summary>
    /// Returns a fresh Attack for one link, or null when the donor weapon or its animation cannot
    /// be found, in which case the caller lets vanilla swing unchanged. It also writes the link's
    /// numbers, speed and finisher flags into info.
    /// </summary>
    private static Attack Build(ItemDrop.ItemData w, AtkRow row, int n, int len, bool secondary, Player p, LinkInfo info)
    {
        var s = w.m_shared;
        var pair = PairCore.IsPair(w);
        var baseList = ComboCatalog.DefaultChain(w, true);
        // The weapon's own secondary is reused only for the first row of its default secondary
        // chain and only when that row comes from a donor secondary; other rows borrow from their
        // donor.
        var ownSecondary = row.FromDonorSecondary && !pair && baseList != null && baseList.Count > 0
            && baseList[0] == row.Key && s.m_secondaryAttack != null;
        Attack a;
        // Only a primary-chain row of the weapon's own family on a non-pair weapon with a primary
        // clones that primary directly (final else); pairs, donor secondaries and foreign families
        // take the borrowing path.
        if (row.FromDonorSecondary || pair || !(row.Family == ComboCatalog.OwnFamily(w) && s.m_attack != null))
        {
            if (ownSecondary) a = s.m_secondaryAttack.Clone();
            else
            {
                var donor = ObjectDB.instance?.GetItemPrefab(row.Donor)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                var da = donor == null ? null : row.FromDonorSecondary ? donor.m_secondaryAttack : donor.m_attack;
                // Without a donor attack or animation there is nothing to play, so the whole build
                // is abandoned.
                if (da == null || string.IsNullOrEmpty(da.m_attackAnimation)) return null;
                a = da.Clone();
                // A borrowed single-weapon link keeps the weapon's own reach rather than the
                // donor's.
                if (!pair && s.m_attack != null && s.m_attack.m_attackRange > 0) a.m_attackRange = s.m_attack.m_attackRange;
                if (pair && row.Single)
                {
                    // 0.19.4: swing rows on pairs carry THEIR hand's range (knife secondarys reach 2.55 m vs the 1H primary's 1.8 m)
                    var sr = DualPairs.LinkRange(w, row);
                    if (sr > 0) a.m_attackRange = sr;
                }
                // 0.21.0: the half-swing secondary link becomes an area hit with a fixed force
                bool halfSwing = row.BaseKey == "SL1" && secondary;
                // The half-swing secondary becomes an area hit; later hit-shape copies check this
                // flag so they do not turn it back into another type.
                if (halfSwing) { a.m_attackType = Attack.AttackType.Area; a.m_forceMultiplier = 2f; }
                // 0.19.8: an own-family single link on a pair takes its hit shape from the player's own item of that hand
                if (pair && row.Single)
                {
                    var own = PairCore.Get(w);
                    var owner = own == null ? null : HandOf(row) == 2 ? own.LI : own.RI;
                    var ba = owner?.m_shared?.m_attack;
                    // Copies the hit geometry from the item actually held in the link's hand, only
                    // when that item belongs to the row's family and has an animation.
                    if (ba != null && ComboCatalog.OwnFamily(owner) == row.Family && !string.IsNullOrEmpty(ba.m_attackAnimation))
                    {
                        if (!halfSwing) a.m_attackType = ba.m_attackType;   // keep Area above
                        a.m_attackAngle = ba.m_attackAngle;
                        a.m_attackHeight = ba.m_attackHeight;
                        a.m_attackRayWidth = ba.m_attackRayWidth;
                        a.m_attackOffset = ba.m_attackOffset;
                        a.m_hitTerrain = ba.m_hitTerrain;
                        a.m_lowerDamagePerHit = ba.m_lowerDamagePerHit;
                        if (ba.m_attackRange > 0) a.m_attackRange = ba.m_attackRange;
                        OwnShapeLinks++;
                    }
                }
                // slam links on a sledge use the sledge's own area hit shape
                if (row.Family != "sledge" && ComboCatalog.IsSlam(row))
                {
                    // Slam rows from other families take the sledge's area shape only when the
                    // swinging item (the link's hand on pairs) is itself a sledge whose primary is
                    // an area attack.
                    var slammer = w;
                    if (pair)
                    {
                        var pr = PairCore.Get(w);
                        slammer = pr == null ? null : HandOf(row) == 2 ? pr.LI : pr.RI;
                    }
                    var sa = slammer?.m_shared?.m_attack;
                    if (sa != null && ComboCatalog.OwnFamily(slammer) == "sledge" && sa.m_attackType == Attack.AttackType.Area)
                    {
                        a.m_attackType = Attack.AttackType.Area;
                        a.m_attackRayWidth = sa.m_attackRayWidth;
                        a.m_attackHeight = sa.m_attackHeight;
                        a.m_attackOffset = sa.m_attackOffset;
                        a.m_hitTerrain = sa.m_hitTerrain;
                        a.m_lowerDamagePerHit = sa.m_lowerDamagePerHit;
                        if (sa.m_attackRange > 0) a.m_attackRange = sa.m_attackRange;
                        SledgeSlams++;
                    }
                }
                // swap-only rule: a 1H weapon on a 2H trigger keeps its own emitting shape (the ray follows the
                // real hand); identical triggers borrow natively, same as pair links
                if (!pair && IsOneHandItem(w) && row.Hands == "2H" && s.m_attack != null && !halfSwing)
                {
                    // Copies type, angle, height, width, offset and terrain hitting from the
                    // weapon's own primary; range and per-hit damage falloff stay as set above.
                    a.m_attackType = s.m_attack.m_attackType;
                    a.m_attackAngle = s.m_attack.m_attackAngle;
                    a.m_attackHeight = s.m_attack.m_attackHeight;
                    a.m_attackRayWidth = s.m_attack.m_attackRayWidth;
                    a.m_attackOffset = s.m_attack.m_attackOffset;
                    a.m_hitTerrain = s.m_attack.m_hitTerrain;
                }
                // 0.19.5: special-hit types follow their own primary, not the donor's
                var os = s.m_attack;
                // Keeps the weapon's own special-hit pairing when its primary's special skill is
                // the weapon's skill; pickaxes additionally take the primary's full shape,
                // including range, except on the area half-swing.
                if (!pair && os != null && os.m_specialHitSkill != Skills.SkillType.None && os.m_specialHitSkill == s.m_skillType)
                {
                    a.m_specialHitSkill = os.m_specialHitSkill;
                    a.m_specialHitType = os.m_specialHitType;
                    // 0.19.7: pickaxe links use the primary's own hit shape
                    if (s.m_skillType == Skills.SkillType.Pickaxes && !halfSwing)
                    {
                        a.m_attackType = os.m_attackType;
                        a.m_attackAngle = os.m_attackAngle;
                        a.m_attackHeight = os.m_attackHeight;
                        a.m_attackRayWidth = os.m_attackRayWidth;
                        a.m_attackOffset = os.m_attackOffset;
                        a.m_hitTerrain = os.m_hitTerrain;
                        a.m_attackRange = os.m_attackRange;
                        a.m_lowerDamagePerHit = os.m_lowerDamagePerHit;
                    }
                }
                // The scythe link harvests only on a scythe pair, sweeping 1.4 times the larger
                // harvest radii and 1.3 times the wider angle, capped at a full circle. Example:
                // angles 120 and 150 give 195. Anywhere else harvesting is switched off.
                if (row.Key == "SC1")
                {
                    var own = pair && PairCore.IsScythePair(w) ? PairCore.Get(w) : null;
                    if (own != null)
                    {
                        var ba = own.RI.m_shared.m_attack;
                        var bb = own.LI.m_shared.m_attack;
                        a.m_harvest = true;
                        a.m_harvestRadius = Mathf.Max(ba.m_harvestRadius, bb.m_harvestRadius) * 1.4f;
                        a.m_harvestRadiusMaxLevel = Mathf.Max(ba.m_harvestRadiusMaxLevel, bb.m_harvestRadiusMaxLevel) * 1.4f;
                        a.m_attackAngle = Mathf.Min(360f, Mathf.Max(ba.m_attackAngle, bb.m_attackAngle) * 1.3f);
                        ScythePairSweeps++;
                    }
                    else a.m_harvest = false;
                }
                // 0.19.5 hit-shape rule: the donor's OWN skill horn only rides its own primary
                if (!pair && a.m_specialHitSkill != Skills.SkillType.None && s.m_skillType != a.m_specialHitSkill)
                {
                    // Clears a special hit left over from the donor when it belongs to a skill
                    // other than the weapon's own.
                    a.m_specialHitSkill = Skills.SkillType.None;
                    a.m_specialHitType = DestructibleType.None;
                }
            }
        }
        else a = s.m_attack.Clone();
        // Every link plays the row's trigger as is; chain levels and random animation counts are
        // zeroed so vanilla chaining and random-variant handling don't alter the single trigger
        // this link plays.
        a.m_attackAnimation = row.Trigger;
        a.m_attackChainLevels = 0;
        a.m_attackRandomAnimations = 0;
        // Mirroring flips the lateral offset and swaps Right/Left in the origin joint name (a
        // joint containing Right becomes the Left one, otherwise Left becomes Right).
        if (row.Mirrored)
        {
            a.m_attackOffset = -a.m_attackOffset;
            // mirror the arm and shoulder origins so transversals look like OTHER hits
            if (!string.IsNullOrEmpty(a.m_attackOriginJoint))
                a.m_attackOriginJoint = a.m_attackOriginJoint.Contains("Right") ? a.m_attackOriginJoint.Replace("Right", "Left") : a.m_attackOriginJoint.Replace("Left", "Right");
        }
        // A finisher is priced as the link one position further on, and its stagger and force
        // multipliers stack onto the built attack's own.
        var lcalc = Calc(w, row, info.Finisher != null ? n + 1 : n, secondary, p);
        if (info.Finisher != null)
        {
            a.m_staggerMultiplier *= info.Finisher.Stagger;
            a.m_forceMultiplier *= info.Finisher.Force;
            info.BothHands = info.Finisher.BothHands && pair;
        }
        a.m_damageMultiplier = lcalc.Dmg;
        // Try mode costs no stamina; the damage multiplier stays set, and the TryMelee and TryArea
        // prefixes suppress the actual hits.
        a.m_attackStamina = TryMode ? 0f : lcalc.Stamina;
        info.Utility = lcalc.Utility;
        // Factor is what ToolSafety divides out on rocks and trees; utility links use 1 so their
        // damage is left alone.
        info.Factor = lcalc.Utility ? 1f : lcalc.PosDmg;
        info.Dmg = lcalc.Dmg;
        info.PvpDmg = lcalc.PvpDmg;
        info.BossDmg = lcalc.BossDmg;
        // 0.21.0: links 6-8 swing at HeavyLinkSpeed (clamped to 0.3-1.5)
        info.Speed = !secondary && lcalc.Ramp && n >= 5 ? Mathf.Clamp(HeavyLinkSpeed?.Value ?? 1f, 0.3f, 1.5f) : 1f;
        // Primary ramp links from index 5 (links 6-8) on use HeavyLinkSpeed, clamped to 0.3-1.5;
        // pairs multiply in their own per-link speed on top.
        if (pair) info.Speed *= DualPairs.LinkSpeed(w, row);
        return a;
    }

    /// <summary>0.19.0: try mode - fire the weapon's whole chain on its own, ignoring stamina. Returns an error text or null.</summary>
    internal static string Try(Player p, ItemDrop.ItemData w, bool secondary)
    {
        // Checks run in order and each failure returns the text shown to the player; null means
        // the run has been scheduled.
        if (p == null || w == null) return "No weapon.";
        if (!p.IsItemEquiped(w)) return "Equip the weapon first, then press Try.";
        if (p.InAttack() || TryMode) return "Already swinging.";
        var list = ComboCatalog.Effective(w, secondary, p, out _);
        if (list == null || list.Count == 0) return "This weapon has no chain to try.";
        // Closes the inventory so the coroutine's swings are not blocked by the open panel.
        InventoryGui.instance?.Hide();
        // Passes only the link count; the coroutine asks StartAttack for each link, which builds
        // it from the current chain.
        p.StartCoroutine(TryRun(p, w, secondary, list.Count));
        return null;
    }

    private static IEnumerator TryRun(Player p, ItemDrop.ItemData w, bool secondary, int links)
    {
        // Short delay before swinging, presumably letting the closed panel settle; TryMode is not
        // yet set during it.
        yield return new WaitForSeconds(0.35f);
        TryMode = true;
        // Clearing the chain index makes the first press start at link 1 regardless of the live
        // chain.
        _lastIndex = -1;
        var done = 0;
        // Hard deadline of 6 s plus 2.5 s per link, for example 16 s for a 4-link chain, so a
        // stuck run always ends.
        var give = Time.time + 6f + links * 2.5f;
        try
        {
            while (done < links && p != null && Time.time < give && ReferenceEquals(p.GetCurrentWeapon(), w))
            {
                // A new link is requested only between swings, and a refused start does not count,
                // so the loop retries each frame until it starts, the deadline passes or the
                // weapon changes.
                if (!p.InAttack() && p.StartAttack(null, secondary)) done++;
                yield return null;
            }
            while (p != null && p.InAttack() && Time.time < give) yield return null;
        }
        finally
        {
            // TryMode is cleared on every path the iterator exits through, including the deadline,
            // a weapon change or an exception in the loop.
            TryMode = false;
        }
    }

    private static void LogOnce(string where, Exception e)
    {
        // HashSet.Add returns false for a known key, so each location logs its first exception
        // only.
        if (Logged.Add(where))
            CombatPlugin.Log.LogWarning($"[combos] {where}: {e.GetType().Name}: {e.Message} (reported once)");
    }

    /// <summary>
    /// Patches the start of a swing; the prefix builds and swaps in the link, the postfix records
    /// it and the finaliser undoes the swap.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    private static class StartAttackPatch
    {
        /// <summary>
        /// Low priority runs this prefix after most other prefixes, so it sees the state they have
        /// set up.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, out Swap __state, ref bool __result)
        {
            // A null state tells the postfix and finaliser that nothing was swapped; any early
            // return leaves vanilla to run untouched.
            __state = null;
            try
            {
                // With combos off and no try run, only pairs go on, since their swings are
                // resolved per hand regardless.
                if (Enabled != null && !Enabled.Value && !TryMode && !PairCore.IsPair(__instance?.GetCurrentWeapon()))
                    return true;
                var player = __instance as Player;
                // Only the local player's swings are rebuilt; remote players and creatures run
                // vanilla.
                if (player == null || player != Player.m_localPlayer) return true;
                var w = player.GetCurrentWeapon();
                if (w?.m_shared == null) return true;
                var pair = PairCore.IsPair(w);
                if (!pair && Enabled != null && !Enabled.Value) return true;
                var list = ComboCatalog.Effective(w, secondaryAttack, player, out var stored);
                // An empty learned list while unlocks are active refuses the swing outright
                // (returning false skips vanilla and reports failure through __result), with a
                // message at most every three seconds.
                if (list != null && list.Count == 0 && AttackUnlocks.Active && !TryMode)
                {
                    __result = false;
                    Refused++;
                    if (Time.time - _refuseMsg > 3f && MessageHud.instance != null)
                    {
                        _refuseMsg = Time.time;
                        var ur = AttackUnlocks.UtilityRow(player, w);
                        var why = ur != null ? AttackUnlocks.LockText(player, w, ur) : null;
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft, "No " + (secondaryAttack ? "secondary " : "")
                            + "attack learned yet" + (why != null ? ": " + why : "."), 0, null, false, true);
                    }
                    return false;
                }
                // A null or empty list otherwise means vanilla handles the swing.
                if (list == null || list.Count == 0) return true;
                // A single weapon with no stored combo swings vanilla except in try mode.
                if (!pair && !stored && !TryMode) return true;
                var n = 0;
                // The chain continues only with the same weapon instance and attack kind, an
                // active chain, and either a swing still running or the last activity within
                // ChainWindow; otherwise it starts again at link 1.
                if (ReferenceEquals(_lastItem, w) && _lastSec == secondaryAttack && _lastIndex >= 0
                    && (player.InAttack() || Time.time - _lastActive <= (ChainWindow?.Value ?? 1f)))
                    n = _lastIndex + 1;
                // Wraps past the last link. Example: three links with last index 2 gives 3, which
                // becomes 0.
                if (n >= list.Count) n = 0;
                var row = list[n];
                if (pair) row = HandFor(w, row, n, secondaryAttack);
                var sync = pair && SyncOn(w) && HandOf(row) == 1;
                // HasNext is true unless this is the last link; a chain of two or more links also
                // counts its last link as having a next (the loop back), except in try mode so a
                // try run stops after its last link. A one-link chain never has a next.
                var info = new LinkInfo { Sync = sync, Row = row, Index = n, Len = list.Count,
                    Secondary = secondaryAttack, HasNext = n + 1 < list.Count || list.Count > 1 && !TryMode, Pair = pair, Try = TryMode, Weapon = w };
                // When the next link plays the same trigger, early chaining is disabled for this
                // link; the modulo makes the last link look at link 1.
                var nxt = list[(n + 1) % list.Count];
                info.NoEarlyChain = nxt.Trigger == row.Trigger;
                // Finishers are looked up for primary chains only.
                if (!secondaryAttack) info.Finisher = AttackUnlocks.FinisherAt(player, list, n);
                var a = Build(w, row, n, list.Count, secondaryAttack, player, info);
                // A failed build falls back to vanilla with no state, so nothing is swapped or
                // restored.
                if (a == null) return true;
                // Keeps the weapon's original attack so the finaliser can put it back after
                // vanilla StartAttack has used the built one.
                __state = new Swap { S = w.m_shared, IsSec = secondaryAttack, Old = secondaryAttack ? w.m_shared.m_secondaryAttack : w.m_shared.m_attack, Info = info, Index = n, Stamina = a.m_attackStamina };
                if (secondaryAttack) w.m_shared.m_secondaryAttack = a; else w.m_shared.m_attack = a;
                // track our 1H-on-2H force before the anim swap
                var forced = !pair && IsOneHandItem(w) && row.Hands == "2H" && LeftRef(player) == null;
                // Mirror messages go out for pair links, mirrored rows and a one-hand weapon on a
                // two-hand trigger with the left hand empty; the mask argument is 3 for synced
                // links, the row's trail mask for other pairs and 1 otherwise.
                if (pair || row.Mirrored || forced)
                {
                    // Mirroring is requested only when the row is mirrored and the mirror rig is
                    // enabled and supported.
                    var mir = row.Mirrored && (MirrorRig.Enabled?.Value ?? true) && !MirrorRig.Unsupported;
                    MirrorNet.Send(player, mir, pair ? (sync ? 3 : DualPairs.TrailMask(row)) : 1, forced, sync);
                    __state.SentMirror = mir;
                }
            }
            catch (Exception e) { __state = null; LogOnce("start", e); }
            // Returns true even after building a link so vanilla StartAttack runs with the swapped
            // attack in place.
            return true;
        }

        /// <summary>
        /// Runs after vanilla StartAttack with the swap still in place; __result tells whether the
        /// swing began.
        /// </summary>
        private static void Postfix(Humanoid __instance, bool __result, Swap __state)
        {
            if (__state == null) return;
            // On a rejected swing the mirror request is cancelled and, if the player is idle and
            // cannot pay the built cost plus 0.1, the chain resets.
            if (!__result)
            {
                try
                {
                    if (__state.SentMirror) MirrorNet.Send(__instance as Player, false, 3, false, false);
                    // 0.19.3: a swing rejected for lack of stamina resets the chain
                    if (!__instance.InAttack() && __state.Stamina > 0f && !__instance.HaveStamina(__state.Stamina + 0.1f))
                        ResetChain("stamina");
                }
                catch { }
                return;
            }
            try
            {
                // The running attack is what the later hooks will look up, so the link info is
                // attached to it rather than to the built template.
                var att = CurAttackRef(__instance);
                if (att == null) return;
                // Add throws on an existing key, so any older entry is removed first.
                Infos.Remove(att);
                Infos.Add(att, __state.Info);
                // Utility links neither advance the chain nor refresh its timer, so the main chain
                // resumes where it was.
                if (!__state.Info.Utility) { _lastItem = __state.Info.Weapon; _lastSec = __state.IsSec; _lastIndex = __state.Index; _lastActive = Time.time; }
                if (__state.Info.Finisher != null && __instance is Player fp) AttackUnlocks.FinisherBuff(fp, __state.Info.Finisher);
                // Commits the hand HandFor chose, only for pair links whose choice is still
                // pending.
                if (__state.Info.Pair && _tentHand >= 0)
                {
                    if (_tentHand != 0) _lastHand = _tentHand;   // sync links leave the toggle alone
                    _tentHand = -1;
                    HandLog.Add(_tentLog);
                    // Drops the oldest entry to keep the log at 60.
                    if (HandLog.Count > 60) HandLog.RemoveAt(0);
                }
                LinksStarted++;
                if (__state.Info.Pair) PairLinksStarted++;
                if (__state.Info.Row.Mirrored) MirroredLinksStarted++;
                LastIndexStarted = __state.Index;
                LastTrigger = att.m_attackAnimation;
                LastStamina = att.m_attackStamina;
                LastDamageMul = att.m_damageMultiplier;
                LastSpeed = __state.Info.Speed;
                // Sets the animator speed right away for pair links or any link with a non-unit
                // speed; SpeedPatch reapplies the factor when the game changes speed later.
                if (__state.Info.Pair || Mathf.Abs(__state.Info.Speed - 1f) > 0.01f)
                {
                    var ev = AnimEventRef(__instance);
                    var a = ev != null ? AnimRef(ev) : null;
                    if (a != null) a.speed = __state.Info.Speed;
                }
            }
            catch (Exception e) { LogOnce("started", e); }
        }

        /// <summary>
        /// Runs after the prefix, vanilla and postfix, including when one of them throws, and puts
        /// the weapon's original attack back into the swapped slot.
        /// </summary>
        private static Exception Finalizer(Exception __exception, Swap __state)
        {
            if (__state?.S != null)
            {
                if (__state.IsSec) __state.S.m_secondaryAttack = __state.Old;
                else __state.S.m_attack = __state.Old;
            }
            return __exception;  // never swallow vanilla exceptions
        }
    }

    /// <summary>
    /// Chain resets for the local player only, each tagged with its cause.
    /// </summary>
    [HarmonyPatch]
    private static class ResetHooks
    {
        [HarmonyPatch(typeof(Player), "Dodge"), HarmonyPostfix]
        private static void Dodge_Post(Player __instance)
        {
            // The negation binds before ??: a missing setting yields null, which falls back to
            // true and resets on dodge.
            if (__instance == Player.m_localPlayer) { if (!KeepChainOnDodge?.Value ?? true) ResetChain("dodge"); }
        }

        [HarmonyPatch(typeof(Player), "OnJump"), HarmonyPostfix]
        private static void Jump_Post(Player __instance)
        {
            if (__instance == Player.m_localPlayer) ResetChain("jump");
        }

        [HarmonyPatch(typeof(Character), "RPC_Stagger"), HarmonyPostfix]
        private static void Stagger_Post(Character __instance)
        {
            if (__instance == Player.m_localPlayer) ResetChain("stagger");
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack"), HarmonyPostfix]
        private static void Block_Post(Humanoid __instance, bool __result)
        {
            // Only a block that succeeded resets the chain.
            if (__result && __instance == Player.m_localPlayer) ResetChain("block");
        }

        [HarmonyPatch(typeof(Humanoid), "UnequipItem"), HarmonyPostfix]
        private static void Unequip_Post(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Unequipping some other item leaves the chain alone.
            if (__instance == Player.m_localPlayer && item != null && ReferenceEquals(item, _lastItem)) ResetChain("unequip");
        }

        [HarmonyPatch(typeof(Humanoid), "HideHandItems"), HarmonyPostfix]
        private static void Hide_Post(Humanoid __instance)
        {
            if (__instance == Player.m_localPlayer) ResetChain("sheathe");
        }
    }

    /// <summary>
    /// Keeps the chain timer fresh during a tracked swing and arms continuation into the next link
    /// once.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "Update")]
    private static class UpdatePatch
    {
        private static void Postfix(Attack __instance)
        {
            if (!Infos.TryGetValue(__instance, out var info)) return;
            // Updated every frame of a tracked swing, so ChainWindow counts from when the swing
            // stopped updating.
            _lastActive = Time.time;
            // Each link arms once, and never when it has no next link or the next link repeats its
            // trigger.
            if (info.Armed || !info.HasNext || info.NoEarlyChain) return;
            try
            {
                // Waits until the attack has actually entered its animation before arming.
                if (!WasInAttackRef(__instance)) return;
                info.Armed = true;
                // Build zeroed the chain levels, so the next-level field stays 0 unless set here;
                // it is set to 1 only when still 0, never overwriting another value.
                if (NextLevelRef(__instance) == 0) NextLevelRef(__instance) = 1;
            }
            catch { }
        }
    }

    /// <summary>
    /// Reapplies a link's speed factor after the game sets animator speed.
    /// </summary>
    [HarmonyPatch(typeof(CharacterAnimEvent), "Speed")]
    private static class SpeedPatch
    {
        /// <summary>
        /// Running last multiplies the speed after every other postfix has set it.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(CharacterAnimEvent __instance)
        {
            try
            {
                // Only humanoids that are mid-attack are considered; a link speed within 0.01 of 1
                // is left alone.
                if (AnimCharRef(__instance) is not Humanoid h || !h.InAttack()) return;
                var info = InfoOf(CurAttackRef(h));
                if (info == null || Mathf.Abs(info.Speed - 1f) < 0.01f) return;
                var an = AnimRef(__instance);
                if (an != null) an.speed *= info.Speed;
            }
            catch { }
        }
    }

    /// <summary>Try mode: links fired by a try run deal no melee or area damage.</summary>
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    private static class TryMelee
    {
        /// <summary>
        /// First priority makes this prefix run before others; returning false skips the hit for
        /// try-mode links, while untracked attacks pass through.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Attack __instance) => !Infos.TryGetValue(__instance, out var i) || !i.Try;
    }

    [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
    private static class TryArea
    {
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Attack __instance) => !Infos.TryGetValue(__instance, out var i) || !i.Try;
    }

    /// <summary>Against a player or a boss the link's damage is scaled down to its capped multiplier.</summary>
    [HarmonyPatch(typeof(Character), "Damage")]
    private static class PvpCap
    {
        /// <summary>
        /// Counts of hits reduced for players and for other characters (bosses).
        /// </summary>
        internal static int BossCapped, PvpCapped;

        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                // Only hits dealt by the local player to someone else are considered.
                if (hit == null || Player.m_localPlayer == null || __instance == Player.m_localPlayer || hit.GetAttacker() != Player.m_localPlayer) return;
                // The damage is matched to the local player's current attack, not to the hit
                // itself, so it reflects whichever link is running when damage lands.
                var info = InfoOf(CurAttackRef(Player.m_localPlayer));
                if (info == null || info.Dmg <= 0.0001f) return;
                // Players take PvpDmg, bosses BossDmg, everyone else the plain damage, which never
                // scales.
                var cap = __instance is Player ? info.PvpDmg : __instance.IsBoss() ? info.BossDmg : info.Dmg;
                if (cap >= info.Dmg - 0.0001f) return;
                // Scales the hit by cap / damage. Example: damage 6.5 and PvpDmg 2 multiply the
                // hit by about 0.31.
                hit.m_damage.Modify(cap / info.Dmg);   // levels / poison / fire untouched
                // Non-player hits reach here only when the boss cap is lower, so the else branch
                // counts boss hits.
                if (__instance is Player) PvpCapped++; else BossCapped++;
            }
            catch { }
        }
    }

    /// <summary>Rocks, destructibles and trees take the link's damage without its chain-position multiplier.</summary>
    [HarmonyPatch]
    private static class ToolSafety
    {
        /// <summary>
        /// Targets the Damage(HitData) method declared directly on each of these five types,
        /// skipping any type that does not declare it.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var t in new[] { typeof(MineRock5), typeof(MineRock), typeof(Destructible), typeof(TreeBase), typeof(TreeLog) })
            {
                var m = AccessTools.DeclaredMethod(t, nameof(Character.Damage), new[] { typeof(HitData) });
                if (m != null) yield return m;
            }
        }

        /// <summary>
        /// Runs very early among prefixes, so later ones see the reduced damage.
        /// </summary>
        [HarmonyPriority(Priority.First + 100)]
        private static void Prefix(HitData hit)
        {
            try
            {
                var p = Player.m_localPlayer;
                if (hit == null || p == null || hit.GetAttacker() != p) return;
                var info = InfoOf(CurAttackRef(p));
                // Utility links carry no position factor, so their damage is left untouched.
                if (info == null || info.Utility) return;
                // Divides the position factor back out. Example: a factor of 4 multiplies the hit
                // by 0.25; a factor of 1 or near zero changes nothing.
                var f = info.Factor;
                if (f > 0.0001f && Mathf.Abs(f - 1f) > 0.0001f)
                {
                    hit.m_damage.Modify(1f / f);
                    ToolCapped++;
                }
            }
            catch { }
        }
    }
}
