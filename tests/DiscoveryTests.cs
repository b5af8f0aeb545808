using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ChestLink.Tests
{
    // Container discovery (ContainerDiscovery, BuildingResolver): which chests one opening links.
    public class DiscoveryTests
    {
        /// <summary>
        /// Logging prints the building= and dist= ... id= session lines that the assertions and
        /// Linked parse.
        /// </summary>
        const string Logging = "[Debug]\nLogging = true\n";

        // A roofed house (floor, wall, roof joined) with c1, c2 on the floor, one on a table, one on a shelf by the wall;
        // a chest outside beside its wall under a canopy of its own; a second roofed house 2 m away with n1;
        // two chests out in the open and one beyond the radius.
        const string Village = Scripts.TwoChestHouse + @"
chest table piece_chest_wood 5 2 -2 1 0
chest shelf piece_chest_wood 5 2 3.4 1.5 0
chest beside piece_chest_wood 5 2 4.8 0 0
piece Roof 4.8 5 0 1 0.2 1
piece Floor 10 0 0 8 0.2 8
piece Wall 14 1.5 0 0.2 3 8
piece Roof 10 3.2 0 8 0.2 8
chest n1 piece_chest_wood 5 2 10 0.1 0
chest o1 piece_chest_wood 5 2 0 0 20
chest o2 piece_chest_wood 5 2 3 0 22
chest far piece_chest_wood 5 2 0 0 55";

        // The chests a session lists, by their ZDO ids mapped back to the script's names.
        static string[] Linked(HostRun run, string output)
        {
            // An id that is not one of the script's chests throws here. Sorting makes the
            // comparison ignore discovery order.
            var names = run.Host.Chests.ToDictionary(kv => kv.Value.GetComponent<ZNetView>().GetZDO().m_uid.ToString(), kv => kv.Key);
            return Regex.Matches(output, @"dist=.* id=(\S+)").Select(m => names[m.Groups[1].Value]).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void ChestsInOneBuildingAreLinked()
        {
            using var run = new HostRun(Logging);
            // c2's Wood must show in the view opened from c1.
            var output = run.Play(Village + "\nput c2 Wood 10\nopen c1\nshow");
            // 7 structural pieces are this house's 3, the canopy and the second house's 3. Only
            // the 3 joined pieces form the building.
            Assert.Contains("building=structural:0 structuralPieces=7 buildingPieces=3", output);
            // n1, two metres off in the other house, and the chest under its own canopy stay out.
            Assert.Equal(new[] { "c1", "c2", "shelf", "table" }, Linked(run, output));
            Assert.Contains("TITLE: Storage (4 linked)", output);
            Assert.Contains("Wood 10/50", output);
        }

        [Fact]
        public void OutdoorChestFallsBackToRadiusLeavingOutBuildings()
        {
            using var run = new HostRun(Logging);
            run.Play(Village);
            // o1 stands in no building, so radius discovery applies. It still leaves out the
            // chests inside either house and the one at z = 55.
            var output = run.Play("open o1");
            Assert.Contains("building=radius-fallback", output);
            // The chest beside the wall has no roof of the house over it, so it counts as outdoors.
            Assert.Equal(new[] { "beside", "o1", "o2" }, Linked(run, output));
        }

        [Fact]
        public void ExcludedContainersAreNeverLinked()
        {
            using var run = new HostRun(Logging);
            run.Play(Scripts.TwoChestHouse + @"
chest priv piece_chest_private 5 2 -2 0.1 0
chest ex piece_chest_wood 5 2 0 0.1 2
chest muc piece_chest_wood 5 2 2 0.1 2
chest tomb piece_chest_wood 5 2 -2 0.1 2
chest ship piece_chest_wood 5 2 0 0.1 -2
chest cart piece_chest_wood 5 2 2 0.1 -2
chest warded piece_chest_wood 5 2 -3 0.1 -3
chest locked piece_chest_wood 5 2 -2 0.1 -2");
            var chests = run.Host.Chests;
            // The mod's own per-chest exclusion flag on the ZDO.
            chests["ex"].GetComponent<ZNetView>().GetZDO().Set("ChestLink_Exclude", true);
            // Another mod's ignore flag is honoured as well.
            chests["muc"].GetComponent<ZNetView>().GetZDO().Set("MUC_Ignore", true);
            chests["tomb"].gameObject.AddComponent<TombStone>();
            // Chests parented under a Ship or a Vagon are excluded.
            chests["ship"].transform.SetParent(new GameObject("ship").AddComponent<Ship>().transform);
            chests["cart"].transform.SetParent(new GameObject("cart").AddComponent<Vagon>().transform);
            var ward = new GameObject("guard_stone"); ward.transform.position = new Vector3(-3, 0, -3);
            // A ward of another creator (999) whose 1 m radius covers the chest at (-3, -3).
            var area = ward.AddComponent<PrivateArea>(); area.m_radius = 1f; area.m_creator = 999;
            // A private chest built by someone else.
            chests["locked"].m_privacy = Container.PrivacySetting.Private;
            chests["locked"].GetComponent<Piece>().m_creator = 999;

            var output = run.Play("open c1");
            Assert.Equal(new[] { "c1", "c2" }, Linked(run, output));
            // A private chest opened directly is rejected as the anchor itself.
            Assert.Contains("Anchor container rejected by discovery: private chest", run.Play("close\nopen priv"));
            // A chest that refuses the player starts no session behind the inventory.
            Assert.Contains("BUTTONS: ☆ ITEM | ☆ SLOT\n", run.Play("close\nopen locked\nopen\nshow"));
        }

        [Fact]
        public void CapsLimitTheSessionAndDungeonsStartNone()
        {
            // Both caps are small, so each one is hit by its own house.
            using var run = new HostRun(Logging + "[Discovery]\nMaxContainers = 3\nMaxCombinedSlots = 25\n");
            run.Play(Scripts.TwoChestHouse + @"
chest c3 piece_chest_wood 5 2 -3 0.1 0
piece Floor 0 0 40 8 0.2 8
piece Wall 4 1.5 40 0.2 3 8
piece Roof 0 3.2 40 8 0.2 8
chest s1 piece_chest_small 2 1 0 0.1 40
chest s2 piece_chest_small 2 1 1 0.1 40
chest s3 piece_chest_small 2 1 2 0.1 40
chest s4 piece_chest_small 2 1 3 0.1 40
chest d1 piece_chest_wood 5 2 0 3500 80
chest d2 piece_chest_wood 5 2 1 3500 80");
            // Slots: 10 + 10 fit in 25, a third chest of 10 does not.
            var output = run.Play("open c1");
            // c3's 10 slots would bring the total to 30, past the cap of 25, so it is left out.
            Assert.Contains("containers=2 slots=20", output);
            Assert.Equal(new[] { "c1", "c2" }, Linked(run, output));
            // Containers: 3 of the 4 small chests, nearest first.
            output = run.Play("close\nopen s1");
            Assert.Equal(new[] { "s1", "s2", "s3" }, Linked(run, output));
            // The chests at height 3500 count as dungeon containers. They open as plain vanilla
            // chests with no session.
            output = run.Play("close\nopen d1\nshow");
            Assert.Contains("ChestLink inactive for dungeon container", output);
            Assert.DoesNotContain("[SESSION", output);
            Assert.Contains("TITLE: piece_chest_wood", output);
        }
    }
}
