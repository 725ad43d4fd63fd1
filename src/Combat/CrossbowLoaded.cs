/*
 * Keeps a reload-requiring weapon's loaded state alive by patching Player and Attack with Harmony.
 * The SetWeaponLoaded postfix tags the item. The UpdateWeaponLoading prefix restores a tagged item
 * that is not the one in m_weaponLoaded. ResetLoadedWeapon removes the tag only while
 * OnAttackTrigger is running, as marked by a thread-static flag that its prefix sets and its
 * finalizer clears. If Bind has not run, Enabled is null and On treats the option as enabled,
 * leaving only CombatPlugin.Active to decide.
 */
using HarmonyLib;

namespace ValheimArmory.Combat
{
    // ===================== CROSSBOW REMAINS LOADED =====================
    // The loaded state is stored in the item's custom data: set when the weapon is loaded, cleared when it is
    // fired, and restored when the weapon would otherwise start reloading.
    [HarmonyPatch]
    internal static class CrossbowLoaded
    {
        internal const string Key = "vg_loaded";
        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;
        /// <summary>
        /// Set by Fire_Pre and cleared by Fire_Fin, which Harmony runs even when OnAttackTrigger
        /// throws, so a reset outside a fired trigger keeps the tag. Each thread has its own copy.
        /// </summary>
        [System.ThreadStatic] static bool _firing;

        internal static void Bind(BepInEx.Configuration.ConfigFile cfg)
        {
            Enabled = cfg.Bind("Crossbows", "KeepLoaded", true,
                "Crossbows stay loaded until they are fired: unequipping, swapping, relogging, dying, storing or "
                + "dropping keeps the bolt in. Off = vanilla (reload after every equip).");
        }

        static bool On
        {
            get { return (Enabled == null || Enabled.Value) && CombatPlugin.Active; }
        }

        static bool Reloads(ItemDrop.ItemData w)
        {
            return w != null && w.m_shared?.m_attack != null && w.m_shared.m_attack.m_requiresReload;
        }

        // Only a fired trigger clears the loaded state.
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger"), HarmonyPrefix]
        static void Fire_Pre()
        {
            _firing = true;
        }

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger"), HarmonyFinalizer]
        static void Fire_Fin()
        {
            _firing = false;
        }

        [HarmonyPatch(typeof(Player), "ResetLoadedWeapon"), HarmonyPrefix]
        static void Reset_Pre(Player __instance, ItemDrop.ItemData ___m_weaponLoaded)
        {
            // This check ignores On, so a fire still clears tags while the option is off.
            if (!_firing) return;
            if (___m_weaponLoaded != null && ___m_weaponLoaded.m_customData != null)
                ___m_weaponLoaded.m_customData.Remove(Key);
            // The loaded slot and the current weapon can be different items, so both lose the tag.
            ItemDrop.ItemData cur = __instance.GetCurrentWeapon();
            if (cur != null && cur.m_customData != null) cur.m_customData.Remove(Key);
        }

        [HarmonyPatch(typeof(Player), "SetWeaponLoaded"), HarmonyPostfix]
        static void SetLoaded_Post(ItemDrop.ItemData weapon)
        {
            if (!On || weapon == null || !Reloads(weapon) || weapon.m_customData == null) return;
            // Only the key's presence is read back, by the ContainsKey check in Loading_Pre.
            weapon.m_customData[Key] = "1";
        }

        [HarmonyPatch(typeof(Player), "UpdateWeaponLoading"), HarmonyPrefix]
        static void Loading_Pre(Player __instance, ItemDrop.ItemData weapon, ItemDrop.ItemData ___m_weaponLoaded)
        {
            // A weapon already held in m_weaponLoaded needs no restore.
            if (!On || weapon == null || weapon == ___m_weaponLoaded || !Reloads(weapon)) return;
            if (weapon.m_customData == null || !weapon.m_customData.ContainsKey(Key)) return;
            // Calling SetWeaponLoaded also runs SetLoaded_Post, which rewrites the same key; only
            // after the item is marked loaded is CancelReloadAction invoked.
            Traverse.Create(__instance).Method("SetWeaponLoaded", new System.Type[] { typeof(ItemDrop.ItemData) },
                new object[] { weapon }).GetValue();
            Traverse.Create(__instance).Method("CancelReloadAction").GetValue();
        }
    }
}
