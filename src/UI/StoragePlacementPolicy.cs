/*
 * Decides how stored items are ordered inside a category and which chest an incoming item should
 * go to. A case-insensitive table keyed by drop-prefab name is built once when the class is first
 * used. It can override an item's category and supply a family rank, a progression tier and a
 * position within the tier. GetOrderProfile combines that table with the category from
 * StorageSorter.CategorizeForFilter, and falls back to substring guesses on a normalized name key
 * when the table has no usable values. CompareWithinCategory sorts by these profiles, while
 * FindStoreDestination and FindPlannedDestination score candidate chests with GetPlacementRank and
 * take the lowest score.
 */
using ChestLink.Storage;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ChestLink.UI
{
    /// <summary>
    /// All members are static, and the lookup table is the only state, so the methods can be called
    /// in any order.
    /// </summary>
    internal static class StoragePlacementPolicy
    {
        /// <summary>
        /// Filled by BuildExactProfiles during static initialization and afterwards only read, by
        /// TryGetExactProfile; keys compare ignoring case, so a prefab named "wood" finds the
        /// "Wood" entry.
        /// </summary>
        private static readonly Dictionary<string, ExactProfile> ExactProfiles = BuildExactProfiles();

        /// <summary>
        /// Sort key produced by GetOrderProfile; CompareWithinCategory compares FamilyRank, then
        /// ProgressionTier, then OrderWithinTier, then StableKey ordinally.
        /// </summary>
        internal sealed class ItemOrderProfile
        {
            internal string Category;
            /// <summary>
            /// Group within a category; GetFamilyLabel turns it into a name for BuildingCrafting
            /// and RawMaterials items.
            /// </summary>
            internal int FamilyRank;
            /// <summary>
            /// Values 0 to 7 map to biome labels in GetProgressionLabel; the guessed value 50 for
            /// keys with no known term sorts such items after every tiered one.
            /// </summary>
            internal int ProgressionTier;
            /// <summary>
            /// Tie-breaker among items with the same family and tier, taken from the table only;
            /// items without a compatible table entry all get 0 here.
            /// </summary>
            internal int OrderWithinTier;
            /// <summary>
            /// Prefab name, else shared name, else empty; it is the last comparison key, so the
            /// order is decided even when every number ties.
            /// </summary>
            internal string StableKey;
        }

        /// <summary>
        /// One table entry. A -1 in FamilyRank or ProgressionTier means the entry only fixes the
        /// category, and GetOrderProfile then guesses that value; AddCategory leaves both at -1,
        /// while Add and AddTier set them.
        /// </summary>
        private sealed class ExactProfile
        {
            internal string Category;
            internal int FamilyRank = -1;
            internal int ProgressionTier = -1;
            internal int OrderWithinTier;
        }

        /// <summary>
        /// Maps a leaf category to its broad group, which GetPlacementRank uses to score chests
        /// that share only the group. Null is treated as an empty string and, like any unlisted
        /// name, yields "Misc".
        /// </summary>
        internal static string GetParentCategory(string category)
        {
            switch (category ?? "")
            {
                case "RawMeat":
                case "CookedMeat":
                case "VegetablesFruit":
                case "PreparedFood":
                case "MeadBase":
                case "MeadPotions":
                case "FoodIngredients":
                case "OvenPrep":
                    return "FoodDrink";
                case "Weapons":
                case "Armor":
                case "Tools":
                case "Ammo":
                case "UtilityGear":
                    return "Equipment";
                case "RawMaterials":
                case "RefinedMetals":
                case "HidesLeather":
                case "BuildingCrafting":
                    return "Materials";
                case "MouldsCasts":
                case "RareMaterials":
                case "Seeds":
                    return "Special";
                case "Trophies":
                case "Valuables":
                    return "Treasure";
                default:
                    return "Misc";
            }
        }

        /// <summary>
        /// Same grouping, starting from the category the sorter assigns to the item.
        /// </summary>
        internal static string GetParentCategory(ItemDrop.ItemData item)
        {
            return GetParentCategory(StorageSorter.CategorizeForFilter(item));
        }

        /// <summary>
        /// Reports the category the table pins for the item's prefab; it returns false with an
        /// empty category when the item is null, has no prefab name, is not listed, or its entry
        /// has no category.
        /// </summary>
        internal static bool TryGetExactCategory(ItemDrop.ItemData item, out string category)
        {
            category = "";
            if (!(TryGetExactProfile(item, out ExactProfile profile) && profile != null) ||
                string.IsNullOrEmpty(profile.Category))
            {
                return false;
            }

            category = profile.Category;
            return true;
        }

        /// <summary>
        /// Builds the sort key. Table values are used only when the table's category equals the
        /// sorter's category, so a mismatch falls back to guesses for every number. Example:
        /// "Acorn" is listed as Seeds with -1 ranks; if the sorter also says Seeds, family and tier
        /// are still guessed (Seeds always guesses family 0) while OrderWithinTier takes the stored
        /// 0.
        /// </summary>
        internal static ItemOrderProfile GetOrderProfile(ItemDrop.ItemData item)
        {
            var category = StorageSorter.CategorizeForFilter(item);
            var stableKey = GetStableKey(item);
            var classificationKey = GetClassificationKey(item);
            // The return value is ignored; exact stays null when there is no entry, which makes
            // hasCompatibleExact false.
            TryGetExactProfile(item, out var exact);
            // The comparison is ordinal, so a table category that differs from the sorter's only
            // in case counts as incompatible.
            bool hasCompatibleExact = exact != null &&
                string.Equals(exact.Category, category, StringComparison.Ordinal);
            int family = hasCompatibleExact && exact.FamilyRank >= 0
                ? exact.FamilyRank
                : GuessFamilyRank(category, classificationKey);
            int tier = hasCompatibleExact && exact.ProgressionTier >= 0
                ? exact.ProgressionTier
                : GuessProgressionTier(classificationKey);
            // Without a compatible entry every item gets 0 here, so ties among guessed items fall
            // through to the stable key.
            int orderWithinTier = hasCompatibleExact
                ? exact.OrderWithinTier
                : 0;

            return new ItemOrderProfile
            {
                Category = category,
                FamilyRank = family,
                ProgressionTier = tier,
                OrderWithinTier = orderWithinTier,
                StableKey = stableKey
            };
        }

        /// <summary>
        /// Comparison for sorting items that share a category. Nulls go after all real items, and
        /// the same reference compares equal. Profiles are rebuilt on every call, so each
        /// comparison recomputes categories and key strings for both items.
        /// </summary>
        internal static int CompareWithinCategory(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return 1;
            if (b == null) return -1;

            var aProfile = GetOrderProfile(a);
            var bProfile = GetOrderProfile(b);
            // Example with compatible table entries: Copper (family 0, tier 1) against Iron
            // (family 0, tier 2) ties on family, then tier 1 against 2 puts Copper first.
            int comparison = aProfile.FamilyRank.CompareTo(bProfile.FamilyRank);
            if (comparison != 0) return comparison;

            comparison = aProfile.ProgressionTier.CompareTo(bProfile.ProgressionTier);
            if (comparison != 0) return comparison;

            comparison = aProfile.OrderWithinTier.CompareTo(bProfile.OrderWithinTier);
            if (comparison != 0) return comparison;

            // Ordinal comparison keeps the result independent of culture; two different items with
            // the same prefab name still compare equal.
            return string.Compare(aProfile.StableKey, bProfile.StableKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Picks a live chest for an incoming item. It skips null sources, sources without an
        /// inventory, sources the optional filter rejects and those whose inventory cannot take the
        /// item, then keeps the lowest placement rank. Returns null when no source qualifies or
        /// either argument is null.
        /// </summary>
        internal static StorageSource FindStoreDestination(IList<StorageSource> sources, ItemDrop.ItemData incoming, Func<StorageSource, bool> canUse)
        {
            if (sources == null || incoming == null) return null;

            StorageSource best = null;
            int bestRank = int.MaxValue;
            for (int i = 0; i < sources.Count; i++)
            {
                var source = sources[i];
                // With a null canUse the lifted comparison is null == false, which is false, so
                // every source passes that filter.
                if (source == null || source.Inventory == null || canUse?.Invoke(source) == false) continue;
                if (!source.Inventory.CanAddItem(incoming)) continue;

                var existing = source.Inventory.GetAllItems();
                int rank = GetPlacementRank(existing, incoming);

                // Strict less-than keeps the earliest source on ties, so list order decides
                // between equally good chests.
                if (rank < bestRank)
                {
                    bestRank = rank;
                    best = source;
                }
            }

            return best;
        }

        /// <summary>
        /// Planning counterpart working on simulated contents: plan[i] lists the items already
        /// assigned to chest i and capacities[i] is its limit. Returns the index of the best chest,
        /// or -1 when none has room or an argument is null.
        /// </summary>
        internal static int FindPlannedDestination(IList<List<ItemDrop.ItemData>> plan, int[] capacities, ItemDrop.ItemData incoming)
        {
            if (plan == null || capacities == null || incoming == null) return -1;

            int bestChest = -1;
            int bestRank = int.MaxValue;
            // Only indexes present in both collections are considered; extra entries in the longer
            // one are ignored.
            int count = Mathf.Min(plan.Count, capacities.Length);
            for (int i = 0; i < count; i++)
            {
                var chest = plan[i];
                // A chest counts as full once its entry count reaches its capacity; this test
                // counts entries only and does not check stack space. A null entry is skipped
                // rather than treated as empty.
                if (chest == null || chest.Count >= capacities[i])
                    continue;

                int rank = GetPlacementRank(chest, incoming);
                // As in FindStoreDestination, the first index wins ties.
                if (rank < bestRank)
                {
                    bestRank = rank;
                    bestChest = i;
                }
            }

            return bestChest;
        }

        /// <summary>
        /// Scores how well incoming fits next to existing items; lower is better. 0 means a
        /// same-type stack with room, 1 same type with no open stack, 2 every item in the incoming
        /// category, 3 some, 4 an empty or null list, 5 every item in the same parent group, 6
        /// some, and 7 nothing related. Empty chests therefore rank after category matches but
        /// ahead of parent-only matches.
        /// </summary>
        internal static int GetPlacementRank(IList<ItemDrop.ItemData> existing, ItemDrop.ItemData incoming)
        {
            // A list holding only nulls does not return here; it sets no flags in the loop and
            // ends at 7.
            if (existing == null || existing.Count == 0) return 4;

            bool hasStackable = false;
            bool hasExactType = false;
            bool hasExactCategory = false;
            bool hasOtherCategory = false;
            bool hasExactParent = false;
            bool hasOtherParent = false;
            string incomingCategory = StorageSorter.CategorizeForFilter(incoming);
            string incomingParent = GetParentCategory(incomingCategory);

            // One pass collects every flag, and the return order below then picks the strongest
            // match, so a single same-type item outweighs any number of unrelated ones.
            for (int i = 0; i < existing.Count; i++)
            {
                var item = existing[i];
                if (item == null) continue;

                if (incoming != null && item.IsSameType(incoming))
                {
                    hasExactType = true;
                    // A stack has room while it is below its max size. Mathf.Max floors that size
                    // at 1, so a max of 0 or less counts as 1.
                    if (item.m_shared != null && item.m_stack < Mathf.Max(1, item.m_shared.m_maxStackSize))
                        hasStackable = true;
                }

                // Each existing item is categorized on its own. If a chest holds Wood and Copper
                // in different categories and Wood arrives, both hasExactCategory and
                // hasOtherCategory are set, giving 3 instead of 2 (1 if an existing item is the
                // same type).
                string chestCategory = StorageSorter.CategorizeForFilter(item);
                if (string.Equals(chestCategory, incomingCategory, StringComparison.Ordinal))
                    hasExactCategory = true;
                else
                    hasOtherCategory = true;

                // Example: an incoming RefinedMetals item and a chest holding only
                // BuildingCrafting items both map to Materials, so the chest scores 5.
                string chestParent = GetParentCategory(chestCategory);
                if (string.Equals(chestParent, incomingParent, StringComparison.Ordinal))
                    hasExactParent = true;
                else
                    hasOtherParent = true;
            }

            if (hasStackable) return 0;
            if (hasExactType) return 1;
            if (hasExactCategory && !hasOtherCategory) return 2;
            if (hasExactCategory) return 3;
            if (hasExactParent && !hasOtherParent) return 5;
            if (hasExactParent) return 6;
            return 7;
        }

        /// <summary>
        /// Display name for the item's family. Only BuildingCrafting and RawMaterials distinguish
        /// ranks, and four other categories have one fixed label. Everything else falls through to
        /// "General", including ranks with no case such as the guessed 8.
        /// </summary>
        internal static string GetFamilyLabel(ItemDrop.ItemData item)
        {
            var profile = GetOrderProfile(item);
            switch (profile.Category)
            {
                case "BuildingCrafting":
                    switch (profile.FamilyRank)
                    {
                        case 0: return "Wood";
                        case 1: return "StoneMasonry";
                        case 2: return "Components";
                        case 3: return "TextilesDecor";
                        case 4: return "Gems";
                    }
                    break;
                case "RawMaterials":
                    switch (profile.FamilyRank)
                    {
                        case 0: return "OreScrap";
                        case 1: return "NaturalMaterial";
                        case 2: return "CreatureMaterial";
                        case 3: return "SpecialMaterial";
                    }
                    break;
                case "RefinedMetals": return "RefinedMetal";
                case "HidesLeather": return "HideLeather";
                case "MouldsCasts": return "MouldCast";
                case "UtilityGear": return "UtilityGear";
            }

            return "General";
        }

        /// <summary>
        /// Tiers 0 to 7 become biome names; the guessed value 50 and any other number become
        /// "Other".
        /// </summary>
        internal static string GetProgressionLabel(ItemDrop.ItemData item)
        {
            int tier = GetOrderProfile(item).ProgressionTier;
            switch (tier)
            {
                case 0: return "Meadows";
                case 1: return "BlackForest";
                case 2: return "Swamp";
                case 3: return "Mountains";
                case 4: return "Plains";
                case 5: return "Mistlands";
                case 6: return "Ashlands";
                case 7: return "DeepNorth";
                default: return "Other";
            }
        }

        /// <summary>
        /// Looks up the table by the drop prefab's name only; an item without a prefab or with an
        /// empty prefab name never gets an entry, even if its shared name equals a key.
        /// </summary>
        private static bool TryGetExactProfile(ItemDrop.ItemData item,
            out ExactProfile exact)
        {
            exact = null;
            if (item == null)
                return false;

            if (item.m_dropPrefab != null &&
                !string.IsNullOrEmpty(item.m_dropPrefab.name) &&
                ExactProfiles.TryGetValue(item.m_dropPrefab.name, out exact))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Later calls overwrite earlier ones for the same prefab: AddCategory replaces only the
        /// category, while Add and AddTier replace the category and all three numbers. Example:
        /// "Fish5" is first added as RawMeat with -1 ranks, then a later Add gives it family 0,
        /// tier 1 and order 0. The call order is therefore part of the data.
        /// </summary>
        private static Dictionary<string, ExactProfile> BuildExactProfiles()
        {
            // With case-insensitive keys, two names differing only in case share one entry, and
            // the later call wins.
            var profiles = new Dictionary<string, ExactProfile>(StringComparer.OrdinalIgnoreCase);

            // These entries only fix the category; their ranks stay -1 unless a later Add or
            // AddTier fills them.
            AddCategory(profiles, "CarrotSeeds", "Seeds");
            AddCategory(profiles, "OnionSeeds", "Seeds");
            AddCategory(profiles, "TurnipSeeds", "Seeds");
            AddCategory(profiles, "VineberrySeeds", "Seeds");

            AddCategory(profiles, "OvenPancakeUncooked", "OvenPrep");
            AddCategory(profiles, "KaleChipsUncooked", "OvenPrep");
            AddCategory(profiles, "LoxPieUncooked", "OvenPrep");
            AddCategory(profiles, "BakedPoteitrUncooked", "OvenPrep");
            AddCategory(profiles, "VikingCupcakeUncooked", "OvenPrep");
            AddCategory(profiles, "FishAndBreadUncooked", "OvenPrep");
            AddCategory(profiles, "HoneyGlazedChickenUncooked", "OvenPrep");
            AddCategory(profiles, "MeatPlatterUncooked", "OvenPrep");
            AddCategory(profiles, "MisthareSupremeUncooked", "OvenPrep");
            AddCategory(profiles, "PiquantPieUncooked", "OvenPrep");
            AddCategory(profiles, "RoastedCrustPieUncooked", "OvenPrep");
            AddCategory(profiles, "MagicallyStuffedShroomUncooked", "OvenPrep");
            AddCategory(profiles, "BreadDough", "OvenPrep");

            AddCategory(profiles, "Barley", "VegetablesFruit");
            AddCategory(profiles, "MushroomJotunPuffs", "VegetablesFruit");
            AddCategory(profiles, "Kale", "VegetablesFruit");
            AddCategory(profiles, "Lingonberry", "VegetablesFruit");
            AddCategory(profiles, "MushroomMagecap", "VegetablesFruit");
            AddCategory(profiles, "Mushroom", "VegetablesFruit");
            AddCategory(profiles, "Poteitr", "VegetablesFruit");
            AddCategory(profiles, "Thistle", "VegetablesFruit");
            AddCategory(profiles, "MushroomBzerker", "VegetablesFruit");
            AddCategory(profiles, "VoltureEgg", "VegetablesFruit");
            AddCategory(profiles, "MushroomYellow", "VegetablesFruit");

            AddCategory(profiles, "BarleyWine", "MeadPotions");

            AddCategory(profiles, "VikingCupcake", "PreparedFood");
            AddCategory(profiles, "HoneyGlazedChicken", "PreparedFood");
            AddCategory(profiles, "KaleChips", "PreparedFood");
            AddCategory(profiles, "Lingondricka", "PreparedFood");
            AddCategory(profiles, "MarinatedGreens", "PreparedFood");
            AddCategory(profiles, "MashedMeat", "PreparedFood");
            AddCategory(profiles, "MooseKebab", "PreparedFood");
            AddCategory(profiles, "MeatPlatter", "PreparedFood");
            AddCategory(profiles, "MeatballsMashedPoteitr", "PreparedFood");
            AddCategory(profiles, "MisthareSupreme", "PreparedFood");
            AddCategory(profiles, "ShocklateSmoothie", "PreparedFood");
            AddCategory(profiles, "OvenPancake", "PreparedFood");
            AddCategory(profiles, "PulledBear", "PreparedFood");
            AddCategory(profiles, "ScorchingMedley", "PreparedFood");
            AddCategory(profiles, "SeekerAspic", "PreparedFood");
            AddCategory(profiles, "SizzlingBerryBroth", "PreparedFood");
            AddCategory(profiles, "SmokedFish", "PreparedFood");
            AddCategory(profiles, "SmokedMooseMeat", "PreparedFood");
            AddCategory(profiles, "SpicyMarmalade", "PreparedFood");
            AddCategory(profiles, "MagicallyStuffedShroom", "PreparedFood");
            AddCategory(profiles, "FeastMeadows", "PreparedFood");
            AddCategory(profiles, "FeastMeadows_Material", "PreparedFood");
            AddCategory(profiles, "FeastBlackforest_Material", "PreparedFood");
            AddCategory(profiles, "FeastSwamps_Material", "PreparedFood");
            AddCategory(profiles, "FeastMountains_Material", "PreparedFood");
            AddCategory(profiles, "FeastPlains_Material", "PreparedFood");
            AddCategory(profiles, "FeastMistlands_Material", "PreparedFood");
            AddCategory(profiles, "FeastAshlands_Material", "PreparedFood");
            AddCategory(profiles, "FeastDeepNorth_Material", "PreparedFood");
            AddCategory(profiles, "FeastOceans_Material", "PreparedFood");

            AddCategory(profiles, "Fish4_cave", "RawMeat");
            AddCategory(profiles, "Fish5", "RawMeat");
            AddCategory(profiles, "Fish3", "RawMeat");

            AddCategory(profiles, "MeadBaseTamer", "MeadBase");
            AddCategory(profiles, "MeadBaseBugRepellent", "MeadBase");
            AddCategory(profiles, "MeadBaseBzerker", "MeadBase");
            AddCategory(profiles, "MeadBaseFrostResist", "MeadBase");
            AddCategory(profiles, "MeadBaseLightFoot", "MeadBase");
            AddCategory(profiles, "MeadBaseEitrLingering", "MeadBase");
            AddCategory(profiles, "MeadBaseHealthLingering", "MeadBase");
            AddCategory(profiles, "MeadBaseStaminaLingering", "MeadBase");
            AddCategory(profiles, "MeadBaseHealthMajor", "MeadBase");
            AddCategory(profiles, "MeadBaseHealthMedium", "MeadBase");
            AddCategory(profiles, "MeadBaseStaminaMedium", "MeadBase");
            AddCategory(profiles, "MeadBaseEitrMinor", "MeadBase");
            AddCategory(profiles, "MeadBaseHealthMinor", "MeadBase");
            AddCategory(profiles, "MeadBaseStaminaMinor", "MeadBase");
            AddCategory(profiles, "MeadBasePoisonResist", "MeadBase");
            AddCategory(profiles, "MeadBaseHasty", "MeadBase");
            AddCategory(profiles, "MeadBaseTasty", "MeadBase");
            AddCategory(profiles, "MeadBaseStrength", "MeadBase");
            AddCategory(profiles, "MeadBaseSwimmer", "MeadBase");

            AddCategories(profiles, new[]
            {
                "Acorn", "BeechSeeds", "BirchSeeds", "FirCone", "VineGreenSeeds",
                "KaleSeeds", "OatSeeds", "PineCone", "PoteitrSeeds", "FirConeFrost"
            }, "Seeds");

            // Several of these names, such as "AsksvinMeat", reappear in AddTier below, which
            // keeps RawMeat and adds tier and order.
            AddCategories(profiles, new[]
            {
                "AsksvinMeat", "BjornMeat", "MooseMeat", "VoltureMeat",
                "FishAnglerRaw", "FishRaw", "SealBlubber"
            }, "RawMeat");

            AddCategories(profiles, new[]
            {
                "Bloodbag", "GiantBloodSack", "Entrails", "CuredSquirrelHamstring",
                "FragrantBundle", "FreshSeaweed", "PungentPebbles", "SpiceAshlands",
                "SpicePlains", "SpiceMistlands", "SpiceMountains", "SpiceOceans",
                "SpiceDeepNorth", "SpiceForests"
            }, "FoodIngredients");

            // Gold gets only its category here; a later Add with the same category supplies family
            // 0, tier 7 and order 0.
            AddCategory(profiles, "Gold", "RefinedMetals");
            AddCategory(profiles, "Catapult_Ammo_BloodGold", "Ammo");
            AddCategory(profiles, "Catapult_ammo", "Ammo");
            AddCategory(profiles, "BombSiege", "Ammo");

            AddCategories(profiles, new[]
            {
                "AsksvinCarrionNeck", "AsksvinCarrionPelvic", "AsksvinCarrionRibcage", "AsksvinCarrionSkull",
                "CandleWick", "JuteBlue", "JuteRed", "DvergrNeedle", "CharredCogwheel", "CeramicPlate",
                "MechanicalSpring", "ShieldCore", "Pot_Shard_Green", "SailTrim_GangwayKit"
            }, "BuildingCrafting");

            AddCategories(profiles, new[]
            {
                "BellFragment", "CrownJewel", "DyrnwynBladeFragment", "DyrnwynHiltFragment", "DyrnwynTipFragment",
                "FrostCore", "OrbFrostFire", "OrbThunderBlood", "HardAntler", "FaderDrop", "QueenDrop", "MemorialCoal",
                "MoltenCore", "FrozenKingDrop", "DvergrKeyFragment", "HildirKey_forestcrypt", "AxeHead1", "AxeHead2",
                "DragonEgg", "FaderEmber"
            }, "RareMaterials");

            AddCategories(profiles, new[]
            {
                "Upgrader0Weapon", "Upgrader0Armor", "Upgrader1Weapon", "Upgrader1Armor", "Upgrader2Weapon", "Upgrader2Armor",
                "Upgrader3Weapon", "Upgrader3Armor", "Upgrader4Weapon", "Upgrader4Armor", "Upgrader5Weapon", "Upgrader5Armor",
                "Upgrader6Weapon", "Upgrader6Armor", "Upgrader7Weapon", "Upgrader7Armor"
            }, "RareMaterials");

            AddCategories(profiles, new[]
            {
                "FireworksRocket_White", "FireworksRocket_Blue", "FireworksRocket_Cyan", "FireworksRocket_Green",
                "FireworksRocket_Purple", "FireworksRocket_Red", "FireworksRocket_Yellow"
            }, "Misc");

            AddCategories(profiles, new[]
            {
                "AncientSeed", "GoblinTotem", "chest_hildir1", "chest_hildir2", "chest_hildir3", "HildirKey_plainsfortress",
                "HildirKey_mountaincave", "BloodGoldKey", "HatefulBlood", "DvergrKey", "CryptKey", "YagluthDrop"
            }, "RareMaterials");

            AddCategories(profiles, new[]
            {
                "SaddleAsksvin", "SaddleLox", "SaddleMoose", "TrinketBlackDamageHealth", "TrinketBlackStamina",
                "TrinketIronHealth", "TrinketBloodGoldHealth", "TrinketIronStamina", "TrinketCarapaceEitr",
                "TrinketScaleStaminaDamage", "TrinketBloodGoldStamina"
            }, "UtilityGear");

            AddCategory(profiles, "BarrelRings", "BuildingCrafting");

            // The numbers after the category are family rank, progression tier and order within
            // tier, so Fish2 sorts right after Fish1 at tier 0. The fish are split between
            // FoodIngredients and RawMeat, and each sorts by these numbers only when the sorter
            // assigns the same category.
            Add(profiles, "Fish1", "FoodIngredients", 0, 0, 0);
            Add(profiles, "Fish2", "FoodIngredients", 0, 0, 1);
            Add(profiles, "Fish5", "RawMeat", 0, 1, 0);
            Add(profiles, "Fish6", "FoodIngredients", 0, 2, 0);
            Add(profiles, "Fish4_cave", "RawMeat", 0, 3, 0);
            Add(profiles, "Fish7", "FoodIngredients", 0, 4, 0);
            Add(profiles, "Fish3", "RawMeat", 0, 4, 1);
            Add(profiles, "Fish8", "FoodIngredients", 0, 4, 2);
            Add(profiles, "Fish9", "FoodIngredients", 0, 5, 0);
            Add(profiles, "Fish12", "FoodIngredients", 0, 5, 1);
            Add(profiles, "Fish11", "FoodIngredients", 0, 6, 0);
            Add(profiles, "Fish10", "FoodIngredients", 0, 7, 0);

            // AddTier numbers names by position with family 0, so RawMeat gets order 0, DeerMeat 1
            // and NeckTail 2, all at tier 0.
            AddTier(profiles, new[] { "RawMeat", "DeerMeat", "NeckTail" }, "RawMeat", 0);
            AddTier(profiles, new[] { "SerpentMeat" }, "RawMeat", 2);
            AddTier(profiles, new[] { "WolfMeat" }, "RawMeat", 3);
            AddTier(profiles, new[] { "LoxMeat" }, "RawMeat", 4);
            AddTier(profiles, new[] { "ChickenMeat", "HareMeat", "BugMeat" }, "RawMeat", 5);
            AddTier(profiles, new[] { "AsksvinMeat", "BoneMawSerpentMeat", "VoltureMeat" }, "RawMeat", 6);
            AddTier(profiles, new[] { "BjornMeat", "MooseMeat", "SealBlubber" }, "RawMeat", 7);

            // Mushroom was first set by AddCategory; this call keeps VegetablesFruit and sets tier
            // 0 with order 1, after Raspberry.
            AddTier(profiles, new[] { "Raspberry", "Mushroom" }, "VegetablesFruit", 0);
            AddTier(profiles, new[] { "Blueberries", "Carrot", "Thistle", "MushroomYellow" }, "VegetablesFruit", 1);
            AddTier(profiles, new[] { "Turnip" }, "VegetablesFruit", 2);
            AddTier(profiles, new[] { "Onion" }, "VegetablesFruit", 3);
            AddTier(profiles, new[] { "Cloudberry", "Barley" }, "VegetablesFruit", 4);
            AddTier(profiles, new[] { "MushroomJotunPuffs", "MushroomMagecap" }, "VegetablesFruit", 5);
            AddTier(profiles, new[] { "Fiddleheadfern", "Vineberry", "VoltureEgg" }, "VegetablesFruit", 6);
            AddTier(profiles, new[] { "Kale", "Lingonberry", "Poteitr", "MushroomBzerker" }, "VegetablesFruit", 7);

            AddTier(profiles, new[] { "CookedMeat", "CookedDeerMeat", "NeckTailGrilled" }, "CookedMeat", 0);
            AddTier(profiles, new[] { "SerpentMeatCooked" }, "CookedMeat", 2);
            AddTier(profiles, new[] { "CookedWolfMeat" }, "CookedMeat", 3);
            AddTier(profiles, new[] { "CookedLoxMeat" }, "CookedMeat", 4);
            AddTier(profiles, new[] { "CookedChickenMeat", "CookedHareMeat", "CookedBugMeat", "CookedEgg" }, "CookedMeat", 5);
            AddTier(profiles, new[] { "CookedAsksvinMeat", "CookedBoneMawSerpentMeat", "CookedVoltureMeat" }, "CookedMeat", 6);
            AddTier(profiles, new[] { "CookedBjornMeat", "CookedMooseMeat", "CookedSealBlubber" }, "CookedMeat", 7);

            AddTier(profiles, new[] { "FeastMeadows" }, "PreparedFood", 0);
            AddTier(profiles, new[] { "DeerStew", "MinceMeatSauce", "PulledBear", "CarrotSoup", "QueensJam", "FeastBlackforest" }, "PreparedFood", 1);
            AddTier(profiles, new[] { "SerpentStew", "Sausages", "BlackSoup", "TurnipStew", "ShocklateSmoothie", "FeastSwamps" }, "PreparedFood", 2);
            AddTier(profiles, new[] { "WolfMeatSkewer", "WolfJerky", "Eyescream", "OnionSoup", "FeastMountains" }, "PreparedFood", 3);
            AddTier(profiles, new[] { "LoxPie", "FishWraps", "BloodPudding", "Bread", "FeastPlains" }, "PreparedFood", 4);
            AddTier(profiles, new[] { "MisthareSupreme", "MeatPlatter", "HoneyGlazedChicken", "MushroomOmelette", "Salad",
                "SeekerAspic", "YggdrasilPorridge", "MagicallyStuffedShroom", "FeastMistlands" }, "PreparedFood", 5);
            AddTier(profiles, new[] { "PiquantPie", "MashedMeat", "FierySvinstew", "RoastedCrustPie", "ScorchingMedley",
                "SpicyMarmalade", "MarinatedGreens", "SparklingShroomshake", "SizzlingBerryBroth", "FeastAshlands" }, "PreparedFood", 6);
            AddTier(profiles, new[] { "FishSoup", "SealSoup", "OatmealLingonberryJam", "VikingCupcake", "KaleChips", "Lingondricka",
                "MooseKebab", "MeatballsMashedPoteitr", "OvenPancake", "SmokedFish", "SmokedMooseMeat", "FeastDeepNorth" }, "PreparedFood", 7);

            // Each AddTier call restarts the order at 0, so BreadDough and
            // HoneyGlazedChickenUncooked both get order 0 in their tiers.
            AddTier(profiles, new[] { "BreadDough", "LoxPieUncooked" }, "OvenPrep", 4);
            AddTier(profiles, new[] { "HoneyGlazedChickenUncooked", "MeatPlatterUncooked", "MisthareSupremeUncooked", "MagicallyStuffedShroomUncooked" }, "OvenPrep", 5);
            AddTier(profiles, new[] { "PiquantPieUncooked", "RoastedCrustPieUncooked" }, "OvenPrep", 6);
            AddTier(profiles, new[] { "OvenPancakeUncooked", "KaleChipsUncooked", "BakedPoteitrUncooked", "VikingCupcakeUncooked", "FishAndBreadUncooked" }, "OvenPrep", 7);

            AddCategories(profiles, new[]
            {
                "MoldArmorGoldChest", "MoldArmormediumChest", "MoldStaffOrbofAhri", "MoldArmorMageHelmet", "MoldArmorGoldHelmet",
                "MoldArmorMediumHelmet", "MoldKeys", "MoldStaffthunderblood", "MoldAtgeir", "MoldAxe", "MoldBow", "MoldShieldBuckler",
                "MoldCrossbow", "MoldKnife", "MoldAxe2H", "MoldShieldTower", "MoldSword2H", "MoldFistweapon", "MoldMace",
                "MoldShieldRound", "MoldMace2H", "MoldSpear", "MoldSword", "MoldStafffrostorbs", "MoldArmorMageChest",
                "MoldStaffspiritcaller", "MoldArmorMageLegs", "MoldArmorGoldLegs", "MoldArmorMediumLegs"
            }, "MouldsCasts");

            AddCategories(profiles, new[]
            {
                "ArmorGoldHeavyChestUncooked", "ArmorGoldMediumChestUncooked", "StaffOrbofAhriUncooked",
                "ArmorGoldMageHelmetUncooked", "ArmorGoldHeavyHelmetUncooked", "ArmorGoldMediumHelmetUncooked",
                "KeysGoldUncooked", "StaffThunderbloodUncooked", "AtgeirGoldUncooked", "AxeGoldUncooked", "BowGoldUncooked",
                "ShieldBucklerGoldUncooked", "CrossbowGoldUncooked", "KnifeGoldUncooked", "BattleaxeGoldUncooked",
                "ShieldTowerGoldUncooked", "THSwordGoldUncooked", "FistGoldUncooked", "MaceGoldUncooked", "ShieldRoundGoldUncooked",
                "SledgeGoldUncooked", "SpearGoldUncooked", "SwordGoldUncooked", "StaffFrostOrbsUncooked", "ArmorGoldMageChestUncooked",
                "StaffSpiritCallerUncooked", "ArmorGoldMageLegsUncooked", "ArmorGoldHeavyLegsUncooked", "ArmorGoldMediumLegsUncooked"
            }, "MouldsCasts");

            AddCategories(profiles, new[]
            {
                "VegvisirShard_Bonemass", "Larva", "MoldSmallParts", "Pot_Shard_Red", "LastBossGate_RuneTile",
                "GenericMoldUncooked", "SmallPartsGoldUncooked", "HealthUpgrade_Bonemass", "HealthUpgrade_GDKing",
                "StaminaUpgrade_Greydwarf", "StaminaUpgrade_Troll", "StaminaUpgrade_Wraith"
            }, "Misc");

            // Families 0 and 1 here line up with the "Wood" and "StoneMasonry" labels in
            // GetFamilyLabel.
            Add(profiles, "Wood", "BuildingCrafting", 0, 0, 0);
            Add(profiles, "RoundLog", "BuildingCrafting", 0, 1, 0);
            Add(profiles, "FineWood", "BuildingCrafting", 0, 1, 1);
            Add(profiles, "ElderBark", "BuildingCrafting", 0, 2, 0);
            Add(profiles, "YggdrasilWood", "BuildingCrafting", 0, 5, 0);
            Add(profiles, "Blackwood", "BuildingCrafting", 0, 6, 0);
            Add(profiles, "Frostwood", "BuildingCrafting", 0, 7, 0);
            Add(profiles, "Stone", "BuildingCrafting", 1, 0, 0);
            Add(profiles, "StoneRock", "BuildingCrafting", 1, 0, 1);
            Add(profiles, "BlackMarble", "BuildingCrafting", 1, 5, 0);
            Add(profiles, "Grausten", "BuildingCrafting", 1, 6, 0);
            Add(profiles, "SulfurStone", "BuildingCrafting", 1, 6, 1);

            // These share family 0, the "OreScrap" label, and the order within a tier separates
            // pairs such as CopperOre and TinOre. Only the numbers matter for sorting, not
            // statement order, so BronzeScrap at tier 6 sorts after IronScrap at tier 2 although
            // it is listed first.
            Add(profiles, "CopperOre", "RawMaterials", 0, 1, 0);
            Add(profiles, "TinOre", "RawMaterials", 0, 1, 1);
            Add(profiles, "BronzeScrap", "RawMaterials", 0, 6, 0);
            Add(profiles, "IronScrap", "RawMaterials", 0, 2, 0);
            Add(profiles, "IronOre", "RawMaterials", 0, 2, 1);
            Add(profiles, "SilverOre", "RawMaterials", 0, 3, 0);
            Add(profiles, "BlackMetalScrap", "RawMaterials", 0, 4, 0);
            Add(profiles, "CopperScrap", "RawMaterials", 0, 7, 1);
            Add(profiles, "FlametalOreNew", "RawMaterials", 0, 6, 0);
            Add(profiles, "FlametalOre", "RawMaterials", 0, 6, 1);
            Add(profiles, "GoldOre", "RawMaterials", 0, 7, 0);

            // Refined metals use the same tier numbers as ores in RawMaterials, so for example
            // Iron and IronOre both sit at tier 2.
            Add(profiles, "Copper", "RefinedMetals", 0, 1, 0);
            Add(profiles, "Tin", "RefinedMetals", 0, 1, 1);
            Add(profiles, "Bronze", "RefinedMetals", 0, 1, 2);
            Add(profiles, "Iron", "RefinedMetals", 0, 2, 0);
            Add(profiles, "Silver", "RefinedMetals", 0, 3, 0);
            Add(profiles, "BlackMetal", "RefinedMetals", 0, 4, 0);
            Add(profiles, "FlametalNew", "RefinedMetals", 0, 6, 0);
            Add(profiles, "Flametal", "RefinedMetals", 0, 6, 1);
            Add(profiles, "Gold", "RefinedMetals", 0, 7, 0);

            // Leatherstraps ends tier 7 at order 3, after BjornHide, SealHide and MooseHide.
            Add(profiles, "LeatherScraps", "HidesLeather", 0, 0, 0);
            Add(profiles, "DeerHide", "HidesLeather", 0, 0, 1);
            Add(profiles, "TrollHide", "HidesLeather", 0, 1, 0);
            Add(profiles, "WolfPelt", "HidesLeather", 0, 3, 0);
            Add(profiles, "LoxPelt", "HidesLeather", 0, 4, 0);
            Add(profiles, "ScaleHide", "HidesLeather", 0, 5, 0);
            Add(profiles, "AskHide", "HidesLeather", 0, 6, 0);
            Add(profiles, "BjornHide", "HidesLeather", 0, 7, 0);
            Add(profiles, "SealHide", "HidesLeather", 0, 7, 1);
            Add(profiles, "MooseHide", "HidesLeather", 0, 7, 2);
            Add(profiles, "Leatherstraps", "HidesLeather", 0, 7, 3);

            return profiles;
        }

        /// <summary>
        /// Adds each name with family 0 and the given tier, numbering OrderWithinTier 0, 1, 2 in
        /// enumeration order, so the array order sets the in-tier sort.
        /// </summary>
        private static void AddTier(Dictionary<string, ExactProfile> map, IEnumerable<string> prefabs,
            string category, int progressionTier)
        {
            int i = 0;
            foreach (string prefab in prefabs)
                Add(map, prefab, category, 0, progressionTier, i++);
        }

        /// <summary>
        /// Category-only entries for a batch of names; ranks already stored for a name are kept.
        /// </summary>
        private static void AddCategories(Dictionary<string, ExactProfile> map,
            IEnumerable<string> prefabs, string category)
        {
            foreach (string prefab in prefabs)
                AddCategory(map, prefab, category);
        }

        /// <summary>
        /// For an existing entry only the category is replaced. Called after Add, this keeps the
        /// ranks, but GetOrderProfile uses them only while the sorter's category matches the new
        /// one.
        /// </summary>
        private static void AddCategory(Dictionary<string, ExactProfile> map,
            string prefab, string category)
        {
            if (map.TryGetValue(prefab, out ExactProfile profile))
                profile.Category = category;
            else
                map[prefab] = new ExactProfile { Category = category };
        }

        /// <summary>
        /// Creates the entry if needed and overwrites all four fields, so whichever Add or AddTier
        /// runs last for a name decides its values.
        /// </summary>
        private static void Add(Dictionary<string, ExactProfile> map,
            string prefab, string category, int familyRank,
            int progressionTier, int orderWithinTier)
        {
            if (!map.TryGetValue(prefab, out ExactProfile profile))
            {
                profile = new ExactProfile();
                map[prefab] = profile;
            }

            profile.Category = category;
            profile.FamilyRank = familyRank;
            profile.ProgressionTier = progressionTier;
            profile.OrderWithinTier = orderWithinTier;
        }

        /// <summary>
        /// Fallback family rank from substrings of the normalized key; the first matching test
        /// wins. In BuildingCrafting the gem test runs before the stone test because "bloodstone"
        /// contains "stone" and would otherwise get 1. Names matching nothing get 8, which labels
        /// as "General" and sorts after the known families.
        /// </summary>
        private static int GuessFamilyRank(string category, string key)
        {
            switch (category ?? "")
            {
                case "RawMaterials":
                    // A key containing both "ore" and "bone" gets 0, because the ore test runs
                    // first.
                    if (ContainsAny(key, "ore", "scrap", "petrifiedtissue")) return 0;
                    if (ContainsAny(key, "thread", "flax", "feather", "guck", "sap", "root", "ice", "branch", "coal")) return 1;
                    if (ContainsAny(key, "bone", "fang", "tooth", "claw", "sinew", "heart", "scale", "mandible", "bladder", "hair", "paw", "ribcage", "skull")) return 2;
                    return 3;
                case "RefinedMetals":
                case "HidesLeather":
                case "MouldsCasts":
                case "UtilityGear":
                    return 0;
                case "BuildingCrafting":
                    if (ContainsAny(key, "wood", "roundlog", "log")) return 0;
                    if (ContainsAny(key, "gemstone", "bloodstone", "iolite", "jade", "draumyx", "grimvarn", "solryth", "veydris")) return 4;
                    if (ContainsAny(key, "stone", "rock", "marble", "grausten")) return 1;
                    if (ContainsAny(key, "nail", "cogwheel", "spring", "plate", "shieldcore", "candlewick", "extractor", "gangway")) return 2;
                    if (ContainsAny(key, "jute", "resin", "tar")) return 3;
                    return 8;
                // Seeds and every unlisted category share family 0, leaving tier and name to order
                // them.
                case "Seeds":
                    return 0;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Tests the highest tier first and returns on the first hit, so a key matching several
        /// lists gets the highest one: "frostwood" contains "frost" (tier 3) and "wood" (tier 0)
        /// but returns 7. Short terms also match inside longer words. Keys with no known term get
        /// 50.
        /// </summary>
        private static int GuessProgressionTier(string key)
        {
            if (ContainsAny(key, "bloodgold", "goldore", "petrified", "frostcore", "frostfire", "thunderblood", "timberwood",
                "frostwood", "norn", "moose", "seal", "oat", "kale", "writhan", "elaking", "deadpulp", "liquidfrost",
                "frozenbranch", "mold", "mould", "golduncooked", "bjorn", "bearmeat", "bearhide", "lingon", "poteitr")) return 7;
            if (ContainsAny(key, "flametal", "ashwood", "blackwood", "grausten", "asksvin", "charred", "morgen", "volture",
                "vineberry", "fiddlehead", "sulfur", "ceramic", "dyrnwyn", "scorching", "piquant", "roastedcrust")) return 6;
            if (ContainsAny(key, "yggdrasil", "blackmarble", "carapace", "mandible", "eitr", "softtissue", "sap", "bilebag",
                "jotun", "magecap", "royaljelly", "seeker", "misthare", "chicken", "honeyglazed", "puff")) return 5;
            if (ContainsAny(key, "blackmetal", "lox", "barley", "flax", "linen", "cloudberry", "tar", "needle", "fuling", "bloodpudding")) return 4;
            if (ContainsAny(key, "silver", "obsidian", "wolf", "fenris", "freeze", "crystal", "onion", "dragon", "moder", "frost")) return 3;
            if (ContainsAny(key, "iron", "ancientbark", "elderbark", "guck", "entrails", "bloodbag", "ooze", "root", "turnip", "chain", "withered", "bonemass")) return 2;
            if (ContainsAny(key, "corewood", "roundlog", "finewood", "copper", "tin", "bronze", "troll", "carrot", "blueberry",
                "greydwarf", "surtling", "queenbee", "thistle", "mushroomyellow")) return 1;
            if (ContainsAny(key, "wood", "stone", "flint", "leather", "deer", "boar", "raspberry", "neck", "honey", "dandelion", "mushroom", "eikthyr", "beech")) return 0;
            return 50;
        }

        /// <summary>
        /// Prefers the prefab name, then the shared name, then empty; the result is compared
        /// ordinally as the final sort key.
        /// </summary>
        private static string GetStableKey(ItemDrop.ItemData item)
        {
            if (item == null) return "";
            if (item.m_dropPrefab != null && !string.IsNullOrEmpty(item.m_dropPrefab.name))
                return item.m_dropPrefab.name;
            if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
                return item.m_shared.m_name;
            return "";
        }

        /// <summary>
        /// Joins the prefab and shared names and normalizes them, so a term may match in either
        /// name. The separating space is stripped, so a term can also match across the join; prefab
        /// "Fish4_cave" with shared name "Cave Fish" would become "fish4cavecavefish".
        /// </summary>
        private static string GetClassificationKey(ItemDrop.ItemData item)
        {
            var prefab = item == null || item.m_dropPrefab == null ? "" : item.m_dropPrefab.name ?? "";
            var shared = item == null || item.m_shared == null ? "" : item.m_shared.m_name ?? "";
            return NormalizeKey(prefab + " " + shared);
        }

        /// <summary>
        /// Keeps letters and digits, lowercased with invariant culture, and drops spaces,
        /// underscores and other symbols, so "Fish4_cave" becomes "fish4cave". The buffer is sized
        /// to the input length, the most the output can use.
        /// </summary>
        private static string NormalizeKey(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var buffer = new char[value.Length];
            int count = 0;
            foreach (char c in value)
            {
                if (!char.IsLetterOrDigit(c)) continue;
                buffer[count++] = char.ToLowerInvariant(c);
            }
            return new string(buffer, 0, count);
        }

        /// <summary>
        /// Each term is normalized the same way as the key before an ordinal substring test, so
        /// matching ignores case and punctuation on both sides. Empty terms are skipped, and an
        /// empty or null value never matches.
        /// </summary>
        private static bool ContainsAny(string value, params string[] terms)
        {
            if (string.IsNullOrEmpty(value) || terms == null) return false;
            foreach (var term in terms)
            {
                if (!string.IsNullOrEmpty(term) &&
                    value.IndexOf(NormalizeKey(term), StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
