/*
 * Reads and ends the item drag of the game's inventory window through its private members.
 */
using System.Reflection;
using HarmonyLib;

namespace ValheimArmory
{
    internal static class VgDrag
    {
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> DragItemRef =
            AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_dragItem");
        private static readonly MethodInfo SetupDragItem = AccessTools.Method(typeof(InventoryGui), "SetupDragItem",
            new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });

        // The item the player is dragging in the inventory window, or null.
        internal static ItemDrop.ItemData DragItem(InventoryGui gui)
        {
            return gui == null ? null : DragItemRef(gui);
        }

        // Ends the drag the way the game does: no item, no inventory, amount 1.
        internal static void EndDrag(InventoryGui gui)
        {
            if (gui == null) return;
            SetupDragItem.Invoke(gui, new object[] { null, null, 1 });
        }
    }
}
