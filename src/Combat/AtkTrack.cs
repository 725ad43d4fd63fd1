/*
 * Data holder for an attack track: identity strings, a skill, a pair flag, and item rows of
 * prefab, variant, quality and role.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimArmory.Combat
{
// An attack track: identity, skill, whether it is a pair, and its item rows (prefab, variant, quality, role).
internal sealed class AtkTrack
{
    public string Id, Label, Noun;
    public Skills.SkillType Skill;
    public bool Pair;
    public readonly List<(string p, int v, int q, string role)> Rows = new();
}
}
