/*
 * Produces diagnostic output in two independent parts. StorageDebug writes a summary of one
 * storage session to the plugin log when debug logging is enabled: one header line, one numbered
 * line per linked container, and a note about how containers were filtered.
 * ItemClassificationExporter registers a console command, and it must be initialised once before
 * that command exists. When the command runs, it reads every item prefab in ObjectDB, builds one
 * row per unique prefab with its ChestLink category and ordering data, and sorts the rows. It then
 * writes a CSV and a guide text file to the BepInEx config folder and echoes the result to the
 * terminal and the log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ChestLink.Compatibility;
using ChestLink.Storage;

namespace ChestLink.Debug;

internal static class StorageDebug
{
    /// <summary>
    /// Does nothing for a null session or when DebugLogging is off. Otherwise it logs in a fixed
    /// order: the header, then each source in the order of session.Sources, then at most one line
    /// describing the filter.
    /// </summary>
    internal static void LogSession(StorageSession session)
    {
        if (session == null || !Settings.DebugLogging.Value)
        {
            return;
        }

        // Reads "yes (version)" when the multi-user chest compatibility reports itself compatible,
        // and "no" otherwise.
        var muc = MultiUserChestCompat.Compatible
            ? "yes (" + MultiUserChestCompat.Version + ")"
            : "no";
        // BuildingResolution may be null. The fallback branch uses null-conditionals, so a null
        // resolution prints structuralPieces=0 and buildingScan=0ms instead of throwing.
        var building = session.BuildingResolution;
        // Falls back to the radius line when no cluster was resolved.
        var topology = building != null && building.HasAnchorCluster
            ? $"building=structural:{building.AnchorClusterId} " +
              $"structuralPieces={building.StructuralPieceCount} " +
              $"buildingPieces={building.AnchorClusterPieceCount} " +
              $"buildingScan={building.ResolveMilliseconds:0.###}ms"
            : $"building=radius-fallback " +
              $"structuralPieces={building?.StructuralPieceCount ?? 0} " +
              $"buildingScan={building?.ResolveMilliseconds ?? 0:0.###}ms";

        // Strips the Unity instance suffix from the anchor's name, so "Chest(Clone)" is logged as
        // "Chest".
        ChestLinkPlugin.Log.LogInfo(
            $"[SESSION {session.Id}] anchor='{session.Anchor.name.Replace("(Clone)", "").Trim()}' " +
            $"radius={Settings.DiscoveryRadius.Value:0.#}m " +
            $"containers={session.Sources.Count} " +
            $"slots={session.TotalSlots} occupied={session.OccupiedSlots} " +
            $"scan={session.ScanMilliseconds:0.###}ms MUC={muc} " + topology);

        // Numbers start at 1 and are zero-padded to two digits: the first source prints as 01 and
        // the twelfth as 12.
        var number = 1;
        foreach (var source in session.Sources)
        {
            // Without a building resolution, each source line shows cluster=-1 and roofed=False.
            ChestLinkPlugin.Log.LogInfo(
                $"  {number:00} {(source.IsAnchor ? "[ANCHOR]" : "        ")} " +
                $"'{source.DisplayName}' dist={source.Distance:0.0}m " +
                $"grid={source.Width}x{source.Height} " +
                $"slots={source.SlotCount} occupied={source.OccupiedSlots} " +
                $"owner={(source.LocalOwner ? "local" : "remote")} " +
                $"cluster={session.BuildingResolution?.GetCluster(source.Container) ?? -1} " +
                $"roofed={session.BuildingResolution?.IsRoofed(source.Container) ?? false} " +
                $"id={source.StableId}");
            number++;
        }

        // The radius-fallback note appears only when PreferSameBuilding is set. With no anchor
        // cluster and that setting off, no trailing line is written.
        if (building != null && building.HasAnchorCluster)
        {
            ChestLinkPlugin.Log.LogInfo(
                $"  Same-building filter ACTIVE: only containers attached to structural cluster " +
                $"{building.AnchorClusterId} are linked.");
        }
        else if (Settings.PreferSameBuilding.Value)
        {
            ChestLinkPlugin.Log.LogInfo(
                "  Anchor is outside a resolved building; radius fallback is OUTDOOR-ONLY and excludes indoor/roofed chests.");
        }
    }
}

internal static class ItemClassificationExporter
{
    /// <summary>
    /// Set before the command is registered, so any later Initialize call returns early and the
    /// console command is added once.
    /// </summary>
    private static bool _initialized;

    internal static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _initialized = true;
        CommandManager.Instance.AddConsoleCommand(new ExportItemsCommand());
        ChestLinkPlugin.Log.LogInfo("Item classification exporter registered: command 'chestlink_export_items'.");
    }

    /// <summary>
    /// Reached only through the console command. Without a loaded ObjectDB it reports the problem
    /// and writes no files.
    /// </summary>
    private static void Export(Terminal context)
    {
        var objectDb = ObjectDB.instance;
        if (objectDb == null || objectDb.m_items == null)
        {
            WriteTerminal(context, "ChestLink: ObjectDB is not ready yet. Enter a world, then run chestlink_export_items again.");
            return;
        }

        var rows = new List<Row>();
        // Prefab names are deduplicated case-insensitively and the first occurrence wins. A null
        // name counts as "", so only the first prefab with a null name is kept.
        var seenPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var prefab in objectDb.m_items)
        {
            if (prefab == null || !seenPrefabNames.Add(prefab.name ?? ""))
            {
                continue;
            }

            var drop = prefab.GetComponent<ItemDrop>();
            // Prefabs without an ItemDrop, or with no item data or shared data, are skipped and do
            // not count toward the exported total.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
            {
                continue;
            }

            // The drop prefab is filled in on the clone rather than on drop.m_itemData. This way
            // the classification calls below receive an item that references its prefab.
            var clone = drop.m_itemData.Clone();
            if (clone.m_dropPrefab == null)
            {
                clone.m_dropPrefab = prefab;
            }

            var shared = clone.m_shared;
            var displayName = shared.m_name ?? "";
            // Localization is skipped when no Localization instance exists or the token is empty.
            // In that case the raw token is exported as the display name.
            if (Localization.instance != null && !string.IsNullOrEmpty(displayName))
            {
                try
                {
                    displayName = Localization.instance.Localize(displayName);
                }
                catch
                {
                    // A single malformed localization token must not abort the audit export.
                }
            }

            // DesiredCategory starts out equal to CurrentCategory, so a row left unedited in the
            // CSV asks for no change.
            var category = UI.StorageSorter.CategorizeForFilter(clone);
            var order = UI.StoragePlacementPolicy.GetOrderProfile(clone);
            // MaxStack is clamped to at least 1, so a shared stack size of 0 is exported as 1.
            // HasLocalizedItemToken is true only for names starting with "$item_", compared
            // case-insensitively.
            rows.Add(new Row
            {
                PrefabId = prefab.name ?? "",
                DisplayName = displayName ?? "",
                SharedNameToken = shared.m_name ?? "",
                ItemType = shared.m_itemType.ToString(),
                MaxStack = Mathf.Max(1, shared.m_maxStackSize),
                CurrentCategory = category,
                DesiredCategory = category,
                ParentCategory = UI.StoragePlacementPolicy.GetParentCategory(category),
                Family = UI.StoragePlacementPolicy.GetFamilyLabel(clone),
                Progression = UI.StoragePlacementPolicy.GetProgressionLabel(clone),
                FamilyRank = order.FamilyRank,
                ProgressionTier = order.ProgressionTier,
                OrderWithinTier = order.OrderWithinTier,
                HasIcon = shared.m_icons != null && shared.m_icons.Length > 0,
                HasLocalizedItemToken = !string.IsNullOrEmpty(shared.m_name) && shared.m_name.StartsWith("$item_", StringComparison.OrdinalIgnoreCase)
            });
        }

        // Rows are sorted by category rank, then family rank, progression tier and order within
        // tier. Remaining ties fall to the display name and then the prefab ID, both compared
        // case-insensitively. Categories that CategoryRank does not know rank at int.MaxValue and
        // therefore sort after Misc.
        rows.Sort((a, b) =>
        {
            var category = CategoryRank(a.CurrentCategory).CompareTo(CategoryRank(b.CurrentCategory));
            if (category != 0) return category;
            var family = a.FamilyRank.CompareTo(b.FamilyRank);
            if (family != 0) return family;
            var tier = a.ProgressionTier.CompareTo(b.ProgressionTier);
            if (tier != 0) return tier;
            var order = a.OrderWithinTier.CompareTo(b.OrderWithinTier);
            if (order != 0) return order;
            var display = string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            if (display != 0) return display;
            return string.Compare(a.PrefabId, b.PrefabId, StringComparison.OrdinalIgnoreCase);
        });

        // The file is overwritten on each run because append is false. UTF8Encoding(true) writes a
        // byte-order mark.
        var csvPath = System.IO.Path.Combine(Paths.ConfigPath, "ChestLink.ItemClassification.csv");
        using (var writer = new StreamWriter(csvPath, false, new System.Text.UTF8Encoding(true)))
        {
            // The header has 17 columns, matching the 17 values written per row. KeepOrChange and
            // Notes are always written empty for the reader to fill in.
            writer.WriteLine("PrefabID,DisplayName,SharedNameToken,ItemType,MaxStack,CurrentCategory,DesiredCategory,ParentCategory,Family,Progression,FamilyRank,ProgressionTier,OrderWithinTier,KeepOrChange,Notes,HasIcon,HasLocalizedItemToken");
            foreach (var row in rows)
            {
                writer.WriteLine(string.Join(",", new[]
                {
                    Csv(row.PrefabId),
                    Csv(row.DisplayName),
                    Csv(row.SharedNameToken),
                    Csv(row.ItemType),
                    row.MaxStack.ToString(),
                    Csv(row.CurrentCategory),
                    Csv(row.DesiredCategory),
                    Csv(row.ParentCategory),
                    Csv(row.Family),
                    Csv(row.Progression),
                    row.FamilyRank.ToString(),
                    row.ProgressionTier.ToString(),
                    row.OrderWithinTier.ToString(),
                    "",
                    "",
                    row.HasIcon ? "yes" : "no",
                    row.HasLocalizedItemToken ? "yes" : "no"
                }));
            }
        }

        var guidePath = System.IO.Path.Combine(Paths.ConfigPath, "ChestLink.ItemClassification.README.txt");
        // The guide is rewritten on every export and embeds the row count from this run.
        System.IO.File.WriteAllText(guidePath, BuildGuide(rows.Count), new System.Text.UTF8Encoding(true));
        WriteTerminal(context, $"ChestLink: exported {rows.Count} loaded ItemDrop prefab(s) to {csvPath}");
        WriteTerminal(context, "Edit DesiredCategory / KeepOrChange / Notes and send the CSV back for the authoritative vanilla classification pass.");
    }

    /// <summary>
    /// The category order listed in the guide matches the ranks in CategoryRank, so a change to one
    /// needs the same change in the other.
    /// </summary>
    private static string BuildGuide(int rowCount)
    {
        var text = new System.Text.StringBuilder();
        text.AppendLine("CHESTLINK ITEM CLASSIFICATION REVIEW");
        text.AppendLine("====================================");
        text.AppendLine();
        text.AppendLine($"Rows exported from this running ObjectDB: {rowCount}");
        text.AppendLine();
        text.AppendLine("Allowed categories, in current STORE/SORT category order:");
        text.AppendLine("RawMeat > VegetablesFruit > CookedMeat > PreparedFood > OvenPrep > FoodIngredients > MeadBase > MeadPotions > Weapons > Armor > Ammo > Tools > UtilityGear > BuildingCrafting > RawMaterials > RefinedMetals > HidesLeather > Seeds > RareMaterials > MouldsCasts > Valuables > Trophies > Misc");
        text.AppendLine();
        text.AppendLine("Visible filter parents: FoodDrink / Equipment / Materials / Special / Treasure / Misc. Detailed categories remain the physical placement subcategories.");
        text.AppendLine();
        text.AppendLine("Editing workflow:");
        text.AppendLine("1. Do NOT change PrefabID; it is the stable key we will use for vanilla classification.");
        text.AppendLine("2. Change DesiredCategory when CurrentCategory is wrong.");
        text.AppendLine("3. Put CHANGE in KeepOrChange for rows you edited, KEEP for rows you explicitly reviewed, or leave blank if not reviewed yet.");
        text.AppendLine("4. Use Notes for reasoning or special cases.");
        text.AppendLine("5. Family / Progression / rank columns show ChestLink's current within-category physical ordering. Progression tiers are Meadows=0, BlackForest=1, Swamp=2, Mountains=3, Plains=4, Mistlands=5, Ashlands=6, DeepNorth=7.");
        text.AppendLine("6. HasIcon + HasLocalizedItemToken help distinguish ordinary player-facing items from internal/NPC/pseudo-item prefabs; do not delete internal rows, because they are useful for deciding fallback behavior.");
        text.AppendLine();
        text.AppendLine("The CSV is review data only in this build. ChestLink does not automatically load DesiredCategory yet.");
        text.AppendLine("After review, vanilla PrefabID rows will become the authoritative built-in table. Unknown/modded prefabs will use conservative type-based fallback rules plus user overrides.");
        return text.ToString();
    }

    /// <summary>
    /// A null category is mapped to "" and falls through to int.MaxValue.
    /// </summary>
    private static int CategoryRank(string category)
    {
        switch (category ?? "")
        {
            case "RawMeat": return 0;
            case "VegetablesFruit": return 1;
            case "CookedMeat": return 2;
            case "PreparedFood": return 3;
            case "OvenPrep": return 4;
            case "FoodIngredients": return 5;
            case "MeadBase": return 6;
            case "MeadPotions": return 7;
            case "Weapons": return 8;
            case "Armor": return 9;
            case "Ammo": return 10;
            case "Tools": return 11;
            case "UtilityGear": return 12;
            case "BuildingCrafting": return 13;
            case "RawMaterials": return 14;
            case "RefinedMetals": return 15;
            case "HidesLeather": return 16;
            case "Seeds": return 17;
            case "RareMaterials": return 18;
            case "MouldsCasts": return 19;
            case "Valuables": return 20;
            case "Trophies": return 21;
            case "Misc": return 22;
            default: return int.MaxValue;
        }
    }

    /// <summary>
    /// Quotes every field and doubles embedded quotes: He said "hi" becomes "He said ""hi""". CR
    /// and LF are replaced by spaces so that each row stays on one line.
    /// </summary>
    private static string Csv(string value)
    {
        var sanitized = (value ?? "").Replace("\r", " ").Replace("\n", " ");
        return "\"" + sanitized.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// The context may be null, in which case only the log receives the text. The log line is
    /// written every time, prefixed with [ITEM-EXPORT].
    /// </summary>
    private static void WriteTerminal(Terminal context, string text)
    {
        if (context != null)
        {
            context.AddString(text);
        }

        ChestLinkPlugin.Log.LogInfo($"[ITEM-EXPORT] {text}");
    }

    /// <summary>
    /// A flat record of one exported prefab. Its fields are written in the same order as the CSV
    /// header, with two empty review columns inserted.
    /// </summary>
    private sealed class Row
    {
        internal string PrefabId;
        internal string DisplayName;
        internal string SharedNameToken;
        internal string ItemType;
        internal int MaxStack;
        internal string CurrentCategory;
        internal string DesiredCategory;
        internal string ParentCategory;
        internal string Family;
        internal string Progression;
        internal int FamilyRank;
        internal int ProgressionTier;
        internal int OrderWithinTier;
        internal bool HasIcon;
        internal bool HasLocalizedItemToken;
    }

    /// <summary>
    /// Run ignores its arguments and passes only the terminal to Export.
    /// </summary>
    private sealed class ExportItemsCommand : ConsoleCommand
    {
        public override string Name => "chestlink_export_items";
        public override string Help => "Export every loaded ItemDrop prefab and its current ChestLink category to BepInEx/config/ChestLink.ItemClassification.csv";
        public override void Run(string[] args, Terminal context) => ItemClassificationExporter.Export(context);
    }
}
