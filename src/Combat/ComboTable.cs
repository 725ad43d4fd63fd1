/*
 * Holds two constant tables of combat data as text, keyed by short attack codes such as SW1 or
 * AXs. Joins lists links from one code to another, each carrying a number, and Attacks gives one
 * pipe-separated row per code. The tables share their codes: every code on either side of a link
 * in Joins is also the first field of an Attacks row. Nothing here parses either table, so any
 * reader must split the text itself and cope with the formats noted below.
 */
namespace ValheimArmory.Combat
{
    // ===================== COMBO TABLE =====================
    internal static class ComboTable
    {
        /// <summary>
        /// Entries are separated by semicolons and take the form SOURCE&gt;TARGET=number, so
        /// SW1&gt;SW2=1.39 links SW1 to SW2 with 1.39. A source usually has several targets: SW1,
        /// for instance, links to SW2, KN2, GS2 and AX2. Some values are exactly 0.0, as in
        /// AX2&gt;AX3 and DK3&gt;DK1. The string ends in a semicolon, so a plain split on that
        /// character yields an empty last entry that must be skipped. PK1 and the codes ending in
        /// lowercase s never occur here, so they have no links.
        /// </summary>
        internal const string Joins =
            "SW1>SW2=1.39;SW1>KN2=0.71;SW1>GS2=0.89;SW1>AX2=0.98;SW2>SW3=2.27;SW2>KN2=1.04;" +
            "SW2>AX2=1.31;SW2>GS2=1.42;SW3>AT2=0.32;SW3>AT3=0.32;SW3>AT1=0.32;AX1>AX2=0.44;" +
            "AX1>BA2=0.37;AX1>KN2=0.63;AX1>GS2=0.75;AX2>AX3=0.0;AX2>SW1=0.44;AX2>AT1=0.49;" +
            "AX2>AT3=0.49;AX3>AX2=0.2;AX3>BA2=0.46;AX3>GS2=0.63;KN1>KN2=0.43;KN1>GS2=0.89;" +
            "KN1>BA2=0.89;KN1>AX2=0.91;KN2>KN3=0.43;KN2>KN1=0.38;KN2>AX3=0.4;KN2>SP1=0.42;" +
            "KN3>GS2=0.68;KN3>SL1=0.7;KN3>KN2=0.75;SP1>SL1=0.61;SP1>BA2=0.65;SP1>KN2=0.77;" +
            "DK1>DK2=0.06;DK1>DA2=0.32;DK1>DA4=0.49;DK1>DK3=1.17;DK2>DK3=1.16;DK2>DA1=0.67;" +
            "DK2>DK1=0.69;DK2>DA3=0.95;DK3>DK1=0.0;DK3>DA1=0.45;DK3>DA3=0.62;DA1>DA2=0.45;" +
            "DA1>DK2=0.5;DA1>DA4=0.78;DA1>DK3=0.97;DA2>DA3=0.34;DA2>DK1=0.46;DA2>DA1=0.73;" +
            "DA2>DK3=1.14;DA3>DA4=0.24;DA3>DA2=0.36;DA3>DK2=0.37;DA3>DK3=1.33;DA4>DA1=0.6;" +
            "DA4>DK1=0.68;DA4>DA3=0.82;GS1>GS2=0.2;GS1>KN2=0.48;GS1>AX2=0.6;GS1>BA2=0.8;" +
            "GS2>GS3=0.48;GS2>GS1=0.7;GS2>BA3=0.93;GS2>SC1=1.24;GS3>BA1=0.54;GS3>AT1=0.68;" +
            "GS3>AT2=0.68;BA1>BA2=0.05;BA1>AX2=0.47;BA1>KN2=0.67;BA1>SL1=0.72;BA2>BA3=1.07;" +
            "BA2>AX3=0.44;BA2>AT3=0.46;BA2>AT1=0.46;BA3>BA1=0.19;BA3>SW2=0.63;BA3>KN3=0.64;" +
            "AT1>AT2=0.73;AT1>BA1=0.5;AT1>KN3=0.58;AT1>AX1=0.6;AT2>AT3=0.65;AT2>KN3=0.51;" +
            "AT2>AT1=0.65;AT2>BA3=0.69;AT3>BA3=0.55;AT3>KN3=0.86;AT3>BA1=0.92;SL1>GS2=0.66;" +
            "SL1>BA1=0.69;SL1>SW2=0.7;SC1>KN2=0.42;SC1>GS2=0.58;SC1>AX2=0.66;FI1>FI2=0.29;" +
            "FI2>FI1=0.5;";

