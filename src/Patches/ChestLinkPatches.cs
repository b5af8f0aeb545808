using HarmonyLib;
using UnityEngine;
using ChestLink.Debug;
using ChestLink.Storage;

namespace ChestLink.Patches;

/// <summary>
/// Detects a genuine player-driven opening of a container.
/// Container.UpdateUseVisual() runs every frame while a container remains in
/// use and calls Interact(m_inUseObject, repeat: true), so feature logic must
/// ignore repeat interactions and also require a changed active user.
/// </summary>
[HarmonyPatch(typeof(Container), nameof(Container.Interact), new[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
internal static class ContainerInteractPatch
{
    // __0 is the interacting humanoid and __1 the repeat flag. __2 is not read here, and __result
    // is what vanilla Interact returned.
    private static void Postfix(
        Container __instance,
        Humanoid __0,
        bool __1,
        bool __2,
        bool __result)
    {
        // With the feature off, the vanilla interaction stays as it is and no session begins.
        if (!Settings.Enabled.Value)
        {
            return;
        }

        // user == m_inUseObject returns true and __1 repeat is also true every
        // animation frame. Only an actual open/change of user is an interaction.
        if (!__result || __1)
        {
            return;
        }

        // No session can begin without both a user and a local player to compare it with.
        if (__0 == null || Player.m_localPlayer == null)
        {
            return;
        }

        // Never manufacture a storage session for NPCs, remote players, or
        // non-player humanoids. Local GUI/access rules continue from here.
        if (__0 != Player.m_localPlayer)
        {
            return;
        }

        // Interact also returns true when the ward or the chest's access refuses the player.
        if ((__instance.m_checkGuardStone && !PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false))
            || !__instance.CheckAccess(Player.m_localPlayer.GetPlayerID()))
        {
            return;
        }

        // Build and discover storage only after Valheim has accepted opening.
        StorageSessionManager.Begin(__instance);
    }
}
