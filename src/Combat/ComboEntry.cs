/*
 * Pairs an attack row with lock state and hint texts for one tree node; SecMove reads the row's
 * slot and is false when Row is null.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ValheimArmory.Combat
{
    /// <summary>One combo-tree node.</summary>
    internal sealed class ComboEntry
    {
        public AtkRow Row;     // the row this node fires
        public bool Locked;
        public string Unlock;  // text for the hint line
        public string Warn;    // the warning text
        public bool SecMove => Row != null && Row.FromDonorSecondary;
    }
}
