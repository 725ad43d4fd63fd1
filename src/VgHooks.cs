/*
 * Hook points shared with other add-ons: the add-on fills the hit, striking-half and slam hooks
 * in Awake, and reads the others, each of which may be unset (null).
 */
using System;
using UnityEngine;

namespace ValheimArmory
{
    internal static class VgHooks
    {
        // The weapon that lands the current hit of a player (a pair's striking half).
        internal static Func<Player, ItemDrop.ItemData> HitWeaponHook;
        // The pair half that is striking right now, or null when no pair hit is underway.
        internal static Func<ItemDrop.ItemData> StrikingHalfHook;
        // Whether the player's current attack counts as a slam.
        internal static Func<Player, bool> SlamNowHook;

        // Whether an item prefab name belongs to the base game; null when the hook cannot tell.
        internal static Func<string, bool?> IsVanillaItem;
        // The look prefab name to show for an item, or null for its own.
        internal static Func<ItemDrop.ItemData, string> LookFor;
        // Renders a model into a named icon sprite, or null when it cannot.
        internal static Func<GameObject, string, Sprite> RenderIcon;
        // The equipment panel to dock under, or null when there is none.
        internal static Func<RectTransform> DockPanel;
        // Where to place a panel beside the inventory when there is no dock.
        internal static Func<Vector2> DockOffset;
    }
}
