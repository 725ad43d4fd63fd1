// Small working replacement for the RenvitroCore add-on: its loaded state and the add-on register of its network layer.
using System.Collections.Generic;

namespace RenvitroCore
{
    public static class CorePlugin
    {
        // True once the core is loaded; the host loads it before the add-ons that depend on it.
        public static bool Active { get; private set; }

        public static void Load()
        {
            Active = true;
        }
    }

    public static class VgNet
    {
        private static readonly HashSet<string> Mods = new HashSet<string>();

        // Announces an add-on; registering the same GUID again changes nothing.
        public static void Register(string guid, string name, string version, int protocol, bool required)
        {
            lock (Mods) Mods.Add(guid);
        }

        // Only a registered add-on is allowed on this connection.
        public static bool Allowed(string guid)
        {
            if (guid == null) return false;
            lock (Mods) return Mods.Contains(guid);
        }
    }
}
