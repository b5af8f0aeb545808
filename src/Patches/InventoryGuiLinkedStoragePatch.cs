/*
 * Hooks the game's inventory screen so the linked-storage panel and the player-inventory toolbar
 * update every frame and react when the screen is shown, hidden or a container is closed. Hiding
 * runs in two steps: the panel is prepared before the game's own Hide runs, then closed after it,
 * followed by the toolbar and then the storage session. Closing a container closes the panel and
 * ends the session in the same way.
 */
using HarmonyLib;
using ChestLink.Storage;
using ChestLink.UI;

namespace ChestLink.Patches;

/// <summary>
/// Joins the linked-storage view and the player-panel toolbar to the
/// inventory screen. A storage session never outlives its open chest.
/// </summary>
[HarmonyPatch(typeof(InventoryGui))]
internal static class InventoryGuiLinkedStoragePatch
{
    [HarmonyPatch("Update")]
    [HarmonyPostfix]
    private static void UpdatePostfix(InventoryGui __instance)
    {
        LinkedStoragePanel.Tick(__instance);
        PlayerInventoryTools.Tick(__instance);
    }

    [HarmonyPatch(nameof(InventoryGui.Show))]
    [HarmonyPostfix]
    private static void ShowPostfix()
    {
        PlayerInventoryTools.OnInventoryShown();
    }

    [HarmonyPatch(nameof(InventoryGui.Hide))]
    [HarmonyPrefix]
    private static void HidePrefix()
    {
        // Runs before the game's Hide so the panel is prepared while the screen is still open; the
        // postfix closes it afterwards.
        LinkedStoragePanel.PrepareForInventoryHide();
    }

    [HarmonyPatch(nameof(InventoryGui.Hide))]
    [HarmonyPostfix]
    private static void HidePostfix()
    {
        LinkedStoragePanel.CloseForInventoryHide();
        PlayerInventoryTools.OnInventoryHidden();
        StorageSessionManager.End("inventory hidden");
    }

    [HarmonyPatch(nameof(InventoryGui.CloseContainer))]
    [HarmonyPostfix]
    private static void CloseContainerPostfix()
    {
        LinkedStoragePanel.CloseForInventoryHide();
        StorageSessionManager.End("container closed");
    }
}
