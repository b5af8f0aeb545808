/*
 * Plugin entry point that wires ChestLink into the game and holds its configuration. On Awake it
 * publishes the instance and logger, binds every config entry in Settings, initializes the
 * compatibility, transaction, item-export and shared-chest logging parts, and applies Harmony
 * patches last. On OnDestroy it ends any open storage session before removing those patches.
 * Settings.Init reads ChestLinkPlugin.Instance.Config, so it only works once Instance has been
 * assigned.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;
using ChestLink.Compatibility;
using ChestLink.Networking;
using ChestLink.Debug;
using ChestLink.Storage;

namespace ChestLink
{
    /// <summary>
    /// BepInEx refuses to load this plugin without Jotunn, and loads it after the multi-user chest
    /// mod when that mod is installed. Jotunn's network attribute requires every peer to run this
    /// mod, with versions matching down to the patch number.
    /// </summary>
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(MultiUserChestCompat.PluginGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    public sealed class ChestLinkPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// ZDO data key names kept as shared constants so every reader and writer uses the
        /// identical string.
        /// </summary>
        internal const string MucIgnoreZdoKey = "MUC_Ignore";
        internal const string ExcludeZdoKey = "ChestLink_Exclude";
        /// <summary>
        /// Instance and Log stay null until Awake assigns them, so any static access before Awake
        /// fails.
        /// </summary>
        internal static ChestLinkPlugin Instance { get; private set; } = null!;
        internal static BepInEx.Logging.ManualLogSource Log { get; private set; } = null!;
        private Harmony _harmony = null!;

        private void Awake()
        {
            // Instance must be set before Settings.Init, because Init binds each entry through
            // Instance.Config.
            Instance = this;
            Log = Logger;
            Settings.Init();
            MultiUserChestCompat.Refresh();
            ChestLinkTransactions.Initialize();
            ItemClassificationExporter.Initialize();
            SharedChests.Log.Init(Log);
            // Patching comes after all initialization, so by the time any patched method runs, the
            // settings, logger and subsystems are already assigned.
            _harmony = new Harmony(MyPluginInfo.PLUGIN_GUID);
            _harmony.PatchAll();
            Log.LogInfo($"ChestLink 1.0.0 loaded. owner-request backend={SharedTransfers.Backend}; bulk coordinator=TransactionsV9; build=release-1.0.0.");
        }

        private void OnDestroy()
        {
            // The open session is ended while the patches are still active, and only then are they
            // removed.
            StorageSessionManager.End("plugin destroyed");
            // The null-conditional covers an Awake that threw before the Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
        }
    }

    /// <summary>
    /// Static holder for every config entry. Each property is null until Init runs, and Init is
    /// called once from ChestLinkPlugin.Awake.
    /// </summary>
    internal static class Settings
    {
        internal static ConfigEntry<bool> Enabled { get; private set; } = null!;
        internal static ConfigEntry<float> DiscoveryRadius { get; private set; } = null!;
        internal static ConfigEntry<int> MaxContainers { get; private set; } = null!;
        internal static ConfigEntry<int> MaxCombinedSlots { get; private set; } = null!;
        internal static ConfigEntry<bool> PreferSameBuilding { get; private set; } = null!;
        internal static ConfigEntry<float> StructureJoinTolerance { get; private set; } = null!;
        internal static ConfigEntry<float> ChestFloorAttachHeight { get; private set; } = null!;
        internal static ConfigEntry<float> ChestStructureAttachDistance { get; private set; } = null!;
        internal static ConfigEntry<bool> RequireSameBuildingRoof { get; private set; } = null!;
        internal static ConfigEntry<float> BuildingRoofSearchHeight { get; private set; } = null!;
        internal static ConfigEntry<bool> ShowContainerDividers { get; private set; } = null!;
        internal static ConfigEntry<bool> ShowChestLabels { get; private set; } = null!;
        internal static ConfigEntry<bool> ColorCodeChestBorders { get; private set; } = null!;
        internal static ConfigEntry<float> ChestBorderThickness { get; private set; } = null!;
        internal static ConfigEntry<float> FavoriteBorderOpacity { get; private set; } = null!;
        internal static ConfigEntry<float> ScrollRowsPerTick { get; private set; } = null!;
        internal static ConfigEntry<string> StorageSortCategoryOrder { get; private set; } = null!;
        internal static ConfigEntry<bool> DebugLogging { get; private set; } = null!;

        internal static void Init()
        {
            // Config.Bind returns the value already stored in the config file when one exists.
            // Otherwise it records the default given here.
            Enabled = ChestLinkPlugin.Instance.Config.Bind("General", "Enabled", true,
                "Enable ChestLink.");
            // AcceptableValueRange limits the radius to between 1 and 100 meters. The description
            // says same-building detection overrides this radius whenever the anchor chest belongs
            // to a structure.
            DiscoveryRadius = ChestLinkPlugin.Instance.Config.Bind("Discovery", "Radius", 30f,
                new ConfigDescription("Fallback radius in meters around the chest you opened. Same-building detection takes priority when the opened chest can be assigned to a structure.", new AcceptableValueRange<float>(1f, 100f)));
            // A value of 0 means no limit, per the description. The range allows up to 512
            // containers, against a default of 64.
            MaxContainers = ChestLinkPlugin.Instance.Config.Bind("Discovery", "MaxContainers", 64,
                new ConfigDescription("Maximum linked containers in one session. 0 = unlimited.", new AcceptableValueRange<int>(0, 512)));
            // This counts real chest slots across all linked containers. The default is 1000, and
            // 0 removes the cap.
            MaxCombinedSlots = ChestLinkPlugin.Instance.Config.Bind("Discovery", "MaxCombinedSlots", 1000,
                new ConfigDescription("Maximum real physical chest slots exposed by one linked-storage session. 0 = unlimited.", new AcceptableValueRange<int>(0, 10000)));
            PreferSameBuilding = ChestLinkPlugin.Instance.Config.Bind("Discovery", "PreferSameBuilding", true,
                "Prefer containers attached to the same physically connected structure as the opened chest. If the anchor cannot be assigned to a structure, ChestLink falls back to Radius.");
            // This is the largest gap between build-piece bounds that still counts as connected.
            // With the default of 0.35, two pieces 0.3 m apart join one structure, while pieces
            // 0.4 m apart do not.
            StructureJoinTolerance = ChestLinkPlugin.Instance.Config.Bind("Discovery", "StructureJoinTolerance", 0.35f,
                new ConfigDescription("Maximum gap in meters between structural build-piece bounds for them to count as physically connected to the same building.", new AcceptableValueRange<float>(0.05f, 1.5f)));
            ChestFloorAttachHeight = ChestLinkPlugin.Instance.Config.Bind("Discovery", "ChestFloorAttachHeight", 1.25f,
                new ConfigDescription("Maximum vertical distance in meters from the bottom of a chest to a structural floor directly beneath it when assigning the chest to a building.", new AcceptableValueRange<float>(0.1f, 3.0f)));
            ChestStructureAttachDistance = ChestLinkPlugin.Instance.Config.Bind("Discovery", "ChestStructureAttachDistance", 0.45f,
                new ConfigDescription("Fallback distance in meters for attaching a chest to a nearby structural build piece when no floor attachment is found.", new AcceptableValueRange<float>(0.05f, 2.0f)));
            // Requiring a same-cluster Roof-tagged piece above the chest, searched up to
            // BuildingRoofSearchHeight, keeps chests that only touch an outside wall or floor out
            // of the building.
            RequireSameBuildingRoof = ChestLinkPlugin.Instance.Config.Bind("Discovery", "RequireSameBuildingRoof", true,
                "When same-building discovery is active, require the chest to have a Roof-tagged piece from the same structural cluster above it. This prevents outdoor chests next to a wall/floor from joining the building.");
            BuildingRoofSearchHeight = ChestLinkPlugin.Instance.Config.Bind("Discovery", "BuildingRoofSearchHeight", 15f,
                new ConfigDescription("Maximum vertical distance in meters above a chest to search for a same-cluster Roof piece.", new AcceptableValueRange<float>(2f, 30f)));
            ShowContainerDividers = ChestLinkPlugin.Instance.Config.Bind("UI", "ShowContainerDividers", true,
                "Show a subtle divider between physical source chests in the future linked-storage grid.");
            ShowChestLabels = ChestLinkPlugin.Instance.Config.Bind("UI", "ShowChestLabels", false,
                "Show a very small chest-name tag on the first visible slot of each physical chest group.");
            ColorCodeChestBorders = ChestLinkPlugin.Instance.Config.Bind("UI", "ColorCodeChestBorders", true,
                "Color physical-chest group borders by vanilla chest material/tier. Unknown or modded containers use the nearest vanilla slot-capacity tier.");
            ChestBorderThickness = ChestLinkPlugin.Instance.Config.Bind("UI", "ChestBorderThickness", 2f,
                new ConfigDescription("Thickness of the subtle border drawn around physical chest slot groups.", new AcceptableValueRange<float>(1f, 5f)));
            FavoriteBorderOpacity = ChestLinkPlugin.Instance.Config.Bind("UI", "FavoriteBorderOpacity", 0.30f,
                new ConfigDescription("Opacity of the dashed ITEM/SLOT favorite border. 0.30 is intentionally subtle.",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            // The value is a float from 1 to 5, so fractional values such as 1.5 rows per notch
            // are accepted.
            ScrollRowsPerTick = ChestLinkPlugin.Instance.Config.Bind("UI", "ScrollRowsPerTick", 1f,
                new ConfigDescription("How many linked-storage rows one mouse-wheel notch moves. 1 = exactly one row per notch.",
                    new AcceptableValueRange<float>(1f, 5f)));
            // The value is a comma-separated priority list of 23 category names, and earlier names
            // sort first.
            StorageSortCategoryOrder = ChestLinkPlugin.Instance.Config.Bind("Sorting", "CategoryOrder",
                "RawMeat,VegetablesFruit,CookedMeat,PreparedFood,OvenPrep,FoodIngredients,MeadBase,MeadPotions,Weapons,Armor,Ammo,Tools,UtilityGear,BuildingCrafting,RawMaterials,RefinedMetals,HidesLeather,Seeds,RareMaterials,MouldsCasts,Valuables,Trophies,Misc",
                "Physical SORT category priority. Manual item overrides live in ChestLink.SortOverrides.cfg beside the main config and always win over automatic classification.");
            if (StorageSortCategoryOrder.Value == "FoodMead,Ammo,Weapons,Armor,Tools,Materials,BuildingCrafting,Valuables,Trophies,Misc") StorageSortCategoryOrder.Value = "RawMeat,VegetablesFruit,CookedMeat,PreparedFood,OvenPrep,FoodIngredients,MeadBase,MeadPotions,Weapons,Armor,Ammo,Tools,UtilityGear,BuildingCrafting,RawMaterials,RefinedMetals,HidesLeather,Seeds,RareMaterials,MouldsCasts,Valuables,Trophies,Misc";
            if (StorageSortCategoryOrder.Value == "RawMeat,VegetablesFruit,CookedMeat,PreparedFood,FoodIngredients,MeadPotions,Ammo,Weapons,Armor,Tools,BuildingCrafting,RawMaterials,RefinedMetals,HidesLeather,RareMaterials,Valuables,Trophies,Misc") StorageSortCategoryOrder.Value = "RawMeat,VegetablesFruit,CookedMeat,PreparedFood,OvenPrep,FoodIngredients,MeadBase,MeadPotions,Weapons,Armor,Ammo,Tools,UtilityGear,BuildingCrafting,RawMaterials,RefinedMetals,HidesLeather,Seeds,RareMaterials,MouldsCasts,Valuables,Trophies,Misc";
            if (StorageSortCategoryOrder.Value == "RawMeat,VegetablesFruit,Seeds,CookedMeat,PreparedFood,OvenPrep,FoodIngredients,MeadBase,MeadPotions,Ammo,Weapons,Armor,Tools,BuildingCrafting,RawMaterials,RefinedMetals,HidesLeather,RareMaterials,MouldsCasts,Valuables,Trophies,Misc") StorageSortCategoryOrder.Value = "RawMeat,VegetablesFruit,CookedMeat,PreparedFood,OvenPrep,FoodIngredients,MeadBase,MeadPotions,Weapons,Armor,Ammo,Tools,UtilityGear,BuildingCrafting,RawMaterials,RefinedMetals,HidesLeather,Seeds,RareMaterials,MouldsCasts,Valuables,Trophies,Misc";
            // Failures and session readiness are logged regardless of this flag. Pending and
            // blocked warnings are rate-limited.
            DebugLogging = ChestLinkPlugin.Instance.Config.Bind("Debug", "Logging", false,
                "Log storage scans and correlated shared request registration, owner routing, quantities, replies and completion. Pending/blocked warnings are rate-limited; failures and session readiness always log.");
        }
    }
}
