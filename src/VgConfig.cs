/*
 * Binds settings through BepInEx. A setting that names a shared config file goes into that file,
 * which is kept once per name so every caller naming it shares its entries; without a file name it
 * goes into the plug-in's own config.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ValheimArmory
{
    internal static class VgConfig
    {
        private static readonly Dictionary<string, ConfigFile> Files = new Dictionary<string, ConfigFile>(StringComparer.OrdinalIgnoreCase);

        internal static ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T defaultValue, string description, string fileName = null)
        {
            return Bind(cfg, section, key, defaultValue, new ConfigDescription(description), fileName);
        }

        internal static ConfigEntry<T> Bind<T>(ConfigFile cfg, string section, string key, T defaultValue, ConfigDescription description, string fileName = null)
        {
            return FileFor(cfg, fileName).Bind(section, key, defaultValue, description);
        }

        private static ConfigFile FileFor(ConfigFile cfg, string fileName)
        {
            if (string.IsNullOrEmpty(fileName)) return cfg;
            lock (Files)
            {
                ConfigFile file;
                if (!Files.TryGetValue(fileName, out file))
                {
                    file = new ConfigFile(fileName, false);
                    Files.Add(fileName, file);
                }
                return file;
            }
        }
    }
}
