using UnityEngine;

namespace ChestLink.SharedChests;

public static class InventoryHandler
{
    // Drops the item next to the local player.
    public static void DropItem(ItemDrop.ItemData item, int amount)
    {
        if (Player.m_localPlayer != null)
        {
            DropNear(Player.m_localPlayer, item, amount);
        }
    }

    // Drops the item next to the humanoid that owns the inventory.
    internal static void DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        // With no owning humanoid, the item drops by the local player instead; with no local
        // player either, nothing is dropped.
        if (HumanoidExtend.GetHumanoid(inventory, out var owner))
        {
            DropNear(owner.Humanoid, item, amount);
        }
        else
        {
            DropItem(item, amount);
        }
    }

    private static void DropNear(Humanoid humanoid, ItemDrop.ItemData item, int amount)
    {
        // The item appears one unit above the humanoid's position.
        ItemDrop.DropItem(item, amount, humanoid.transform.position + Vector3.up, Quaternion.identity);
    }
}
