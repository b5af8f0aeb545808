/*
 * Drives the host through scripts that open one of three linked blackmetal chests, then checks
 * both the printed combined view and the live InventoryGui objects. The first test follows the
 * view through opening, scrolling and closing to a later bare open, where the vanilla container
 * widgets are back. The second checks the text filter, a category and clearing back to the full
 * grid.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ChestLink.Tests
{
    public class CombinedViewTests
    {
        const string ThreeChests = @"piece Floor 0 0 0 8 0.2 8
piece Wall 4 1.5 0 0.2 3 8
piece Roof 0 3.2 0 8 0.2 8
chest c1 piece_chest_blackmetal 8 4 0 0.1 0
chest c2 piece_chest_blackmetal 8 4 1.5 0.1 0
chest c3 piece_chest_blackmetal 8 4 3 0.1 0
put c1 Wood 30
put c2 Raspberry 20
put c2 CookedMeat 2
put c3 Hammer 1";

        static bool Active(Component c) => c != null && c.gameObject.activeInHierarchy;

        [Fact]
        public void OpeningAChestShowsOneGridOfAllLinkedChestsUntilItCloses()
        {
            using var run = new HostRun("[UI]\nShowChestLabels = true\nScrollRowsPerTick = 1\n");
            var output = run.Play(ThreeChests + "\nopen c1\nshow\nscroll 2\nshow");
            Assert.Contains("TITLE: Storage (3 linked)", output);
            // Wood in c1 sits at 0,0, which shows in the chest's bottom row: row 3 of an 8-wide
            // grid, so slot 24. Scrolling 2 rows at 1 row per tick moves it up 16 slots, to slot
            // 8.
            Assert.Contains("  slot 24: Wood 30/50", output);
            Assert.Contains("  slot 8: Wood 30/50", output);
            var gui = InventoryGui.instance;
            Assert.False(Active(gui.m_containerGrid.m_gridRoot));
            Assert.False(Active(gui.m_takeAllButton));
            Assert.False(Active(gui.m_stackAllButton));
            // One outline per linked chest, matched by type name.
            Assert.Equal(3, Object.FindObjectsByType<MaskableGraphic>(FindObjectsSortMode.None).Count(g => g.GetType().Name == "ChestGroupOutline"));
            Assert.Contains(Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None), t => t.gameObject.name == "ChestLinkLabel" && t.text.Length > 0);

            // Once the session closes and c1 is opened and closed again, a bare open shows no
            // container: the combined title, the grid slots and the sort button are gone, and the
            // vanilla take-all button and chest name are back.
            output = run.Play("close\nopen c1\nclose\nopen\nshow");
            Assert.Contains("TITLE: (closed)", output);
            Assert.Contains("GRID: 0 slots shown", output);
            Assert.DoesNotContain("SORT", output.Substring(output.LastIndexOf("BUTTONS")));
            Assert.True(Active(gui.m_containerGrid.m_gridRoot) || !Active(gui.m_container));
            Assert.True(gui.m_takeAllButton.gameObject.activeSelf);
            Assert.Equal("piece_chest_blackmetal", gui.m_containerName.text);
        }

        [Fact]
        public void FilterKeepsMatchingSlotsAndCategoryKeepsOneParent()
        {
            using var run = new HostRun();
            run.Play(ThreeChests + "\nopen c1");
            var output = run.Play("filter cooked bo\nshow");
            Assert.Contains("TITLE: Storage (3 linked) • 1 match", output);
            // The single match is packed into slot 0 of the filtered grid, and while the filter
            // field is open the player's controls take no input.
            Assert.Contains("  slot 0: Cooked boar meat 2/20", output);
            Assert.False(PlayerController.TakeInput(false));
            Assert.True(TextInput.IsVisible());

            output = run.Play("filter zzz\nshow");
            Assert.Contains("• 0 matches", output);
            Assert.Contains("GRID: 0 slots shown", output);
            Assert.DoesNotContain("Exception", output);

            // Category 1 keeps the raspberries and the cooked meat, two matches, and leaves no
            // wood between the title and the player's inventory.
            output = run.Play("click CLEAR\ncategory 1\nshow");
            Assert.Contains("• 2 matches", output);
            Assert.Contains("Raspberries 20/50", output);
            Assert.DoesNotContain("Wood", output.Substring(output.IndexOf("TITLE"), output.IndexOf("PLAYER:") - output.IndexOf("TITLE")));

            output = run.Play("click CLEAR\nshow");
            Assert.Contains("TITLE: Storage (3 linked)\n", output.Replace("\r", ""));
            Assert.Contains("  slot 24: Wood 30/50", output);
        }
    }
}
