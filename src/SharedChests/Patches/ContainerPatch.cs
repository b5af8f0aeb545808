/*
 * Registers the chest RPCs on every container with a net view when it wakes. Four are owner-side
 * request handlers bound to that container, and one is the reply handler the requester uses. The
 * name constants are the strings both peers must register and call.
 */
using HarmonyLib;

namespace ChestLink.SharedChests.Patches;

[HarmonyPatch(typeof(Container), "Awake")]
public static class ContainerPatch
{
    public const string ItemMoveRPC = "ChestLink_RequestItemMove";
    public const string ItemConsumeRPC = "ChestLink_RequestItemConsume";
    public const string ItemAddRPC = "ChestLink_RequestItemAdd";
    public const string ItemRemoveRPC = "ChestLink_RequestItemRemove";
    public const string ResponseRPC = "ChestLink_RequestResponse";

    private static void Postfix(Container __instance)
    {
        var netView = __instance.m_nview;
        // A container without a net view gets no handlers.
        if (netView == null)
        {
            return;
        }

        netView.Register<ZPackage>(ItemAddRPC, (sender, package) => ContainerHandler.RPC_RequestItemAdd(__instance, sender, package));
        netView.Register<ZPackage>(ItemRemoveRPC, (sender, package) => ContainerHandler.RPC_RequestItemRemove(__instance, sender, package));
        netView.Register<ZPackage>(ItemMoveRPC, (sender, package) => ContainerHandler.RPC_RequestItemMove(__instance, sender, package));
        netView.Register<ZPackage>(ItemConsumeRPC, (sender, package) => ContainerHandler.RPC_RequestItemConsume(__instance, sender, package));
        // The reply handler is not tied to this container; PackageHandler finds the request by the
        // id in the package.
        netView.Register<ZPackage>(ResponseRPC, PackageHandler.OnResponse);
    }
}
