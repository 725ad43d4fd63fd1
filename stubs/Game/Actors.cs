// Plain stand-in for the game's characters and attacks: only the members the add-on uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected Animator m_animator;
    protected CharacterAnimEvent m_animEvent;
    protected ZNetView m_nview;
    public float m_health = 100f;
    public float m_stamina = 100f;
    public bool m_boss;

    protected virtual void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_nview = GetComponent<ZNetView>();
    }

    public virtual bool InAttack() { return false; }
    public bool IsBoss() { return m_boss; }
    public bool HaveStamina(float amount = 0f) { return m_stamina >= amount; }
    public virtual float GetMaxStamina() { return 100f; }
    public virtual void UseStamina(float v) { m_stamina = Mathf.Max(0f, m_stamina - v); }
    public ZDOID GetZDOID() { return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // This stub takes the total straight off m_health, where the game's Character.Damage sends
        // the hit over the network to the owner, which then applies blocking, resistances and the
        // rest.
        m_health -= hit.m_damage.GetTotalDamage();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Stagger(long sender, Vector3 forceDirection) { }

    // Host call: the game's stagger message arriving.
    public void Stagger(Vector3 forceDirection) { RPC_Stagger(0L, forceDirection); }
}

public class Humanoid : Character
{
    protected Attack m_currentAttack;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected VisEquipment m_visEquipment;
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem ?? m_leftItem; }
    public override bool InAttack() { return m_currentAttack != null && !m_currentAttack.m_done; }
    public bool IsItemEquiped(ItemDrop.ItemData item) { return item != null && (item == m_rightItem || item == m_leftItem); }

    /// <summary>
    /// This stub always puts the item in the right hand, where the game places it by its type into
    /// the left, right or both hands, an armour slot and so on.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (m_rightItem != null) UnequipItem(m_rightItem, false);
        m_rightItem = item;
        item.m_equipped = true;
        SetVisual();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        if (item == m_hiddenRightItem) m_hiddenRightItem = null;
        item.m_equipped = false;
        SetVisual();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideHandItems()
    {
        // This stub hides only the right hand's item, where the game hides the items of both
        // hands.
        if (m_rightItem == null) return;
        m_hiddenRightItem = m_rightItem;
        m_rightItem = null;
        SetVisual();
    }

    private void SetVisual()
    {
        if (m_visEquipment == null) return;
        m_visEquipment.SetRightItem(m_rightItem?.m_dropPrefab != null ? m_rightItem.m_dropPrefab.name : "");
        m_visEquipment.SetBackItem(m_hiddenRightItem?.m_dropPrefab != null ? m_hiddenRightItem.m_dropPrefab.name : "");
    }

    // Clones the weapon's attack and starts it when the character has the stamina for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack).Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker) { return m_rightItem != null && m_rightItem.m_shared.m_blockPower > 0f; }

    // Host call: one frame of the current attack.
    public void UpdateAttack(float dt)
    {
        if (m_currentAttack == null) return;
        m_currentAttack.Update(dt);
        if (m_currentAttack.m_done) m_currentAttack = null;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();
    private static readonly string[] s_equipmentModifierSources = { "m_movementModifier" };

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public EffectList m_skillLevelupEffects = new EffectList();
    private float[] m_equipmentModifierValues = new float[1];
    private ItemDrop.ItemData m_weaponLoaded;
    private float m_reloadTime;
    private Skills m_skills;
    private SEMan m_seman;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
        m_seman = new SEMan();
        s_players.Add(this);
    }

    public Skills GetSkills() { return m_skills; }
    public SEMan GetSEMan() { return m_seman; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSkillLevelup(Skills.SkillType skill, float level) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void OnJump() { }

    // Host call: the player jumps.
    public void Jump() { OnJump(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Dodge(Vector3 dodgeDir) { }

    // Host call: the player dodges.
    public void DoDodge(Vector3 dodgeDir) { Dodge(dodgeDir); }

    // Sums the equipped items' modifiers into the per-player value array.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateModifiers()
    {
        // This stub sums only the movement modifier, where the game sums a whole list of modifier
        // fields over all equipped items.
        m_equipmentModifierValues[0] = 0f;
        foreach (ItemDrop.ItemData it in m_inventory.GetAllItems())
            if (it.m_equipped) m_equipmentModifierValues[0] += it.m_shared.m_movementModifier;
    }

    // A weapon that needs a reload is loaded after two seconds of reloading.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWeaponLoading(ItemDrop.ItemData weapon, float dt)
    {
        if (weapon == null || !weapon.m_shared.m_attack.m_requiresReload || weapon == m_weaponLoaded) return;
        m_reloadTime += dt;
        // This stub uses a fixed two seconds, where the game takes the loading time from the
        // weapon itself.
        if (m_reloadTime >= 2f) SetWeaponLoaded(weapon);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetWeaponLoaded(ItemDrop.ItemData weapon) { m_weaponLoaded = weapon; m_reloadTime = 0f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetLoadedWeapon() { m_weaponLoaded = null; }

    private void CancelReloadAction() { m_reloadTime = 0f; }

    // Host call: one frame of the player's update.
    public void Tick(float dt)
    {
        ItemDrop.ItemData w = GetCurrentWeapon();
        if (m_weaponLoaded != null && m_weaponLoaded != w) ResetLoadedWeapon();
        UpdateWeaponLoading(w, dt);
        UpdateAttack(dt);
        m_seman.Update(dt);
    }
}

public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_lowerDamagePerHit = true;
    public bool m_harvest;
    public bool m_hitTerrain = true;
    public bool m_requiresReload;
    public string m_attackOriginJoint = "";
    public float m_attackHeight = 1f, m_attackOffset, m_attackAngle = 90f, m_attackRayWidth, m_attackRange = 1.5f;
    public float m_attackStamina = 20f, m_damageMultiplier = 1f, m_forceMultiplier = 1f, m_staggerMultiplier = 1f;
    public float m_lastChainDamageMultiplier = 2f, m_harvestRadius, m_harvestRadiusMaxLevel;
    public Skills.SkillType m_specialHitSkill;
    public DestructibleType m_specialHitType;
    public float m_triggerTime = 0.3f, m_duration = 0.8f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private bool m_wasInAttack;
    private int m_nextAttackChainLevel;
    private float m_time;
    private bool m_triggered;
    internal bool m_done;
    // Host side: who a melee hit lands on.
    public static Character s_target;
    // Host side: the rock or tree a melee hit lands on when no character is targeted.
    public static IDestructible s_toolTarget;

    public Attack Clone() { return (Attack)MemberwiseClone(); }
    public ItemDrop.ItemData GetWeapon() { return m_weapon; }

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        // This stub checks and spends only stamina, where the game's Attack.Start also checks
        // ammunition and starts the attack animation.
        if (!character.HaveStamina(m_attackStamina)) return false;
        m_character = character;
        m_weapon = weapon;
        character.UseStamina(m_attackStamina);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        // This stub fires the trigger and ends the attack by elapsed time against m_triggerTime
        // and m_duration, where in the game the trigger comes from an event in the attack
        // animation.
        m_time += dt;
        m_wasInAttack = true;
        if (!m_triggered && m_time >= m_triggerTime) { m_triggered = true; OnAttackTrigger(); }
        if (m_time >= m_duration) m_done = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAttackTrigger()
    {
        if (m_attackType == AttackType.Area) DoAreaAttack();
        else if (m_attackType == AttackType.Projectile) { if (m_requiresReload && m_character is Player) ((Player)m_character).ResetLoadedWeapon(); }
        else DoMeleeAttack();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack() { Hit(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAreaAttack() { Hit(); }

    private void Hit()
    {
        // This stub takes the target from the static s_target or s_toolTarget that the host sets,
        // where the game finds what an attack hits by casting around the attacker.
        if ((s_target == null && s_toolTarget == null) || m_weapon == null) return;
        HitData hit = new HitData { m_attacker = m_character, m_skill = m_weapon.m_shared.m_skillType, m_toolTier = (short)m_weapon.m_shared.m_toolTier };
        hit.m_damage = m_weapon.GetDamage();
        hit.m_damage.Modify(m_damageMultiplier);
        if (s_target != null) s_target.Damage(hit);
        else s_toolTarget.Damage(hit);
        if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability -= m_weapon.m_shared.m_useDurabilityDrain;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Axes = 7, Bows, Unarmed = 11, Pickaxes, WoodCutting, Crossbows = 14, ElementalMagic = 9, BloodMagic = 10, Farming = 105 }

    public class Skill
    {
        public float m_level;
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    internal Player m_player;

    public float GetSkillLevel(SkillType skillType)
    {
        Skill s;
        return m_skillData.TryGetValue(skillType, out s) ? s.m_level : 0f;
    }

    // Host call: sets a level and tells the player as the game does on a level-up.
    public void SetLevel(SkillType skillType, float level)
    {
        Skill s;
        if (!m_skillData.TryGetValue(skillType, out s)) m_skillData[skillType] = s = new Skill();
        s.m_level = level;
        if (m_player != null) m_player.OnSkillLevelup(skillType, level);
    }
}
public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public DamageTypes Clone() { return (DamageTypes)MemberwiseClone(); }

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public float GetTotalDamage() { return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit; }
    }

    public DamageTypes m_damage;
    public Skills.SkillType m_skill;
    public short m_toolTier;
    public Character m_attacker;

    public Character GetAttacker() { return m_attacker; }

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        // The significant modifier always comes out as Normal in this stub, where the game reports
        // the strongest modifier that applied to the hit.
        significantModifier = DamageModifier.Normal;
        m_damage.m_blunt = Apply(m_damage.m_blunt, modifiers.m_blunt); m_damage.m_slash = Apply(m_damage.m_slash, modifiers.m_slash);
        m_damage.m_pierce = Apply(m_damage.m_pierce, modifiers.m_pierce); m_damage.m_chop = Apply(m_damage.m_chop, modifiers.m_chop);
        m_damage.m_pickaxe = Apply(m_damage.m_pickaxe, modifiers.m_pickaxe); m_damage.m_fire = Apply(m_damage.m_fire, modifiers.m_fire);
        m_damage.m_frost = Apply(m_damage.m_frost, modifiers.m_frost); m_damage.m_lightning = Apply(m_damage.m_lightning, modifiers.m_lightning);
        m_damage.m_poison = Apply(m_damage.m_poison, modifiers.m_poison); m_damage.m_spirit = Apply(m_damage.m_spirit, modifiers.m_spirit);
    }

    private static float Apply(float dmg, DamageModifier mod)
    {
        switch (mod)
        {
            case DamageModifier.Resistant: return dmg * 0.5f;
            case DamageModifier.VeryResistant: return dmg * 0.25f;
            case DamageModifier.Weak: return dmg * 1.5f;
            case DamageModifier.VeryWeak: return dmg * 2f;
            case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
            default: return dmg;
        }
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand, m_leftHand, m_backMelee, m_backTwohandedMelee, m_backAtgeir, m_backTool, m_backShield, m_backBow;
    public SkinnedMeshRenderer m_bodyModel;
    private GameObject m_rightItemInstance, m_backItemInstance;
    private string m_rightItem = "", m_backItem = "";

    // Builds the held copy of the named item under the right hand, as the game does on equip.
    public void SetRightItem(string name)
    {
        if (Attach(name, ref m_rightItem, ref m_rightItemInstance, m_rightHand, false)) SetWeaponTrails(false);
    }

    // A sheathed weapon hangs on the back.
    public void SetBackItem(string name) { Attach(name, ref m_backItem, ref m_backItemInstance, m_backMelee, true); }

    /// <summary>
    /// Back items always go on m_backMelee in this stub, where the game picks the back joint by
    /// item type (two-handed, atgeir, tool, bow, shield).
    /// </summary>
    private bool Attach(string name, ref string current, ref GameObject instance, Transform joint, bool back)
    {
        if (name == current) return false;
        current = name;
        if (instance != null) UnityEngine.Object.Destroy(instance);
        instance = null;
        GameObject prefab = name.Length > 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab != null) instance = AttachItem(prefab.name.GetStableHashCode(), 0, joint, true, back);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects = true, bool backAttach = false)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        if (prefab == null) return null;
        GameObject copy = UnityEngine.Object.Instantiate(prefab.transform.Find("attach") != null ? prefab.transform.Find("attach").gameObject : prefab, joint, false);
        copy.name = prefab.name;
        return copy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWeaponTrails(bool enabled) { }
}

public class CharacterAnimEvent : MonoBehaviour
{
    private Animator m_animator;
    private Character m_character;

    private void Awake()
    {
        m_animator = GetComponent<Animator>();
        m_character = GetComponentInParent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale) { if (m_animator != null) m_animator.speed = speedScale; }
}

public class MeleeWeaponTrail : MonoBehaviour
{
    public bool Emit { get; set; }
}

// Plays named effects at a place; the stand-in makes nothing visible.
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID sourceZDO = default(ZDOID))
    {
        return new GameObject[0];
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_ttl;
    internal float m_time;
}

public class SE_Stats : StatusEffect
{
    public float m_staminaRegenMultiplier = 1f;
    public float m_sneakStaminaUseModifier;
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect have = m_statusEffects.Find(s => s.m_name == statusEffect.m_name);
        if (have != null) { if (resetTime) have.m_time = 0f; return have; }
        m_statusEffects.Add(statusEffect);
        return statusEffect;
    }

    public bool HaveStatusEffect(string name) { return m_statusEffects.Exists(s => s.m_name == name); }

    public void Update(float dt)
    {
        foreach (StatusEffect s in m_statusEffects) s.m_time += dt;
        m_statusEffects.RemoveAll(s => s.m_ttl > 0f && s.m_time >= s.m_ttl);
    }
}

// What a rock or tree takes from a hit: nothing below its tool tier, else the damage after its resistances.
internal static class ToolTarget
{
    internal static float Take(HitData hit, HitData.DamageModifiers mods, int minToolTier)
    {
        if (hit.m_toolTier < minToolTier) return 0f;
        hit.ApplyResistance(mods, out _);
        return hit.m_damage.GetTotalDamage();
    }
}

// What a hit can land on besides a character.
public interface IDestructible
{
    void Damage(HitData hit);
}

public enum DestructibleType { None = 0 }

public class Destructible : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { m_health -= ToolTarget.Take(hit, m_damages, m_minToolTier); }
}

public class MineRock : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { m_health -= ToolTarget.Take(hit, m_damageModifiers, m_minToolTier); }
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { m_health -= ToolTarget.Take(hit, m_damageModifiers, m_minToolTier); }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damageModifiers;
    public int m_minToolTier;
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { m_health -= ToolTarget.Take(hit, m_damageModifiers, m_minToolTier); }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public HitData.DamageModifiers m_damages;
    public int m_minToolTier;
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { m_health -= ToolTarget.Take(hit, m_damages, m_minToolTier); }
}

public class Game : MonoBehaviour
{
    public static float m_durabilityRate = 1f;
}
