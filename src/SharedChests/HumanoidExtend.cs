/*
 * This component maps each inventory belonging to a Humanoid back to that Humanoid through a
 * static ConditionalWeakTable, which does not keep its inventory keys alive. The component
 * registers its entries in Awake and again in Start, and removes them in OnDestroy. GetHumanoid
 * lets any other code look an inventory up.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ChestLink.SharedChests;

public class HumanoidExtend : MonoBehaviour
{
    private static readonly ConditionalWeakTable<Inventory, HumanoidInventoryOwner> Humanoids = new();

    private Inventory inventory;

    private void Awake()
    {
        this.UpdateInventory();
    }

    private void Start()
    {
        this.UpdateInventory();
    }

    private void UpdateInventory()
    {
        // Without a Humanoid on the same GameObject, nothing is registered, and OnDestroy then has
        // no inventory to remove.
        if (!this.TryGetComponent<Humanoid>(out var humanoid))
        {
            return;
        }

        this.inventory = humanoid.GetInventory();
        if (this.inventory == null)
        {
            return;
        }

        // Every inventory that Compatibility.GetInventories yields for the main one gets an entry,
        // not only the main inventory itself.
        foreach (var inv in Compatibility.GetInventories(this.inventory))
        {
            Humanoids.TryAdd(inv, key => new HumanoidInventoryOwner(humanoid, key));
        }
    }

    private void OnDestroy()
    {
        if (this.inventory == null)
        {
            return;
        }

        foreach (var inv in Compatibility.GetInventories(this.inventory))
        {
            Humanoids.Remove(inv);
        }
    }

    /// <summary>
    /// Returns false for any inventory not registered by a live component, including one already
    /// removed by OnDestroy.
    /// </summary>
    public static bool GetHumanoid(Inventory inventory, out HumanoidInventoryOwner humanoid)
    {
        return Humanoids.TryGetValue(inventory, out humanoid);
    }
}