        /// <summary>
        /// Rows have 23 pipe-separated fields, starting with the code, a second identifier and a
        /// display name. The fifth field is P for codes ending in a digit, S for codes ending in
        /// lowercase s, and P/S for SL1. Several fields break the plain pattern. DA3 and DA4 hold
        /// two slash-joined numbers in the eighteenth field, such as 0.34/0.55. The seventh field
        /// mixes forms like R+L, L/R and BOTH (2H grip). The thirteenth field is the integer 1 in
        /// the S rows. The last field is Y everywhere except VERIFY for FIs.
        /// </summary>
        internal static readonly string[] Attacks = {
            "SW1|swing_longsword0|Sword/mace swing 1|sword_mace|P|1H-R|R|SwordIron|10.0|3|1.0|1.0|2.0|1.0|1.0|2.4|90.0|0.47|0.73|1.02|R-low|R-mid|Y",
            "SW2|swing_longsword1|Sword/mace swing 2|sword_mace|P|1H-R|R|SwordIron|10.0|3|1.0|1.0|2.0|1.0|1.0|2.4|90.0|1.17|0.99|2.166|R-mid|L-high|Y",
            "SW3|swing_longsword2|Sword/mace swing 3|sword_mace|P|1H-R|R|SwordIron|10.0|3|1.0|1.0|2.0|1.0|1.0|2.4|90.0|0.28|0.77|0.767|R-high|C-mid|Y",
            "AX1|swing_axe0|Axe chop 1|axe|P|1H-R|R|AxeIron|10.0|3|1.0|1.0|2.0|1.0|1.0|2.2|90.0|0.61|0.87|1.133|R-mid|C-mid|Y",
            "AX2|swing_axe1|Axe chop 2|axe|P|1H-R|R|AxeIron|10.0|3|1.0|1.0|2.0|1.0|1.0|2.2|90.0|0.52|0.64|0.636|L-mid|R-mid|Y",
            "AX3|swing_axe2|Axe chop 3|axe|P|1H-R|R|AxeIron|10.0|3|1.0|1.0|2.0|1.0|1.0|2.2|90.0|0.66|0.81|0.806|R-mid|L-mid|Y",
            "KN1|knife_stab0|Knife slash 1|knife|P|1H-R|R|KnifeCopper|6.0|3|1.0|1.0|1.0|1.0|1.0|1.8|60.0|0.21|0.3|0.389|R-mid|C-mid|Y",
            "KN2|knife_stab1|Knife slash 2|knife|P|1H-R|R|KnifeCopper|6.0|3|1.0|1.0|1.0|1.0|1.0|1.8|60.0|0.18|0.4|0.5|L-mid|R-mid|Y",
            "KN3|knife_stab2|Knife slash 3|knife|P|1H-R|R+L|KnifeCopper|6.0|3|1.0|1.0|1.0|1.0|1.0|1.8|60.0|0.43|0.72|0.722|R-mid|R-high|Y",
            "SP1|spear_poke|Spear thrust|spear|P|1H-R|R+L|SpearBronze|8.0|0|1.0|1.0|1.0|1.0|1.0|1.9|40.0|0.31|0.48|0.477|R-mid|C-high|Y",
            "DK1|dual_knives0|Twin knives 1|dual_knives|P|DUAL|R+L|KnifeSkollAndHati|14.0|3|1.0|1.0|1.0|1.0|1.0|1.8|60.0|0.17|0.33|0.364|R-mid|C-mid|Y",
            "DK2|dual_knives1|Twin knives 2|dual_knives|P|DUAL|R+L|KnifeSkollAndHati|14.0|3|1.0|1.0|1.0|1.0|1.0|1.8|60.0|0.16|0.34|0.364|L-mid|R-mid|Y",
            "DK3|dual_knives2|Twin knives 3|dual_knives|P|DUAL|R+L|KnifeSkollAndHati|14.0|3|1.0|1.0|1.0|1.0|1.0|1.8|60.0|0.16|0.46|0.455|R-high|R-mid|Y",
            "DA1|dualaxes0|Twin axes 1|dual_axes|P|DUAL|R|AxeBerzerkr|16.0|4|1.0|1.0|2.0|1.0|1.0|2.2|90.0|0.21|0.26|0.95|R-high|R-mid|Y",
            "DA2|dualaxes1|Twin axes 2|dual_axes|P|DUAL|L|AxeBerzerkr|16.0|4|1.0|1.0|2.0|1.0|1.0|2.2|90.0|0.37|0.53|1.146|C-low|R-low|Y",
            "DA3|dualaxes2|Twin axes 3|dual_axes|P|DUAL|L/R|AxeBerzerkr|16.0|4|1.0|1.0|2.0|1.0|1.0|2.2|90.0|0.34/0.55|0.71|1.125|R-low|L-low|Y",
            "DA4|dualaxes3|Twin axes 4|dual_axes|P|DUAL|R/L|AxeBerzerkr|16.0|4|1.0|1.0|2.0|1.0|1.0|2.2|90.0|0.37/0.54|1.12|1.125|L-low|R-high|Y",
            "GS1|greatsword0|Greatsword swing 1|greatsword|P|2H|BOTH (2H grip)|THSwordKrom|20.0|3|1.0|1.0|2.0|1.0|1.0|2.6|90.0|0.60|0.78|1.167|C-high|L-mid|Y",
            "GS2|greatsword1|Greatsword swing 2|greatsword|P|2H|BOTH (2H grip)|THSwordKrom|20.0|3|1.0|1.0|2.0|1.0|1.0|2.6|90.0|0.49|0.64|1.0|L-mid|R-high|Y",
            "GS3|greatsword2|Greatsword swing 3|greatsword|P|2H|BOTH (2H grip)|THSwordKrom|20.0|3|1.0|1.0|2.0|1.0|1.0|2.6|90.0|0.64|0.83|1.5|C-high|C-mid|Y",
            "BA1|battleaxe_attack0|Battleaxe cleave 1|battleaxe|P|2H|BOTH (2H grip)|Battleaxe|16.0|3|1.0|1.0|2.0|1.5|1.0|2.5|90.0|1.39|1.92|1.92|C-mid|L-mid|Y",
            "BA2|battleaxe_attack1|Battleaxe cleave 2|battleaxe|P|2H|R+L (2H grip)|Battleaxe|16.0|3|1.0|1.0|2.0|1.5|1.0|2.5|90.0|0.36|1.01|1.014|L-mid|R-low|Y",
            "BA3|battleaxe_attack2|Battleaxe cleave 3|battleaxe|P|2H|BOTH (2H grip)|Battleaxe|16.0|3|1.0|1.0|2.0|1.5|1.0|2.5|90.0|0.53|0.8|0.8|R-high|C-mid|Y",
            "AT1|atgeir_attack0|Atgeir thrust 1|atgeir|P|2H|R+L (2H grip)|AtgeirIron|14.0|3|1.0|1.0|2.0|1.0|1.0|3.2|20.0|0.47|0.67|0.667|C-low|L-mid|Y",
            "AT2|atgeir_attack1|Atgeir thrust 2|atgeir|P|2H|R+L (2H grip)|AtgeirIron|14.0|3|1.0|1.0|2.0|1.0|1.0|3.2|20.0|0.55|0.7|0.7|C-low|C-mid|Y",
            "AT3|atgeir_attack2|Atgeir thrust 3|atgeir|P|2H|BOTH (2H grip)|AtgeirIron|14.0|3|1.0|1.0|2.0|1.0|1.0|3.2|20.0|0.61|0.73|0.733|C-low|L-high|Y",
            "SL1|swing_sledge|Sledge slam|sledge|P/S|2H|R (2H grip)|SledgeIron|20.0|0|1.0|1.0|1.0|2.0|1.0|2.0|90.0|1.30|1.83|1.834|R-high|R-high|Y",
            "SC1|scything|Scythe sweep|scythe|P|2H|R+L (2H grip)|Scythe|5.0|0|1.0|1.0|1.0|1.0|1.0|1.5|90.0|0.16|0.83|0.826|R-mid|C-mid|Y",
            "PK1|swing_pickaxe|Pick swing|pickaxe|P|2H|R+L (2H grip)|PickaxeIron|10.0|0|1.0|1.0|1.0|1.0|1.0|1.8|120.0|0.93|1.36|1.364|R-high|C-high|Y",
            "FI1|unarmed_attack0|Fist jab 1|fists|P|FIST|R+L|FistFenrirClaw|10.0|2|1.0|1.0|2.0|1.0|1.0|2.0|25.0|0.84|1.17|1.05|C-high|R-high|Y",
            "FI2|unarmed_attack1|Fist jab 2|fists|P|FIST|L|FistFenrirClaw|10.0|2|1.0|1.0|2.0|1.0|1.0|2.0|25.0|0.90|0.99|1.08|R-high|C-mid|Y",
            "SWs|sword_secondary|Sword lunge|sword|S|1H-R|R|SwordIron|20.0|0|3.0|2.0|1|1.0|1.0|2.7|10.0|0.24|0.4|0.4|R-low|R-mid|Y",
            "AXs|axe_secondary|Axe overhead|axe|S|1H-R|R+L|AxeIron|20.0|0|1.5|2.0|1|1.0|1.5|2.2|90.0|1.12|1.51|1.833|R-low|R-high|Y",
            "MAs|mace_secondary|Mace smash|mace|S|1H-R|R|MaceIron|20.0|0|2.5|2.0|1|2.0|2.0|2.5|30.0|1.22|1.71|1.706|R-low|R-high|Y",
            "KNs|knife_secondary|Knife leap stab|knife|S|1H-R|BOTH|KnifeCopper|18.0|0|3.0|3.0|1|1.0|4.0|1.8|45.0|0.80|1.1|1.1|R-low|C-mid|Y",
            "DKs|dual_knives_secondary|Twin knives leap|dual_knives|S|DUAL|BOTH|KnifeSkollAndHati|42.0|0|3.0|3.0|1|1.0|4.0|1.8|45.0|0.84|1.5|1.5|R-mid|R-mid|Y",
            "DAs|dualaxes_secondary|Twin axes cleave|dual_axes|S|DUAL|R+L|AxeBerzerkr|32.0|0|1.5|2.0|1|1.0|1.5|2.2|90.0|0.92|1.75|1.748|R-mid|R-mid|Y",
            "GSs|greatsword_secondary|Greatsword heavy|greatsword|S|2H|BOTH (2H grip)|THSwordKrom|40.0|0|3.0|2.0|1|1.0|1.0|3.0|30.0|0.96|2.0|2.0|C-mid|C-mid|Y",
            "BAs|battleaxe_secondary|Battleaxe shove|battleaxe|S|2H|BOTH (2H grip)|Battleaxe|8.0|0|0.5|0.5|1|4.0|2.0|2.5|30.0|0.46|0.77|0.771|R-low|L-high|Y",
            "ATs|atgeir_secondary|Atgeir spin|atgeir|S|2H|R (2H grip)|AtgeirIron|28.0|0|1.0|2.0|1|6.0|5.0|3.0|360.0|1.12|2.17|2.167|R-low|R-low|Y",
            "FIs|unarmed_kick|Kick|fists|S|FIST|R+L|FistFenrirClaw|20.0|0|1.0|2.0|1|6.0|4.0|2.0|25.0|0.01|0.03|0.025|C-mid|C-high|VERIFY",
        };
    }
}
