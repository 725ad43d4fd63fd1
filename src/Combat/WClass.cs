/*
 * Declares WClass, an enum of weapon classes; None comes first and is its default value.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimArmory.Combat
{
    internal enum WClass { None, OneHand, Spear, TwoHandBlade, Atgeir, Sledge, Fists, Pair, Pick }
}
