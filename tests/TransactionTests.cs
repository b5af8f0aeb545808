/*
 * Checks the TransactionsV9 path for bulk actions. A SORT runs through reserve, commit and
 * complete, leaves each chest's ZDO items equal to its saved inventory, and clears its evidence
 * files. Other tests act mid-commit to read the status command, replay leftover evidence to show
 * chests stay held after restart, and call the coordinator's RPC directly to show duplicate and
 * foreign reservations are denied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using Xunit;

namespace ChestLink.Tests
{
    // Bulk work in a multiplayer session through the TransactionsV9 coordinator (the host is server and owner).
    public class TransactionTests
    {
        const string House = "players 2\n" + Scripts.TwoChestHouse + "\nput c1 Wood 5\nput c2 Stone 7\nput c1 Stone 3\nput c2 Wood 4\nopen c1";

        /// <summary>
        /// Folder under the config directory where the coordinator keeps .txn evidence files while
        /// a commit runs.
        /// </summary>
        static string Evidence(HostRun run) => Path.Combine(run.ConfigDir, "ChestLink-transactions", "424242");

        // Clicks SORT and runs `during` inside the commit, while its locks and evidence are live.
        static string SortWith(HostRun run, Action during)
        {
            // The previous listener is still called, so the run's collected output is unchanged.
            // The finally restores it so later plays do not trigger `during` again.
            var listener = MessageHud.Listener;
            MessageHud.Listener = (type, text) => { listener(type, text); if (text == "Storage sorted.") during(); };
            try { return run.Play("click SORT"); }
            finally { MessageHud.Listener = listener; }
        }

        [Fact]
        public void SortRunsTheWholeRoundAndPublishesToTheChestZdos()
        {
            using var run = new HostRun();
            run.Play(House);
            var output = run.Play("click SORT");
            // Totals before and after are 5 + 7 + 3 + 4 = 19, so the match line shows the sort
            // neither created nor lost items.
            foreach (var step in new[] { "[TX] RESERVE tx=100001:", "[TX] COMMIT-BEGIN", "op=SORT beforeTotal=19 afterTotal=19 match=True", "op=SORT result=complete", "[TX] COMPLETE" })
                Assert.Contains(step, output);
            foreach (var chest in run.Host.Chests.Values)
            {
                // Saving the live inventory and comparing bytes with the ZDO items array shows the
                // sorted contents were written to the ZDO, which the restart below reads back.
                var saved = new ZPackage(); chest.GetInventory().Save(saved);
                Assert.Equal(saved.GetArray(), chest.m_nview.GetZDO().GetByteArray(ZDOVars.s_items));
            }
            // After restart, c1 holds Wood 5 + 4 = 9 and Stone 7 + 3 = 10, and c2 is empty.
            Assert.Contains("CHEST c1: 0,1 Wood x9, 1,1 Stone x10\nCHEST c2: \n", run.Play("restart\nshow").Replace("\r", ""));
            Assert.Empty(Directory.GetFiles(Evidence(run), "*.txn"));
        }

        [Fact]
        public void StatusPrintsTheLocksAndReservationOfARunningTransaction()
        {
            using var run = new HostRun();
            run.Play(House);
            var output = SortWith(run, () => CommandManager.Instance.TryRun("chestlink_tx_status", null));
            // Mid-commit, one reservation holds two locks, one for each linked chest. Once the
            // commit ends, the same command reports nothing held.
            Assert.Contains("reservations=1 locks=2 recovery=0 local=100001:", output);
            Assert.Contains("[TX] lock chest=100001:5 tx=100001:", output);
            Assert.Contains("[TX] lock chest=100001:6 tx=100001:", output);
            Assert.Matches(@"\[TX\] reservation tx=100001:\w+ requester=100001 op=SORT age=[\d.]+s granted=True result=False waitingPeers=\[\]", output);
            Assert.Contains("reservations=0 locks=0 recovery=0 local=none", run.Play("console chestlink_tx_status"));
        }

        [Fact]
        public void EvidenceOfAnUnfinishedCommitHoldsItsChestsAfterRestart()
        {
            using var run = new HostRun();
            run.Play(House);
            var left = new Dictionary<string, byte[]>();
            // The .txn files exist only while the commit runs, so they are copied then and written
            // back afterwards, as if the session had stopped mid-commit.
            SortWith(run, () => { foreach (var file in Directory.GetFiles(Evidence(run), "*.txn")) left[file] = File.ReadAllBytes(file); });
            Assert.NotEmpty(left);
            foreach (var kv in left) File.WriteAllBytes(kv.Key, kv.Value);
            var output = run.Play("restart\nconsole chestlink_tx_status\nopen c1\nclick SORT\nclick TAKE ALL\nshow");
            Assert.Contains("[TX] Unresolved previous-session transactions: 2 chest(s) held for recovery.", output);
            Assert.Contains("[TX] recovery-hold chest=100001:5", output);
            Assert.Contains("[TX] recovery-hold chest=100001:6", output);
            // SORT and TAKE ALL are each refused with the busy message and never reach RESERVE,
            // and c1 keeps the layout from the first sort.
            Assert.Equal(2, output.Split("[Center] Storage is busy.").Length - 1);
            Assert.DoesNotContain("[TX] RESERVE", output);
            Assert.Contains("CHEST c1: 0,1 Wood x9, 1,1 Stone x10", output);
        }

        [Fact]
        public void CoordinatorDeniesASecondReservationOnALockedChestAndAnInvalidId()
        {
            using var run = new HostRun();
            run.Play(House);
            // Reads the coordinator's private static RPC by reflection, so reservation requests
            // can be sent without going through the toolbar.
            var rpc = (CustomRPC)typeof(ChestLinkPlugin).Assembly.GetType("ChestLink.Networking.ChestLinkTransactions")
                .GetField("rpc", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            void Reserve(string id, string chest)
            {
                // Only the transaction id and target chest change between the three calls.
                var p = new ZPackage(); p.Write(1); p.Write(id); p.Write("SORT");
                p.Write(1); p.Write(run.Host.Chests[chest].m_nview.GetZDO().m_uid); p.Write(0L); p.Write(5); p.Write(2); p.Write("");
                rpc.SendPackage(ZRoutedRpc.instance.GetServerPeerID(), p);
            }
            Reserve("100001:first", "c1");
            Reserve("100001:second", "c1");
            Reserve("42:stranger", "c2");
            var output = run.Play("console chestlink_tx_status");
            // These lines are searched in run.Output because the reservations were sent outside
            // this Play call. The second request on c1 and the foreign-id request must leave no
            // trace, not even a rejection line.
            Assert.Contains("[TX] RESERVE tx=100001:first op=SORT", run.Output);
            Assert.DoesNotContain("tx=100001:second", run.Output);
            Assert.DoesNotContain("stranger", run.Output);
            Assert.DoesNotContain("RPC rejected", run.Output);
            Assert.Contains("reservations=1 locks=1 ", output);
        }
    }
}
