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
        private sealed class Mod
        {
            public string Name;
            public string Version;
            public int Protocol;
            public bool Required;
        }

        private static readonly Dictionary<string, Mod> Mods = new Dictionary<string, Mod>();

        // Announces an add-on; registering the same GUID again replaces its record.
        public static void Register(string guid, string name, string version, int protocol, bool required)
        {
            lock (Mods) Mods[guid] = new Mod { Name = name, Version = version, Protocol = protocol, Required = required };
        }

        // Only a registered add-on is allowed on this connection.
        public static bool Allowed(string guid)
        {
            if (guid == null) return false;
            lock (Mods) return Mods.ContainsKey(guid);
        }
    }
}
