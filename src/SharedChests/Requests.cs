using System.Collections.Generic;
using ChestLink.Networking;
using UnityEngine;

namespace ChestLink.SharedChests;

// A request sent to a chest's owner; the inventory is the one whose slots wait for the reply.
public abstract class Request
{
    /// <summary>
    /// Ids start at 1 and grow by one for each request made in this process.
    /// </summary>
    private static int lastRequestId;

    protected Request(Inventory inventory)
    {
        this.RequestID = ++lastRequestId;
        this.Inventory = inventory;
    }

    public int RequestID { get; }

    public Inventory Inventory { get; }

    internal Container Chest { get; set; }

    /// <summary>
    /// The session id prefix keeps evidence ids of different peers apart, since each peer numbers
    /// its requests from 1.
    /// </summary>
    internal string EvidenceId => ZDOMan.GetSessionID() + ":shared-" + this.RequestID;

    internal abstract void Write(ZPackage package);

    // Takes out of the requester's inventory what the request sends and reserves the slots it waits on.
    internal virtual void Prepare()
    {
    }

    // Applies the owner's reply on the requester's side.
    internal abstract void ApplyResponse(bool accepted, List<ItemDrop.ItemData> items);

    /// <summary>
    /// A presence flag comes first. The item then goes as a one-slot inventory in the game's own
    /// save format, which ReadItem loads back.
    /// </summary>
    public static void WriteItem(ZPackage package, ItemDrop.ItemData item)
    {
        package.Write(item != null);
        if (item == null)
        {
            return;
        }

        var holder = new Inventory("ChestLink request", null, 1, 1);
        var copy = item.Clone();
        // The copy sits at (0,0) and is unequipped, so it fits the 1x1 holder and carries no
        // equipped state.
        copy.m_gridPos = Vector2i.zero;
        copy.m_equipped = false;
        holder.GetAllItems().Add(copy);
        holder.Save(package);
    }

    public static ItemDrop.ItemData ReadItem(ZPackage package)
    {
        if (!package.ReadBool())
        {
            return null;
        }

        var holder = new Inventory("ChestLink request", null, 1, 1);
        holder.Load(package);
        // An empty holder yields null.
        return holder.GetAllItems().Count > 0 ? holder.GetAllItems()[0] : null;
    }

    // Puts the item into the inventory, at the slot as far as it fits there, the rest anywhere; false when some is left in the item.
    internal static bool Store(Inventory inventory, ItemDrop.ItemData item, Vector2i slot)
    {
        // Negative coordinates mean no preferred slot.
        if (slot.x >= 0 && slot.y >= 0)
        {
            inventory.AddItem(item, item.m_stack, slot.x, slot.y);
        }

        // When nothing is left in the item, the second add is skipped and the result is true.
        return item.m_stack <= 0 || inventory.AddItem(item);
    }

    // Puts the item into the requester's inventory, at the slot when it fits there, and drops what does not fit.
    protected void Place(ItemDrop.ItemData item, Vector2i slot)
    {
        // A null or empty item has nothing to place.
        if (item == null || item.m_stack <= 0)
        {
            return;
        }

        if (!Store(this.Inventory, item, slot))
        {
            // What does not fit drops by the inventory's owner, or by the local player.
            InventoryHandler.DropItem(this.Inventory, item, item.m_stack);
        }
    }
}

public class RequestMove : Request
{
    public RequestMove(ItemDrop.ItemData item, Vector2i to, int amount, Inventory inventory) : base(inventory)
    {
        // A clone, so later changes to the live item do not alter what is sent. From is the live
        // item's slot at creation.
        this.Item = item.Clone();
        this.From = item.m_gridPos;
        this.To = to;
        this.Amount = amount;
    }

    public ItemDrop.ItemData Item { get; }

    public Vector2i From { get; }

    public Vector2i To { get; }

    public int Amount { get; }

    internal override void Write(ZPackage package)
    {
        package.Write(this.From);
        package.Write(this.To);
        package.Write(this.Amount);
        // Written as From, To, Amount, then the item; the owner must read them in this order.
        WriteItem(package, this.Item);
    }

    /// <summary>
    /// A move reply changes nothing on this side.
    /// </summary>
    internal override void ApplyResponse(bool accepted, List<ItemDrop.ItemData> items)
    {
    }
}

public class RequestConsume : Request
{
    /// <summary>
    /// Needs a local player; with none, the constructor throws.
    /// </summary>
    public RequestConsume(ItemDrop.ItemData item) : base(Player.m_localPlayer.GetInventory())
    {
        this.Item = item.Clone();
        this.From = item.m_gridPos;
    }

