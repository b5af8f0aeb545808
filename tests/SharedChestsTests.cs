/*
 * Plays two-player host runs so that chest moves, uses, drops and takes go through the
 * owner-request path of ChestLink.SharedChests. Each test builds the same house, acts on combined
 * chest slots and player slots, then checks the log and the item totals across all chests and the
 * player.
 */
using System.Linq;
using Xunit;

namespace ChestLink.Tests
{
    public class SharedChestsTests
    {
        const string Debug = "[Debug]\nLogging = true\n";
        const string House = "players 2\n" + Scripts.TwoChestHouse + "\nput c1 Wood 30\nput c2 Raspberry 20\nput c2 Hammer 1\nput player Stone 5\nopen c1";

        /// <summary>
        /// Sums one item name over every chest and the player, so a step that duplicates or loses
        /// items changes the total even when each single inventory looks plausible.
        /// </summary>
        static int Count(HostRun run, string name) =>
            run.Host.Chests.Values.Select(c => c.GetInventory()).Append(run.Host.Player.GetInventory()).Sum(i => i.CountItems(name));

        [Fact]
        public void MultiplayerMovesAndUsesGoThroughOwnerRequests()
        {
            using var run = new HostRun(Debug);
            run.Play(House);
            var output = run.Play("slot 5 ctrl\npslot 0 0 ctrl\nslot 15 right\nslot 16 right\nslot 15\npslot 5 3");
            // Six actions are played but five Shared lines are expected, so one of them finishes
            // without an owner-request round.
            Assert.Equal(5, output.Split('\n').Count(l => l.Contains("[Shared] backend=ChestLink.SharedChests elapsed=")));
            var player = run.Host.Player.GetInventory();
            Assert.Equal(30, player.CountItems("$item_wood"));
            Assert.Equal(5, run.Host.Chests["c1"].GetInventory().CountItems("$item_stone"));
            // Raspberries start at 20 in c2. Eating one leaves 19, and after the pick-up and place
            // all 19 are in the player's inventory.
            Assert.Equal(19, Count(run, "$item_raspberries"));
            Assert.Equal(19, player.CountItems("$item_raspberries"));
            Assert.Contains(run.Host.Player.m_foods, f => f.m_shared.m_name == "$item_raspberries");
            Assert.True(run.Host.Player.IsItemEquiped(player.GetAllItems().Single(i => i.m_shared.m_name == "$item_hammer")));
            Assert.Equal(30, Count(run, "$item_wood"));
            Assert.Equal(5, Count(run, "$item_stone"));
        }

        [Fact]
        public void UsingFromAChestKeepsWhatIsEquippedAndTakesNoMaterials()
        {
            using var run = new HostRun(Debug);
            // The player's arrows sit at 1,0 beside Stone. Right-clicking chest slot 6 merges c1's
            // 20 arrows into that equipped stack, giving 50 + 20 = 70 and leaving it equipped,
            // while right-clicking the Wood at slot 5 consumes nothing.
            run.Play(House.Replace("open c1", "put player ArrowWood 50\nput c1 ArrowWood 20\nopen c1"));
            run.Play("pslot 1 0 right\nslot 6 right\nslot 5 right");
            var arrows = run.Host.Player.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_arrow_wood");
            Assert.Equal(70, arrows.m_stack);
            Assert.True(run.Host.Player.IsItemEquiped(arrows));
            Assert.Equal(30, run.Host.Chests["c1"].GetInventory().CountItems("$item_wood"));
        }

        [Fact]
        public void DropOutsideFromAChestAnotherPeerOwnsIsRefused()
        {
            using var run = new HostRun(Debug);
            run.Play(House);
            // Giving c2's ZDO to a different peer id means the local player is no longer that
            // chest's owner.
            run.Host.Chests["c2"].m_nview.GetZDO().SetOwner(777);
            run.Play("slot 15\ndropoutside");
            Assert.Empty(UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None));
            Assert.Equal(20, run.Host.Chests["c2"].GetInventory().CountItems("$item_raspberries"));
        }

        [Fact]
        public void WhatTheReplyCannotPlaceIsDroppedBesideThePlayer()
        {
            using var run = new HostRun(Debug);
            run.Play(House);
            // Topping Stone up to 1600 leaves no free slot, so the Wood coming back from c1 cannot
            // be placed and must appear as one dropped stack of 30 near the player.
            run.Play("put player Stone 1595\nslot 5 ctrl");
            Assert.NotNull(run.Host.Player.GetComponent<ChestLink.SharedChests.HumanoidExtend>());
            var dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(UnityEngine.FindObjectsSortMode.None).Single();
            Assert.Equal(("$item_wood", 30), (dropped.m_itemData.m_shared.m_name, dropped.m_itemData.m_stack));
            Assert.True(UnityEngine.Vector3.Distance(dropped.transform.position, run.Host.Player.transform.position) < 2f);
            Assert.Equal(0, Count(run, "$item_wood"));
        }

        [Fact]
        public void UsingAToolWithAFullInventoryIsRefused()
        {
            using var run = new HostRun(Debug);
            run.Play(House);
            var output = run.Play("put player Stone 1595\nslot 16 right");
            Assert.Contains("[Center] Make room in your inventory first.", output);
            // The refusal comes before any owner request is made, so no backend line is logged and
            // nothing moves.
            Assert.DoesNotContain("[Shared] backend", output);
            Assert.Equal(1, run.Host.Chests["c2"].GetInventory().CountItems("$item_hammer"));
            Assert.Equal(1600, Count(run, "$item_stone"));
        }
    }
}
