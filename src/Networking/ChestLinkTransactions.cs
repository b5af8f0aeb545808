/*
 * Coordinates multi-chest inventory changes among networked peers as a lock-then-commit protocol,
 * with the server acting as coordinator. A client calls BeginMutation, whose Run coroutine sends
 * Reserve; the server records a Reservation, installs chest locks and sends Lock to every
 * participant, each of which answers with LockAck carrying snapshots of the chests it owns. Once
 * every participant has acknowledged, the server hands chest ownership to the requester and sends
 * Grant; the requester applies that baseline, runs the commit callback, publishes the new chest
 * bytes and resends Result until the server's ZDOs match and it broadcasts Complete. All peers
 * share the static lock, mirror and recovery-hold tables, which block other chest access
 * meanwhile, and evidence files written along the way make chests of unfinished transactions stay
 * held after a restart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using ChestLink.Compatibility;
using ChestLink.Storage;
using ChestLink.UI;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ChestLink.Networking
{
    /// <summary>
    /// All state is static and belongs to one session; EnsureSession clears it when the local
    /// session ID or network instance changes.
    /// </summary>
    internal static class ChestLinkTransactions
    {
        /// <summary>
        /// Message kinds are written as ints at the start of every packet, so every peer must use
        /// the same numbering.
        /// </summary>
        private enum Message { Reserve = 1, Lock = 2, LockAck = 3, Grant = 4, Abort = 5, Result = 6, Complete = 7, Deny = 8, Hello = 9, Handoff = 10 }
        /// <summary>
        /// One chest: its ZDO id, the owning peer's session ID, the grid size and the serialized
        /// inventory; Reserve sends it with empty Bytes because only id and size matter there.
        /// </summary>
        private sealed class Snapshot { internal ZDOID Id; internal long Owner; internal int Width, Height; internal byte[] Bytes; }
        /// <summary>
        /// Stored by each peer per locked chest; recovery and mirror blocks report a synthetic
        /// instance with TransactionId "recovery" and no requester.
        /// </summary>
        internal sealed class LockInfo { internal string TransactionId, Operation; internal long Requester; }
        /// <summary>
        /// Server-side record of one transaction from Reserve until Close.
        /// </summary>
        private sealed class Reservation
        {
            internal string Id, Operation;
            internal long Requester;
            /// <summary>
            /// Chests as requested, with Owner filled in by Reserve from the current ZDO owner.
            /// </summary>
            internal List<Snapshot> Chests;
            /// <summary>
            /// Participants must equal Acks, as sets, before the reservation is granted.
            /// </summary>
            internal HashSet<long> Participants, Acks = new();
            /// <summary>
            /// Owner-captured contents keyed by chest; Close sends them back out when the
            /// transaction ends without a result.
            /// </summary>
            internal Dictionary<ZDOID, Snapshot> Baseline = new();
            /// <summary>
            /// Set by the first valid Result; any later Result must carry the same bytes.
            /// </summary>
            internal List<Snapshot> Result;
            internal float Started, LastSend;
            internal bool Granted;
        }
        /// <summary>
        /// Requester-side state for the single local transaction in flight.
        /// </summary>
        private sealed class Pending
        {
            internal string Id, Operation, Error;
            internal List<StorageSource> Sources;
            /// <summary>
            /// Baseline arrives with Grant; Result is captured after a successful commit and resent
            /// until Complete.
            /// </summary>
            internal List<Snapshot> Baseline, Result;
            /// <summary>
            /// Applied turns true only after the commit scope accepts; from then on AbortLocal does
            /// nothing and the outcome is settled by the coordinator.
            /// </summary>
            internal bool Granted, Finished, Applied;
            internal float Started, LastSend;
            internal Player Actor;
            /// <summary>
            /// Player inventory bytes and hash taken when the action began; Run compares the hash
            /// again before and after the commit.
            /// </summary>
            internal string PlayerBeforeHash;
            internal byte[] PlayerBeforeBytes;
        }
        /// <summary>
        /// Only one local transaction at a time: BeginMutation refuses while pending is set.
        /// </summary>
        internal static bool IsLocalSortBusy => pending != null;
        /// <summary>
        /// Both properties report whether Run is inside the commit scope, the only time
        /// executingTransactionId is non-empty.
        /// </summary>
        internal static bool IsExecutingDistributedSort => executingTransactionId.Length != 0;
        internal static bool IsExecutingChestMutation => executingTransactionId.Length != 0;
        /// <summary>
        /// True while Publish writes chest bytes; IsContainerIOBlocked lets those writes through.
        /// </summary>
        internal static bool IsPublishing => publishing;
        private static string executingTransactionId = "";
        private static CustomRPC rpc;
        /// <summary>
        /// Server only: open reservations by transaction id.
        /// </summary>
        private readonly static Dictionary<string, Reservation> Reservations = new();
        /// <summary>
        /// Every peer: chest to the transaction whose lock it installed; the main source of
        /// blocking.
        /// </summary>
        private readonly static Dictionary<ZDOID, LockInfo> Locks = new();
        /// <summary>
        /// Transaction id to final reason; Reserve, ReceiveLock, Handoff and Result consult it so
        /// late or repeated messages do not reopen a finished transaction.
        /// </summary>
        private readonly static Dictionary<string, string> Closed = new();
        /// <summary>
        /// Cached reply per transaction, so a repeated Lock answers with the same snapshots instead
        /// of capturing again.
        /// </summary>
        private readonly static Dictionary<string, List<Snapshot>> LockReplies = new();
        /// <summary>
        /// Contents Complete applied to a chest; it stays blocked until its ZDO item bytes equal
        /// these.
        /// </summary>
        private readonly static Dictionary<ZDOID, Snapshot> Mirrors = new();
        /// <summary>
        /// Chests from evidence files of earlier sessions or from commits whose outcome failed;
        /// they stay blocked for the rest of the session.
        /// </summary>
        private readonly static HashSet<ZDOID> RecoveryHolds = new();
        private static Pending pending;
        private static bool publishing;
        /// <summary>
        /// With sessionNet, identifies the session the tables belong to; a change triggers the full
        /// reset in EnsureSession.
        /// </summary>
        private static long sessionPeer;
        private static float lastHello;
        /// <summary>
        /// Non-null means the recovery directory exists and was scanned; EnsureSession returns
        /// early once it is set.
        /// </summary>
        private static string recoveryPath;
        private static ZNet sessionNet;
        private static float nextSessionWarning;
        /// <summary>
        /// Local, Server and IsServer fall back to 0 or false when the network managers are
        /// missing; Send drops packets addressed to peer 0.
        /// </summary>
        private static long Local => ZDOMan.instance != null ? ZDOMan.GetSessionID() : 0;
        private static long Server => ZRoutedRpc.instance != null ? ZRoutedRpc.instance.GetServerPeerID() : 0;
        private static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// The same RPC carries every message in both directions; both receivers go to Handle,
        /// which sorts by type, and the Tick coroutine keeps running for the plugin's lifetime.
        /// </summary>
        internal static void Initialize()
        {
            rpc = NetworkManager.Instance.AddRPC("TransactionsV9", ReceiveServer, ReceiveClient);
            CommandManager.Instance.AddConsoleCommand(new StatusCommand());
            ChestLinkPlugin.Instance.StartCoroutine(Tick());
            ChestLinkPlugin.Log.LogInfo("[TX] protocol=TransactionsV9 atomic-local-commit owner-snapshot coordinator-locks");
        }

        /// <summary>
        /// A chest qualifies only when the source inventory is the container's own and its network
        /// view is valid and owned by some peer.
        /// </summary>
        internal static bool CanParticipateInDistributedSort(StorageSource source)
        {
            return source != null && source.Inventory != null && source.Container != null &&
                   source.Inventory == source.Container.GetInventory() && View(source.Container) != null &&
                   View(source.Container).IsValid() && View(source.Container).HasOwner();
        }

        /// <summary>
        /// Sorting is a mutation whose commit step is the session sort.
        /// </summary>
        internal static bool BeginSort(IList<StorageSource> sources)
        {
            return BeginMutation(sources, "SORT", () => StorageSorter.SortCurrentSession());
        }

        /// <summary>
        /// Returns true once the Run coroutine is launched; the real outcome arrives later through
        /// pending, and afterCommit runs only on a clean completion.
        /// </summary>
        internal static bool BeginMutation(IList<StorageSource> sources, string operation, Func<bool> commit, Action afterCommit = null)
        {
            if (!EnsureSession()) { Show("Connecting to storage…"); return false; }
            if (SharedTransfers.Busy || pending != null || sources == null || sources.Count == 0 || commit == null || Player.m_localPlayer == null) { Show("Finishing previous action…"); return false; }
            // Deduplicates sources by chest id, keeping the first, so listing the same chest twice
            // gives one lock.
            var unique = sources.Where(x => x != null).GroupBy(x => Id(x.Container)).Select(x => x.First()).ToList();
            // Any chest that cannot be owned or is locked, held or still mirroring rejects the
            // whole action; ReportFirstBlockedAttempt shows the message itself.
            if (unique.Count == 0 || unique.Any(x => !CanParticipateInDistributedSort(x)) || ReportFirstBlockedAttempt(operation, unique)) return false;
            if (MultiUserChestCompat.HasPendingWork(unique.Select(x => x.Inventory).Concat(new[] { Player.m_localPlayer.GetInventory() }))) { Show("Finishing previous action…"); return false; }
            // The id starts with the local session ID and a colon, which Reserve on the server
            // requires; session 42 gives "42:" followed by 32 hex digits.
            var p = new Pending { Id = Local + ":" + System.Guid.NewGuid().ToString("N"), Operation = operation, Sources = unique, Actor = Player.m_localPlayer,
                Started = Time.realtimeSinceStartup, PlayerBeforeBytes = NetworkInventoryCommit.Serialize(Player.m_localPlayer.GetInventory()) };
            p.PlayerBeforeHash = NetworkInventoryCommit.Hash(p.PlayerBeforeBytes);
            pending = p;
            ChestLinkPlugin.Instance.StartCoroutine(Run(p, commit, afterCommit));
            return true;
        }

        /// <summary>
        /// Drives the requester side: wait for Grant, take over the chests, commit, publish, then
        /// resend Result until Complete sets Finished. Each wait rechecks pending == p, so a
        /// session reset or abort ends the coroutine without touching the new state.
        /// </summary>
        private static IEnumerator Run(Pending p, Func<bool> commit, Action afterCommit)
        {
            SendReserve(p);
            while (!p.Granted && !p.Finished && pending == p && Time.realtimeSinceStartup - p.Started < 10f) yield return null;
            if (pending != p) yield break;
            if (!p.Granted || p.Finished || StorageSessionManager.Current == null) { AbortLocal(p, p.Error ?? "Preparation cancelled or timed out"); yield break; }
            string seedError = null;
            // First pass copies the baseline into every loaded chest without needing ownership, so
            // the local view matches the owners' snapshots before handoff; a snapshot that fails
            // to round-trip aborts here.
            try { foreach (var snapshot in p.Baseline) Apply(snapshot, false); }
            catch (Exception ex) { seedError = ex.Message; }
            if (seedError != null) { AbortLocal(p, seedError); yield break; }
            // Owners pass ownership in Handoff; every source gets 5 more seconds to become locally
            // owned.
            var ownerDeadline = Time.realtimeSinceStartup + 5f;
            while (pending == p && !p.Finished && Time.realtimeSinceStartup < ownerDeadline && p.Sources.Any(x => View(x.Container) == null || !View(x.Container).IsOwner())) yield return null;
            if (pending != p) yield break;
            if (p.Finished || StorageSessionManager.Current == null || p.Sources.Any(x => View(x.Container) == null || !View(x.Container).IsOwner())) { AbortLocal(p, "Ownership handoff cancelled or timed out"); yield break; }
            var player = Player.m_localPlayer;
            // The player inventory must still hash to the value from BeginMutation; picking up an
            // item while waiting aborts with the "changed" message.
            if (player == null || player != p.Actor || p.Sources.Any(x => !CanParticipateInDistributedSort(x)) || p.PlayerBeforeHash != NetworkInventoryCommit.Hash(NetworkInventoryCommit.Serialize(player.GetInventory()))) { AbortLocal(p, "Player inventory changed while preparing; retry the action"); yield break; }

            string error = null;
            try
            {
                // Second pass requires ownership, so the commit starts from exactly the granted
                // contents.
                foreach (var snapshot in p.Baseline) Apply(snapshot, true);
                // A lock released by Complete or a session reset while waiting means the
                // coordinator no longer backs this commit.
                foreach (var source in p.Sources) { LockInfo held; if (!Locks.TryGetValue(Id(source.Container), out held) || held.TransactionId != p.Id) throw new InvalidOperationException("Reservation was lost before commit"); }
                // Marks these chests as the ones being committed, so TryGetBlockingLock lets the
                // commit touch them despite their locks.
                executingTransactionId = p.Id;
                // The scope covers every source inventory plus the player's; Validate and Accept
                // must both succeed before Applied is set.
                using (var scope = new NetworkInventoryCommit(p.Sources.Select(x => x.Inventory).Concat(new[] { player.GetInventory() }), p.Id))
                {
                    var playerAmountBefore = NetworkInventoryCommit.Items(player.GetInventory()).Sum(x => x.m_stack);
                    var chestAmountBefore = p.Sources.Sum(x => NetworkInventoryCommit.Items(x.Inventory).Sum(item => item.m_stack));
                    ChestLinkPlugin.Log.LogInfo($"[TX] COMMIT-BEGIN tx={p.Id} op={p.Operation} executor={Local} playerBefore={playerAmountBefore} chestBefore={chestAmountBefore}");
                    // A false return from the callback counts as a rejected commit, the same as an
                    // exception.
                    if (!commit()) throw new InvalidOperationException("Requested move no longer valid");
                    scope.Validate(p.Operation);
                    // For chest-only operations the player inventory must be byte-identical
                    // afterwards.
                    if ((p.Operation == "SORT" || p.Operation == "MOVE-CHEST") && NetworkInventoryCommit.Hash(NetworkInventoryCommit.Serialize(player.GetInventory())) != p.PlayerBeforeHash)
                        throw new InvalidOperationException("Chest-only operation changed player inventory");
                    p.Result = p.Sources.Select(x => Capture(x.Container)).ToList();
                    ChestLinkPlugin.Log.LogInfo($"[TX] COMMIT-VALIDATED tx={p.Id} playerAfter={NetworkInventoryCommit.Items(player.GetInventory()).Sum(x => x.m_stack)} chestAfter={p.Sources.Sum(x => NetworkInventoryCommit.Items(x.Inventory).Sum(item => item.m_stack))}");
                    // Local evidence with baseline, result and player inventories is written
                    // before Accept, so an interrupted commit leaves a record that holds these
                    // chests on the next start.
                    SaveEvidence(p.Id, p.Operation, p.Baseline, p.Result, player.GetInventory(), p.PlayerBeforeBytes);
                    // Applied is set before Publish: if Publish throws, the commit stands, an
                    // interruption notice is shown and the retry loop publishes again.
                    scope.Accept(); p.Applied = true; Publish(p.Result, p.Id);
                }
            } catch (Exception ex) { error = ex.Message; ChestLinkPlugin.Log.LogError("[TX] COMMIT tx=" + p.Id + " " + ex); }
            finally { executingTransactionId = ""; }
            // Without Applied nothing was committed, so the server is asked to release the
            // reservation.
            if (!p.Applied) { AbortLocal(p, error ?? "Commit rejected"); yield break; }
            if (error != null) Show("Transfer interrupted. Storage temporarily locked.");
            SendResult(p);
            var noticeAt = Time.realtimeSinceStartup + 10f;
            while (pending == p && !p.Finished)
            {
                // Once a second, republish and resend Result until the server's ZDOs match and it
                // answers with Complete.
                if (Time.realtimeSinceStartup - p.LastSend > 1f)
                {
                    try { Publish(p.Result, p.Id); SendResult(p); }
                    catch (Exception ex) { ChestLinkPlugin.Log.LogError("[TX] result retry: " + ex.Message); p.LastSend = Time.realtimeSinceStartup; }
                }
                if (Time.realtimeSinceStartup > noticeAt) { Show("Waiting for chest…"); noticeAt = Time.realtimeSinceStartup + 30f; }
                yield return null;
            }
            // Evidence is kept when Complete reported a failure; afterCommit runs only when the
            // error is null.
            if (pending == p)
            {
                pending = null;
                if (p.Error == null)
                {
                    DeleteEvidence(p.Id);
                    ChestLinkPlugin.Log.LogInfo($"[TX] COMPLETE tx={p.Id} op={p.Operation} elapsed={(Time.realtimeSinceStartup - p.Started) * 1000f:0}ms");
                    afterCommit?.Invoke();
                }
                LinkedStoragePanel.RefreshAfterTransaction();
            }
        }

        /// <summary>
        /// Reserve carries only ids and sizes; the owners supply the contents later in LockAck.
        /// </summary>
        private static void SendReserve(Pending p)
        {
            var pkg = Packet(Message.Reserve, p.Id); pkg.Write(p.Operation);
            WriteSnapshots(pkg, p.Sources.Select(x => new Snapshot { Id = Id(x.Container), Width = x.Inventory.GetWidth(), Height = x.Inventory.GetHeight(), Bytes = new byte[0] }).ToList());
            Send(Server, pkg);
        }

        private static void SendResult(Pending p)
        {
            var pkg = Packet(Message.Result, p.Id); WriteSnapshots(pkg, p.Result); p.LastSend = Time.realtimeSinceStartup; Send(Server, pkg);
        }

        /// <summary>
        /// Has no effect after Applied, since the committed state must be resolved by the
        /// coordinator rather than rolled back here.
        /// </summary>
        private static void AbortLocal(Pending p, string reason)
        {
            if (p.Applied) return;
            var pkg = Packet(Message.Abort, p.Id); pkg.Write(reason); Send(Server, pkg);
            if (pending == p) pending = null;
            ChestLinkPlugin.Log.LogWarning("[TX] aborted id=" + p.Id + " reason=" + reason);
            // Reasons containing "changed" get the items-changed message; all others the
            // unavailable-chest one.
            Show(reason.IndexOf("changed", StringComparison.OrdinalIgnoreCase) >= 0 ? "Items changed. Try again." : "Chest unavailable. Try again shortly.");
        }

        private static IEnumerator ReceiveServer(long sender, ZPackage pkg) { Handle(sender, pkg); yield break; }
        private static IEnumerator ReceiveClient(long sender, ZPackage pkg) { Handle(sender, pkg); yield break; }

        /// <summary>
        /// Packets for this peer, or for the server when running as server, are handled at once
        /// from a fresh package over the same bytes so reading starts at the beginning; peer 0 or
        /// an unregistered RPC drops the packet.
        /// </summary>
        private static void Send(long peer, ZPackage pkg)
        {
            if (peer == Local || IsServer && peer == Server) Handle(Local, new ZPackage(pkg.GetArray()));
            else if (peer != 0 && rpc != null) rpc.SendPackage(peer, pkg);
        }
        /// <summary>
        /// Every packet starts with the message type and transaction id, which Handle reads first.
        /// </summary>
        private static ZPackage Packet(Message type, string id) { var pkg = new ZPackage(); pkg.Write((int)type); pkg.Write(id); return pkg; }

        /// <summary>
        /// Dispatches every message: coordinator types run only when this peer is the server, the
        /// rest only when the sender is the server, including a server sending to itself. An
        /// exception drops just that packet.
        /// </summary>
        private static void Handle(long sender, ZPackage pkg)
        {
            if (!EnsureSession()) return;
            try
            {
                var type = (Message)pkg.ReadInt(); var id = pkg.ReadString();
                // Ids longer than 120 characters are ignored.
                if (id.Length > 120) return; bool fromServer = sender == Server || IsServer && sender == Local;
                switch (type)
                {
                    case Message.Reserve: if (IsServer) Reserve(sender, id, pkg.ReadString(), ReadSnapshots(pkg)); break;
                    case Message.Lock: if (fromServer) ReceiveLock(id, pkg); break;
                    case Message.LockAck: if (IsServer) Ack(sender, id, pkg.ReadBool(), pkg.ReadString(), ReadSnapshots(pkg)); break;
                    // Grant counts only for the current local transaction while it is neither
                    // finished nor already granted; its snapshots become the baseline.
                    case Message.Grant: if (fromServer && pending != null && pending.Id == id && !pending.Finished && !pending.Granted) { pending.Baseline = ReadSnapshots(pkg); pending.Granted = true; } break;
                    case Message.Result: if (IsServer) Result(sender, id, ReadSnapshots(pkg)); break;
                    case Message.Complete: if (fromServer) Complete(id, pkg.ReadString(), ReadSnapshots(pkg)); break;
                    // Abort counts only from the requester and only before a result arrived;
                    // afterwards the server waits for the published result.
                    case Message.Abort: if (IsServer && Reservations.TryGetValue(id, out var reservation) && reservation.Requester == sender && reservation.Result == null) Close(reservation, pkg.ReadString(), null); break;
                    case Message.Deny: if (fromServer && pending != null && pending.Id == id && !pending.Applied) { pending.Error = pkg.ReadString(); pending.Finished = true; } break;
                    case Message.Handoff: if (fromServer) Handoff(id, pkg.ReadLong(), ReadSnapshots(pkg)); break;
                    // A peer's periodic Hello makes the server send it Lock for every open
                    // reservation, so a peer that joined later also blocks those chests.
                    case Message.Hello: if (IsServer) foreach (var r in Reservations.Values.ToList()) SendLock(r, sender); break;
                }
            }
            catch (Exception ex) { ChestLinkPlugin.Log.LogError("[TX] RPC rejected sender=" + sender + " " + ex); }
        }

        /// <summary>
        /// Coordinator entry point: replays for a duplicate request, validates the id and chest
        /// list, then takes as participants all ready peers, itself, the requester and each chest
        /// owner.
        /// </summary>
        private static void Reserve(long requester, string id, string operation, List<Snapshot> chests)
        {
            if (Closed.ContainsKey(id)) { Deny(requester, id, "Transaction already finished"); return; }
            // A repeated Reserve from the same requester resends Grant or the Locks instead of
            // creating a second reservation; the same id from another requester is ignored.
            if (Reservations.TryGetValue(id, out var existing)) { if (existing.Requester != requester) return; if (existing.Granted) SendGrant(existing); else foreach (var peer in existing.Participants) SendLock(existing, peer); return; }
            // The id must begin with the requester's session ID and a colon, form a valid file
            // name after ':' becomes '_', and list distinct chests; operation names are capped at
            // 40 characters.
            if (string.IsNullOrEmpty(id) || !id.StartsWith(requester + ":", StringComparison.Ordinal) || id.Replace(':', '_').IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || chests.Count == 0 || chests.Select(x => x.Id).Distinct().Count() != chests.Count || operation.Length > 40) { Deny(requester, id, "Invalid request"); return; }
            var participants = ReadyPeers(); participants.Add(Local); participants.Add(requester);
            foreach (var chest in chests)
            {
                // All checks run before any lock is installed, so a denial leaves no partial locks
                // behind.
                if (Locks.ContainsKey(chest.Id) || RecoveryHolds.Contains(chest.Id)) { Deny(requester, id, "Storage is reserved by another transaction"); return; }
                var z = ZDOMan.instance.GetZDO(chest.Id); if (z == null || z.GetOwner() == 0) { Deny(requester, id, "Chest is not loaded by an owner"); return; }
                chest.Owner = z.GetOwner(); participants.Add(chest.Owner);
            }
            var r = new Reservation { Id = id, Requester = requester, Operation = operation, Chests = chests, Participants = participants, Started = Time.realtimeSinceStartup };
            Reservations.Add(id, r); InstallLocks(id, requester, operation, chests);
            ChestLinkPlugin.Log.LogInfo($"[TX] RESERVE tx={id} op={operation} requester={requester} chests={chests.Count} ids=[{string.Join(",", chests.Select(x => x.Id.ToString()))}] participants={participants.Count}");
            foreach (var peer in participants.ToList()) SendLock(r, peer);
        }

        /// <summary>
        /// Ready peers with a spawned character; they receive Locks even when they own none of the
        /// chests.
        /// </summary>
        private static HashSet<long> ReadyPeers()
        {
            var set = new HashSet<long>();
            if (ZNet.instance != null && ZNet.instance.m_peers != null)
                foreach (var peer in ZNet.instance.m_peers) if (peer.IsReady() && peer.m_characterID != ZDOID.None) set.Add(peer.m_uid);
            return set;
        }

        private static void Deny(long target, string id, string reason) { var pkg = Packet(Message.Deny, id); pkg.Write(reason); Send(target, pkg); }

        private static void SendLock(Reservation r, long target)
        { var pkg = Packet(Message.Lock, r.Id); pkg.Write(r.Requester); pkg.Write(r.Operation); WriteSnapshots(pkg, r.Chests); Send(target, pkg); r.LastSend = Time.realtimeSinceStartup; }

        /// <summary>
        /// Records each chest's lock, replacing an entry of the same transaction and throwing on a
        /// different one; also drops an item being dragged from a locked chest.
        /// </summary>
        private static void InstallLocks(string id, long requester, string operation, List<Snapshot> chests)
        {
            foreach (var c in chests)
            {
                if (Locks.TryGetValue(c.Id, out var held) && held.TransactionId != id) throw new InvalidOperationException("Conflicting coordinator reservation");
                Locks[c.Id] = new LockInfo { TransactionId = id, Requester = requester, Operation = operation };
            }
            var gui = InventoryGui.instance;
            if (gui != null && gui.m_dragInventory != null && chests.Any(x => Find(x.Id)?.GetInventory() == gui.m_dragInventory)) gui.SetupDragItem(null, null, 1);
        }

        /// <summary>
        /// Participant side: install the locks, then snapshot each chest the coordinator lists as
        /// owned by this peer. The first successful reply is cached and resent for later Locks of
        /// the same id without rechecking.
        /// </summary>
        private static void ReceiveLock(string id, ZPackage pkg)
        {
            var requester = pkg.ReadLong(); var operation = pkg.ReadString(); var chests = ReadSnapshots(pkg);
            if (Closed.ContainsKey(id)) return;
            bool ok = true; string reason = ""; List<Snapshot> replies;
            if (!LockReplies.TryGetValue(id, out replies))
            {
                replies = new List<Snapshot>();
                try
                {
                    InstallLocks(id, requester, operation, chests);
                    var invs = chests.Select(x => Find(x.Id)).Where(x => x != null).Select(x => x.GetInventory()).ToList();
                    // The requester also checks its own inventory for pending work in the
                    // multi-user chest layer.
                    if (requester == Local && Player.m_localPlayer != null) invs.Add(Player.m_localPlayer.GetInventory());
                    if (MultiUserChestCompat.HasPendingWork(invs)) throw new InvalidOperationException("Earlier MUC operation is still pending");
                    foreach (var expected in chests.Where(x => x.Owner == Local))
                    {
                        var c = Find(expected.Id);
                        if (c == null || View(c) == null || !View(c).IsOwner()) throw new InvalidOperationException("Snapshot owner changed or chest unloaded");
                        // A size different from what the requester reported rejects the lock.
                        var current = Capture(c); if (current.Width != expected.Width || current.Height != expected.Height) throw new InvalidOperationException("Chest dimensions changed"); replies.Add(current);
                    }
                    LockReplies[id] = replies;
                }
                catch (Exception ex) { ok = false; reason = ex.Message; LockReplies.Remove(id); }
            }
            var ack = Packet(Message.LockAck, id); ack.Write(ok); ack.Write(reason); WriteSnapshots(ack, replies); Send(Server, ack);
        }

        /// <summary>
        /// Stores each owner's snapshots as the baseline and grants once every participant has
        /// acknowledged and every chest has a baseline; any refusal closes the reservation.
        /// </summary>
        private static void Ack(long sender, string id, bool ok, string reason, List<Snapshot> snapshots)
        {
            if (!Reservations.TryGetValue(id, out var r) || r.Granted || !r.Participants.Contains(sender)) return;
            if (!ok) { Close(r, reason, null); return; }
            // An owner's ack must include a non-empty snapshot of the requested size for every
            // chest it owns.
            foreach (var chest in r.Chests.Where(x => x.Owner == sender)) { var owned = snapshots.FirstOrDefault(x => x.Id == chest.Id); if (owned == null || owned.Width != chest.Width || owned.Height != chest.Height || owned.Bytes.Length == 0) { Close(r, "Owner snapshot missing", null); return; } r.Baseline[chest.Id] = owned; }
            // Example: participants {server, requester, owner}; the first two acks return here and
            // the third grants, provided the owner's ack filled the baseline.
            r.Acks.Add(sender); if (!r.Participants.SetEquals(r.Acks) || r.Baseline.Count != r.Chests.Count) return;
            // Coordinator evidence is written before granting, so a restart after chests change
            // hands still holds them.
            SaveEvidence(r.Id, r.Operation, r.Baseline.Values.ToList(), null, null);
            r.Granted = true;
            var handoff = Packet(Message.Handoff, r.Id); handoff.Write(r.Requester); WriteSnapshots(handoff, r.Baseline.Values.ToList());
            // Owners get Handoff before the requester gets Grant.
            foreach (var owner in r.Chests.Select(x => x.Owner).Distinct()) Send(owner, handoff);
            SendGrant(r);
        }

        /// <summary>
        /// Owner side: for each granted chest it owns, writes the snapshot into the ZDO and passes
        /// ownership to the requester. A failed check stops the whole pass, leaving later chests
        /// with their owner, so the requester's ownership wait can time out.
        /// </summary>
        private static void Handoff(string id, long requester, List<Snapshot> snapshots)
        {
            foreach (var snapshot in snapshots.Where(x => x.Owner == Local))
            {
                LockInfo held;
                if (!Locks.TryGetValue(snapshot.Id, out held) || held.TransactionId != id || Closed.ContainsKey(id)) return;
                var container = Find(snapshot.Id); if (container == null) return;
                var z = View(container).GetZDO();
                // Already handed over, for instance by a repeated Handoff.
                if (z.GetOwner() == requester) continue;
                // The live inventory must still equal the snapshot this owner sent in its ack.
                if (!View(container).IsOwner() || !Equal(NetworkInventoryCommit.Serialize(container.GetInventory()), snapshot.Bytes)) return;
                z.Set(ZDOVars.s_items, snapshot.Bytes);
                z.SetOwner(requester);
                ZDOMan.instance.ForceSendZDO(requester, snapshot.Id);
            }
        }

        private static void SendGrant(Reservation r) { var pkg = Packet(Message.Grant, r.Id); WriteSnapshots(pkg, r.Baseline.Values.ToList()); Send(r.Requester, pkg); }

        private static void Result(long sender, string id, List<Snapshot> snapshots)
        {
            // A Result for a closed transaction gets Complete with the stored reason and no
            // snapshots, which ends the requester's retry loop.
            if (Closed.TryGetValue(id, out var reason)) { var complete = Packet(Message.Complete, id); complete.Write(reason); WriteSnapshots(complete, new List<Snapshot>()); Send(sender, complete); return; }
            if (!Reservations.TryGetValue(id, out var r) || !r.Granted || r.Requester != sender) return;
            // The result must name every reserved chest exactly once with the baseline's size;
            // otherwise Handle logs and drops it.
            if (snapshots.Count != r.Chests.Count || snapshots.Select(x => x.Id).Distinct().Count() != snapshots.Count || snapshots.Any(x => !r.Baseline.ContainsKey(x.Id) || x.Width != r.Baseline[x.Id].Width || x.Height != r.Baseline[x.Id].Height)) throw new InvalidOperationException("Result does not match reservation");
            if (r.Result != null && !SameSnapshots(r.Result, snapshots)) throw new InvalidOperationException("Conflicting repeated result");
            if (r.Result == null) { SaveEvidence(r.Id, r.Operation, r.Baseline.Values.ToList(), snapshots, null); r.Result = snapshots; }
            TryFinalize(r);
        }

        /// <summary>
        /// Closes as complete only when the server's copy of each chest's item bytes equals the
        /// result, i.e. the requester's publish has arrived; Tick calls it again until then.
        /// </summary>
        private static void TryFinalize(Reservation r)
        {
            if (r.Result == null) return;
            foreach (var result in r.Result)
            {
                var z = ZDOMan.instance.GetZDO(result.Id); if (z == null || !Equal(z.GetByteArray(ZDOVars.s_items, null), result.Bytes)) return;
            }
            Close(r, "complete", r.Result);
        }

        /// <summary>
        /// Ends a reservation with the result or, on failure, the baseline so peers roll back;
        /// applies locally through Complete, then tells every ready peer and participant besides
        /// itself.
        /// </summary>
        private static void Close(Reservation r, string reason, List<Snapshot> result)
        {
            Reservations.Remove(r.Id); Closed[r.Id] = reason;
            var snapshots = result ?? r.Baseline.Values.ToList();
            var pkg = Packet(Message.Complete, r.Id); pkg.Write(reason); WriteSnapshots(pkg, snapshots);
            Complete(r.Id, reason, snapshots);
            var peers = ReadyPeers(); peers.UnionWith(r.Participants); peers.Remove(Local);
            foreach (var peer in peers) Send(peer, pkg);
            DeleteEvidence(r.Id);
            ChestLinkPlugin.Log.LogInfo($"[TX] DECISION tx={r.Id} op={r.Operation} result={reason} elapsed={(Time.realtimeSinceStartup - r.Started) * 1000f:0}ms");
        }

        /// <summary>
        /// Every peer: applies the final snapshots to chests this transaction locked, releases its
        /// locks and settles the local pending transaction.
        /// </summary>
        private static void Complete(string id, string reason, List<Snapshot> snapshots)
        {
            foreach (var snapshot in snapshots)
            {
                LockInfo held; if (!Locks.TryGetValue(snapshot.Id, out held) || held.TransactionId != id) continue;
                // Non-owners always take the final contents; an owner overwrites only on failure,
                // since on success it already holds them. Mirrors keeps the chest blocked until
                // its ZDO catches up.
                var container = Find(snapshot.Id); if (container != null && (!View(container).IsOwner() || reason != "complete")) { Apply(snapshot, false); Mirrors[snapshot.Id] = snapshot; }
            }
            foreach (var key in Locks.Where(x => x.Value.TransactionId == id).Select(x => x.Key).ToList()) Locks.Remove(key);
            LockReplies.Remove(id); Closed[id] = reason;
            // A requester that already committed but hears a failure marks its chests as recovery
            // holds and reports that the outcome needs recovery.
            if (pending != null && pending.Id == id) { if (pending.Applied && reason != "complete") { Hold(pending.Sources.Select(x => Id(x.Container))); pending.Error = "Commit outcome needs recovery: " + reason; } else pending.Error = reason == "complete" ? null : reason; pending.Finished = true; }
            LinkedStoragePanel.RefreshAfterTransaction();
        }

        /// <summary>
        /// Snapshot of the live inventory with the ZDO's current owner.
        /// </summary>
        private static Snapshot Capture(Container c)
        { var inv = c.GetInventory(); return new Snapshot { Id = Id(c), Owner = View(c).GetZDO().GetOwner(), Width = inv.GetWidth(), Height = inv.GetHeight(), Bytes = NetworkInventoryCommit.Serialize(inv) }; }

        /// <summary>
        /// Overwrites a loaded chest's items with the snapshot; with owned the chest must be loaded
        /// and locally owned, without it an unloaded chest is skipped.
        /// </summary>
        private static void Apply(Snapshot s, bool owned)
        {
            var c = Find(s.Id); if (c == null) { if (owned) throw new InvalidOperationException("Chest unloaded"); return; }
            if (owned && !View(c).IsOwner()) throw new InvalidOperationException("Lost chest ownership");
            // Decoding into a throwaway inventory and serializing again must give identical bytes,
            // so no item is lost; only then are the live items replaced with clones.
            var inv = c.GetInventory(); var probe = new Inventory("ChestLink snapshot", null, s.Width, s.Height); probe.Load(new ZPackage(s.Bytes));
            if (!Equal(NetworkInventoryCommit.Serialize(probe), s.Bytes)) throw new InvalidOperationException("Inventory snapshot did not round-trip; missing or changed item prefab");
            var items = NetworkInventoryCommit.Items(inv); items.Clear(); items.AddRange(NetworkInventoryCommit.Items(probe).Select(x => x.Clone())); inv.UpdateTotalWeight();
        }

        /// <summary>
        /// Ownership of every chest is verified before any write, so a failure leaves none partly
        /// published.
        /// </summary>
        private static void Publish(List<Snapshot> snapshots, string id)
        {
            publishing = true;
            try { foreach (var snapshot in snapshots) { var container = Find(snapshot.Id); if (container == null || !View(container).IsOwner()) throw new InvalidOperationException("Commit owner unavailable"); }
                // The container's revision is matched to the ZDO's so its own write is not taken
                // as a remote change; non-servers push the ZDO to the server at once so
                // TryFinalize can see it.
                foreach (var snapshot in snapshots) { var container = Find(snapshot.Id); var z = View(container).GetZDO(); z.Set(ZDOVars.s_items, snapshot.Bytes); container.m_lastRevision = z.DataRevision; if (!IsServer) ZDOMan.instance.ForceSendZDO(Server, snapshot.Id); }
            }
            finally { publishing = false; }
        }

        /// <summary>
        /// True only for a chest locked by the transaction Run is currently committing.
        /// </summary>
        internal static bool IsCurrentCommitChest(Container c)
        {
            LockInfo info;
            return executingTransactionId.Length != 0 && c != null && Locks.TryGetValue(Id(c), out info) && info.TransactionId == executingTransactionId;
        }

        /// <summary>
        /// Blocking means locked by any transaction other than the current commit, held for
        /// recovery, or mirrored contents not yet in the ZDO; the last two report the synthetic
        /// recovery lock.
        /// </summary>
        internal static bool TryGetBlockingLock(Container c, out LockInfo info)
        {
            info = null;
            if (c == null || View(c) == null || !View(c).IsValid()) return false;
            var id = Id(c);
            if (Locks.TryGetValue(id, out info)) return !IsCurrentCommitChest(c);
            if (RecoveryHolds.Contains(id) || MirrorPending(id)) { info = new LockInfo { TransactionId = "recovery", Operation = "synchronization" }; return true; }
            return false;
        }
        internal static bool IsInventoryBlocked(Inventory inventory)
        {
            // Inventories inside the active commit scope are never reported blocked.
            if (NetworkInventoryCommit.Active && NetworkInventoryCommit.Current.Contains(inventory)) return false;
            // Scans only chests that are locked, held or mirrored, matching by loaded inventory.
            foreach (var id in Locks.Keys.Concat(RecoveryHolds).Concat(Mirrors.Keys).Distinct().ToList())
            {
                var c = Find(id); LockInfo info;
                if (c != null && c.GetInventory() == inventory && TryGetBlockingLock(c, out info)) return true;
            }
            return false;
        }
        /// <summary>
        /// During Publish no container I/O is blocked, so the transaction's own ZDO writes pass its
        /// locks.
        /// </summary>
        internal static bool IsContainerIOBlocked(Container c) => !publishing && c != null && (Locks.ContainsKey(Id(c)) || RecoveryHolds.Contains(Id(c)) || MirrorPending(Id(c)));
        internal static bool IsChestBlocked(ZDOID id) => Locks.ContainsKey(id) || RecoveryHolds.Contains(id) || MirrorPending(id);
        /// <summary>
        /// Drops the mirror as soon as the ZDO bytes match, so the check also cleans up.
        /// </summary>
        private static bool MirrorPending(ZDOID id)
        {
            Snapshot s; if (!Mirrors.TryGetValue(id, out s)) return false;
            var z = ZDOMan.instance?.GetZDO(id); if (z != null && Equal(z.GetByteArray(ZDOVars.s_items, null), s.Bytes)) { Mirrors.Remove(id); return false; }
            return true;
        }
        internal static string GetBlockedUserMessage(LockInfo info) => "Storage is busy.";
        internal static void ReportBlockedAttempt(string action, Container c, LockInfo info)
        {
            Show(GetBlockedUserMessage(info));
        }
        internal static bool ReportFirstBlockedAttempt(string action, IList<StorageSource> sources)
        {
            foreach (var source in sources)
            {
                LockInfo info;
                if (source != null && TryGetBlockingLock(source.Container, out info)) { Show(GetBlockedUserMessage(info)); return true; }
            }
            return false;
        }
        internal static bool ShouldFreezeLinkedView(IList<StorageSource> sources)
        {
            return sources != null && sources.Any(x => x != null && IsContainerIOBlocked(x.Container));
        }

        /// <summary>
        /// Runs every 0.05 s of real time. Clients send Hello every 2 s; the server closes
        /// ungranted reservations after 8 s, resends Lock each second to participants that have not
        /// acked, and retries finalization. Errors are logged at most every 10 s and the loop
        /// continues.
        /// </summary>
        private static IEnumerator Tick()
        {
            var delay = new WaitForSecondsRealtime(0.05f);
            while (true)
            {
                try { if (EnsureSession()) {
                if (Local != 0 && !IsServer && Player.m_localPlayer != null && Time.realtimeSinceStartup - lastHello > 2f) { lastHello = Time.realtimeSinceStartup; Send(Server, Packet(Message.Hello, "")); }
                if (IsServer) foreach (var r in Reservations.Values.ToList())
                {
                    if (!r.Granted && Time.realtimeSinceStartup - r.Started > 8f) { Close(r, "Lock preparation timed out", null); continue; }
                    if (!r.Granted && Time.realtimeSinceStartup - r.LastSend > 1f) foreach (var peer in r.Participants.Except(r.Acks).ToList()) SendLock(r, peer);
                    if (r.Result != null) TryFinalize(r);
                } } }
                catch (Exception ex) { if (Time.realtimeSinceStartup >= nextSessionWarning) { nextSessionWarning = Time.realtimeSinceStartup + 10f; ChestLinkPlugin.Log.LogError("[TX] tick failed; loop retained for retry: " + ex); } }
                yield return delay;
            }
        }

        /// <summary>
        /// Resets all tables when the session changes, then once per session creates the per-world
        /// recovery directory and turns each readable evidence file into recovery holds; returns
        /// false until that succeeds.
        /// </summary>
        internal static bool EnsureSession()
        {
            long peer = Local;
            if (sessionPeer != peer || sessionNet != ZNet.instance) { sessionPeer = peer; sessionNet = ZNet.instance; Reservations.Clear(); Locks.Clear(); Closed.Clear(); LockReplies.Clear(); Mirrors.Clear(); RecoveryHolds.Clear(); pending = null; executingTransactionId = ""; lastHello = -10f; recoveryPath = null; nextSessionWarning = 0f; }
            if (recoveryPath != null) return true;
            // No session or world yet: try again on the next call.
            if (peer == 0 || ZNet.instance == null || ZNet.instance.GetWorld() == null) return false;
            var directory = Path.Combine(Paths.ConfigPath, "ChestLink-transactions", ZNet.instance.GetWorldUID().ToString());
            try { Directory.CreateDirectory(directory); }
            catch (Exception ex) { if (Time.realtimeSinceStartup >= nextSessionWarning) { nextSessionWarning = Time.realtimeSinceStartup + 10f; ChestLinkPlugin.Log.LogError($"[TX] recovery-init failed peer={peer} server={IsServer} path={directory}; will retry: {ex}"); } return false; }
            string[] files;
            try { files = Directory.GetFiles(directory, "*.txn"); }
            catch (Exception ex) { if (Time.realtimeSinceStartup >= nextSessionWarning) { nextSessionWarning = Time.realtimeSinceStartup + 10f; ChestLinkPlugin.Log.LogError("[TX] recovery-scan failed; will retry: " + ex); } return false; }
            foreach (var file in files)
            {
                try { using (var stream = File.OpenRead(file)) using (var reader = new BinaryReader(stream)) {
                    // Reads the layout SaveEvidence writes: a leading 9, id, operation, then the
                    // before snapshots, of which only the chest ids are kept; files with another
                    // leading number are skipped.
                    if (reader.ReadInt32() != 9) continue; reader.ReadString(); reader.ReadString();
                    int beforeCount = reader.ReadInt32();
                    for (int i = 0; i < beforeCount; i++) { RecoveryHolds.Add(new ZDOID(reader.ReadInt64(), reader.ReadUInt32())); reader.ReadInt32(); reader.ReadInt32(); int byteCount = reader.ReadInt32(); reader.ReadBytes(byteCount); }
                } }
                catch (Exception ex) { ChestLinkPlugin.Log.LogError("[TX] Cannot read recovery evidence " + file + ": " + ex); }
            }
            recoveryPath = directory;
            ChestLinkPlugin.Log.LogInfo($"[TX] session-ready build=release-1.0.0 peer={peer} server={IsServer} world={ZNet.instance.GetWorldUID()} recovery={recoveryPath} evidence={files.Length} holds={RecoveryHolds.Count}");
            // Held chests stay blocked until the session ends.
            if (RecoveryHolds.Count > 0) ChestLinkPlugin.Log.LogError("[TX] Unresolved previous-session transactions: " + RecoveryHolds.Count + " chest(s) held for recovery. Preserve the .txn files and logs.");
            return true;
        }
        // ── shared-transfer hooks ──
        internal static void BeginSharedEvidence(string id, Container chest, bool requester)
        {
            // Records a snapshot of the chest, plus the player's inventory when requester, which
            // chooses the .local.txn name over .coord.txn.
            if (!EnsureSession()) throw new InvalidOperationException("World/recovery initialization not ready; shared request not started");
            if (chest == null) throw new InvalidOperationException("Shared request has no source container");
            SaveEvidence(id, "SHARED-OWNER-REQUEST", new List<Snapshot> { Capture(chest) }, null, requester ? Player.m_localPlayer?.GetInventory() : null);
        }

        internal static void SharedReplyEvidence(string id, byte[] response)
        {
            // The reply is written beside the evidence and flushed to disk before returning.
            var path = EvidencePath(id) + ".reply";
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(response, 0, response.Length); stream.Flush(true); }
        }

        internal static void FinishSharedEvidence(string id)
        {
            // Without a ready session there is no directory to clean.
            if (recoveryPath == null) return;
            DeleteEvidence(id);
            var reply = EvidencePath(id) + ".reply";
            if (File.Exists(reply)) File.Delete(reply);
        }

        // ── recovery ──
        private static void SaveEvidence(string id, string operation, List<Snapshot> before, List<Snapshot> after, Inventory player, byte[] playerBefore = null)
        {
            // Writes to a temporary file, flushes to disk, then replaces or moves it into place,
            // so a crash leaves either the old or the new record.
            if (recoveryPath == null) throw new InvalidOperationException("Recovery directory unavailable");
            // A player inventory selects .local.txn, otherwise .coord.txn; both match the *.txn
            // scan in EnsureSession.
            var file = EvidencePath(id) + (player != null ? ".local.txn" : ".coord.txn");
            var tmp = file + ".tmp";
            using (var stream = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(stream))
            {
                // Layout: 9, id, operation, counted before and after snapshots, length-prefixed
                // player inventory and player-before bytes, then the local player ID or 0 without
                // one.
                writer.Write(9); writer.Write(id); writer.Write(operation);
                writer.Write(before.Count); foreach (var s in before) WriteEvidenceSnapshot(writer, s);
                writer.Write(after?.Count ?? 0); if (after != null) foreach (var s in after) WriteEvidenceSnapshot(writer, s);
                var bytes = player != null ? NetworkInventoryCommit.Serialize(player) : new byte[0]; writer.Write(bytes.Length); writer.Write(bytes);
                var beforeBytes = playerBefore ?? new byte[0]; writer.Write(beforeBytes.Length); writer.Write(beforeBytes);
                writer.Write(Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L);
                writer.Flush(); stream.Flush(true);
            }
            if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
        }

        private static void WriteEvidenceSnapshot(BinaryWriter w, Snapshot s)
        { w.Write(s.Id.UserID); w.Write(s.Id.ID); w.Write(s.Width); w.Write(s.Height); w.Write(s.Bytes.Length); w.Write(s.Bytes); }

        /// <summary>
        /// Maps an id to a path inside the recovery directory, ':' becoming '_' ("42:ab" gives
        /// "42_ab"); ids with invalid file-name characters, or like ".." whose full path leaves the
        /// directory, throw.
        /// </summary>
        private static string EvidencePath(string id)
        {
            var name = id.Replace(':', '_');
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) throw new InvalidDataException("Invalid transaction id");
            var path = Path.Combine(recoveryPath, name);
            var root = Path.GetFullPath(recoveryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Invalid transaction id");
            return path;
        }

        /// <summary>
        /// Removes both evidence variants for an id; failures are only logged.
        /// </summary>
        private static void DeleteEvidence(string id)
        {
            try { if (recoveryPath == null) return; foreach (var suffix in new[] { ".local.txn", ".coord.txn" }) { var file = EvidencePath(id) + suffix; if (File.Exists(file)) File.Delete(file); } }
            catch (Exception ex) { ChestLinkPlugin.Log.LogWarning("[TX] Evidence cleanup: " + ex.Message); }
        }

        /// <summary>
        /// Held chests stay blocked for the rest of the session.
        /// </summary>
        internal static void HoldSharedChest(Container chest) { if (chest != null) RecoveryHolds.Add(Id(chest)); }
        private static void Hold(IEnumerable<ZDOID> ids) { foreach (var id in ids) RecoveryHolds.Add(id); }

        private static ZNetView View(Container c) => c != null ? c.m_nview : null;
        /// <summary>
        /// An invalid or missing view gives ZDOID.None.
        /// </summary>
        private static ZDOID Id(Container c) => View(c) != null && View(c).IsValid() ? View(c).GetZDO().m_uid : ZDOID.None;
        /// <summary>
        /// Resolves only chests whose object is currently instantiated; otherwise null.
        /// </summary>
        private static Container Find(ZDOID id)
        { var z = ZDOMan.instance?.GetZDO(id); var v = z != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null; return v != null ? v.GetComponentInChildren<Container>() : null; }
        /// <summary>
        /// Null on either side is never equal.
        /// </summary>
        private static bool Equal(byte[] a, byte[] b) => a != null && b != null && a.SequenceEqual(b);
        /// <summary>
        /// Order-independent comparison by id and bytes.
        /// </summary>
        private static bool SameSnapshots(List<Snapshot> a, List<Snapshot> b) => a.Count == b.Count && a.All(x => b.Any(y => x.Id == y.Id && Equal(x.Bytes, y.Bytes)));
        private static void WriteSnapshots(ZPackage pkg, List<Snapshot> snapshots)
        {
            // Bytes travel as Base64 strings; Owner is included so receivers know which peer must
            // act.
            pkg.Write(snapshots.Count); foreach (var s in snapshots) { pkg.Write(s.Id); pkg.Write(s.Owner); pkg.Write(s.Width); pkg.Write(s.Height); pkg.Write(Convert.ToBase64String(s.Bytes)); }
        }
        private static List<Snapshot> ReadSnapshots(ZPackage pkg)
        {
            // Rejects more than 512 chests, over 16 Mi Base64 characters in total, or sides
            // outside 1 to 256; the checked sum turns overflow into an exception that Handle logs.
            var count = pkg.ReadInt(); if (count < 0 || count > 512) throw new InvalidDataException("Chest count outside limit"); var list = new List<Snapshot>(); int total = 0;
            for (int i = 0; i < count; i++) { var s = new Snapshot { Id = pkg.ReadZDOID(), Owner = pkg.ReadLong(), Width = pkg.ReadInt(), Height = pkg.ReadInt() }; var text = pkg.ReadString(); total = checked(total + text.Length); if (total > 16 * 1024 * 1024 || s.Width <= 0 || s.Height <= 0 || s.Width > 256 || s.Height > 256) throw new InvalidDataException("Snapshot outside limits"); s.Bytes = Convert.FromBase64String(text); list.Add(s); }
            return list;
        }
        private static void Show(string message)
        {
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }

        /// <summary>
        /// Console command that logs the session, locks, reservations with their waiting peers, and
        /// recovery holds.
        /// </summary>
        private sealed class StatusCommand : ConsoleCommand
        {
            public override string Name => "chestlink_tx_status";
            public override string Help => "Show ChestLink transaction reservations and recovery holds.";
            public override void Run(string[] args)
            {
                ChestLinkPlugin.Log.LogInfo($"[TX] status utc={DateTime.UtcNow:O} build=release-1.0.0 peer={ChestLinkTransactions.Local} server={ChestLinkTransactions.IsServer} ready={ChestLinkTransactions.recoveryPath != null} reservations={ChestLinkTransactions.Reservations.Count} locks={ChestLinkTransactions.Locks.Count} recovery={ChestLinkTransactions.RecoveryHolds.Count} local={ChestLinkTransactions.pending?.Id ?? "none"}");
                foreach (var kv in ChestLinkTransactions.Locks) ChestLinkPlugin.Log.LogInfo($"[TX] lock chest={kv.Key} tx={kv.Value.TransactionId} requester={kv.Value.Requester} op={kv.Value.Operation}");
                foreach (var kv in ChestLinkTransactions.Reservations) ChestLinkPlugin.Log.LogInfo($"[TX] reservation tx={kv.Key} requester={kv.Value.Requester} op={kv.Value.Operation} age={Time.realtimeSinceStartup - kv.Value.Started:0.0}s granted={kv.Value.Granted} result={kv.Value.Result != null} waitingPeers=[{string.Join(",", kv.Value.Participants.Except(kv.Value.Acks))}]");
                foreach (var id in ChestLinkTransactions.RecoveryHolds) ChestLinkPlugin.Log.LogWarning("[TX] recovery-hold chest=" + id);
                ChestLinkPlugin.Log.LogInfo("[Shared] status " + SharedTransfers.DiagnosticState());
            }
        }
    }
}
