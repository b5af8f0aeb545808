using HarmonyLib;
using UnityEngine;
using ChestLink;
using ChestLink.UI;

namespace ChestLink.Patches;

[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
internal static class InventoryGuiLinkedQuickMovePatch
{
    /// <summary>
    /// Returning false skips vanilla OnSelectedItem. The checks run in order and the first that
    /// handles the click wins, so player-side tools come before linked-slot drops, which come
    /// before quick moves.
    /// </summary>
    private static bool Prefix(
        InventoryGui __instance,
        InventoryGrid grid,
        ItemDrop.ItemData item,
        Vector2i pos,
        InventoryGrid.Modifier mod)
    {
        // Handle shift transfers and plugin-owned suppression before vanilla
        // OnSelectedItem. Vanilla inventory clicks remain untouched.
        if (PlayerInventoryTools.TryHandlePlayerSelection(__instance, grid, item, pos, mod))
        {
            return false;
        }

        // A click on a player slot that drops an item taken from a linked
        // chest goes the same way as a drag ending there.
        if (LinkedStoragePanel.TryHandlePlayerSlotDrop(__instance, grid, pos))
        {
            return false;
        }

        // QuickMove preserves vanilla Ctrl/Shift modifier handling while a
        // chest is open. QuickStack is handled by its own explicit UI button
        // so empty shift/control space cannot accidentally submit stored items.
        return !LinkedStoragePanel.TryHandlePlayerQuickMove(__instance, grid, item, mod);
    }
}

[HarmonyPatch(typeof(PlayerController), "TakeInput", new[] { typeof(bool) })]
internal static class ChestLinkFilterTextInputPatch
{
    // While the filter has focus, a false result keeps the player controller from taking keys
    // typed into the field. Priority.Last lets this decision stand over other postfixes.
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ref bool __result)
    {
        // Runs last; only override the input result when this plugin
        // owns a focused filter text field.
        if (LinkedStoragePanel.IsFilterInputFocused())
        {
            __result = false;
        }
    }
}

/// <summary>
/// This keys off the same focus check as the TakeInput postfix above, so both overrides switch on
/// and off together.
/// </summary>
[HarmonyPatch(typeof(TextInput), nameof(TextInput.IsVisible))]
internal static class ChestLinkFilterTextVisiblePatch
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(ref bool __result)
    {
        // Report text input as visible while the ChestLink filter field
        // is focused.
        if (LinkedStoragePanel.IsFilterInputFocused())
        {
            __result = true;
        }
    }
}
