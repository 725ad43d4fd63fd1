/*
 * Data holder for an attack track: identity strings, a skill, a pair flag, and rows of
 * attack key, unlock level, learn order and placement.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimArmory.Combat
{
// An attack track: identity, skill, whether it is a pair, and its rows (attack key, unlock level, learn order, placement).
internal sealed class AtkTrack
{
    public string Id, Label, Noun;
    public Skills.SkillType Skill;
    public bool Pair;
    public readonly List<(string Key, int Lv, int Ord, string Placement)> Rows = new();
}
}
