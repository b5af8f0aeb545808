/*
 * Small helpers for the chest code: listing the inventories of one humanoid, adding to a weak
 * table only when the key is missing, and pairing a humanoid with its inventory.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ChestLink.SharedChests;

public static class Compatibility
{
    // The inventories that belong to one humanoid; other inventory mods would add theirs here.
    public static IEnumerable<Inventory> GetInventories(Inventory inventory)
    {
        yield return inventory;
    }

    /// <summary>
    /// The factory is called only when the key is absent, so an existing value is kept and false is
    /// returned; ConditionalWeakTable.Add would throw on a duplicate key.
    /// </summary>
    public static bool TryAdd<TKey, TValue>(this ConditionalWeakTable<TKey, TValue> table, TKey key, Func<TKey, TValue> factory)
        where TKey : class
        where TValue : class
    {
        if (table.TryGetValue(key, out _))
        {
            return false;
        }

        table.Add(key, factory(key));
        return true;
    }
}

public class HumanoidInventoryOwner
{
    public HumanoidInventoryOwner(Humanoid humanoid, Inventory inventory)
    {
        this.Humanoid = humanoid;
        this.Inventory = inventory;
    }

    public Humanoid Humanoid { get; }

    public Inventory Inventory { get; }
}
