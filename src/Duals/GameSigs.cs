/*
 * The game's static item tooltip, found by reflection because its parameter list differs between
 * game versions: (item, quality, crafting, worldLevel, stackOverride, ...).
 */
using System.Linq;
using System.Reflection;

namespace ValheimArmory.Duals
{
    internal static class GameSigs
    {
        internal static readonly MethodInfo StaticTooltip = typeof(ItemDrop.ItemData)
            .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
            .Where(m => m.Name == "GetTooltip" && m.ReturnType == typeof(string) && m.GetParameters().Length >= 5
                && m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData))
            .OrderByDescending(m => m.GetParameters().Length)
            .FirstOrDefault();

        /// <summary>
        /// True when a call builds text that the game appends to another tooltip: one of the
        /// further flags after the first five arguments is set.
        /// </summary>
        internal static bool IsAppendedTooltip(object[] args)
        {
            if (args == null) return false;
            for (int i = 5; i < args.Length; i++)
                if (args[i] is bool b && b) return true;
            return false;
        }
    }
}
