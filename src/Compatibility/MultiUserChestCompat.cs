/*
 * Decides whether the MultiUserChest plugin registered with BepInEx's chainloader can be used for
 * chest transfers, and offers small network-ownership helpers. Refresh clears the cached state,
 * reads the plugin's metadata and compares its version against the minimum. It then probes the
 * plugin's types and methods through reflection and writes one warning or info line. Compatible
 * calls Refresh lazily the first time it is read while the plugin is listed but Installed is still
 * false. The remaining methods read ZNet and ZNetView state for the current session.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ChestLink.Compatibility
{
    // Detects an installed MultiUserChest and checks that its version
    // (0.6.2+) and the types and members ChestLink relies on are present.
    internal static class MultiUserChestCompat
    {
        internal const string PluginGuid = "com.maxsch.valheim.MultiUserChest";
        internal const string MinimumVersion = "0.6.2";

        internal static bool Installed { get; private set; }

        internal static bool Compatible
        {
            // Once Refresh has seen the plugin, Installed stays true and later reads return the
            // cached result without probing again, even when that result was false.
            get
            {
                if (!Installed && Chainloader.PluginInfos.ContainsKey(PluginGuid))
                    Refresh();
                return _compatible;
            }
            private set { _compatible = value; }
        }

        internal static string Guid { get; private set; } = "";
        internal static string Version { get; private set; } = "";

        private static bool _compatible;

        internal static void Refresh()
        {
            // Every field is cleared first, so a plugin that has left the chainloader since the
            // last call leaves no stale GUID, version or flag behind.
            Installed = false;
            Compatible = false;
            Guid = "";
            Version = "";

            if (Chainloader.PluginInfos.ContainsKey(PluginGuid))
            {
                var info = Chainloader.PluginInfos[PluginGuid];
                if (info != null && info.Metadata != null)
                {
                    Installed = true;
                    Guid = info.Metadata.GUID ?? PluginGuid;
                    Version = info.Metadata.Version?.ToString() ?? "";
                    var v = info.Metadata.Version;
                    var min = new System.Version(MinimumVersion);
                    // System.Version compares component by component, so 0.6.10 passes against
                    // 0.6.2 and 0.6.1 fails. A missing version or a failed comparison
                    // short-circuits before the reflection probe runs.
                    Compatible = v != null && v.CompareTo(min) >= 0 && HasSupportedSurface();
                }
            }

            if (!Installed)
            {
                return;
            }

            if (!Compatible)
            {
                ChestLinkPlugin.Log.LogWarning(
                    "MultiUserChest " + Version + " is below the supported 0.6.2+ integration version. " +
                    "Chest transfers stay blocked; remove the incompatible MUC or install a supported version.");
                return;
            }

            ChestLinkPlugin.Log.LogInfo(
                "MultiUserChest ready: GUID='" + Guid + "', version='" + Version + "'. " +
                "Ordinary ChestLink moves use MUC owner requests; bulk work uses ChestLink batches.");
        }

        private static bool HasSupportedSurface()
        {
            string[] required = new[]
            {
                "ContainerHandler", "InventoryBlock", "InventoryPreview",
                "PackageHandler", "RequestMove", "RequestConsume",
                "Patches.GamePatches", "Patches.ContainerPatch",
                "InventoryHandler"
            };

            foreach (var qualified in required)
            {
                // Each name is looked up under the MultiUserChest namespace, so
                // Patches.GamePatches resolves to MultiUserChest.Patches.GamePatches. A single
                // missing type fails the whole check.
                var type = AccessTools.TypeByName("MultiUserChest." + qualified);
                if (type == null) return false;
            }

            var handler = AccessTools.TypeByName("MultiUserChest.ContainerHandler");
            // Parameter counts act as the signature check: six for adding and seven for removing.
            // A missing method makes the null-conditional yield null, which also fails the
            // comparison.
            var add = handler.GetMethod("AddItemToChest");
            var remove = handler.GetMethod("RemoveItemFromChest");
            if (add?.GetParameters().Length != 6 || remove?.GetParameters().Length != 7)
                return false;
            if (AccessTools.Field(AccessTools.TypeByName("MultiUserChest.PackageHandler"), "Packages") == null)
                return false;
            return true;
        }

        // True when any inventory in the set has pending transfer work.
        internal static bool HasPendingWork(IEnumerable<Inventory> inventories)
        {
            return ChestLink.Networking.SharedTransfers.HasPendingWork(inventories);
        }

        // True on a dedicated server, on a client, or on a host with more
        // than one player.
        internal static bool IsMultiplayerSession()
        {
            // A host alone in its world falls through to the player count and returns false.
            var net = ZNet.instance;
            if (net == null) return false;
            if (net.IsDedicated()) return true;
            if (!net.IsServer()) return true;
            return net.GetNrOfPlayers() > 1;
        }

        // True only when the container has a real ZNet owner.
        internal static bool HasNetworkOwner(Container container)
        {
            var nview = GetNetView(container);
            return nview != null && nview.IsValid() && nview.HasOwner();
        }

        internal static bool IsLocalOwner(Container container)
        {
            var nview = GetNetView(container);
            // Stricter than HasNetworkOwner, because the view must also report that this peer is
            // the owner. A container owned by another peer returns false here but true there.
            return nview != null && nview.IsValid() && nview.HasOwner() && nview.IsOwner();
        }

        private static ZNetView GetNetView(Container container)
        {
            return container != null ? container.GetComponent<ZNetView>() : null;
        }

    }
}
