using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using ChestLink;

namespace ChestLink.Storage
{
    internal sealed class StorageSession
    {
        internal int Id { get; }
        internal Container Anchor { get; }
        internal List<StorageSource> Sources { get; }
        internal int TotalSlots { get; }
        internal int OccupiedSlots { get; }
        internal double ScanMilliseconds { get; }
        internal BuildingResolution BuildingResolution { get; }

        internal StorageSession(int id, Container anchor, List<StorageSource> sources, int totalSlots, int occupiedSlots, double scanMilliseconds, BuildingResolution buildingResolution)
        {
            Id = id;
            Anchor = anchor;
            Sources = sources;
            TotalSlots = totalSlots;
            OccupiedSlots = occupiedSlots;
            ScanMilliseconds = scanMilliseconds;
            BuildingResolution = buildingResolution;
        }
    }

    internal static class StorageSessionManager
    {
        // Reflection handles for dungeon-protection checks.
        private static readonly MethodInfo InInteriorMethod =
            AccessTools.Method(typeof(Character), "InInterior", new[] { typeof(Vector3) });
        private static readonly MethodInfo IsInsideDungeonMethod =
            AccessTools.Method(typeof(ZoneSystem), "IsInsideDungeon", new[] { typeof(Vector3) });

        private static int _nextSessionId = 1;

        internal static StorageSession Current { get; private set; }

        internal static void Begin(Container anchor)
        {
            if (!Settings.Enabled.Value || anchor == null || Player.m_localPlayer == null) return;

            if (IsDungeonContext(anchor))
            {
                if (Settings.DebugLogging.Value)
                {
                    ChestLinkPlugin.Log.LogInfo(
                        "ChestLink inactive for dungeon container '" + anchor.name + "'.");
                }
                Current = null;
                return;
            }

            var sw = System.Diagnostics.Stopwatch.StartNew();
            BuildingResolution buildingResolution;
            var sources = ContainerDiscovery.Discover(anchor, Player.m_localPlayer, out buildingResolution);
            sw.Stop();

            if (sources.Count == 0)
            {
                if (Settings.DebugLogging.Value)
                {
                    ChestLinkPlugin.Log.LogInfo(
                        "No ChestLink storage session created for '" + anchor.name + "': anchor is not eligible.");
                }
                return;
            }

            int totalSlots = 0, occupiedSlots = 0;
            foreach (var s in sources)
            {
                totalSlots += s.SlotCount;
                occupiedSlots += s.OccupiedSlots;
            }

            Current = new StorageSession(
                _nextSessionId++, anchor, sources, totalSlots, occupiedSlots,
                sw.Elapsed.TotalMilliseconds, buildingResolution);
            Debug.StorageDebug.LogSession(Current);
        }

        // True if the anchor is inside a dungeon interior. A reflection
        // failure is treated as "not a dungeon"; Settings.Enabled still
        // provides the global kill switch.
        private static bool IsDungeonContext(Container anchor)
        {
            if (anchor == null) return false;
            Vector3 pos = anchor.transform.position;

            try
            {
                if (InInteriorMethod != null)
                {
                    var result = InInteriorMethod.Invoke(null, new object[] { pos });
                    if (result is bool b && b) return true;
                }
                // ZoneSystem.IsInsideDungeon is an instance method.
                if (ZoneSystem.instance != null && IsInsideDungeonMethod != null)
                {
                    var result = IsInsideDungeonMethod.Invoke(ZoneSystem.instance, new object[] { pos });
                    if (result is bool b && b) return true;
                }
            }
            catch (System.Exception ex)
            {
                // Fail open when the dungeon check cannot be evaluated.
                if (Settings.DebugLogging.Value)
                {
                    ChestLinkPlugin.Log.LogWarning(
                        "Dungeon context check failed: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            return false;
        }

        internal static void End(string reason)
        {
            if (Current == null) return;
            if (Settings.DebugLogging.Value)
            {
                ChestLinkPlugin.Log.LogInfo($"Storage session #{Current.Id} ended: {reason}");
            }
            Current = null;
        }
    }
}