    public ItemDrop.ItemData Item { get; }

    public Vector2i From { get; }

    internal override void Write(ZPackage package)
    {
        package.Write(this.From);
        WriteItem(package, this.Item);
    }

    // The item taken from the chest is eaten; if it cannot be, it stays with the player.
    internal override void ApplyResponse(bool accepted, List<ItemDrop.ItemData> items)
    {
        var player = Player.m_localPlayer;
        foreach (var item in items)
        {
            // ConsumeItem takes an inventory, so each item gets its own 1x1 one.
            var plate = new Inventory("ChestLink consume", null, 1, 1);
            plate.GetAllItems().Add(item);
            if (player == null || !player.ConsumeItem(plate, item))
            {
                // (-1,-1) gives no preferred slot, so an uneaten item goes wherever it fits or is
                // dropped.
                this.Place(item, new Vector2i(-1, -1));
            }
        }
    }
}

public class RequestChestAdd : Request
{
    /// <summary>
    /// The live item, kept so Prepare removes from the real stack; Item is the clone with the
    /// amount sent.
    /// </summary>
    private readonly ItemDrop.ItemData source;

    public RequestChestAdd(ItemDrop.ItemData item, int amount, Vector2i target, ZDOID sender, Inventory inventory) : base(inventory)
    {
        this.source = item;
        this.Item = item.Clone();
        // Sending 5 from a stack of 20 gives a clone of 5; Prepare then removes 5, leaving 15 in
        // the source.
        this.Item.m_stack = amount;
        this.Target = target;
        this.From = item.m_gridPos;
        this.Sender = sender;
    }

    public ItemDrop.ItemData Item { get; }

    public Vector2i Target { get; }

    public Vector2i From { get; }

    public ZDOID Sender { get; }

    internal override void Prepare()
    {
        // The items leave the requester before sending; the reply returns only what the chest did
        // not take.
        this.Inventory.RemoveItem(this.source, this.Item.m_stack);
        // The source slot stays reserved until the reply, so returns can go back there.
        InventoryBlock.Get(this.Inventory).BlockSlot(this.From, this.RequestID);
    }

    internal override void Write(ZPackage package)
    {
        package.Write(this.Target);
        package.Write(this.Sender);
        // Written as Target, Sender, then the item.
        WriteItem(package, this.Item);
    }

    // What the chest could not take goes back where it came from.
    internal override void ApplyResponse(bool accepted, List<ItemDrop.ItemData> items)
    {
        foreach (var item in items)
        {
            // A return goes to its old slot as far as it fits, then anywhere; the rest is dropped.
            this.Place(item, this.From);
        }
    }
}

public class RequestChestRemove : Request
{
    public RequestChestRemove(ItemDrop.ItemData item, int amount, Vector2i target, ZDOID sender, ItemDrop.ItemData switchItem, Inventory inventory) : base(inventory)
    {
        this.Item = item.Clone();
        this.From = item.m_gridPos;
        this.Amount = amount;
        this.Target = target;
        this.Sender = sender;
        // The live switch item is kept so Prepare can remove it; SwitchItem is the clone that is
        // sent.
        this.switchSource = switchItem;
        this.SwitchItem = switchItem?.Clone();
    }

    private readonly ItemDrop.ItemData switchSource;

    public ItemDrop.ItemData Item { get; }

    public Vector2i From { get; }

    public int Amount { get; }

    public Vector2i Target { get; }

    public ZDOID Sender { get; }

    public ItemDrop.ItemData SwitchItem { get; }

    internal override void Prepare()
    {
        // The switch item must still be in the inventory. Otherwise Prepare throws, and nothing is
        // recorded or sent.
        if (this.switchSource != null && !this.Inventory.RemoveItem(this.switchSource))
        {
            throw new System.InvalidOperationException("The item to switch in is gone");
        }

        // The asked slot stays reserved until the reply.
        InventoryBlock.Get(this.Inventory).BlockSlot(this.Target, this.RequestID);
    }

    internal override void Write(ZPackage package)
    {
        package.Write(this.From);
        package.Write(this.Amount);
        package.Write(this.Sender);
        WriteItem(package, this.Item);
        // SwitchItem may be null; only a false flag is then written.
        WriteItem(package, this.SwitchItem);
    }

    // The item taken out goes to the asked slot; what the chest gave back of the switched item goes beside it.
    internal override void ApplyResponse(bool accepted, List<ItemDrop.ItemData> items)
    {
        foreach (var item in items)
        {
            this.Place(item, this.Target);
        }
    }
}
