// Starts the host example once for all tests; the tests run one after another.
using System.Linq;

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

    internal static ItemDrop.ItemData[] Bag(string prefab)
    {
        return Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).ToArray();
    }
}
