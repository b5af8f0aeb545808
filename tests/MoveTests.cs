/*
 * Plays clicks, drags, right clicks and drops in the combined grid of the two-chest house, then
 * checks where each stack ends up by the last printed PLAYER, CHEST and GROUND lines. Totals sums
 * every stack by item name across both chests, the player's inventory and items lying on the
 * ground. Each test compares it before and after to show the moves neither create nor lose items,
 * apart from one eaten berry. The last test seeds a held chest through a transaction file and a
 * restart before it moves anything.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ChestLink.Tests
{
    // Moves between the combined grid (c1 = slots 0-9, c2 = slots 10-19; a chest's bottom row is shown
    // below its top row, so x,0 of c1 is slot 5+x and of c2 slot 15+x) and the player's inventory.
    public class MoveTests
    {
        const string House = Scripts.TwoChestHouse + @"
put c1 Wood 30
put c1 Stone 20
put c2 Wood 10
put c2 Flint 5
put player Resin 7
open c1";

        /// <summary>
        /// Items on the ground count too, so dropping outside leaves the totals unchanged.
        /// </summary>
        static Dictionary<string, int> Totals(HostRun run)
        {
            var items = run.Host.Chests.Values.SelectMany(c => c.GetInventory().GetAllItems())
                .Concat(run.Host.Player.GetInventory().GetAllItems())
                .Concat(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Select(d => d.m_itemData));
            return items.GroupBy(i => i.m_shared.m_name).ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));
        }

        /// <summary>
        /// Each show prints a fresh state, so the last line with the prefix is the state after the
        /// whole script; a trailing carriage return is trimmed.
        /// </summary>
        static string Last(string output, string prefix) => output.Split('\n').Last(l => l.StartsWith(prefix)).TrimEnd();

        [Fact]
        public void ClicksMoveStackSwapSplitAndQuickMove()
        {
            using var run = new HostRun();
            run.Play(House);
            var before = Totals(run);
            // Traced: Wood 30 goes from slot 5 to slot 7, and c2's Wood 10 stacks on it as 40.
            // Stone dropped on Flint at slot 16 swaps them, with Flint going back to slot 6. Shift
            // on slot 7 and OK split off 20, placed at c2 2,0, and the other 20 goes to player
            // 3,0. Ctrl then moves Stone to the player's free 1,0 and Resin into c2 0,0.
            var output = run.Play(@"slot 5
slot 7
slot 15
slot 7
slot 6
slot 16
slot 7 shift
click OK
slot 17
slot 7
pslot 3 0
slot 16 ctrl
pslot 0 0 ctrl
show");
            Assert.Equal("PLAYER: 1,0 Stone x20, 3,0 Wood x20", Last(output, "PLAYER:"));
            Assert.Equal("CHEST c1: 1,0 Flint x5", Last(output, "CHEST c1:"));
            Assert.Equal("CHEST c2: 0,0 Resin x7, 2,0 Wood x20", Last(output, "CHEST c2:"));
            Assert.Equal(before, Totals(run));
        }

        [Fact]
        public void DragsMoveBetweenChestsAndThePlayerGrid()
        {
            using var run = new HostRun();
            run.Play(House);
            var before = Totals(run);
            // Wood 30 goes to c2 2,0 and on to player 2,0. Resin dropped on Flint swaps them,
            // putting Flint at the player's 0,0. The Wood 30 then stacks on c2's Wood 10 as 40.
            var output = run.Play(@"drag slot 5 slot 17
drag slot 17 pslot 2 0
drag pslot 0 0 slot 16
drag pslot 2 0 slot 15
show");
            Assert.Equal("PLAYER: 0,0 Flint x5", Last(output, "PLAYER:"));
            Assert.Equal("CHEST c1: 1,0 Stone x20", Last(output, "CHEST c1:"));
            Assert.Equal("CHEST c2: 0,0 Wood x40, 1,0 Resin x7", Last(output, "CHEST c2:"));
            Assert.Equal(before, Totals(run));
        }

        [Fact]
        public void RightClickUsesTheItemFromItsChest()
        {
            using var run = new HostRun();
            // Hammer lands at c2 2,0 (slot 17) and Blueberries at 3,0 (slot 18).
            run.Play(House.Replace("open c1", "put c2 Hammer 1\nput c2 Blueberries 4\nopen c1"));
            var before = Totals(run);
            // A right click on the hammer moves it into the player's inventory and equips it; on
            // the berries it eats one, leaving 3.
            var output = run.Play("slot 17 right\nslot 18 right\nshow");
            Assert.Equal("PLAYER: 0,0 Resin x7, 1,0 Hammer x1 | equipped: Hammer x1", Last(output, "PLAYER:"));
            Assert.Equal("CHEST c2: 0,0 Wood x10, 1,0 Flint x5, 3,0 Blueberries x3", Last(output, "CHEST c2:"));
            // Swapped into a chest, the hammer is no longer equipped.
            output = run.Play("drag slot 5 pslot 1 0\nshow");
            Assert.Equal("PLAYER: 0,0 Resin x7, 1,0 Wood x30", Last(output, "PLAYER:"));
            Assert.Equal("CHEST c1: 0,0 Hammer x1, 1,0 Stone x20", Last(output, "CHEST c1:"));
            // The eaten berry is the one change the totals allow.
            before["$item_blueberries"]--;
            Assert.Equal(before, Totals(run));
        }

        [Fact]
        public void DropOutsideDropsFromTheLinkedChest()
        {
            using var run = new HostRun();
            run.Play(House);
            var before = Totals(run);
            // Slot 15 is c2 0,0, so the picked-up Wood 10 leaves c2 and lies on the ground, where
            // Totals still counts it.
            var output = run.Play("slot 15\ndropoutside\nshow");
            Assert.Equal("CHEST c1: 0,0 Wood x30, 1,0 Stone x20", Last(output, "CHEST c1:"));
            Assert.Equal("CHEST c2: 1,0 Flint x5", Last(output, "CHEST c2:"));
            Assert.Equal("GROUND: Wood x10", Last(output, "GROUND:"));
            Assert.Equal(before, Totals(run));
        }

        [Fact]
        public void QuestItemsStayAndAHeldChestRefusesMoves()
        {
            using var run = new HostRun();
            run.Play(House.Replace("open c1", "put c1 DragonEgg 1\nput player DragonEgg 1\nput c2 Blueberries 4"));
            // Recovery evidence left for c2 (as the coordinator writes it) holds that chest in the next session.
            var c2 = run.Host.Chests["c2"].m_nview.GetZDO().m_uid;
            var folder = Path.Combine(run.ConfigDir, "ChestLink-transactions", "424242");
            Directory.CreateDirectory(folder);
            // The record holds, in order, an int, two strings, an int, c2's user id and id, and
            // three more ints, each in BinaryWriter's own encoding.
            using (var writer = new BinaryWriter(File.Create(Path.Combine(folder, "left.local.txn"))))
            {
                writer.Write(9); writer.Write("left"); writer.Write("MOVE-CHEST"); writer.Write(1);
                writer.Write(c2.UserID); writer.Write(c2.ID); writer.Write(5); writer.Write(2); writer.Write(0);
            }
            // The restart loads the record, so c2 is held when c1 opens.
            run.Play("restart\nopen c1");
            var before = Totals(run);
            var output = run.Play(@"slot 7 ctrl
drag slot 7 pslot 4 0
slot 7
pslot 1 0 ctrl
slot 5
slot 17
slot 5
drag pslot 0 0 slot 18
slot 15 ctrl
slot 17 right
slot 15
pslot 3 0
show");
            // The two moves that touch c2 are refused with the busy message. The dragon eggs,
            // whether quick-moved, dragged or clicked, end where they started, and c2 keeps its
            // three stacks.
            foreach (var refused in new[] { "slot 15 ctrl", "pslot 3 0" })
                Assert.Contains("> " + refused + "\n[Center] Storage is busy.", output);
            Assert.Equal("PLAYER: 0,0 Resin x7, 1,0 Dragon egg x1", Last(output, "PLAYER:"));
            Assert.Equal("CHEST c1: 0,0 Wood x30, 1,0 Stone x20, 2,0 Dragon egg x1", Last(output, "CHEST c1:"));
            Assert.Equal("CHEST c2: 0,0 Wood x10, 1,0 Flint x5, 2,0 Blueberries x4", Last(output, "CHEST c2:"));
            Assert.Equal(before, Totals(run));
        }
    }
}
