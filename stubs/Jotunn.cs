// Stand-in for Jotunn (the Valheim modding library): the namespaces the mod names, the
// NetworkCompatibility attribute, console commands that Terminal runs by name, and custom RPCs
// whose SendPackage delivers the package to the handler registered for the receiving side.
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}
// The mod names these namespaces in using directives and uses nothing of them; a namespace
// exists only with a type in it.
namespace Jotunn.Core { public static class NamespaceMarker { } }
namespace Jotunn.GUI { public static class NamespaceMarker { } }
namespace Jotunn.Extensions { public static class NamespaceMarker { } }
namespace Jotunn.Configs { public static class NamespaceMarker { } }

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual void Run(string[] args) { }
        public virtual void Run(string[] args, Terminal context) => Run(args);
    }

    public sealed class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);
        public string Name { get; }
        internal readonly CoroutineHandler OnServerReceive, OnClientReceive;
        internal CustomRPC(string name, CoroutineHandler server, CoroutineHandler client) { Name = name; OnServerReceive = server; OnClientReceive = client; }
        // Delivers to the handler of the target's side: the server handler when the target is the server.
        public void SendPackage(long target, ZPackage package)
        {
            long self = ZRoutedRpc.instance != null ? ZRoutedRpc.instance.m_id : 0;
            if (target != self && target != 0 && ZNet.instance != null && !ZNet.instance.HasPeer(target)) return;
            bool toServer = ZRoutedRpc.instance != null && target == ZRoutedRpc.instance.GetServerPeerID();
            var handler = toServer ? OnServerReceive : OnClientReceive;
            // The handler runs in this process with this peer as sender, on a copy of the package,
            // and a target of 0 reaches one client handler here. Jotunn instead sends the package
            // over the network, to every peer for 0.
            var routine = handler?.Invoke(self, new ZPackage(package.GetArray()));
            if (routine != null) Managers.NetworkManager.Instance.StartCoroutine(routine);
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class CommandManager
    {
        public static CommandManager Instance { get; } = new();
        internal readonly Dictionary<string, ConsoleCommand> Commands = new(StringComparer.OrdinalIgnoreCase);
        public void AddConsoleCommand(ConsoleCommand cmd) => Commands[cmd.Name] = cmd;
        // Runs a typed console line; false when no command has that name.
        public bool TryRun(string line, Terminal context)
        {
            var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !Commands.TryGetValue(parts[0], out var cmd)) return false;
            cmd.Run(parts[1..], context);
            return true;
        }
    }

    public sealed class NetworkManager
    {
        public static NetworkManager Instance { get; } = new();
        readonly Dictionary<string, CustomRPC> _rpcs = new();
        UnityEngine.GameObject _runner;
        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive) =>
            _rpcs[name] = new CustomRPC(name, serverReceive, clientReceive);
        internal void StartCoroutine(IEnumerator routine)
        {
            if (_runner == null) { _runner = new UnityEngine.GameObject("Jotunn.NetworkManager"); _runner.AddComponent<UnityEngine.MonoBehaviour>(); }
            _runner.GetComponent<UnityEngine.MonoBehaviour>().StartCoroutine(routine);
        }
    }
}
