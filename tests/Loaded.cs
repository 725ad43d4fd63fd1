// Starts the host example once for all tests; the tests run one after another.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ValheimArmory.Duals;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Loaded
{
    private static bool _started;

    internal static Player Player
    {
        get
        {
            if (!_started) { _started = true; Host.Start(); }
            return Host.Player;
        }
    }

    // A fresh copy of a database weapon, put in the bag.
    internal static ItemDrop.ItemData Give(string prefab)
    {
        Player p = Player;
        ItemDrop.ItemData it = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
        it.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
        p.GetInventory().AddItem(it);
        return it;
    }

    // Pairs two weapons from the bag and gives back the carrier.
    internal static ItemDrop.ItemData Pair(ItemDrop.ItemData right, ItemDrop.ItemData left)
    {
        Assert.True(DualPairs.Pair(Player, right, left, out string msg), msg);
        return Carrier();
    }

    internal static ItemDrop.ItemData Carrier() => Player.GetInventory().GetAllItems().Find(PairCore.IsPair);

    // Splits a pair left in the bag and takes out what a test added to it.
    internal static void Restore(List<ItemDrop.ItemData> before)
    {
        ItemDrop.ItemData c = Carrier();
        if (c != null) Assert.True(PairCore.Split(Player, c, out string msg), msg);
        Player.GetInventory().GetAllItems().RemoveAll(i => !before.Contains(i));
    }

    // The combat strip panel under the inventory window, its buttons, and a click on one.
    internal static Transform Strip() => InventoryGui.instance.m_player.Find("VGA_CombatStrip");

    internal static Button Button(System.Func<Button, bool> match) => Strip().GetComponentsInChildren<Button>(false).FirstOrDefault(match);

    internal static Button Button(string name) => Button(b => b.gameObject.name == name);

    internal static void Press(Button b)
    {
        Assert.NotNull(b);
        b.onClick.Invoke();
        Host.Run(0.4f);
    }

    internal static ItemDrop.ItemData[] Bag(string prefab)
    {
        return Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).ToArray();
    }
}
