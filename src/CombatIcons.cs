/*
 * Picks a sprite key for one attack row. Keywords in the ability name are tested first, then the
 * weapon family, and finally the last character of Key chooses between three slash icons. The
 * first match wins, so the order of the tests decides every overlap. A null row yields the empty
 * combo-link key.
 */
namespace ValheimArmory
{
    internal static class CombatIcons
    {
        // Sprite key to show for an attack (from its ability name, else family/variant).
        internal static string Of(Combat.AtkRow r)
        {
            if (r == null) return "icon_combo_link_empty";
            // Null fields become empty strings, so every test on them is false. Lowercasing makes
            // the matches case-insensitive.
            string ability = (r.Name ?? "").ToLowerInvariant();
            string fam = (r.Family ?? "").ToLowerInvariant();
            string key = r.Key ?? "";
            // The order matters: "Spin Kick" returns atk_kick, because kick is tested before spin.
            if (ability.Contains("kick")) return "atk_kick";
            if (ability.Contains("spin")) return "atk_spin";
            if (ability.Contains("leap") || ability.Contains("jump")) return "atk_jump";
            if (ability.Contains("throw")) return "atk_spear_throw";
            if (ability.Contains("shove") || ability.Contains("bash")) return "atk_shield_bash";
            if (ability.Contains("slam") || ability.Contains("smash")) return "atk_slam";
            if (ability.Contains("sweep")) return "atk_polearm_sweep";
            // The "pick" prefix also matches any ability name that merely starts with those
            // letters.
            if (fam.Contains("pickaxe") || ability.StartsWith("pick")) return "atk_pickaxe";
            if (fam.Contains("dual_knives") || ability.StartsWith("twin knives")) return "atk_dagger_double";
            if (fam.Contains("dual_axes") || ability.StartsWith("twin axes")) return "atk_dual_cross";
            // For example, "Heavy Chop" on a "battleaxe" returns atk_axe_chop, since "battleaxe"
            // contains "axe".
            if (ability.Contains("overhead") || ability.Contains("heavy"))
                return fam.Contains("axe") ? "atk_axe_chop" : "atk_heavy_overhead";
            if (ability.Contains("lunge") || ability.Contains("thrust") || ability.Contains("poke"))
                return fam.Contains("knife") ? "atk_dagger_jab" : (fam.Contains("spear") || fam.Contains("atgeir")) ? "atk_spear_thrust" : "atk_thrust";
            if (fam.Contains("knife") || fam.Contains("fist")) return "atk_dagger_jab";
            // Battleaxe has to be tested before the plain axe test, which would match it too and
            // give atk_axe_sweep.
            if (fam.Contains("battleaxe")) return "atk_axe_chop";
            if (fam.Contains("axe")) return "atk_axe_sweep";
            // A family containing both "mace" and "sword" skips this and can fall through to the
            // slash icons.
            if (fam.Contains("mace") && !fam.Contains("sword")) return "atk_mace_uppercut";
            if (fam.Contains("sledge")) return "atk_slam";
            if (fam.Contains("greatsword")) return "atk_slash_diagonal";
            if (fam.Contains("scythe")) return "atk_polearm_sweep";
            // An empty key counts as '1'. A key ending in '2' gives diagonal, '3' gives rising,
            // and any other character gives horizontal.
            char last = key.Length > 0 ? key[key.Length - 1] : '1';
            return last == '3' ? "atk_slash_rising" : last == '2' ? "atk_slash_diagonal" : "atk_slash_horizontal";
        }
    }
}
