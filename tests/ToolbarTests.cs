/*
 * Tests the toolbar actions on linked chests by playing scripted sessions and comparing the
 * printed PLAYER and CHEST lines. SORT merges stacks and orders them by category, and refuses when
 * the result cannot fit. TAKE ALL honours the filter, and STORE and RESTOCK respect slot and item
 * favourites, which are kept in the player's custom data.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ChestLink.Tests
{
    // SORT, TAKE ALL, STORE, RESTOCK and the ITEM/SLOT favourites, through the mod's own buttons.
    public class ToolbarTests
    {
        // One wooden chest standing alone (no building): the player panel carries SORT.
        const string LoneChest = "chest c1 piece_chest_wood 5 2 0 0.1 0";

        /// <summary>
        /// Takes the last matching line, so a later show wins over earlier ones in the same output.
        /// TrimEnd drops the trailing space an empty chest line carries.
        /// </summary>
        static string Line(string output, string prefix) => output.Split('\n').Last(l => l.StartsWith(prefix)).TrimEnd();

        [Fact]
        public void SortMergesStacksAcrossTheLinkedChests()
        {
            using var run = new HostRun();
            var output = run.Play(Scripts.TwoChestHouse + "\nput c1 Wood 30\nput c1 Stone 10\nput c2 Wood 30\nopen c1\nclick SORT\nshow");
            Assert.Contains("[Center] Storage sorted.", output);
            // c1's 30 Wood and c2's 30 Wood make 60, which comes back as a full stack of 50 and
            // one of 10, placed in c1 ahead of the Stone.
            Assert.Equal("CHEST c1: 0,1 Wood x50, 1,1 Wood x10, 2,1 Stone x10", Line(output, "CHEST c1:"));
            Assert.Equal("CHEST c2:", Line(output, "CHEST c2:"));
            Assert.StartsWith("# ChestLink manual physical-sort category overrides.", File.ReadAllText(Path.Combine(run.ConfigDir, "ChestLink.SortOverrides.cfg")));
        }

        [Fact]
        public void SortFollowsTheCategoryOrderAndAnOverrideWins()
        {
            using var run = new HostRun("[Sorting]\nCategoryOrder = Valuables,RawMeat\n");
            File.WriteAllText(Path.Combine(run.ConfigDir, "ChestLink.SortOverrides.cfg"), "Stone = Valuables\n");
            // The override file puts Stone in Valuables, so Stone sorts with Coins ahead of
            // RawMeat. Wood is in neither listed category, so it comes last.
            var output = run.Play(LoneChest + "\nput c1 Wood 20\nput c1 RawMeat 5\nput c1 Stone 10\nput c1 Coins 10\nopen c1\nclick SORT\nshow");
            Assert.Contains("[Center] Storage sorted.", output);
            Assert.Equal("CHEST c1: 0,1 Stone x10, 1,1 Coins x10, 2,1 Boar meat x5, 3,1 Wood x20", Line(output, "CHEST c1:"));
        }

        [Fact]
        public void SortRefusesWhenTheStacksCannotFit()
        {
            using var run = new HostRun();
            run.Play(LoneChest + "\nput c1 Wood 500\nopen c1");
            // A stack-size change (as a mod makes) leaves 50-stacks that now need two slots each.
            ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize = 25;
            var output = run.Play("click SORT\nshow");
            Assert.Contains("[Center] Not enough space to sort.", output);
            Assert.DoesNotContain("Storage sorted.", output);
            // 500 Wood at 25 per stack needs 20 slots instead of 10. The sort is refused, and the
            // ten stacks of 50 stay as they were.
            Assert.Equal(10, run.Host.Chests["c1"].GetInventory().GetAllItems().Count(i => i.m_stack == 50));
        }

        [Fact]
        public void TakeAllTakesTheFilteredMatchesThenEverything()
        {
            using var run = new HostRun();
            var output = run.Play(Scripts.TwoChestHouse + "\nput c1 Wood 10\nput c1 Resin 10\nput c2 Resin 20\nput c2 Stone 5\nopen c1\nfilter resin\nclick TAKE ALL\nshow");
            // With the filter set to resin, TAKE ALL pulls c1's 10 and c2's 20 Resin into one
            // player stack of 30 and leaves the Wood and Stone behind.
            Assert.Equal("PLAYER: 0,0 Resin x30", Line(output, "PLAYER:"));
            Assert.Equal("CHEST c1: 0,0 Wood x10", Line(output, "CHEST c1:"));
            Assert.Equal("CHEST c2: 1,0 Stone x5", Line(output, "CHEST c2:"));
            output = run.Play("filter\nclick TAKE ALL\nshow");
            Assert.Equal("PLAYER: 0,0 Resin x30, 1,0 Wood x10, 2,0 Stone x5", Line(output, "PLAYER:"));
            Assert.Equal("CHEST c2:", Line(output, "CHEST c2:"));
        }

        [Fact]
        public void StoreSendsEachItemToTheChestThatSuitsIt()
        {
            using var run = new HostRun();
            // Wood x400 fills the hotbar row (SLOT favourites), so the rest lands in row 1.
            var output = run.Play(Scripts.TwoChestHouse + "\nput c1 Wood 10\nput c2 Raspberry 10\nput player Wood 400\nput player Honey 5\nput player Stone 5\nput player Mushroom 5\nput player Raspberry 5\nopen c1\nclick STORE\nshow");
            // The Raspberries join c2's 10 to make 15, Mushroom and Honey follow them into c2, and
            // Stone goes to c1 beside its Wood.
            Assert.Equal("CHEST c1: 0,0 Wood x10, 1,0 Stone x5", Line(output, "CHEST c1:"));
            Assert.Equal("CHEST c2: 0,0 Raspberries x15, 1,0 Mushroom x5, 2,0 Honey x5", Line(output, "CHEST c2:"));
        }

        [Fact]
        public void StoreKeepsEquippedQuestAndFavouriteItems()
        {
            using var run = new HostRun();
            // Row 0 is taken by eight Wood stacks, so the Club lands at 0,1 and is equipped, and
            // the ITEM step marks the Honey at 1,1. STORE then keeps the Club, Honey, Dragon egg
            // and all the Wood, and sends only the Resin, so c2 holds 10 + 5 = 15.
            var output = run.Play(Scripts.TwoChestHouse + "\nput c2 Resin 10\nput player Wood 400\nput player Club 1\nput player Honey 5\nput player DragonEgg 1\nput player Resin 5\nopen c1\npslot 0 1 right\nclick ☆ ITEM\npslot 1 1\nclick ITEM\nclick STORE\nshow");
            Assert.Contains("0,1 Club x1, 1,1 Honey x5, 2,1 Dragon egg x1 | equipped: Club x1", Line(output, "PLAYER:"));
            Assert.Equal(8, run.Host.Player.GetInventory().GetAllItems().Count(i => i.m_shared.m_name == "$item_wood"));
            Assert.Equal("CHEST c1:", Line(output, "CHEST c1:"));
            Assert.Equal("CHEST c2: 0,0 Resin x15", Line(output, "CHEST c2:"));
        }

        [Fact]
        public void RestockTopsUpSlotFavouritesThenItemFavouritesToOneStack()
        {
            using var run = new HostRun();
            // The Raspberries in row 0 take all 40 from c2 to reach 45. The Resin at 0,1, marked
            // as an item favourite, is topped up to one stack of 100, which takes 97 from c1's
            // first stack of 100 and leaves 3 and 30.
            var output = run.Play(Scripts.TwoChestHouse + "\nput c1 Resin 130\nput c2 Raspberry 40\nput player Raspberry 5\nput player Wood 350\nput player Resin 3\nopen c1\nclick ☆ ITEM\npslot 0 1\nclick ITEM\nclick RESTOCK\nshow");
            Assert.StartsWith("PLAYER: 0,0 Raspberries x45,", Line(output, "PLAYER:"));
            Assert.EndsWith("0,1 Resin x100", Line(output, "PLAYER:"));
            Assert.Equal("CHEST c1: 0,0 Resin x3, 1,0 Resin x30", Line(output, "CHEST c1:"));
            Assert.Equal("CHEST c2:", Line(output, "CHEST c2:"));
        }

        [Fact]
        public void FavouritesShowBordersAndSurviveLeavingTheWorld()
        {
            using var run = new HostRun();
            // The Club at 0,0 becomes the item favourite. The SLOT step then toggles 1,1 on and
            // 2,0 off against the default favourite row 0, which is why the saved list has 1,1 but
            // not 2,0.
            run.Play(Scripts.TwoChestHouse + "\nput player Club 1\nput player Honey 5\nopen c1\nclick ☆ ITEM\npslot 0 0\nclick ITEM\nclick ☆ SLOT\npslot 1 1\npslot 2 0\nclick SLOT\nclose");
            var data = run.Host.Player.m_customData;
            Assert.Equal("P:Club", data["ChestLink.FavoriteItems.v1"]);
            Assert.Equal("0,0;1,0;1,1;3,0;4,0;5,0;6,0;7,0", data["ChestLink.FavoriteSlots.v1"]);
            data["ChestLink.FavoriteItems.v1"] = "P:Honey"; // the character is saved with another favourite
            // After restart the borders follow the edited custom data: Honey at 1,0 has the item
            // border and the Club at 0,0 does not, so favourites are read back from the character.
            run.Play("restart\nopen c1");
            Assert.True(Border(1, 0, "Item") && Border(0, 0, "Slot") && Border(1, 1, "Slot"));
            Assert.False(Border(0, 0, "Item") || Border(2, 0, "Slot") || Border(1, 1, "Item"));
        }

        /// <summary>
        /// Finds the player grid element at x,y and searches its children, inactive ones included,
        /// for the named border. It then requires that border object itself to be active.
        /// </summary>
        static bool Border(int x, int y, string kind) =>
            InventoryGui.instance.m_playerGrid.m_elements.First(e => e.m_pos.x == x && e.m_pos.y == y)
                .GetComponentsInChildren<UnityEngine.Transform>(true).Any(t => t.gameObject.name == "ChestLink_" + kind + "FavoriteBorder" && t.gameObject.activeSelf);
    }
}
