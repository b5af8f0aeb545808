/*
 * Runs the console export command in a fresh host and checks the CSV written next to the config.
 * It also checks that nothing is written once the world, and with it ObjectDB, is gone.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ChestLink.Tests
{
    public class ExportTests
    {
        [Fact]
        public void ExportWritesTheItemTableBesideTheConfig()
        {
            using var run = new HostRun();
            var output = run.Play("console chestlink_export_items");
            var csv = Path.Combine(run.ConfigDir, "ChestLink.ItemClassification.csv");
            var bytes = File.ReadAllBytes(csv);
            // The file starts with the three bytes of a UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes.Take(3));
            var rows = File.ReadAllLines(csv);
            Assert.StartsWith("\uFEFFPrefabID,DisplayName,SharedNameToken,ItemType,MaxStack,CurrentCategory,DesiredCategory,ParentCategory,Family,Progression", rows[0]);
            // After the header there is one data row per ItemDrop prefab in ObjectDB.
            Assert.Equal(ObjectDB.instance.m_items.Count, rows.Length - 1);
            Assert.Contains(rows, r => r.StartsWith("\"Raspberry\",\"Raspberries\",\"$item_raspberries\",\"Consumable\",50,\"VegetablesFruit\",\"VegetablesFruit\",\"FoodDrink\""));
            Assert.True(File.Exists(Path.Combine(run.ConfigDir, "ChestLink.ItemClassification.README.txt")));
            Assert.Contains($"[Console] ChestLink: exported {rows.Length - 1} loaded ItemDrop prefab(s) to ", output);
        }

        [Fact]
        public void ExportWithoutObjectDbWritesNothing()
        {
            using var run = new HostRun();
            // After one frame the host leaves the world, so the export finds no ObjectDB and
            // writes no file.
            run.Play("frames 1");
            run.Host.LeaveWorld();
            var output = run.Play("console chestlink_export_items");
            Assert.Contains("[Console] ChestLink: ObjectDB is not ready yet.", output);
            Assert.False(File.Exists(Path.Combine(run.ConfigDir, "ChestLink.ItemClassification.csv")));
        }
    }
}
