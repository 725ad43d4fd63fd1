/*
 * Defines paired weapons as text rows. Each table row holds four pipe-separated fields, and only
 * the Vargskuggi row names two different arm prefabs.
 */
namespace ValheimArmory.Duals
{
    // Paired weapons: two ValheimArmory weapons become one item, wielded in both hands.
    internal static class PairPresetTable
    {
        // name|right arm prefab|left arm prefab|Combat.IdentityPrefab of the pair mesh
        internal static readonly string[] Rows =
        {
            "Skybladpar|VA_Skyblad|VA_Skyblad|Azure_Cloud_Jian.002",
            "Nottbladpar|VA_Nottblad|VA_Nottblad|Azure_Nightblade.002",
            "Myrsverdpar|VA_Myrsverd|VA_Myrsverd|Blightbound_Myrsverd.001",
            "Blodrekapar|VA_U_Blodreka|VA_U_Blodreka|Bloodthorn_Reaver_UNIQUE.001",
            "Krokbladpar|VA_Krokblad|VA_Krokblad|Celestial_Sapphire_Blade.002",
            "Raudbitpar|VA_Raudbit|VA_Raudbit|Crimson_1H_Sword.002",
            "Blodhjartapar|VA_Blodhjarta|VA_Blodhjarta|Crimson_Heartblade.002",
            "Eidbladpar|VA_Eidblad|VA_Eidblad|Crimson_Oathblade.002",
            "Tyrfingpar|VA_U_Tyrfing|VA_U_Tyrfing|Dark_Fantasy_Sword_UNIQUE.001",
            "Brenneggpar|VA_Brennegg|VA_Brennegg|Dark_Red_Sword.002",
            "Eimsverdpar|VA_Eimsverd|VA_Eimsverd|Emberheart_Armory_Ember_Sword.002",
            "Hrimeggpar|VA_Hrimegg|VA_Hrimegg|Emberheart_Armory_Frost_Sword.002",
            "Smidsverdpar|VA_Smidsverd|VA_Smidsverd|Forged_FG4_Sword.001",
            "Gylltbladpar|VA_Gylltblad|VA_Gylltblad|Gilded_Longsword.002",
            "Raudgullpar|VA_Raudgull|VA_Raudgull|Gilded_Ruby_Sword.002",
            "Gulleidpar|VA_Gulleid|VA_Gulleid|Golden_Oathblade.002",
            "Hjartstingpar|VA_Hjartsting|VA_Hjartsting|Heartpiercer.002",
            "Kappisverdpar|VA_Kappisverd|VA_Kappisverd|Heroic_Fantasy_Sword.002",
            "Eldkonungpar|VA_Eldkonung|VA_Eldkonung|Molten_Sovereign_Blade.002",
            "Glodokspar|VA_Glodoks|VA_Glodoks|MoltenWarlord_M3_Axe.001",
            "Skofnungpar|VA_U_Skofnung|VA_U_Skofnung|Mooncrest_Sword_UNIQUE.001",
            "Svarteggpar|VA_Svartegg|VA_Svartegg|Obsidian_Nightblade.002",
            "Rosabladpar|VA_Rosablad|VA_Rosablad|Roselight_Diamondblade.002",
            "Grimsaxpar|VA_Grimsax|VA_Grimsax|SavageArsenalA_SV1_Sword.002",
            "Grimokspar|VA_Grimoks|VA_Grimoks|SavageArsenalB_SV4_Axe.002",
            "Villokspar|VA_Villoks|VA_Villoks|SavageCollection_SC5_Axe.001",
            "Krokokspar|VA_Krokoks|VA_Krokoks|SavageSet_SS26_HookAxe.002",
            "Hoggsaxpar|VA_Hoggsax|VA_Hoggsax|SavageSet_SS2_ShortSword.002",
            "Vargokspar|VA_Vargoks|VA_Vargoks|ShadowfangAxes_SX2_Axe.002",
            "Hruntingpar|VA_U_Hrunting|VA_U_Hrunting|Skullcrest_Blade_UNIQUE.001",
            "Dunsverdpar|VA_Dunsverd|VA_Dunsverd|Stormbound_ST1_Sword.002",
            "Hljodvordpar|VA_Hljodvord|VA_Hljodvord|The_Silent_Sentinel.002",
            "Lyngbladpar|VA_Lyngblad|VA_Lyngblad|Verdant_Blade.002",
            "Vofubladpar|VA_Vofublad|VA_Vofublad|Violet_Wraithblade.001",
            "Ginnbladpar|VA_Ginnblad|VA_Ginnblad|Voidbane.002",
            "Grampar|VA_U_Gram|VA_U_Gram|Voidspire_Blade_UNIQUE.001",
            "Vargskuggi|VA_Vargsigd|VA_Skuggkniv|ShadowfangArsenal_SR11_Sickle_Dual.001",
            "Jarnhakkapar|VA_WarPickIron|VA_WarPickIron|SavageArsenalB_SV7_Scythe.002",
            "Bronshakkapar|VA_WarPickBronze|VA_WarPickBronze|SavageSet_SS28_ChainSickle.002",
        };
    }
}
