/*
 * Rearranges every chest in the open linked-storage session into one category order and writes the
 * result straight back into each chest's item list. SortCurrentSession drives the steps in a fixed
 * order: it classifies and merges the live items into groups, sorts the groups, splits them into
 * legal stacks, and lets StoragePlacementPolicy choose a chest for each stack. It then sets grid
 * positions, checks that no inventory changed and that item totals match, and writes the plan with
 * a backup to restore on exception. Categorize checks the manual override file first, then an
 * exact policy category, then keyword and item-type rules. The parsed override file is cached in
 * static fields and reloaded when its write time changes. In a multiplayer session the work is
 * handed to ChestLinkTransactions unless a distributed sort is already executing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using ChestLink.Compatibility;
using ChestLink.Networking;
using ChestLink.Storage;
using HarmonyLib;
using UnityEngine;

namespace ChestLink.UI
{
    /// <summary>
    /// Physically rearranges the items of the open linked chests by category.
    /// </summary>
    internal static class StorageSorter
    {
        /// <summary>
        /// The index of each name is its default rank. BuildCategoryOrder appends every name here
        /// that the configured order did not mention, so each of these categories always gets a
        /// rank.
        /// </summary>
        private static readonly string[] DefaultCategoryOrder = new[]
        {
            "RawMeat",
            "VegetablesFruit",
            "CookedMeat",
            "PreparedFood",
            "OvenPrep",
            "FoodIngredients",
            "MeadBase",
            "MeadPotions",
            "Weapons",
            "Armor",
            "Ammo",
            "Tools",
            "UtilityGear",
            "BuildingCrafting",
            "RawMaterials",
            "RefinedMetals",
            "HidesLeather",
            "Seeds",
            "RareMaterials",
            "MouldsCasts",
            "Valuables",
            "Trophies",
            "Misc"
        };

        /// <summary>
        /// Parsed override table, keyed by normalized item name with canonical category values. It
        /// stays null until the first load, so the first call always parses.
        /// </summary>
        private static Dictionary<string, string> _manualOverrides;
        /// <summary>
        /// File write time recorded when _manualOverrides was parsed. A different timestamp forces
        /// a reparse. MinValue also stands for a missing file.
        /// </summary>
        private static DateTime _overrideFileWriteTimeUtc = DateTime.MinValue;
        /// <summary>
        /// Reflection handle for the two-bool Inventory.Changed overload, which
        /// MarkInventoryChanged prefers. It is null when no such overload exists.
        /// </summary>
        private static readonly MethodInfo ChangedBoolBoolMethod = AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });
        /// <summary>
        /// Fallback handle for a parameterless Changed, used only when the two-bool overload could
        /// not be resolved.
        /// </summary>
        private static readonly MethodInfo ChangedNoArgsMethod = typeof(Inventory).GetMethod("Changed", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        /// <summary>
        /// Handle to the inventory's m_inventory list, letting GetLiveItems hand out the backing
        /// list itself so Clear and Add edit the chest in place.
        /// </summary>
        private static readonly FieldInfo InventoryItemsField = AccessTools.Field(typeof(Inventory), "m_inventory");

        /// <summary>
        /// Answers whether a sort may start now; returns false when there is no session or no
        /// sources. In multiplayer every source must pass CanParticipateInDistributedSort and no
        /// local sort may be running. Otherwise each source needs a container whose inventory is
        /// non-null and which LinkedStoragePanel allows mutating.
        /// </summary>
        internal static bool CanSortCurrentSession()
        {
            StorageSession session = StorageSessionManager.Current;
            IList<StorageSource> sources = session != null ? session.Sources : null;
            if (sources == null || sources.Count == 0) return false;
            if (MultiUserChestCompat.IsMultiplayerSession())
            {
                if (ChestLinkTransactions.IsLocalSortBusy) return false;
                for (int index = 0; index < sources.Count; index++)
                {
                    if (!ChestLinkTransactions.CanParticipateInDistributedSort(sources[index])) return false;
                }
                return true;
            }
            for (int index = 0; index < sources.Count; index++)
            {
                StorageSource source = sources[index];
                if (source == null || source.Container == null || source.Container.GetInventory() == null || !LinkedStoragePanel.CanMutateLinkedSource(source)) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when the new layout was written. Every early exit before ApplyPlan
        /// leaves all chests untouched, and an exception during ApplyPlan triggers a restore from
        /// backups.
        /// </summary>
        internal static bool SortCurrentSession()
        {
            StorageSession session = StorageSessionManager.Current;
            IList<StorageSource> currentSources = session != null ? session.Sources : null;
            if (currentSources == null || currentSources.Count == 0) return false;
            // When IsExecutingDistributedSort is already set, control falls through to the local
            // path below instead of starting another transaction.
            if (MultiUserChestCompat.IsMultiplayerSession() && !ChestLinkTransactions.IsExecutingDistributedSort)
            {
                return ChestLinkTransactions.BeginSort(currentSources);
            }
            // Copies the session sources into a local list. A single source that is missing, has
            // no inventory, or cannot be mutated aborts the whole sort before anything is read.
            List<StorageSource> copiedSources = new List<StorageSource>();
            for (int index = 0; index < currentSources.Count; index++)
            {
                StorageSource source = currentSources[index];
                if (source == null || GetCurrentInventory(source) == null || !LinkedStoragePanel.CanMutateLinkedSource(source))
                {
                    ShowMessage("Some chests are unavailable.");
                    return false;
                }
                copiedSources.Add(source);
            }
            if (copiedSources.Count == 0) return false;
            // Called for its side effects only: it creates the override file if absent and
            // refreshes the cache before any item is classified.
            GetManualOverrides();
            List<string> categoryOrder = BuildCategoryOrder();
            // Ranks compare case-insensitively. With the setting "Weapons, Armor", Weapons gets
            // rank 0, Armor gets 1, RawMeat gets 2, and so on through the remaining defaults.
            Dictionary<string, int> categoryRanks = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < categoryOrder.Count; index++)
            {
                categoryRanks[categoryOrder[index]] = index;
            }
            // Fingerprints are taken before any planning, so a change made by something else while
            // the plan is built is caught at the recheck below.
            Dictionary<Inventory, int> initialFingerprints = new Dictionary<Inventory, int>();
            foreach (StorageSource source in copiedSources) initialFingerprints[GetCurrentInventory(source)] = InventoryTransaction.CaptureInventoryFingerprint(GetCurrentInventory(source));
            List<StackGroup> groups = CollectGroups(copiedSources, categoryRanks);
            if (Settings.DebugLogging.Value) LogClassification(groups);
            List<PlannedStack> plannedStacks = ExpandGroups(groups);
            // Capacity is the sum of width times height. For example, two 5x4 chests give 40
            // slots, and 41 planned stacks would fail here.
            int capacity = 0;
            foreach (StorageSource source in copiedSources) capacity += GetCurrentInventory(source).GetWidth() * GetCurrentInventory(source).GetHeight();
            if (plannedStacks.Count > capacity)
            {
                ShowMessage("Not enough space to sort.");
                ChestLinkPlugin.Log.LogError("Physical sort plan overflow: " + plannedStacks.Count + " stacks for " + capacity + " slots.");
                return false;
            }
            // The plan is a list of item lists aligned by index with copiedSources.
            // AssignPhysicalCoordinates then sets m_gridPos on those planned items.
            List<List<ItemDrop.ItemData>> plan = BuildSharedPlacementPlan(copiedSources, plannedStacks);
            AssignPhysicalCoordinates(copiedSources, plan);
            // Second fingerprint pass. Any inventory that differs from its first capture aborts
            // the sort before the write, so a stale plan never overwrites newer contents.
            foreach (StorageSource source in copiedSources)
            {
                Inventory sourceInventory = GetCurrentInventory(source);
                if (!InventoryTransaction.InventoryFingerprintMatches(sourceInventory, initialFingerprints[sourceInventory]))
                {
                    ShowMessage("Items changed. Try again.");
                    ChestLinkPlugin.Log.LogWarning("Physical sort preflight aborted because a linked inventory changed while the sort plan was being built.");
                    return false;
                }
            }
            // Backups are cloned after the recheck, so they reflect exactly the contents the plan
            // was built from.
            List<SourceBackup> backups = CreateBackups(copiedSources);
            // Both totals count a stack as max(1, m_stack), the same rule CollectGroups uses to
            // sum amounts. Any mismatch means items would be created or lost, so the sort stops
            // before writing.
            int beforeAmount = CountAmountFromBackups(backups);
            int planAmount = CountAmountFromPlan(plan);
            if (beforeAmount != planAmount)
            {
                ChestLinkPlugin.Log.LogError("Physical sort safety check failed before write: before=" + beforeAmount + ", plan=" + planAmount + ".");
                ShowMessage("Couldn’t sort. Nothing changed.");
                return false;
            }
            if (Settings.DebugLogging.Value) LogPlan(copiedSources, plan);
            // ApplyPlan can throw partway through, for example when no Changed method resolves.
            // The catch restores every chest from its backup, and a failure of the restore is
            // logged separately and changes the on-screen message.
            try
            {
                ApplyPlan(copiedSources, plan);
            }
            catch (Exception error)
            {
                ChestLinkPlugin.Log.LogError("Physical sort failed; restoring original chest contents. " + error);
                bool restored = false;
                try { RestoreBackups(backups); restored = true; }
                catch (Exception restoreError) { ChestLinkPlugin.Log.LogError("CRITICAL: physical sort rollback also failed: " + restoreError); }
                ShowMessage(restored ? "Couldn’t sort. Previous layout restored." : "Couldn’t sort. Storage needs attention.");
                LinkedStoragePanel.RefreshFromExternalAction();
                return false;
            }
            // The panel is refreshed on success as well as on failure, so it redraws from the
            // rewritten inventories.
            LinkedStoragePanel.RefreshFromExternalAction();
            if (Settings.DebugLogging.Value)
            {
                ChestLinkPlugin.Log.LogInfo(
                    "Physical sort completed: " + plannedStacks.Count + " legal stack(s), " +
                    copiedSources.Count + " chest(s), mode=shared-placement-policy, " +
                    "order=" + string.Join(",", categoryOrder) + ".");
            }
            ShowMessage("Storage sorted.");
            return true;
        }

        /// <summary>
        /// Walks every source's live list in order. The ordinal counts items across all chests, so
        /// it records the overall encounter order. A stackable item joins the first existing group
        /// with the same category and IsSameType, and also the same network identity while
        /// NetworkInventoryCommit is active. For example, 30 Wood in one chest and 40 in another
        /// become one group of 70. An item with a max stack of 1 always starts its own group.
        /// </summary>
        private static List<StackGroup> CollectGroups(List<StorageSource> sources, Dictionary<string, int> categoryRanks)
        {
            List<StackGroup> groups = new List<StackGroup>();
            int ordinal = 0;
            foreach (StorageSource source in sources)
            {
                List<ItemDrop.ItemData> items = GetLiveItems(GetCurrentInventory(source));
                if (items == null) continue;
                foreach (ItemDrop.ItemData item in items)
                {
                    if (item == null || item.m_shared == null) continue;
                    // Clamping to at least 1 keeps ExpandGroups from looping forever, since a zero
                    // MaxStack would make each split amount zero.
                    int maxStack = Mathf.Max(1, item.m_shared.m_maxStackSize);
                    string category = Categorize(item);
                    string sortName = GetStableSortName(item);
                    StackGroup target = null;
                    // Merge same-user-category stackables only. Two weapons or tools stay as
                    // separate physical stacks even when they are the same prefab/quality.
                    if (maxStack > 1)
                    {
                        foreach (StackGroup group in groups)
                        {
                            if (group.MaxStack > 1 &&
                                string.Equals(group.Category, category, StringComparison.OrdinalIgnoreCase) &&
                                group.Template != null && group.Template.IsSameType(item) &&
                                (!NetworkInventoryCommit.Active || NetworkInventoryCommit.Identity(group.Template) == NetworkInventoryCommit.Identity(item)))
                            {
                                target = group;
                                break;
                            }
                        }
                    }
                    if (target == null)
                    {
                        target = new StackGroup
                        {
                            Template = item.Clone(),
                            TotalAmount = 0,
                            MaxStack = maxStack,
                            Category = category,
                            SortName = sortName,
                            OriginalOrdinal = ordinal
                        };
                        groups.Add(target);
                    }
                    // A stack size of zero or less still counts as one item, matching
                    // CountAmountFromBackups.
                    target.TotalAmount += Mathf.Max(1, item.m_stack);
                    ordinal++;
                }
            }

            // Orders groups by category rank, then by the policy's within-category comparison,
            // then by first-encounter ordinal. The final key makes the result deterministic,
            // because List.Sort is not stable.
            groups.Sort(delegate(StackGroup a, StackGroup b)
            {
                int aRank = GetCategoryRank(a.Category, categoryRanks);
                int bRank = GetCategoryRank(b.Category, categoryRanks);
                int result = aRank.CompareTo(bRank);
                if (result != 0) return result;
                result = StoragePlacementPolicy.CompareWithinCategory(a.Template, b.Template);
                if (result != 0) return result;
                return a.OriginalOrdinal.CompareTo(b.OriginalOrdinal);
            });
            return groups;
        }

        /// <summary>
        /// Writes one line per group as name, category and total. The name falls back from the
        /// prefab name to the shared name to "item".
        /// </summary>
        private static void LogClassification(List<StackGroup> groups)
        {
            ChestLinkPlugin.Log.LogInfo("ChestLink SORT classification (edit ChestLink.SortOverrides.cfg to correct any item):");
            foreach (StackGroup group in groups)
            {
                if (group == null || group.Template == null) continue;
                string name = group.Template.m_dropPrefab != null ? group.Template.m_dropPrefab.name : (group.Template.m_shared != null ? group.Template.m_shared.m_name : "item");
                ChestLinkPlugin.Log.LogInfo("  " + name + " -> " + group.Category + " x" + group.TotalAmount);
            }
        }

        /// <summary>
        /// Splits each group total into stacks no larger than MaxStack, in group order. For
        /// example, 70 Wood with a max of 50 becomes 50 and 20. Each stack is a fresh clone of the
        /// group template, so fields other than m_stack come from the group's first item. The split
        /// index is added to the ordinal to keep pieces of one group distinguishable.
        /// </summary>
        private static List<PlannedStack> ExpandGroups(List<StackGroup> groups)
        {
            List<PlannedStack> stacks = new List<PlannedStack>();
            foreach (StackGroup group in groups)
            {
                int remaining = group.TotalAmount;
                int splitIndex = 0;
                while (remaining > 0)
                {
                    int amount = Mathf.Min(group.MaxStack, remaining);
                    ItemDrop.ItemData clone = group.Template.Clone();
                    clone.m_stack = amount;
                    stacks.Add(new PlannedStack
                    {
                        Item = clone,
                        Category = group.Category,
                        SortName = group.SortName,
                        OriginalOrdinal = group.OriginalOrdinal + splitIndex
                    });
                    remaining -= amount;
                    splitIndex++;
                }
            }
            return stacks;
        }

        /// <summary>
        /// Places stacks one at a time in sorted order. FindPlannedDestination sees the plan as
        /// filled so far plus each chest's slot count and returns a chest index. A negative index
        /// throws, even though the caller's total-capacity check already passed.
        /// </summary>
        private static List<List<ItemDrop.ItemData>> BuildSharedPlacementPlan(List<StorageSource> sources, List<PlannedStack> stacks)
        {
            List<List<ItemDrop.ItemData>> plan = CreateEmptyPlan(sources.Count);
            int[] capacities = new int[sources.Count];
            for (int index = 0; index < sources.Count; index++)
            {
                Inventory inventory = GetCurrentInventory(sources[index]);
                capacities[index] = inventory.GetWidth() * inventory.GetHeight();
            }

            foreach (PlannedStack stack in stacks)
            {
                int chestIndex = StoragePlacementPolicy.FindPlannedDestination(plan, capacities, stack.Item);

                if (chestIndex < 0)
                {
                    throw new InvalidOperationException("Shared storage placement plan ran out of capacity.");
                }

                // A clone is stored, so the plan entries are separate from the PlannedStack items.
                plan[chestIndex].Add(stack.Item.Clone());
            }

            return plan;
        }

        /// <summary>
        /// Creates one empty list per source, so plan[i] always belongs to sources[i].
        /// </summary>
        private static List<List<ItemDrop.ItemData>> CreateEmptyPlan(int count)
        {
            List<List<ItemDrop.ItemData>> plan = new List<List<ItemDrop.ItemData>>(count);
            for (int i = 0; i < count; i++) plan.Add(new List<ItemDrop.ItemData>());
            return plan;
        }

        /// <summary>
        /// Numbers each chest's planned items row by row: x = index % width and rowFromTop = index
        /// / width. The first row gets y = height - 1 and later rows count down. With width 8 and
        /// height 4, item 10 gets x 2, rowFromTop 1 and y 2. A chest given more items than slots
        /// throws.
        /// </summary>
        private static void AssignPhysicalCoordinates(List<StorageSource> sources, List<List<ItemDrop.ItemData>> plan)
        {
            for (int sourceIndex = 0; sourceIndex < sources.Count; sourceIndex++)
            {
                Inventory inventory = sources[sourceIndex].Inventory;
                int width = inventory.GetWidth();
                int height = inventory.GetHeight();
                List<ItemDrop.ItemData> items = plan[sourceIndex];
                if (items.Count > width * height)
                {
                    throw new InvalidOperationException("Physical sort plan exceeds a source chest capacity.");
                }
                for (int itemIndex = 0; itemIndex < items.Count; itemIndex++)
                {
                    int x = itemIndex % width;
                    int rowFromTop = itemIndex / width;
                    int y = (height - 1) - rowFromTop;
                    items[itemIndex].m_gridPos = new Vector2i(x, y);
                }
            }
        }

        /// <summary>
        /// Takes a clone of every non-null live item per source, in source order, so RestoreBackups
        /// can rebuild each list without sharing objects with the plan.
        /// </summary>
        private static List<SourceBackup> CreateBackups(List<StorageSource> sources)
        {
            List<SourceBackup> backups = new List<SourceBackup>();
            foreach (StorageSource source in sources)
            {
                List<ItemDrop.ItemData> copy = new List<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData item in GetLiveItems(GetCurrentInventory(source))) if (item != null) copy.Add(item.Clone());
                backups.Add(new SourceBackup { Source = source, Items = copy });
            }
            return backups;
        }

        /// <summary>
        /// Clears and refills every chest's backing list with clones of its plan entries. All
        /// chests are written first and marked changed in a second loop, so change handling runs
        /// only after every chest holds its new contents.
        /// </summary>
        private static void ApplyPlan(List<StorageSource> sources, List<List<ItemDrop.ItemData>> plan)
        {
            for (int index = 0; index < sources.Count; index++)
            {
                List<ItemDrop.ItemData> liveItems = GetLiveItems(GetCurrentInventory(sources[index]));
                liveItems.Clear();
                foreach (ItemDrop.ItemData item in plan[index]) liveItems.Add(item.Clone());
            }
            foreach (StorageSource source in sources) MarkInventoryChanged(GetCurrentInventory(source));
        }

        /// <summary>
        /// Mirrors ApplyPlan with the backup contents, using the same two-pass order.
        /// MarkInventoryChanged can throw here too, which the caller reports as a failed rollback.
        /// </summary>
        private static void RestoreBackups(List<SourceBackup> backups)
        {
            foreach (SourceBackup backup in backups)
            {
                List<ItemDrop.ItemData> liveItems = GetLiveItems(GetCurrentInventory(backup.Source));
                liveItems.Clear();
                foreach (ItemDrop.ItemData item in backup.Items) liveItems.Add(item.Clone());
            }
            foreach (SourceBackup backup in backups) MarkInventoryChanged(GetCurrentInventory(backup.Source));
        }

        /// <summary>
        /// Logs one line per chest: a two-digit index, used and total slots, and the set of
        /// categories recomputed with Categorize. A chest with no planned items shows "empty".
        /// </summary>
        private static void LogPlan(List<StorageSource> sources, List<List<ItemDrop.ItemData>> plan)
        {
            ChestLinkPlugin.Log.LogInfo("Physical sort plan: mode=shared-placement-policy.");
            for (int index = 0; index < sources.Count; index++)
            {
                HashSet<string> categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ItemDrop.ItemData item in plan[index]) categories.Add(Categorize(item));
                string name = sources[index] != null && !string.IsNullOrEmpty(sources[index].DisplayName) ? sources[index].DisplayName : "chest";
                ChestLinkPlugin.Log.LogInfo("  SORT " + (index + 1).ToString("00") + " '" + name + "' stacks=" + plan[index].Count + "/" +
                    (GetCurrentInventory(sources[index]).GetWidth() * GetCurrentInventory(sources[index]).GetHeight()) + " categories=" +
                    (categories.Count == 0 ? "empty" : string.Join("+", categories)) + ".");
            }
        }

        /// <summary>
        /// Prefers the reflected m_inventory list, because the sort mutates the returned list
        /// directly. It falls back to GetAllItems when the field or its value is unavailable. It
        /// throws on a null inventory or when neither list resolves, and that throw inside
        /// ApplyPlan triggers the restore.
        /// </summary>
        private static List<ItemDrop.ItemData> GetLiveItems(Inventory inventory)
        {
            if (inventory == null) throw new ArgumentNullException("inventory");
            if (InventoryItemsField != null)
            {
                List<ItemDrop.ItemData> items = InventoryItemsField.GetValue(inventory) as List<ItemDrop.ItemData>;
                if (items != null) return items;
            }
            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            if (all == null) throw new InvalidOperationException("Inventory item list could not be resolved.");
            return all;
        }

        /// <summary>
        /// Does nothing while NetworkInventoryCommit is active. Otherwise it calls Changed(true,
        /// false) when that overload exists, else the parameterless overload. It throws when
        /// neither exists, so the caller's error handling sees the failure.
        /// </summary>
        private static void MarkInventoryChanged(Inventory inventory)
        {
            if (inventory == null) return;
            if (NetworkInventoryCommit.Active) return;
            if (ChangedBoolBoolMethod != null) ChangedBoolBoolMethod.Invoke(inventory, new object[] { true, false });
            else if (ChangedNoArgsMethod != null) ChangedNoArgsMethod.Invoke(inventory, null);
            else throw new MissingMethodException("Inventory.Changed could not be resolved.");
        }

        /// <summary>
        /// Sums max(1, m_stack) over the backups, skipping nulls.
        /// </summary>
        private static int CountAmountFromBackups(List<SourceBackup> backups)
        {
            int total = 0;
            foreach (SourceBackup backup in backups)
                foreach (ItemDrop.ItemData item in backup.Items) if (item != null) total += Mathf.Max(1, item.m_stack);
            return total;
        }

        /// <summary>
        /// Sums planned amounts with the same max(1, m_stack) rule, so the two totals stay
        /// comparable.
        /// </summary>
        private static int CountAmountFromPlan(List<List<ItemDrop.ItemData>> plan)
        {
            int total = 0;
            foreach (List<ItemDrop.ItemData> chest in plan)
                foreach (ItemDrop.ItemData item in chest) if (item != null) total += Mathf.Max(1, item.m_stack);
            return total;
        }
        /// <summary>
        /// Splits the configured setting on commas, semicolons, '&gt;' or '|', canonicalizes each
        /// part, and drops unknown names and repeats. It then appends every default not yet seen.
        /// "Tools&gt;Weapons;foo;tools" gives Tools, Weapons, RawMeat, VegetablesFruit and so on.
        /// The result is always a reordering of the 23 default categories.
        /// </summary>
        private static List<string> BuildCategoryOrder()
        {
            List<string> order = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            string configured = Settings.StorageSortCategoryOrder != null ? Settings.StorageSortCategoryOrder.Value : "";
            if (!string.IsNullOrEmpty(configured))
            {
                string[] parts = configured.Split(new[] { ',', ';', '>', '|' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string part in parts)
                {
                    string category = CanonicalizeCategory(part);
                    if (!string.IsNullOrEmpty(category) && seen.Add(category))
                    {
                        order.Add(category);
                    }
                }
            }

            foreach (string category in DefaultCategoryOrder)
            {
                if (seen.Add(category)) order.Add(category);
            }

            return order;
        }

        /// <summary>
        /// NormalizeKey strips everything but letters and digits and lowercases, so "Raw Meat",
        /// "raw_meat" and "RAWMEAT" all map to RawMeat. Each alias maps to one canonical name, and
        /// an unknown value returns an empty string, which callers treat as "skip".
        /// </summary>
        private static string CanonicalizeCategory(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            string key = NormalizeKey(value);
            switch (key)
            {
                case "rawmeat":
                case "meatraw":
                    return "RawMeat";
                case "vegetablesfruit":
                case "vegetable":
                case "produce":
                case "vegetables":
                case "fruit":
                case "fruits":
                    return "VegetablesFruit";
                case "cookedmeat":
                case "meatcooked":
                    return "CookedMeat";
                case "preparedfood":
                case "preparedfoods":
                case "meal":
                case "meals":
                    return "PreparedFood";
                case "ovenprep":
                case "ovenpreparation":
                case "uncooked":
                case "unbaked":
                    return "OvenPrep";
                case "foodingredients":
                case "foodingredient":
                case "ingredient":
                case "ingredients":
                    return "FoodIngredients";
                case "meadbase":
                case "meadbases":
                    return "MeadBase";
                case "meadpotions":
                case "potions":
                case "potion":
                case "meads":
                case "mead":
                    return "MeadPotions";
                case "weapons":
                case "weapon":
                    return "Weapons";
                case "armor":
                case "armour":
                    return "Armor";
                case "ammo":
                case "ammunition":
                    return "Ammo";
                case "tools":
                case "tool":
                    return "Tools";
                case "utilitygear":
                case "trinket":
                case "trinkets":
                case "saddles":
                case "saddle":
                case "utility":
                    return "UtilityGear";
                case "buildingcrafting":
                case "buildingmaterials":
                case "buildcraft":
                case "building":
                case "crafting":
                    return "BuildingCrafting";
                case "rawmaterials":
                case "rawmaterial":
                case "materials":
                    return "RawMaterials";
                case "refinedmetals":
                case "refinedmetal":
                case "metals":
                case "metal":
                    return "RefinedMetals";
                case "hidesleather":
                case "hides":
                case "hide":
                case "leather":
                case "pelts":
                case "pelt":
                    return "HidesLeather";
                case "seeds":
                case "seed":
                    return "Seeds";
                case "rarematerials":
                case "rarematerial":
                case "rare":
                    return "RareMaterials";
                case "mouldscasts":
                case "moldscasts":
                case "molds":
                case "moulds":
                case "casts":
                    return "MouldsCasts";
                case "valuables":
                case "valuable":
                case "treasure":
                    return "Valuables";
                case "trophies":
                case "trophy":
                case "trophie":
                    return "Trophies";
                case "misc":
                case "miscellaneous":
                case "other":
                    return "Misc";
                default:
                    return "";
            }
        }

        /// <summary>
        /// A category missing from the table takes Misc's rank, and int.MaxValue is the last resort
        /// when Misc is absent.
        /// </summary>
        private static int GetCategoryRank(string category, Dictionary<string, int> ranks)
        {
            int rank;
            if (ranks.TryGetValue(category, out rank)) return rank;
            if (ranks.TryGetValue("Misc", out rank)) return rank;
            return int.MaxValue;
        }

        internal static string CategorizeForFilter(ItemDrop.ItemData item)
        {
            return Categorize(item);
        }

        /// <summary>
        /// Rebuilds the category order and classifies the item on each call, then searches
        /// linearly. Unlike GetCategoryRank, an unmatched category returns int.MaxValue rather than
        /// Misc's rank.
        /// </summary>
        internal static int GetStoreCategoryRank(ItemDrop.ItemData item)
        {
            List<string> order = BuildCategoryOrder();
            string category = Categorize(item);
            for (int index = 0; index < order.Count; index++)
            {
                if (string.Equals(order[index], category, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }

            return int.MaxValue;
        }

        /// <summary>
        /// Null items sort after non-null ones, and the same reference compares equal. Otherwise it
        /// compares category rank and then the policy's within-category order.
        /// </summary>
        internal static int CompareForStorageOrder(ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            if (object.ReferenceEquals(a, b)) return 0;
            if (a == null) return 1;
            if (b == null) return -1;

            int categoryResult = GetStoreCategoryRank(a).CompareTo(GetStoreCategoryRank(b));
            if (categoryResult != 0) return categoryResult;

            return StoragePlacementPolicy.CompareWithinCategory(a, b);
        }

        /// <summary>
        /// Rules are tried in strict priority order: manual override, exact policy category, tool
        /// keywords, item type, then a keyword chain. The first match wins, so moving a check
        /// changes results.
        /// </summary>
        private static string Categorize(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return "Misc";
            string manualOverride = GetManualOverride(item);
            if (!string.IsNullOrEmpty(manualOverride)) return manualOverride;
            string exactCategory;
            if (StoragePlacementPolicy.TryGetExactCategory(item, out exactCategory)) return exactCategory;
            string text = GetClassificationText(item);

            // Runs before the item-type switch, so these keywords decide the category whatever the
            // item type says.
            if (ContainsAny(text, "hammer", "hoe", "cultivator", "pickaxe", "fishingrod", "fishing_rod", "torch"))
            {
                return "Tools";
            }

            // Switches on the enum value's name, so a case whose name is not a value of the enum
            // never matches.
            string itemType = item.m_shared.m_itemType.ToString();
            switch (itemType)
            {
                case "Bow":
                case "Shield":
                case "OneHandedWeapon":
                case "TwoHandedWeapon":
                case "TwoHandedWeaponLeft":
                case "Attach_Atgeir":
                    return "Weapons";
                case "Ammo":
                case "AmmoNonEquipable":
                    return "Ammo";
                case "Helmet":
                case "Chest":
                case "Legs":
                case "Shoulder":
                case "Hands":
                case "Customization":
                    return "Armor";
                case "Tool":
                case "Torch":
                case "Utility":
                    return "Tools";
                case "Trinket":
                    return "UtilityGear";
                case "Trophy":
                case "Trophie":
                    return "Trophies";
            }

            // Order inside the chain matters. "meadbase" is checked before "mead", so bases do not
            // land in MeadPotions. "uncooked" is checked before "cooked", since "uncooked"
            // contains "cooked".
            if (ContainsAny(text, "meadbase", "mead_base")) return "MeadBase";
            if (ContainsAny(text, "seed", "seeds", "pinecone", "fircone", "acorn")) return "Seeds";
            if (ContainsAny(text, "uncooked", "unbaked", "dough", "batter")) return "OvenPrep";
            if (ContainsAny(text, "mead", "potion", "tonic")) return "MeadPotions";
            if (ContainsAny(text, "cooked")) return "CookedMeat";
            if (ContainsAny(text, "stew", "soup", "pie", "bread", "wrap", "pudding", "porridge", "salad", "omelette", "omelet", "feast", "skewer", "sausage", "jerky", "jam", "sauce", "eyescream", "shake")) return "PreparedFood";
            if (ContainsAny(text, "carrot", "turnip", "onion", "raspberry", "blueberry", "cloudberry", "vineberry", "fiddlehead")) return "VegetablesFruit";
            if (LooksLikeRawMeat(text)) return "RawMeat";
            if (ContainsAny(text, "greydwarfeye", "greydwarf_eye", "egg", "honey", "mushroom", "thistle", "dandelion", "barley", "flour", "royaljelly", "royal_jelly")) return "FoodIngredients";
            // Consumable and Fish types only reach FoodIngredients after every more specific food
            // keyword has failed.
            if (itemType == "Consumable" || itemType == "Fish") return "FoodIngredients";
            if (ContainsAny(text, "mould", "mold")) return "MouldsCasts";
            if (ContainsAny(text, "nail")) return "BuildingCrafting";
            if (ContainsAny(text, "hide", "leather", "pelt")) return "HidesLeather";
            if (ContainsAny(text, "blackcore", "black_core", "surtlingcore", "surtling_core", "queenbee", "dragontear")) return "RareMaterials";
            if (ContainsAny(text, "ore", "scrapiron", "ironscrap", "metalscrap")) return "RawMaterials";
            if (LooksLikeRefinedMetal(text)) return "RefinedMetals";
            if (LooksLikeBuildingMaterial(text)) return "BuildingCrafting";
            if (LooksLikeValuable(text)) return "Valuables";
            if (itemType == "Material") return "RawMaterials";

            return "Misc";
        }

        /// <summary>
        /// Processed-food words veto the match first, so a name containing both "boarmeat" and
        /// "cooked" is not raw meat.
        /// </summary>
        private static bool LooksLikeRawMeat(string key)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (ContainsAny(key, "cooked", "jerky", "sausage", "stew", "soup", "pie")) return false;
            return ContainsAny(key, "rawmeat", "deermeat", "boarmeat", "wolfmeat", "loxmeat", "haremeat", "chickenmeat", "bugmeat", "serpentmeat", "necktail", "neck_tail");
        }

        private static bool LooksLikeBuildingMaterial(string key)
        {
            return ContainsAny(key, "wood", "corewood", "finewood", "roundlog", "stone", "marble", "blackmarble", "grausten", "tar", "resin", "nail");
        }

        /// <summary>
        /// Ore, scrap and nail names are excluded first. Because GetClassificationText pads with
        /// spaces, " iron " matches only when iron stands as its own space-delimited token.
        /// </summary>
        private static bool LooksLikeRefinedMetal(string key)
        {
            if (ContainsAny(key, "ore", "scrap", "nail")) return false;
            return ContainsAny(key, "bronze", "copper", "tin", "silver", "blackmetal", "black_metal", "flametal", "flame_metal", " iron ", "item_iron", " iron$");
        }

        private static bool LooksLikeValuable(string key)
        {
            return ContainsAny(key, "coin", "amber", "ruby", "pearl", "necklace", "treasure");
        }

        /// <summary>
        /// Tries the prefab name first and then the shared name, each normalized, and returns the
        /// first hit. An empty string means no override. Each call goes through GetManualOverrides,
        /// which checks the file's write time.
        /// </summary>
        private static string GetManualOverride(ItemDrop.ItemData item)
        {
            Dictionary<string, string> overrides = GetManualOverrides();
            if (overrides.Count == 0) return "";

            foreach (string key in GetItemOverrideKeys(item))
            {
                string category;
                if (overrides.TryGetValue(NormalizeKey(key), out category))
                {
                    return category;
                }
            }

            return "";
        }

        /// <summary>
        /// Returns the cached table while the file's write time is unchanged, and otherwise
        /// reparses. Lines are trimmed, and blank lines or lines starting with '#' or ';' are
        /// skipped. A line needs an '=' that is neither first nor last. Both sides must survive
        /// normalization, and a later duplicate key overwrites an earlier one. "Black Core = rare"
        /// becomes blackcore mapped to RareMaterials.
        /// </summary>
        private static Dictionary<string, string> GetManualOverrides()
        {
            string path = GetOverrideFilePath();
            EnsureOverrideFile(path);

            DateTime writeTime = File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
            if (_manualOverrides != null && writeTime == _overrideFileWriteTimeUtc)
            {
                return _manualOverrides;
            }

            Dictionary<string, string> parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (File.Exists(path))
            {
                string[] lines = File.ReadAllLines(path);
                for (int index = 0; index < lines.Length; index++)
                {
                    string line = lines[index].Trim();
                    if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
                    {
                        continue;
                    }

                    int separatorIndex = line.IndexOf('=');
                    if (separatorIndex <= 0 || separatorIndex >= line.Length - 1)
                    {
                        continue;
                    }

                    string key = NormalizeKey(line.Substring(0, separatorIndex));
                    string category = CanonicalizeCategory(line.Substring(separatorIndex + 1));
                    if (key.Length > 0 && category.Length > 0)
                    {
                        parsed[key] = category;
                    }
                }
            }

            _manualOverrides = parsed;
            _overrideFileWriteTimeUtc = writeTime;
            return parsed;
        }

        /// <summary>
        /// Places the overrides file beside the plugin's config file, or in the working directory
        /// "." when no config path is available.
        /// </summary>
        private static string GetOverrideFilePath()
        {
            string configPath = ChestLinkPlugin.Instance != null && ChestLinkPlugin.Instance.Config != null ? ChestLinkPlugin.Instance.Config.ConfigFilePath : "";
            string directory = !string.IsNullOrEmpty(configPath) ? Path.GetDirectoryName(configPath) : null;
            if (string.IsNullOrEmpty(directory))
            {
                directory = ".";
            }

            return Path.Combine(directory, "ChestLink.SortOverrides.cfg");
        }

        /// <summary>
        /// Writes a commented template only when the file is missing. A failed write is logged as a
        /// warning and swallowed, and GetManualOverrides then finds no file and uses an empty
        /// table.
        /// </summary>
        private static void EnsureOverrideFile(string path)
        {
            if (string.IsNullOrEmpty(path) || File.Exists(path))
            {
                return;
            }

            string content =
                "# ChestLink manual physical-sort category overrides.\n" +
                "# One item per line: prefab_or_item_name = Category\n" +
                "# Manual overrides always beat automatic classification.\n" +
                "# Categories: RawMeat, VegetablesFruit, CookedMeat, PreparedFood, OvenPrep, FoodIngredients, MeadBase, MeadPotions, Weapons, Armor, Ammo, Tools, UtilityGear, BuildingCrafting, RawMaterials, RefinedMetals, HidesLeather, Seeds, RareMaterials, MouldsCasts, Valuables, Trophies, Misc\n" +
                "# Examples (remove # to enable):\n" +
                "# GreydwarfEye = FoodIngredients\n" +
                "# BlackCore = RareMaterials\n" +
                "# LeatherScraps = HidesLeather\n" +
                "# IronNails = BuildingCrafting\n" +
                "# Hammer = Tools\n" +
                "# Hoe = Tools\n" +
                "# Torch = Tools\n";

            try
            {
                File.WriteAllText(path, content);
            }
            catch (Exception error)
            {
                ChestLinkPlugin.Log.LogWarning("Could not create ChestLink.SortOverrides.cfg: " + error.Message);
            }
        }

        private static IEnumerable<string> GetItemOverrideKeys(ItemDrop.ItemData item)
        {
            if (item == null) yield break;

            if (item.m_dropPrefab != null && !string.IsNullOrEmpty(item.m_dropPrefab.name))
            {
                yield return item.m_dropPrefab.name;
            }

            if (item.m_shared != null && !string.IsNullOrEmpty(item.m_shared.m_name))
            {
                yield return item.m_shared.m_name;
            }
        }

        /// <summary>
        /// The padded, lowercased " prefab name " string lets keyword checks search both names at
        /// once and match space-delimited words.
        /// </summary>
        private static string GetClassificationText(ItemDrop.ItemData item)
        {
            string prefab = item == null || item.m_dropPrefab == null ? "" : (item.m_dropPrefab.name ?? "");
            string name = item == null || item.m_shared == null ? "" : (item.m_shared.m_name ?? "");
            return (" " + prefab + " " + name + " ").ToLowerInvariant();
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased, so "Iron_Nails" and "iron nails" both become
        /// "ironnails".
        /// </summary>
        private static string NormalizeKey(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            char[] buffer = new char[value.Length];
            int length = 0;
            for (int index = 0; index < value.Length; index++)
            {
                char character = value[index];
                if (char.IsLetterOrDigit(character))
                {
                    buffer[length++] = char.ToLowerInvariant(character);
                }
            }
            return new string(buffer, 0, length);
        }

        private static bool ContainsAny(string value, params string[] needles)
        {
            if (string.IsNullOrEmpty(value)) return false;
            for (int i = 0; i < needles.Length; i++)
            {
                if (value.IndexOf(needles[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        /// <summary>
        /// Prefers the prefab name, then the shared name, then an empty string.
        /// </summary>
        private static string GetStableSortName(ItemDrop.ItemData item)
        {
            if (item == null) return "";
            if (item.m_dropPrefab != null && !string.IsNullOrEmpty(item.m_dropPrefab.name)) return item.m_dropPrefab.name;
            if (item.m_shared != null) return item.m_shared.m_name ?? "";
            return "";
        }

        /// <summary>
        /// Prefers the container's current inventory and falls back to the source's stored
        /// Inventory. It returns null only when the source is null or neither inventory exists.
        /// </summary>
        private static Inventory GetCurrentInventory(StorageSource source)
        {
            if (source == null) return null;
            if (source.Container != null)
            {
                Inventory current = source.Container.GetInventory();
                if (current != null) return current;
            }
            return source.Inventory;
        }

        /// <summary>
        /// Shows a centre-screen message when a local player exists, and shows nothing otherwise.
        /// </summary>
        private static void ShowMessage(string text)
        {
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
            }
        }

        /// <summary>
        /// One merged run of identical items. Template is a clone of the first item found,
        /// TotalAmount is the summed amount, and OriginalOrdinal is that first item's encounter
        /// index.
        /// </summary>
        private sealed class StackGroup
        {
            internal ItemDrop.ItemData Template;
            internal int TotalAmount;
            internal int MaxStack;
            internal string Category;
            internal string SortName;
            internal int OriginalOrdinal;
        }

        /// <summary>
        /// One output stack of at most MaxStack items, produced by ExpandGroups in final sorted
        /// order.
        /// </summary>
        private sealed class PlannedStack
        {
            internal ItemDrop.ItemData Item;
            internal string Category;
            internal string SortName;
            internal int OriginalOrdinal;
        }

        /// <summary>
        /// Pairs a source with clones of its pre-sort items for RestoreBackups.
        /// </summary>
        private sealed class SourceBackup
        {
            internal StorageSource Source;
            internal List<ItemDrop.ItemData> Items;
        }
    }
}
