/*
 * Starts the plugin in a host run and checks what loading leaves behind: a config file holding
 * every expected key, the registered console commands and the Harmony patch on Container.Interact.
 * It also checks that with Enabled = false, opening a chest gives the plain game chest and no
 * linked session.
 */
using System.IO;
using Xunit;

namespace ChestLink.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void LoadingWritesConfigPatchesAndRegistersCommands()
        {
            // CategoryOrder is seeded with the coarse FoodMead-style names, and the assertion
            // further down expects the written file to hold the finer food categories starting at
            // RawMeat instead.
            using var run = new HostRun("[Sorting]\nCategoryOrder = FoodMead,Ammo,Weapons,Armor,Tools,Materials,BuildingCrafting,Valuables,Trophies,Misc\n");
            var output = run.Play("frames 1\nconsole chestlink_tx_status");
            Assert.Contains("[Info :ChestLink] ChestLink 1.0.0 loaded. owner-request backend=ChestLink.SharedChests; bulk coordinator=TransactionsV9;", output);
            Assert.Contains("[TX] protocol=TransactionsV9", output);
            Assert.Contains("[TX] status", output);
            var cfg = File.ReadAllText(Path.Combine(run.ConfigDir, "com.chestlinkmod.valheim.chestlink.cfg"));
            foreach (var key in new[] { "Enabled", "Radius", "MaxContainers", "MaxCombinedSlots", "PreferSameBuilding", "StructureJoinTolerance", "ChestFloorAttachHeight", "ChestStructureAttachDistance", "RequireSameBuildingRoof", "BuildingRoofSearchHeight", "ShowContainerDividers", "ShowChestLabels", "ColorCodeChestBorders", "ChestBorderThickness", "FavoriteBorderOpacity", "ScrollRowsPerTick", "CategoryOrder", "Logging" })
                Assert.Contains("\n" + key + " = ", cfg);
            Assert.Contains("CategoryOrder = RawMeat,VegetablesFruit,CookedMeat,PreparedFood,OvenPrep,", cfg);
            // The check is only that the console does not answer with its unknown-command text, so
            // it proves the command is registered, not what it exports.
            Assert.DoesNotContain("Unknown command", run.Play("console chestlink_export_items"));
            // Harmony records patch owners by id, so the plugin id appearing among
            // Container.Interact's owners shows the patch was applied during load.
            var patches = HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(Container), nameof(Container.Interact)));
            Assert.Contains("com.chestlinkmod.valheim.chestlink", patches.Owners);
        }

        [Fact]
        public void DisabledPluginStartsNoSession()
        {
            using var run = new HostRun("[General]\nEnabled = false\n[Debug]\nLogging = true\n");
            // With the plugin off, opening c1 keeps the stock chest title and logs no session or
            // link lines.
            var output = run.Play(Scripts.TwoChestHouse + "\nopen c1\nshow");
            Assert.Contains("TITLE: piece_chest_wood", output);
            Assert.DoesNotContain("[SESSION", output);
            Assert.DoesNotContain("linked", output);
        }
    }

    static class Scripts
    {
        // A roofed house with two wooden chests on its floor.
        public const string TwoChestHouse = @"piece Floor 0 0 0 8 0.2 8
piece Wall 4 1.5 0 0.2 3 8
piece Roof 0 3.2 0 8 0.2 8
chest c1 piece_chest_wood 5 2 0 0.1 0
chest c2 piece_chest_wood 5 2 2 0.1 0";
    }
}
