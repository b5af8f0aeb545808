using ChestLink.Networking;
using HarmonyLib;

namespace ChestLink.SharedChests.Patches;

[HarmonyPatch]
public static class GamePatches
{
    // Writes the request's evidence, takes out what it sends, records it as pending and sends it to the chest's owner.
    public static void InvokeRPC(ZNetView netView, string rpc, Request request)
    {
        request.Chest = netView.GetComponent<Container>();
        ChestLinkTransactions.BeginSharedEvidence(request.EvidenceId, request.Chest, true);
        // If Prepare throws, the request is neither recorded nor sent.
        request.Prepare();
        // Recorded before sending, so the reply can find it by id.
        PackageHandler.Add(request);
        var package = new ZPackage();
        package.Write(request.RequestID);
        // The id goes first, and OnResponse reads the reply's id first as well.
        request.Write(package);
        netView.InvokeRPC(rpc, package);
    }

    [HarmonyPatch(typeof(Humanoid), "Awake")]
    [HarmonyPostfix]
    private static void AttachHumanoidExtend(Humanoid __instance)
    {
        // Every humanoid gets a HumanoidExtend, which DropItem uses to find an inventory's owner.
        __instance.gameObject.AddComponent<HumanoidExtend>();
    }
}
