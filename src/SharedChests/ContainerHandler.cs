/*
 * Carries item moves between a requester and the peer that owns a chest. The requester methods
 * build a request and pass it to GamePatches.InvokeRPC. Each owner handler reads the package in
 * the order its request wrote it. It then checks that this peer owns the chest, that the chest is
 * not blocked, and that the slot still holds the expected item. Only then does it change the chest
 * inventory. Each handler ends by calling Reply with the request id, an accepted flag and the
 * items the requester should get back.
 */
using System.Collections.Generic;
using ChestLink.Networking;
using ChestLink.SharedChests.Patches;
using ChestLink.Storage;

namespace ChestLink.SharedChests;

public static class ContainerHandler
{
    // Requester: takes the amount out of the player's inventory and asks the owner to store it.
    public static void AddItemToChest(Container chest, ItemDrop.ItemData item, Inventory playerInventory, Vector2i targetSlot, ZDOID sender, int amount)
    {
        // The amount is clamped to the stack: asking for 30 from a stack of 20 sends 20.
        var request = new RequestChestAdd(item, System.Math.Min(amount, item.m_stack), targetSlot, sender, playerInventory);
        GamePatches.InvokeRPC(chest.m_nview, ContainerPatch.ItemAddRPC, request);
    }

    // Requester: reserves the asked slot, takes out the item to switch in, and asks the owner for the item.
    public static void RemoveItemFromChest(Container chest, ItemDrop.ItemData item, Inventory playerInventory, Vector2i targetSlot, ZDOID sender, int amount, ItemDrop.ItemData switchItem)
    {
        var request = new RequestChestRemove(item, amount, targetSlot, sender, switchItem, playerInventory);
        GamePatches.InvokeRPC(chest.m_nview, ContainerPatch.ItemRemoveRPC, request);
    }

    // Owner: stores the item, at the asked slot when it fits there; what is left goes back.
    internal static void RPC_RequestItemAdd(Container chest, long sender, ZPackage package)
    {
        // Field order follows RequestChestAdd.Write, after the id that InvokeRPC writes first:
        // target slot, sender ZDOID (read only to advance the package), then the item.
        int id = package.ReadInt();
        var target = package.ReadVector2i();
        package.ReadZDOID();
        var item = Request.ReadItem(package);
        var returned = new List<ItemDrop.ItemData>();
        bool accepted = Accepts(chest, id);
        if (accepted && item != null)
        {
            // Store puts as much as fits at the target slot and the rest anywhere; when it reports
            // a remainder, the item goes back in the reply.
            if (!Request.Store(chest.GetInventory(), item, target))
            {
                returned.Add(item);
            }
        }
        else if (item != null)
        {
            // A refused request returns the whole item, because the requester already took it out
            // of its inventory in Prepare.
            returned.Add(item);
        }

        Reply(chest, sender, id, accepted, returned);
    }

    // Owner: takes the asked amount out, puts the switched item into the freed slot, sends both results back.
    internal static void RPC_RequestItemRemove(Container chest, long sender, ZPackage package)
    {
        // Order follows RequestChestRemove.Write: source slot, amount, sender ZDOID (skipped),
        // expected item, switch item.
        int id = package.ReadInt();
        var from = package.ReadVector2i();
        int amount = package.ReadInt();
        package.ReadZDOID();
        var wanted = Request.ReadItem(package);
        var switchItem = Request.ReadItem(package);
        var inventory = chest.GetInventory();
        var item = inventory.GetItemAt(from.x, from.y);
        var returned = new List<ItemDrop.ItemData>();
        // Matches compares the slot's current item with what the requester saw, so an emptied or
        // changed slot refuses the request.
        bool accepted = Accepts(chest, id) && Matches(item, wanted);
        if (accepted)
        {
            // The first returned item is the one taken out; the requester places it at its target
            // slot.
            returned.Add(TakeOut(inventory, item, amount));
            // The switch item goes into the source slot only if the whole stack left. For example,
            // taking 5 from a stack of 20 leaves 15 there, so the slot becomes (-1,-1) and Store
            // places the switch item anywhere.
            var freed = inventory.GetItemAt(from.x, from.y) == null ? from : new Vector2i(-1, -1);
            if (switchItem != null && !Request.Store(inventory, switchItem, freed))
            {
                returned.Add(switchItem);
            }
        }
        else if (switchItem != null)
        {
            // When refused, the switch item the requester removed is sent back untouched.
            returned.Add(switchItem);
        }

        Reply(chest, sender, id, accepted, returned);
    }

