/*
 * Tracks sent requests by id until the owner replies, then applies the reply. Add records the
 * request in Packages and InventoryPreview and, for an eat request, sets the inventory's
 * BlockConsume. OnResponse reads the reply that ContainerHandler.Reply wrote and lets the request
 * apply it. In every outcome it then removes the request, releases its slots and clears
 * BlockConsume.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ChestLink.Networking;

namespace ChestLink.SharedChests;

// The requests sent and not yet answered, and the handling of an owner's reply.
public static class PackageHandler
{
    private static readonly Dictionary<int, Request> Packages = new();

    public static string PendingSummary()
    {
        return string.Join(",", Packages.Values.Select(x => x.RequestID + ":" + x.GetType().Name));
    }

    internal static void Add(Request request)
    {
        Packages[request.RequestID] = request;
        // The Contains check keeps a request from being listed twice when Add sees it again.
        if (!InventoryPreview.PackageChanges.TryGetValue(request.Inventory, out var list) || !list.Contains(request))
        {
            InventoryPreview.AddPackage(request);
        }

        if (request is RequestConsume)
        {
            InventoryBlock.Get(request.Inventory).BlockConsume = true;
        }
    }

    internal static void OnResponse(long sender, ZPackage package)
    {
        int id = package.ReadInt();
        if (!Packages.TryGetValue(id, out var request))
        {
            // Replies whose id is not pending, whether already answered or never sent from here,
            // are ignored.
            return;
        }

        try
        {
            ChestLinkTransactions.SharedReplyEvidence(request.EvidenceId, package.GetArray());
            bool accepted = package.ReadBool();
            var items = new List<ItemDrop.ItemData>();
            for (int count = package.ReadInt(); count > 0; count--)
            {
                items.Add(Request.ReadItem(package));
            }

            // Items sent as absent read back as null and are dropped before the request sees them.
            request.ApplyResponse(accepted, items.Where(x => x != null).ToList());
            ChestLinkTransactions.FinishSharedEvidence(request.EvidenceId);
        }
        catch (Exception e)
        {
            // If applying fails, the chest is held through ChestLinkTransactions and the error is
            // logged instead of thrown.
            ChestLinkTransactions.HoldSharedChest(request.Chest);
            Log.Warning($"reply {id} could not be applied: {e}");
        }
        finally
        {
            // Runs on success and on failure alike, so a failed reply still frees the slots and
            // the consume block.
            Packages.Remove(id);
            InventoryPreview.RemovePackage(request);
            var block = InventoryBlock.Get(request.Inventory);
            block.Release(id);
            if (request is RequestConsume)
            {
                block.BlockConsume = false;
            }
        }
    }
}
