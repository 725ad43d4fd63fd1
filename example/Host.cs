// Host example: does BepInEx's part (loads RenvitroCore, then the add-on) and the game's part
// (item database, a local player with weapons in the bag, the inventory window, the message HUD,
// the event system, the frame loop).
using System;
using BepInEx;
using BepInEx.Bootstrap;
using RenvitroCore;
using UnityEngine;
using UnityEngine.EventSystems;
using ValheimArmory;

public static class Host
{
    public static CombatPlugin Plugin;
    public static Player Player;

    // Prefab name, type, skill, weight, slash damage, chop damage, pickaxe damage, tool tier, attack animation, secondary attack animation.
    private static readonly object[][] Weapons =
    {
        new object[] { "SwordIron", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, 1.5f, 55f, 0f, 0f, 2, "swing_longsword", "sword_secondary" },
        new object[] { "AxeBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Axes, 2f, 30f, 40f, 0f, 1, "swing_axe", "axe_secondary" },
        new object[] { "KnifeFlint", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives, 0.3f, 15f, 0f, 0f, 0, "knife_stab", "knife_secondary" },
        new object[] { "KnifeCopper", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Knives, 0.3f, 25f, 0f, 0f, 1, "knife_stab", "knife_secondary" },
        new object[] { "MaceBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Clubs, 2.5f, 35f, 0f, 0f, 1, "swing_longsword", "mace_secondary" },
        new object[] { "THSwordKrom", ItemDrop.ItemData.ItemType.TwoHandedWeapon, Skills.SkillType.Swords, 3f, 90f, 0f, 0f, 3, "greatsword", "greatsword_secondary" },
        new object[] { "CrossbowArbalest", ItemDrop.ItemData.ItemType.Bow, Skills.SkillType.Crossbows, 3f, 0f, 0f, 0f, 0, "crossbow_fire", "" },
        new object[] { "VA_Skyblad", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, 1.5f, 70f, 0f, 0f, 3, "swing_longsword", "sword_secondary" },
        new object[] { "VA_Skyblad", ItemDrop.ItemData.ItemType.OneHandedWeapon, Skills.SkillType.Swords, 1.5f, 70f, 0f, 0f, 3, "swing_longsword", "sword_secondary" },
    };

    public static void Start()
    {
        // BepInEx: the hard dependency first, then the plug-in on its own GameObject.
        CorePlugin.Load();
        LoadPlugin();
        StartGame();
    }

    public static void LoadPlugin()
    {
        GameObject pluginGo = new GameObject("BepInEx_Manager");
        pluginGo.SetActive(false);
        Plugin = pluginGo.AddComponent<CombatPlugin>();
        Chainloader.PluginInfos[CombatPlugin.GUID] = new PluginInfo { Metadata = new BepInPlugin(CombatPlugin.GUID, CombatPlugin.Name, CombatPlugin.Version), Instance = Plugin };
        pluginGo.SetActive(true);
    }

    private static void StartGame()
    {
        // The game: its item database, filled before it wakes.
        GameObject dbGo = new GameObject("ObjectDB");
        dbGo.SetActive(false);
        ObjectDB db = dbGo.AddComponent<ObjectDB>();
        GameObject prefabs = new GameObject("prefabs");
        // The holder stays inactive, so every weapon prefab parented under it stays inactive too.
        prefabs.SetActive(false);
        foreach (object[] w in Weapons)
        {
            // A name already added is skipped, so a row listed twice makes one prefab. The bag
            // loop below still adds one item per row, so that weapon appears twice in the bag.
            if (db.m_items.Exists(p => p.name == (string)w[0])) continue;
            GameObject go = new GameObject((string)w[0]);
            go.transform.SetParent(prefabs.transform, false);
            GameObject attach = new GameObject("attach");
            attach.transform.SetParent(go.transform, false);
            // The attach child gets an empty mesh whose bounds are a thin box, 0.1 wide and 1
            // tall.
            attach.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(0.1f, 1f, 0.1f)) };
            attach.AddComponent<MeshRenderer>();
            ItemDrop.ItemData.SharedData s = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            // For example, "SwordIron" gives "$item_swordiron".
            s.m_name = "$item_" + ((string)w[0]).ToLowerInvariant();
            s.m_itemType = (ItemDrop.ItemData.ItemType)w[1];
            s.m_skillType = (Skills.SkillType)w[2];
            s.m_weight = (float)w[3];
            s.m_damages.m_slash = (float)w[4];
            s.m_damages.m_chop = (float)w[5];
            s.m_damages.m_pickaxe = (float)w[6];
            s.m_toolTier = (int)w[7];
            s.m_useDurability = true;
            s.m_attack.m_attackAnimation = (string)w[8];
            s.m_attack.m_attackChainLevels = 3;
            s.m_secondaryAttack.m_attackAnimation = (string)w[9];
            // Only the crossbow row has the Bow type, so only it gets a projectile attack that
            // needs reloading.
            if (s.m_itemType == ItemDrop.ItemData.ItemType.Bow)
            {
                s.m_attack.m_attackType = Attack.AttackType.Projectile;
                s.m_attack.m_requiresReload = true;
            }
            db.m_items.Add(go);
        }
        dbGo.SetActive(true);

        // The inventory window and the message HUD on the HUD canvas, and the UI's event system.
        GameObject canvas = new GameObject("GUI", typeof(RectTransform));
        canvas.AddComponent<Canvas>();
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
        GameObject guiGo = new GameObject("Inventory_screen", typeof(RectTransform));
        guiGo.transform.SetParent(canvas.transform, false);
        guiGo.AddComponent<InventoryGui>();
        GameObject hudGo = new GameObject("MessageHud", typeof(RectTransform));
        hudGo.transform.SetParent(canvas.transform, false);
        hudGo.AddComponent<MessageHud>();
        new GameObject("EventSystem").AddComponent<EventSystem>();

        // The local player, spawned as the game spawns it.
        GameObject playerGo = new GameObject("Player");
        playerGo.SetActive(false);
        playerGo.AddComponent<ZNetView>();
        playerGo.AddComponent<VisEquipment>();
        Player = playerGo.AddComponent<Player>();
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(playerGo.transform, false);
        Animator anim = visual.AddComponent<Animator>();
        anim.avatar = new Avatar();
        visual.AddComponent<CharacterAnimEvent>();
        // The game's arm skeleton, plainest: a chest, then per side (the bone enum's order, left
        // first) shoulder, upper arm, lower arm and hand, the left mirroring the right across the body.
        Transform[] bones = new Transform[9];
        // The chest takes the last of the nine slots, and slots 0 to 7 are the arm bones.
        Transform chest = bones[8] = new GameObject("Chest").transform;
        chest.SetParent(visual.transform, false);
        chest.localPosition = new Vector3(0f, 1.4f, 0f);
        anim.SetBone(HumanBodyBones.Chest, chest);
        // Bone k is LeftShoulder + k. Even k is a left bone (side -1) and odd k a right bone (side
        // +1). Shoulders (k 0, 1) hang off the chest, and each later bone hangs off bones[k-2],
        // the bone one step up on the same side. For example, k = 7 (RightHand) is parented to
        // bones[5] (RightLowerArm). Every bone sits 0.2 further out along x.
        for (int k = 0; k < 8; k++)
        {
            float side = k % 2 == 1 ? 1f : -1f;
            bones[k] = new GameObject((HumanBodyBones.LeftShoulder + k).ToString()).transform;
            bones[k].SetParent(k < 2 ? chest : bones[k - 2], false);
            bones[k].localPosition = new Vector3(side * 0.2f, 0f, 0f);
            // Only k = 2 and 3 (the upper arms) turn: the left by +40 degrees about z and the
            // right by -40.
            bones[k].localRotation = Quaternion.Euler(0f, 0f, k / 2 == 1 ? side * -40f : 0f); // upper arms hang a little
            anim.SetBone(HumanBodyBones.LeftShoulder + k, bones[k]);
        }
        VisEquipment vis = playerGo.GetComponent<VisEquipment>();
        vis.m_rightHand = new GameObject("RightHand_Attach").transform;
        // GetBoneTransform only finds the hand bones because the SetBone calls above have run.
        vis.m_rightHand.SetParent(anim.GetBoneTransform(HumanBodyBones.RightHand), false);
        vis.m_leftHand = new GameObject("LeftHand_Attach").transform;
        vis.m_leftHand.SetParent(anim.GetBoneTransform(HumanBodyBones.LeftHand), false);
        // The body skin over those bones, bound at their rest poses.
        vis.m_bodyModel = new GameObject("body").AddComponent<SkinnedMeshRenderer>();
        vis.m_bodyModel.transform.SetParent(visual.transform, false);
        vis.m_bodyModel.bones = bones;
        // Each bind pose is taken from the bone's current world-to-local matrix. Index i matches
        // bones[i], so the skin is bound at the pose just built.
        vis.m_bodyModel.sharedMesh = new Mesh { bindposes = Array.ConvertAll(bones, b => b.worldToLocalMatrix) };
        vis.m_backMelee = new GameObject("BackOneHanded_Attach").transform;
        vis.m_backMelee.SetParent(visual.transform, false);
        vis.m_backTool = new GameObject("BackTool_Attach").transform;
        vis.m_backTool.SetParent(visual.transform, false);
        playerGo.SetActive(true);
        // The local player is set before OnSpawned runs.
        Player.m_localPlayer = Player;
        Player.OnSpawned();
        foreach (object[] w in Weapons)
        {
            // Each row puts a clone of its prefab's item into the bag. m_dropPrefab is set so that
            // lookups by prefab name find the weapon.
            ItemDrop.ItemData it = db.GetItemPrefab((string)w[0]).GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = db.GetItemPrefab((string)w[0]);
            Player.GetInventory().AddItem(it);
        }
        // The inventory window is shown last, once the player holds all its weapons.
        InventoryGui.instance.Show();
    }

    public static void Run(float seconds)
    {
        // Time advances in fixed 0.1-second steps, about ten per second. Each step moves the frame
        // on and then ticks the player by the same 0.1 seconds.
        for (float t = 0f; t < seconds; t += 0.1f)
        {
            Frame.Step(0.1f);
            Player.Tick(0.1f);
        }
    }

    public static void Stop()
    {
        // Only the plug-in's GameObject is destroyed. The database, the player and the UI objects
        // remain.
        UnityEngine.Object.Destroy(Plugin.gameObject);
    }
}
