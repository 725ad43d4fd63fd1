/*
 * Declares LinkCalc, a mutable struct of public float fields and two bool flags, with no methods
 * of its own.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimArmory.Duals;

namespace ValheimArmory.Combat
{
    internal struct LinkCalc
    {
        public float Dmg, Stamina, PvpDmg, BossDmg;
        public float PosDmg, PosStam;
        public float K, Strain;
        public float Weight;
        public bool Ramp, Utility;
    }
}
