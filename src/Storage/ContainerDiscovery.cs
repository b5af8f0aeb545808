/*
 * Picks the containers a ChestLink session spans around an anchor chest and works out which
 * building each chest belongs to. Discover validates the anchor and asks BuildingResolver to
 * cluster nearby structural pieces and bind every container to a cluster. It then filters, ranks
 * and caps the neighbours before giving them a spatial order. BuildingResolver gathers Piece
 * objects near the anchor and joins them by bounds proximity with a breadth-first flood fill. It
 * binds chests by the floor beneath them or the nearest piece, and tests for a roof by raycast.
 * BuildingResolution carries the result as lookups keyed by Unity instance ID.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ChestLink.Storage
{
    // Sibling search: every container within the discovery radius of the
    // anchor (straight-line distance between transforms) that passes the
    // eligibility and same-building checks becomes a candidate. Candidates
    // are sorted by distance (then by stable id) and adopted until the
    // container or combined slot cap is reached. The final list is sorted
    // by position so the session's slot order is stable.
    internal static class ContainerDiscovery
    {
        // Container.CheckAccess(long playerId) belongs to Valheim. We only
        // read the result.
        private static readonly MethodInfo CheckAccessMethod =
            AccessTools.Method(typeof(Container), "CheckAccess", new System.Type[] { typeof(long) });

        internal static List<StorageSource> Discover(Container anchor, Player player, out BuildingResolution buildingResolution)
        {
            // The out value stays null on every early return, so callers must allow a null
            // resolution when the anchor or player is missing or the anchor is rejected.
            buildingResolution = null;
            var sources = new List<StorageSource>();
            if (anchor == null || player == null) return sources;

            string rejection;
            // The anchor skips the ward and per-player access checks that neighbours face. It
            // still fails on private chests, tombstones, ships, carts and the exclusion flags.
            if (!IsEligible(anchor, player, isAnchor: true, out rejection))
            {
                ChestLinkPlugin.Log.LogWarning("Anchor container rejected by discovery: " + rejection);
                return sources;
            }

            var anchorSource = new StorageSource(anchor, 0f, isAnchor: true);
            sources.Add(anchorSource);

            float radius = Settings.DiscoveryRadius.Value;
            int maxSources = Settings.MaxContainers.Value;
            int maxSlots = Settings.MaxCombinedSlots.Value;
            // The anchor's own slots count toward the combined slot cap, and the anchor counts
            // toward the container cap.
            int totalSlots = anchorSource.SlotCount;

            var candidates = new List<StorageSource>();
            var allContainers = Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
            // Resolution runs over every container found in the scene, not only those within
            // radius, so its lookups cover any candidate examined below.
            buildingResolution = BuildingResolver.Resolve(anchor, allContainers, radius);

            foreach (var container in allContainers)
            {
                if (container == null || container == anchor) continue;
                // Distance is measured in 3D between transform positions, so height counts. With a
                // radius of 10, a chest 6 units across and 8 units up sits at exactly 10 and is
                // kept, because only dist > radius is skipped.
                float dist = Vector3.Distance(anchor.transform.position, container.transform.position);
                if (dist > radius) continue;
                string reason;
                if (!IsEligible(container, player, isAnchor: false, out reason)) continue;

                // Same-building gate: with a resolved anchor cluster, adopt
                // only chests in that same building. Without one, skip chests
                // that sit inside any resolved building.
                if (buildingResolution != null && Settings.PreferSameBuilding.Value)
                {
                    if (buildingResolution.HasAnchorCluster)
                    {
                        if (!buildingResolution.IsSameBuilding(container)) continue;
                    }
                    else if (IsInsideAnyResolvedBuilding(container, buildingResolution))
                    {
                        continue;
                    }
                }

                candidates.Add(new StorageSource(container, dist, false));
            }

            // Deterministic nearest-first selection with a stable ZDO-ID
            // tiebreak for equal distances.
            candidates.Sort((a, b) =>
            {
                int c = a.Distance.CompareTo(b.Distance);
                if (c != 0) return c;
                return string.Compare(a.StableId, b.StableId, System.StringComparison.Ordinal);
            });

            foreach (var candidate in candidates)
            {
                // A cap of zero or less disables that limit. Adoption stops at the first candidate
                // that would overflow the slot cap. With a cap of 96, an anchor of 32 and
                // candidates of 32, 40 and 24 slots, the 32 is adopted (64), the 40 would reach
                // 104 so the loop ends, and the 24 is never considered.
                if (maxSources > 0 && sources.Count >= maxSources) break;
                if (maxSlots > 0 && totalSlots + candidate.SlotCount > maxSlots) break;
                sources.Add(candidate);
                totalSlots += candidate.SlotCount;
            }

            // Stable order for the session's virtual slot ranges so a
            // session snapshot is easier to inspect in logs.
            sources.Sort(CompareStableSpatialOrder);
            return sources;
        }

        /// <summary>
        /// Orders by position rounded to centimetres: z first, then x, then y, with StableId as the
        /// final tiebreak. Null sources go last, and a source without a container is placed at the
        /// origin. The x values 1.004 and 1.001 both round to 100, so they fall through to the next
        /// axis.
        /// </summary>
        private static int CompareStableSpatialOrder(StorageSource a, StorageSource b)
        {
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return 1;
            if (b == null) return -1;

            var posA = a.Container != null ? a.Container.transform.position : Vector3.zero;
            var posB = b.Container != null ? b.Container.transform.position : Vector3.zero;

            int ax = Mathf.RoundToInt(posA.x * 100f);
            int bx = Mathf.RoundToInt(posB.x * 100f);
            int az = Mathf.RoundToInt(posA.z * 100f);
            int bz = Mathf.RoundToInt(posB.z * 100f);
            int ay = Mathf.RoundToInt(posA.y * 100f);
            int by = Mathf.RoundToInt(posB.y * 100f);

            int cmp = az.CompareTo(bz);
            if (cmp != 0) return cmp;
            cmp = ax.CompareTo(bx);
            if (cmp != 0) return cmp;
            cmp = ay.CompareTo(by);
            if (cmp != 0) return cmp;
            return string.Compare(a.StableId, b.StableId, System.StringComparison.Ordinal);
        }

        private static bool IsEligible(Container container, Player player, bool isAnchor, out string reason)
        {
            reason = "";
            if (container == null) { reason = "null"; return false; }
            var inv = container.GetInventory();
            if (inv == null) { reason = "no inventory"; return false; }

            // Private chests, tombstones, ships and carts are never linked.
            if (IsPrivateChest(container)) { reason = "private chest"; return false; }
            if (container.GetComponentInParent<TombStone>() != null) { reason = "tombstone"; return false; }
            if (container.GetComponentInParent<Ship>() != null) { reason = "ship"; return false; }
            if (container.GetComponentInParent<Vagon>() != null) { reason = "cart"; return false; }

            // The exclusion flags are read only when the view is valid. Without a ZDO, neither
            // flag can reject the container.
            var nview = container.GetComponent<ZNetView>();
            var z = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            if (z != null)
            {
                if (z.GetBool(ChestLinkPlugin.ExcludeZdoKey, false)) { reason = "ChestLink excluded"; return false; }
                if (z.GetBool(ChestLinkPlugin.MucIgnoreZdoKey, false)) { reason = "MUC_Ignore"; return false; }
            }
            // Neighbours must also pass the ward and container access checks.
            if (!isAnchor)
            {
                // The ward check uses the container's position with a zero radius.
                if (!PrivateArea.CheckAccess(container.transform.position, 0f, false, false))
                { reason = "private area"; return false; }
                if (!AllowsPlayer(container, player.GetPlayerID()))
                { reason = "container access"; return false; }
            }
            return true;
        }

        // Matches the vanilla private chest by prefab name, on the container
        // object and on its Piece.
        private static bool IsPrivateChest(Container container)
        {
            if (container == null) return false;
            // Unity appends (Clone) to instantiated object names, so it is stripped before the
            // case-insensitive comparison.
            string name = (container.name ?? "").Replace("(Clone)", "").Trim();
            if (string.Equals(name, "piece_chest_private", System.StringComparison.OrdinalIgnoreCase)) return true;

            // Also check the Piece name (which some prefabs copy).
            var piece = container.GetComponent<Piece>();
            if (piece != null)
            {
                string pieceName = (piece.name ?? "").Replace("(Clone)", "").Trim();
                if (string.Equals(pieceName, "piece_chest_private", System.StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static bool IsInsideAnyResolvedBuilding(Container container, BuildingResolution resolution)
        {
            if (container == null || resolution == null) return false;
            // Used only when the anchor has no cluster. A negative cluster means the chest is
            // bound to no building and stays a candidate. With the roof rule on, only roofed
            // clustered chests are rejected.
            int cluster = resolution.GetCluster(container);
            if (cluster < 0) return false;
            if (!Settings.RequireSameBuildingRoof.Value) return true;
            return resolution.IsRoofed(container);
        }

        // Container.CheckAccess(long playerId) is called through a cached
        // reflection MethodInfo so the lookup is done once and not for every
        // candidate.
        private static bool AllowsPlayer(Container container, long playerId)
        {
            if (CheckAccessMethod == null)
            {
                ChestLinkPlugin.Log.LogWarning(
                    "Container.CheckAccess(long) was not found. Failing closed for nearby linked containers.");
                return false;
            }

            try
            {
                // The pattern accepts only a boxed true. A null or non-bool return yields false,
                // as does any exception caught below.
                return CheckAccessMethod.Invoke(container, new object[] { playerId }) is bool value && value;
            }
            catch (System.Exception ex)
            {
                ChestLinkPlugin.Log.LogWarning(
                    "Container access check failed for '" + container.name + "': " +
                    ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }
    }

    // How the building around the anchor was resolved.
    internal enum BuildingResolutionMode
    {
        /// <summary>
        /// No anchor cluster is in use, so neighbours are gated only by radius and eligibility,
        /// though the container lookups may still be filled.
        /// </summary>
        RadiusFallback,
        /// <summary>
        /// The anchor is bound to a cluster, so neighbours can be restricted to it.
        /// </summary>
        StructuralConnectivity
    }

    // Result of grouping nearby structural pieces into buildings and binding
    // the anchor and nearby containers to them.
    internal sealed class BuildingResolution
    {
        /// <summary>
        /// Both lookups are keyed by Container.GetInstanceID(). A container absent from them reads
        /// as cluster -1 and not roofed.
        /// </summary>
        private readonly Dictionary<int, int> _containerClusters;
        private readonly Dictionary<int, bool> _containerRoofed;

        internal BuildingResolutionMode Mode { get; }
        internal int AnchorClusterId { get; }
        internal int StructuralPieceCount { get; }
        internal int AnchorClusterPieceCount { get; }
        internal double ResolveMilliseconds { get; }
        /// <summary>
        /// Requires both the structural mode and a non-negative id, so a fallback result never
        /// reports an anchor cluster even when its lookups are filled.
        /// </summary>
        internal bool HasAnchorCluster { get { return Mode == BuildingResolutionMode.StructuralConnectivity && AnchorClusterId >= 0; } }

        internal BuildingResolution(
            BuildingResolutionMode mode,
            int anchorClusterId,
            int structuralPieceCount,
            int anchorClusterPieceCount,
            double resolveMilliseconds,
            Dictionary<int, int> containerClusters,
            Dictionary<int, bool> containerRoofed)
        {
            Mode = mode;
            AnchorClusterId = anchorClusterId;
            StructuralPieceCount = structuralPieceCount;
            AnchorClusterPieceCount = anchorClusterPieceCount;
            ResolveMilliseconds = resolveMilliseconds;
            // Null maps become empty ones, so the lookup methods need no null checks.
            _containerClusters = containerClusters ?? new Dictionary<int, int>();
            _containerRoofed = containerRoofed ?? new Dictionary<int, bool>();
        }

        internal int GetCluster(Container container)
        {
            if (container == null) return -1;
            int cluster;
            return _containerClusters.TryGetValue(container.GetInstanceID(), out cluster) ? cluster : -1;
        }

        internal bool IsRoofed(Container container)
        {
            if (container == null) return false;
            bool roofed;
            return _containerRoofed.TryGetValue(container.GetInstanceID(), out roofed) && roofed;
        }

        internal bool IsSameBuilding(Container container)
        {
            // Unknown containers get -1 from GetCluster, which never equals a valid anchor id, so
            // they are rejected.
            if (!HasAnchorCluster || GetCluster(container) != AnchorClusterId) return false;
            if (!Settings.RequireSameBuildingRoof.Value) return true;
            return IsRoofed(container);
        }
    }

    internal static class BuildingResolver
    {
        private static bool _usageMasksReady;
        private static Piece.UsageTagFlags _structuralMask;
        private static Piece.UsageTagFlags _floorMask;
        private static Piece.UsageTagFlags _roofMask;

        internal static BuildingResolution Resolve(Container anchor, Container[] containers, float discoveryRadius)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // With same-building preference off, no pieces are scanned and the result is an empty
            // fallback, so every container reads as unclustered.
            if (anchor == null || !Settings.PreferSameBuilding.Value)
            {
                sw.Stop();
                return RadiusFallback(sw.Elapsed.TotalMilliseconds);
            }

            EnsureUsageMasks();

            // Collect structural pieces within the discovery radius plus a
            // margin around this anchor.
            float structureRadius = discoveryRadius + 8f;

            // The extra 8 units on the discovery radius let pieces just past it join clusters.
            // With a radius of 20, pieces up to 28 units from the anchor are gathered.
            Piece[] allPieces = Object.FindObjectsByType<Piece>(FindObjectsSortMode.None);
            var nodes = new List<StructuralNode>();
            foreach (var piece in allPieces)
            {
                if (piece == null) continue;
                if (Vector3.Distance(anchor.transform.position, piece.transform.position) > structureRadius)
                    continue;
                // Pieces that carry a Container are left out of the graph, so chests never link
                // two structures into one cluster.
                if (piece.GetComponent<Container>() != null) continue;
                if ((piece.m_usage & _structuralMask) == 0) continue;

                Bounds bounds;
                // Pieces with no collider or renderer bounds cannot be joined and are dropped.
                if (!TryGetWorldBounds(piece.gameObject, out bounds)) continue;

                nodes.Add(new StructuralNode
                {
                    Piece = piece,
                    Bounds = bounds,
                    IsFloor = (piece.m_usage & _floorMask) != 0,
                    IsRoof = (piece.m_usage & _roofMask) != 0
                });
            }

            BuildClusters(nodes);

            // Cluster every container, plus the anchor if it was not part of the batch.
            var containerClusters = new Dictionary<int, int>();
            var containerRoofed = new Dictionary<int, bool>();
            if (containers != null)
            {
                foreach (var c in containers)
                {
                    if (c == null) continue;
                    int clusterId = FindContainerCluster(c, nodes);
                    // Roof testing runs only for chests bound to a cluster, because it needs a
                    // cluster id to match.
                    bool roofed = clusterId >= 0 && HasSameClusterRoofAbove(c, nodes, clusterId);
                    containerClusters[c.GetInstanceID()] = clusterId;
                    containerRoofed[c.GetInstanceID()] = roofed;
                }
            }
            // The anchor is added here only when the array did not hold it, so the read of its id
            // just below always finds an entry.
            if (!containerClusters.ContainsKey(anchor.GetInstanceID()))
            {
                int anchorCluster = FindContainerCluster(anchor, nodes);
                containerClusters[anchor.GetInstanceID()] = anchorCluster;
                containerRoofed[anchor.GetInstanceID()] = anchorCluster >= 0 && HasSameClusterRoofAbove(anchor, nodes, anchorCluster);
            }

            int anchorClusterId = containerClusters[anchor.GetInstanceID()];
            bool anchorRoofed = containerRoofed.TryGetValue(anchor.GetInstanceID(), out bool r) && r;
            // The result falls back when the anchor is unbound, or when it lacks a roof while the
            // roof rule is on. A fallback still carries the filled container lookups. Discover
            // uses them to skip chests standing in other buildings when the anchor has none.
            if (anchorClusterId < 0 || (Settings.RequireSameBuildingRoof.Value && !anchorRoofed))
            {
                sw.Stop();
                return new BuildingResolution(
                    BuildingResolutionMode.RadiusFallback,
                    -1,
                    nodes.Count,
                    0,
                    sw.Elapsed.TotalMilliseconds,
                    containerClusters,
                    containerRoofed);
            }
            int anchorPieceCount = 0;
            // Counts the nodes that share the anchor's cluster for the result's piece total.
            foreach (var n in nodes) if (n.Cluster == anchorClusterId) anchorPieceCount++;
            sw.Stop();
            return new BuildingResolution(
                BuildingResolutionMode.StructuralConnectivity,
                anchorClusterId,
                nodes.Count,
                anchorPieceCount,
                sw.Elapsed.TotalMilliseconds,
                containerClusters,
                containerRoofed);
        }

        private static BuildingResolution RadiusFallback(double milliseconds)
        {
            return new BuildingResolution(
                BuildingResolutionMode.RadiusFallback,
                -1,
                0,
                0,
                milliseconds,
                new Dictionary<int, int>(),
                new Dictionary<int, bool>());
        }

        private static void EnsureUsageMasks()
        {
            // The masks are built once and kept in static fields. The flag is set before parsing,
            // so a later call never repeats the log line.
            if (_usageMasksReady) return;
            _usageMasksReady = true;
            string[] structuralNames = new[] { "Building", "Floor", "Wall", "Roof", "Architecture", "Doors", "Stairs" };
            foreach (var name in structuralNames)
            {
                Piece.UsageTagFlags flags;
                // Names absent from the game's enum are skipped, so the mask holds whichever
                // structural tags the enum defines.
                if (System.Enum.TryParse<Piece.UsageTagFlags>(name, true, out flags))
                {
                    _structuralMask |= flags;
                }
            }
            // Enum.TryParse leaves the out value at zero on failure. A zero floor or roof mask
            // means no node is ever marked as floor or roof.
            System.Enum.TryParse<Piece.UsageTagFlags>("Floor", true, out _floorMask);
            System.Enum.TryParse<Piece.UsageTagFlags>("Roof", true, out _roofMask);
            ChestLinkPlugin.Log.LogInfo(
                $"Structural resolver usage mask: '{_structuralMask}', " +
                $"floor mask: '{_floorMask}', roof mask: '{_roofMask}'.");
        }

        // Flood-fills the nodes into clusters. Two nodes are in the same
        // cluster when their bounds are within the structure join tolerance.
        private static void BuildClusters(List<StructuralNode> nodes)
        {
            float tolerance = Settings.StructureJoinTolerance.Value;
            int clusterId = 0;
            var queue = new Queue<int>();

            // Cluster ids are handed out from zero in node-list order. Each unassigned node seeds
            // a breadth-first search that claims every node reachable through a chain of nearby
            // pairs. Joining is transitive: with a tolerance of 0.5, A 0.3 from B and B 0.4 from C
            // share a cluster even if A and C are 2 apart.
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].Cluster >= 0) continue;
                nodes[i].Cluster = clusterId;
                queue.Enqueue(i);

                while (queue.Count > 0)
                {
                    int idx = queue.Dequeue();
                    var current = nodes[idx];
                    // Each dequeued node scans the whole list, so work grows with the square of
                    // the node count.
                    for (int j = 0; j < nodes.Count; j++)
                    {
                        if (nodes[j].Cluster >= 0) continue;
                        if (!BoundsWithinDistance(current.Bounds, nodes[j].Bounds, tolerance)) continue;
                        nodes[j].Cluster = clusterId;
                        queue.Enqueue(j);
                    }
                }
                clusterId++;
            }
        }

        // Binds a chest to a structural cluster:
        //   1. the best floor under or beside the chest bounds, within
        //      ChestFloorAttachHeight
        //   2. otherwise the nearest structural piece within
        //      ChestStructureAttachDistance
        //   3. otherwise -1
        private static int FindContainerCluster(Container container, List<StructuralNode> nodes)
        {
            Bounds cb;
            if (container == null || !TryGetWorldBounds(container.gameObject, out cb)) return -1;

            int floorCluster = -1;
            float bestFloorScore = float.MaxValue;
            foreach (var n in nodes)
            {
                if (!n.IsFloor) continue;
                // The padding lets a chest sit up to 0.35 beyond a floor's edge on x and z and
                // still count as standing over it.
                if (!HorizontalBoundsOverlap(cb, n.Bounds, 0.35f)) continue;
                // The vertical value is the gap from the floor's top to the chest's bottom. Values
                // down to -0.55 allow a chest sunk into the floor, and values above
                // ChestFloorAttachHeight leave it unattached.
                float vertical = cb.min.y - n.Bounds.max.y;
                if (vertical < -0.55f || vertical > Settings.ChestFloorAttachHeight.Value) continue;
                float horizDist = HorizontalDistance(cb.center, n.Bounds.center);
                // The height gap dominates and horizontal distance breaks near ties. A floor 0.1
                // below and 2 away scores 0.2, beating a flush floor 5 away at 0.25. Equal scores
                // keep the earlier node.
                float score = Mathf.Abs(vertical) + horizDist * 0.05f;
                if (score < bestFloorScore)
                {
                    bestFloorScore = score;
                    floorCluster = n.Cluster;
                }
            }
            if (floorCluster >= 0) return floorCluster;

            int structCluster = -1;
            float bestStructDist = float.MaxValue;
            float maxDist = Settings.ChestStructureAttachDistance.Value;
            foreach (var n in nodes)
            {
                // Any structural node counts here, floors included, and overlapping bounds give a
                // distance of zero.
                float d = BoundsDistance(cb, n.Bounds);
                if (d > maxDist) continue;
                if (d < bestStructDist)
                {
                    bestStructDist = d;
                    structCluster = n.Cluster;
                }
            }
            return structCluster;
        }

        // Roof evidence for a chest: casts straight up from the top of the
        // chest and requires a roof piece that belongs to the given cluster.
        private static bool HasSameClusterRoofAbove(Container container, List<StructuralNode> nodes, int cluster)
        {
            Bounds cb;
            if (container == null || cluster < 0 || !TryGetWorldBounds(container.gameObject, out cb)) return false;

            float height = Settings.BuildingRoofSearchHeight.Value;
            // The ray starts 0.05 above the chest's bounds and stops after
            // BuildingRoofSearchHeight.
            Vector3 origin = new Vector3(cb.center.x, cb.max.y + 0.05f, cb.center.z);
            // ~(1 << 2) masks out Unity's built-in Ignore Raycast layer (layer 2), and trigger
            // colliders are ignored.
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.up, height, ~(1 << 2), QueryTriggerInteraction.Ignore);

            StructuralNode bestRoof = null;
            float bestDistance = float.MaxValue;
            foreach (var hit in hits)
            {
                if (hit.collider == null) continue;
                // A hit on a child collider resolves to the Piece on it or its nearest parent.
                // That Piece must be one of the gathered nodes, in the same cluster and tagged as
                // roof.
                var piece = hit.collider.GetComponentInParent<Piece>();
                if (piece == null) continue;
                var roofNode = FindStructuralNode(piece, nodes);
                if (roofNode == null || roofNode.Cluster != cluster || !roofNode.IsRoof) continue;
                if (hit.distance < bestDistance)
                {
                    bestDistance = hit.distance;
                    bestRoof = roofNode;
                }
            }

            // Only the presence of a qualifying roof decides the result.
            return bestRoof != null;
        }

        private static StructuralNode FindStructuralNode(Piece piece, List<StructuralNode> nodes)
        {
            if (piece == null) return null;
            foreach (var n in nodes)
            {
                // A linear search by reference, run once per ray hit.
                if (n.Piece == piece) return n;
            }
            return null;
        }

        private sealed class StructuralNode
        {
            internal Piece Piece;
            internal Bounds Bounds;
            /// <summary>
            /// Minus one marks a node that BuildClusters has not yet assigned.
            /// </summary>
            internal int Cluster = -1;
            internal bool IsFloor;
            internal bool IsRoof;
        }

        private static bool TryGetWorldBounds(GameObject go, out Bounds bounds)
        {
            bounds = default;
            bool hasBounds = false;
            // Colliders on inactive children are included, and triggers are skipped so they do not
            // widen the shape.
            var colliders = go.GetComponentsInChildren<Collider>(true);
            foreach (var c in colliders)
            {
                if (c == null || c.isTrigger) continue;
                if (!hasBounds)
                {
                    bounds = c.bounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(c.bounds);
                }
            }
            if (hasBounds) return true;

            // Renderer bounds are used only when the object has no usable collider at all.
            var renderers = go.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                if (r == null) continue;
                if (!hasBounds)
                {
                    bounds = r.bounds;
                    hasBounds = true;
                }
                else
                {
                    bounds.Encapsulate(r.bounds);
                }
            }
            return hasBounds;
        }

        private static bool BoundsWithinDistance(Bounds a, Bounds b, float distance)
        {
            return BoundsDistance(a, b) <= distance;
        }

        private static float BoundsDistance(Bounds a, Bounds b)
        {
            // On each axis the gap is zero when the ranges overlap, and otherwise the space
            // between them. The three gaps combine as a Euclidean length. For x ranges [0,2] and
            // [3,5], overlapping y, and z ranges [0,1] and [3,4], the result is sqrt(1 + 4), about
            // 2.24.
            float dx = Mathf.Max(0f, Mathf.Max(a.min.x - b.max.x, b.min.x - a.max.x));
            float dy = Mathf.Max(0f, Mathf.Max(a.min.y - b.max.y, b.min.y - a.max.y));
            float dz = Mathf.Max(0f, Mathf.Max(a.min.z - b.max.z, b.min.z - a.max.z));
            return Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        private static bool HorizontalBoundsOverlap(Bounds a, Bounds b, float padding)
        {
            // Height is ignored, and the padding lets boxes up to that far apart on x or z still
            // count as overlapping.
            return a.max.x + padding >= b.min.x &&
                   b.max.x + padding >= a.min.x &&
                   a.max.z + padding >= b.min.z &&
                   b.max.z + padding >= a.min.z;
        }

        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
