using System;
using System.IO;
using ChestLink.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChestLink.Tests
{
    // Plays a script through the example host in a fresh folder and keeps what it printed.
    public sealed class HostRun : IDisposable
    {
        readonly StringWriter _output = new();
        /// <summary>
        /// Each run gets its own folder, so config and transaction files never carry over between
        /// tests.
        /// </summary>
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "chestlink-test-" + Guid.NewGuid().ToString("N"));
        public Host Host { get; }
        public string ConfigDir => Path.Combine(Root, "BepInEx", "config");

        public HostRun(string config = null)
        {
            Directory.CreateDirectory(ConfigDir);
            // The config is written before the Host is built, so the plugin reads it when it
            // loads.
            if (config != null) File.WriteAllText(Path.Combine(ConfigDir, "com.chestlinkmod.valheim.chestlink.cfg"), config);
            Host = new Host(Root, _output);
        }

        public string Output => _output.ToString();

        // Runs the lines and returns only what they printed.
        public string Play(string script)
        {
            // The writer keeps everything, so the current length marks where this script's output
            // begins.
            int start = _output.GetStringBuilder().Length;
            Host.Run(script.Split('\n'));
            return _output.ToString().Substring(start);
        }

        public void Dispose()
        {
            Host.Dispose();
            // A folder still in use is left behind rather than failing the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
