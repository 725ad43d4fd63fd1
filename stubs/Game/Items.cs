// Plain stand-in for the game (Valheim): only the members the add-on uses.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public override bool Equals(object obj) => obj is Vector2i v && v == this;
    public override int GetHashCode() => x * 397 ^ y;
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int num = 5381;
            int num2 = num;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                num = ((num << 5) + num) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                num2 = ((num2 << 5) + num2) ^ str[i + 1];
            }
            return num + num2 * 1566083941;
        }
    }
}

public class PieceTable : MonoBehaviour
{
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    private void Awake()
    {
        // Each instance gets its own item; Instantiate would otherwise share the prefab's.
        m_itemData = m_itemData.Clone();
        if (ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    private static string Key(string name, int index) => index < 0 ? name : index + "_" + name;

    public static void SaveToZDO(ItemData itemData, ZDO zdo, int index = -1)
    {
        // The crafter's id and name are not saved here, though the game stores them with the other
        // item fields.
        zdo.Set(Key("durability", index), itemData.m_durability);
        zdo.Set(Key("stack", index), itemData.m_stack);
        zdo.Set(Key("quality", index), itemData.m_quality);
        zdo.Set(Key("variant", index), itemData.m_variant);
        zdo.Set(Key("worldLevel", index), itemData.m_worldLevel);
        zdo.Set(Key("dataCount", index), itemData.m_customData.Count);
        int i = 0;
        foreach (var kv in itemData.m_customData)
        {
            zdo.Set(Key("data_" + i, index), kv.Key);
            zdo.Set(Key("data__" + i, index), kv.Value);
            i++;
        }
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo, int index)
    {
        itemData.m_durability = zdo.GetFloat(Key("durability", index), itemData.m_durability);
        itemData.m_stack = zdo.GetInt(Key("stack", index), itemData.m_stack);
        itemData.m_quality = zdo.GetInt(Key("quality", index), itemData.m_quality);
        itemData.m_variant = zdo.GetInt(Key("variant", index), itemData.m_variant);
        itemData.m_worldLevel = zdo.GetInt(Key("worldLevel", index), itemData.m_worldLevel);
        if (itemData.m_customData == null) itemData.m_customData = new Dictionary<string, string>();
        int count = zdo.GetInt(Key("dataCount", index), 0);
        for (int i = 0; i < count; i++)
            itemData.m_customData[zdo.GetString(Key("data_" + i, index), "")] = zdo.GetString(Key("data__" + i, index), "");
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            OneHandedWeapon = 3,
            Bow = 4,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Tool = 19,
            Attach_Atgeir = 20,
            TwoHandedWeaponLeft = 22
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Misc;
            public ItemType m_attachOverride = ItemType.None;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_movementModifier;
            public PieceTable m_buildPieces;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public int m_toolTier;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public float m_backstabBonus = 4f;
            public float m_blockPower = 10f;
            public float m_blockPowerPerLevel;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_hitTerrainEffect = new EffectList();
            public EffectList m_triggerEffect = new EffectList();
            public GameObject m_spawnOnHit;
            public GameObject m_spawnOnHitTerrain;
            public short m_hitVariant;
            public StatusEffect m_attackStatusEffect;
            public float m_attackStatusEffectChance = 1f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public SharedData m_shared = new SharedData();
        [NonSerialized]
        public bool m_equipped;
        [NonSerialized]
        public Vector2i m_gridPos;
        [NonSerialized]
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public HitData.DamageTypes GetDamage() => GetDamage(m_quality, m_worldLevel);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            HitData.DamageTypes damages = m_shared.m_damages.Clone();
            if (quality > 1) damages.Add(m_shared.m_damagesPerLevel, quality - 1);
            return damages;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetWeight(int stackOverride = -1)
        {
            return m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetBlockPower(int quality, float skillFactor)
        {
            float power = m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;
            return power + power * skillFactor * 0.5f;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetDeflectionForce(int quality)
        {
            return m_shared.m_deflectionForce + Mathf.Max(0, quality - 1) * m_shared.m_deflectionForcePerLevel;
        }

        public float GetMaxDurability() => GetMaxDurability(m_quality);

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Mathf.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Sprite GetIcon()
        {
            // An empty icon list gives null and an out-of-range variant is clamped here; the game
            // indexes its icon array by variant directly, so such a variant throws there.
            var icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public string GetTooltip(int stackOverride = -1)
        {
            return GetTooltip(this, m_quality, false, m_worldLevel, stackOverride);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1)
        {
            // A short plain-text summary with fixed English labels; the game's tooltip has many
            // more localized lines and rich-text formatting, so text built here does not match it.
            var sb = new StringBuilder();
            sb.Append(item.m_shared.m_name);
            sb.Append("\nQuality: ").Append(qualityLevel);
            sb.Append("\nDamage: ").Append(item.GetDamage(qualityLevel, worldLevel).GetTotalDamage().ToString("0.#"));
            if (item.m_shared.m_useDurability)
                sb.Append("\nDurability: ").Append(Mathf.CeilToInt(item.m_durability)).Append('/').Append(Mathf.CeilToInt(item.GetMaxDurability(qualityLevel)));
            sb.Append("\nWeight: ").Append(item.GetWeight(stackOverride).ToString("0.0"));
            return sb.ToString();
        }
    }
}

public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }


    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (var item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        // Puts the item in the first free slot, row by row, without merging it into a matching
        // stack, unlike the game, which fills existing stacks first.
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return AddItem(item, new Vector2i(x, y));
        return false;
    }

    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || pos.x < 0 || pos.y < 0 || pos.x >= m_width || pos.y >= m_height) return false;
        if (GetItemAt(pos.x, pos.y) != null || m_inventory.Contains(item)) return false;
        item.m_gridPos = pos;
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
}

public class ObjectDB : MonoBehaviour
{
    private static ObjectDB m_instance;
    public static ObjectDB instance => m_instance;

    public List<GameObject> m_items = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instance = this;
        UpdateRegisters();
    }

    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        return m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    }
}

public class ItemStand : MonoBehaviour
{
    private ZNetView m_nview;
    private GameObject m_visualItem;
    private int m_visualItemHash;
    private int m_visualVariant;
    private int m_visualQuality;
    private int m_visualOrientation;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetVisualItem(int itemHash, int variant, int quality, int orientation)
    {
        if (m_visualItemHash == itemHash && m_visualVariant == variant && m_visualQuality == quality && m_visualOrientation == orientation) return;
        m_visualItemHash = itemHash;
        m_visualVariant = variant;
        m_visualQuality = quality;
        m_visualOrientation = orientation;
        if (m_visualItem != null)
        {
            Destroy(m_visualItem);
            m_visualItem = null;
        }
        if (itemHash == 0 || ObjectDB.instance == null) return;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(itemHash);
        if (prefab == null) return;
        Transform attach = prefab.transform.Find("attach");
        m_visualItem = Instantiate(attach != null ? attach.gameObject : prefab, transform, false);
        m_visualItem.SetActive(true);
    }

    // Host call: hangs an item as the game does, its data into the stand's ZDO, then its visual.
    public void SetItem(ItemDrop.ItemData item)
    {
        ItemDrop.SaveToZDO(item, m_nview.GetZDO());
        SetVisualItem(item.m_dropPrefab.name.GetStableHashCode(), item.m_variant, item.m_quality, 0);
    }
}
