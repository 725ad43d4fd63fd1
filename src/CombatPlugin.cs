/*
 * Loads the add-on: binds each feature's settings to the shared config, patches every type in this
 * assembly with Harmony, then plugs weapon, slam and preset callbacks into shared hooks before
 * registering with the network layer. Each frame it ticks the status strip and pair visuals, and
 * it removes its patches on destroy.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using RenvitroCore;
using ValheimArmory.Combat;
using ValheimArmory.Duals;

namespace ValheimArmory
{
    [BepInPlugin(GUID, Name, Version)]
    [BepInDependency("com.modder.renvitrocore", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.modder.valheimarmory", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInProcess("valheim.exe")]
    [BepInProcess("valheim_server.exe")]
    public class CombatPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.modder.lanvalio";
        public const string Name = "LanvaLio";
        public const string Version = "0.1.3";

        internal static ManualLogSource Log;
        internal static Harmony HarmonyInstance;

        internal static bool Active
        {
            // True only when the core reports active and the network layer allows this GUID.
            get { return CorePlugin.Active && VgNet.Allowed(GUID); }
        }

        private void Awake()
        {
            Log = Logger;
            DualPairs.Bind(Config);
            ComboRuntime.Bind(Config);
            AttackUnlocks.Bind(Config);
            MirrorRig.Bind(Config);
            CombatStrip.Bind(Config);
            CrossbowLoaded.Bind(Config);

            HarmonyInstance = new Harmony(GUID);
            // Each type is patched on its own, so one failing class logs an error and the others
            // still apply.
            foreach (Type type in typeof(CombatPlugin).Assembly.GetTypes()) {
                try { HarmonyInstance.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Log.LogError("Patch " + type.Name + " failed: " + e.Message); }
            }
            DualPairs.TooltipPatch(HarmonyInstance);

            VgHooks.HitWeaponHook = p => DualPairs.HitWeapon(p);
            VgHooks.StrikingHalfHook = () => DualPairs.StrikingHalf;
            // Counts as a slam when the current attack has no info or row, or when the catalog
            // marks its row as a slam.
            VgHooks.SlamNowHook = p => {
                AtkRow row = ComboRuntime.InfoOf(ComboRuntime.CurrentAttack(p))?.Row;
                return row == null || ComboCatalog.IsSlam(row);
            };
            PairCore.PresetResolver = DualPairs.PresetOf;
            // This reset zeroes the saved pair-combo position and is skipped while that setting is
            // null.
            WinPos.Resets.Add(() => {
                if (WinPos.PairCombo != null) { WinPos.PairCombo.Value = Vector2.zero; }
            });

            VgNet.Register(GUID, Name, Version, 1, true);
            Log.LogInfo(Name + " v" + Version + " loaded.");
        }

        private void Update()
        {
            CombatStrip.Tick();
            PairVisuals.Tick();
        }

        private void OnDestroy()
        {
            HarmonyInstance?.UnpatchAll(HarmonyInstance.Id);
        }
    }
}
