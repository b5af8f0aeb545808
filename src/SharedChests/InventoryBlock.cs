/*
 * Keeps, for each inventory, the slots that wait for an owner's reply and the request id holding
 * each, plus flags that block eating or every slot. Entries live in a weak table keyed by the
 * inventory: one is created on the first Get and is not kept alive by the table.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ChestLink.SharedChests;

// Slots of an inventory that wait for an owner's reply, with the request that holds each.
public class InventoryBlock
{
    private static readonly ConditionalWeakTable<Inventory, InventoryBlock> Blocks = new();

    public bool BlockConsume { get; set; }

    public bool BlockAllSlots { get; set; }

    public Dictionary<Vector2i, int> BlockedSlots { get; } = new();

    public static InventoryBlock Get(Inventory inventory)
    {
        return Blocks.GetValue(inventory, _ => new InventoryBlock());
    }

    public bool IsAnySlotBlocked()
    {
        return this.BlockConsume || this.BlockAllSlots || this.BlockedSlots.Count > 0;
    }

    public void BlockSlot(Vector2i slot, int requestId)
    {
        // A negative coordinate such as (-1,-1) means no slot, so nothing is reserved.
        if (slot.x >= 0 && slot.y >= 0)
        {
            this.BlockedSlots[slot] = requestId;
        }
    }

    public void Release(int requestId)
    {
        // The keys are copied with ToList before removal, since changing the dictionary while
        // enumerating it throws; only slots held by this request id are released.
        foreach (var slot in this.BlockedSlots.Where(x => x.Value == requestId).Select(x => x.Key).ToList())
        {
            this.BlockedSlots.Remove(slot);
        }
    }
}
