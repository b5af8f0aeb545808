// Stand-in for the MultiUserChest mod (BepInEx plugin com.maxsch.valheim.MultiUserChest): owner
// requests for chest moves and eating from a chest. Only the types and members ChestLink reaches by
// name (MultiUserChestCompat, SharedTransfers, MucConsumeReturnPatch). Moves and their replies are
// handed on to ChestLink.SharedChests, which does the same job with the same pending state; eating
// goes through this mod's own request, owner handler and reply (InventoryHandler.RPC_RequestItemConsumeResponse).
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Shared = ChestLink.SharedChests;

namespace MultiUserChest
{
    [BepInPlugin("com.maxsch.valheim.MultiUserChest", "MultiUserChest", "0.6.2")]
    public sealed class MultiUserChestPlugin : BaseUnityPlugin
    {
        Harmony _harmony;
        void Awake() { _harmony = new Harmony("com.maxsch.valheim.MultiUserChest"); _harmony.PatchAll(typeof(MultiUserChestPlugin).Assembly); }
        void OnDestroy() => _harmony?.UnpatchSelf();
    }

    public static class ContainerHandler
    {
        public static void AddItemToChest(Container chest, ItemDrop.ItemData item, Inventory playerInventory, Vector2i targetSlot, ZDOID sender, int amount)
            => Shared.ContainerHandler.AddItemToChest(chest, item, playerInventory, targetSlot, sender, amount);
        public static void RemoveItemFromChest(Container chest, ItemDrop.ItemData item, Inventory playerInventory, Vector2i targetSlot, ZDOID sender, int amount, ItemDrop.ItemData switchItem)
            => Shared.ContainerHandler.RemoveItemFromChest(chest, item, playerInventory, targetSlot, sender, amount, switchItem);

        // Owner: takes one of the item out and sends it to the requester to eat (nothing when it is gone).
        internal static void RPC_RequestItemConsume(Container chest, long sender, ZPackage package)
        {
            int id = package.ReadInt(); var from = package.ReadVector2i(); var wanted = Shared.Request.ReadItem(package);
            var inventory = chest.GetInventory(); var item = inventory.GetItemAt(from.x, from.y);
            ItemDrop.ItemData one = null;
            if (chest.m_nview.IsOwner() && item != null && wanted != null && item.m_shared.m_name == wanted.m_shared.m_name)
            { one = item.Clone(); one.m_stack = 1; inventory.RemoveItem(item, 1); }
            var reply = new ZPackage(); reply.Write(id); Shared.Request.WriteItem(reply, one);
            chest.m_nview.InvokeRPC(sender, Patches.ContainerPatch.ItemConsumeResponseRPC, reply);
        }
    }

    // The blocked slots of an inventory (ChestLink.SharedChests keeps them).
    public sealed class InventoryBlock
    {
        readonly Shared.InventoryBlock _block;
        InventoryBlock(Shared.InventoryBlock block) { _block = block; }
        public static InventoryBlock Get(Inventory inventory) => new(Shared.InventoryBlock.Get(inventory));
        public bool BlockConsume { get => _block.BlockConsume; set => _block.BlockConsume = value; }
        public bool IsAnySlotBlocked() => _block.IsAnySlotBlocked();
    }

    public static class InventoryPreview
    {
        public static readonly Dictionary<Inventory, List<Shared.Request>> PackageChanges = Shared.InventoryPreview.PackageChanges;
        public static void AddPackage(Shared.Request request) => Shared.InventoryPreview.AddPackage(request);
    }

    // The requests sent and not yet answered, by request id.
    public static class PackageHandler
    {
        static readonly Dictionary<int, Shared.Request> Packages = (Dictionary<int, Shared.Request>)AccessTools.Field(typeof(Shared.PackageHandler), "Packages").GetValue(null);

        internal static void Add(Shared.Request request)
        {
            Packages[request.RequestID] = request;
            InventoryPreview.AddPackage(request);
        }

        // Requester: the owner's answer to an eat request.
        internal static void RPC_ConsumeResponse(long sender, ZPackage package)
        {
            int id = package.ReadInt();
            if (!Packages.Remove(id, out var request)) return;
            Shared.InventoryPreview.RemovePackage(request);
            InventoryHandler.RPC_RequestItemConsumeResponse(new RequestConsumeResponse { item = Shared.Request.ReadItem(package) });
        }
    }

    public sealed class RequestMove : Shared.RequestMove
    {
        public RequestMove(ItemDrop.ItemData item, Vector2i to, int amount, Inventory inventory) : base(item, to, amount, inventory) { }
    }

    public sealed class RequestConsume : Shared.RequestConsume
    {
        public RequestConsume(ItemDrop.ItemData item) : base(item) { }
    }

    public sealed class RequestConsumeResponse
    {
        public ItemDrop.ItemData item;
    }

    public static class InventoryHandler
    {
        public static void DropItem(ItemDrop.ItemData item, int amount) => Shared.InventoryHandler.DropItem(item, amount);

        // Requester: eats what the owner sent; what cannot be eaten goes to the inventory or the ground.
        public static void RPC_RequestItemConsumeResponse(RequestConsumeResponse response)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            InventoryBlock.Get(player.GetInventory()).BlockConsume = false;
            var item = response.item;
            if (item == null) return;
            var plate = new Inventory("MultiUserChest consume", null, 1, 1);
            plate.GetAllItems().Add(item);
            if (!player.ConsumeItem(plate, item) && !player.GetInventory().AddItem(item)) DropItem(item, item.m_stack);
        }
    }

}

namespace MultiUserChest.Patches
{
    // Moves use ChestLink.SharedChests' requests and RPCs; eating uses this mod's own pair.
    [HarmonyPatch(typeof(Container), "Awake")]
    public static class ContainerPatch
    {
        public const string ItemMoveRPC = Shared.Patches.ContainerPatch.ItemMoveRPC;
        public const string ItemConsumeRPC = "MUC_RequestItemConsume";
        public const string ItemConsumeResponseRPC = "MUC_RequestItemConsumeResponse";

        static void Postfix(Container __instance)
        {
            if (__instance.m_nview == null) return;
            __instance.m_nview.Register<ZPackage>(ItemConsumeRPC, (sender, package) => ContainerHandler.RPC_RequestItemConsume(__instance, sender, package));
            __instance.m_nview.Register<ZPackage>(ItemConsumeResponseRPC, PackageHandler.RPC_ConsumeResponse);
        }
    }

    public static class GamePatches
    {
        // Records the request as pending and sends it to the chest's owner.
        public static void InvokeRPC(ZNetView netView, string rpc, Shared.Request request)
        {
            if (request is not RequestConsume consume) { Shared.Patches.GamePatches.InvokeRPC(netView, rpc, request); return; }
            PackageHandler.Add(consume);
            var package = new ZPackage();
            package.Write(consume.RequestID); package.Write(consume.From); Shared.Request.WriteItem(package, consume.Item);
            netView.InvokeRPC(rpc, package);
        }
    }
}