    // Owner: moves, stacks or swaps within the chest.
    internal static void RPC_RequestItemMove(Container chest, long sender, ZPackage package)
    {
        // Order follows RequestMove.Write: from, to, amount, item, with no sender ZDOID.
        int id = package.ReadInt();
        var from = package.ReadVector2i();
        var to = package.ReadVector2i();
        int amount = package.ReadInt();
        var wanted = Request.ReadItem(package);
        var inventory = chest.GetInventory();
        var item = inventory.GetItemAt(from.x, from.y);
        bool accepted = Accepts(chest, id) && Matches(item, wanted);
        if (accepted)
        {
            var other = inventory.GetItemAt(to.x, to.y);
            // A different item at the target is swapped only when the whole stack moves. Moving 10
            // of 10 swaps the two positions; moving 5 of 10 is refused.
            if (other != null && other != item && NetworkInventoryCommit.Identity(other) != NetworkInventoryCommit.Identity(item))
            {
                accepted = amount == item.m_stack;
                if (accepted)
                {
                    other.m_gridPos = from;
                    item.m_gridPos = to;
                    inventory.Changed();
                }
            }
            else
            {
                // An empty target, the same item or a matching stack is left to the game's
                // MoveItemToThis, whose result becomes the accepted flag.
                accepted = inventory.MoveItemToThis(inventory, item, amount, to.x, to.y);
            }
        }

        // Moves return no items; the reply only reports whether the move happened.
        Reply(chest, sender, id, accepted, new List<ItemDrop.ItemData>());
    }

    // Owner: takes one of the item out for the requester to eat.
    internal static void RPC_RequestItemConsume(Container chest, long sender, ZPackage package)
    {
        int id = package.ReadInt();
        var from = package.ReadVector2i();
        var wanted = Request.ReadItem(package);
        var inventory = chest.GetInventory();
        var item = inventory.GetItemAt(from.x, from.y);
        var returned = new List<ItemDrop.ItemData>();
        bool accepted = Accepts(chest, id) && Matches(item, wanted);
        if (accepted)
        {
            // Exactly one unit is taken and sent for the requester to eat.
            returned.Add(TakeOut(inventory, item, 1));
        }

        Reply(chest, sender, id, accepted, returned);
    }

    /// <summary>
    /// The clone keeps the item's data with its stack set to the smaller of the two counts, and the
    /// chest loses that many. Asking for 50 from a stack of 20 takes 20 and empties the slot.
    /// </summary>
    private static ItemDrop.ItemData TakeOut(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        var taken = item.Clone();
        taken.m_stack = System.Math.Min(amount, item.m_stack);
        inventory.RemoveItem(item, taken.m_stack);
        return taken;
    }

    private static bool Accepts(Container chest, int id)
    {
        // Refuses when another peer owns the chest, or when ChestLinkTransactions has blocked this
        // chest's ZDO id.
        if (!chest.m_nview.IsOwner() || ChestLinkTransactions.IsChestBlocked(chest.m_nview.GetZDO().m_uid))
        {
            Log.Warning($"request {id} refused: chest is not owned here or is locked");
            return false;
        }

        return true;
    }

    private static bool Matches(ItemDrop.ItemData item, ItemDrop.ItemData wanted)
    {
        return item != null && wanted != null && NetworkInventoryCommit.Identity(item) == NetworkInventoryCommit.Identity(wanted);
    }

    /// <summary>
    /// Layout is id, accepted, item count, then each item. PackageHandler.OnResponse reads it in
    /// that order, and it is sent only to the requesting peer.
    /// </summary>
    private static void Reply(Container chest, long sender, int id, bool accepted, List<ItemDrop.ItemData> items)
    {
        var package = new ZPackage();
        package.Write(id);
        package.Write(accepted);
        package.Write(items.Count);
        foreach (var item in items)
        {
            Request.WriteItem(package, item);
        }

        chest.m_nview.InvokeRPC(sender, ContainerPatch.ResponseRPC, package);
    }
}
