/*
 * Drives a two-player host run with the MultiUserChest integration present and checks that only
 * version 0.6.2 or later takes over chest moves. The supported run logs its readiness and sends
 * both ctrl-click moves through that backend, while 0.6.1 gets a warning and leaves both
 * inventories untouched.
 */
using Xunit;

namespace ChestLink.Tests
{
    public class MultiUserChestTests
    {
        // Two players, Wood in c1 (shown at combined slot 5), Stone in the player's first slot.
        const string Session = "players 2\n" + Scripts.TwoChestHouse + "\nput c1 Wood 10\nput player Stone 5\nopen c1\n";

        [Fact]
        public void SupportedVersionCarriesCtrlClickMovesBothWays()
        {
            using var run = new HostRun("[Debug]\nLogging = true\n");
            // Ctrl-clicking chest slot 5 sends Wood to the player, then ctrl-clicking player slot
            // 0,0 sends Stone to c1. The count of two Shared lines below ties one backend round to
            // each move.
            var output = run.Play("mod MultiUserChest 0.6.2\n" + Session + "slot 5 ctrl\nshow\npslot 0 0 ctrl\nshow");
            Assert.Contains("[Info :ChestLink] MultiUserChest ready: GUID='com.maxsch.valheim.MultiUserChest', version='0.6.2'.", output);
            Assert.Contains("owner-request backend=MultiUserChest;", output);
            Assert.Contains("PLAYER: 0,0 Stone x5, 1,0 Wood x10\nCHEST c1: \n", output);
            Assert.Contains("PLAYER: 1,0 Wood x10\nCHEST c1: 0,0 Stone x5\n", output);
            Assert.Equal(2, output.Split("[Shared] backend=MultiUserChest elapsed=").Length - 1);
        }

        [Fact]
        public void OlderVersionIsWarnedAndMovesNothing()
        {
            using var run = new HostRun();
            var output = run.Play("mod MultiUserChest 0.6.1\n" + Session + "slot 5 ctrl\nshow");
            Assert.Contains("[Warning:ChestLink] MultiUserChest 0.6.1 is below the supported 0.6.2+ integration version.", output);
            Assert.Contains("[Center] Incompatible MultiUserChest version.", output);
            Assert.Contains("PLAYER: 0,0 Stone x5\nCHEST c1: 0,0 Wood x10\n", output);
        }
    }
}
