/*
 * Lists the pending requests of each inventory; PackageHandler adds a request when it is sent and
 * removes it once its reply is handled.
 */
using System.Collections.Generic;

namespace ChestLink.SharedChests;

// The requests that wait on each inventory.
public static class InventoryPreview
{
    public static readonly Dictionary<Inventory, List<Request>> PackageChanges = new();

    public static void AddPackage(Request request)
    {
        if (!PackageChanges.TryGetValue(request.Inventory, out var list))
        {
            PackageChanges[request.Inventory] = list = new List<Request>();
        }

        list.Add(request);
    }

    public static void RemovePackage(Request request)
    {
        // The inventory's entry is dropped when its last request goes, so only inventories with
        // pending requests stay as keys.
        if (PackageChanges.TryGetValue(request.Inventory, out var list) && list.Remove(request) && list.Count == 0)
        {
            PackageChanges.Remove(request.Inventory);
        }
    }
}
