// Stand-in for Valheim's network and world-data classes (assembly_valheim, global namespace) for a
// world run in one process: ZPackage (a real binary buffer), ZDOID/ZDO/ZDOMan holding each object's
// data with owner and data revision, ZNet (server, player count and world set by the host),
// ZNetView/ZNetScene tying objects to their ZDO, ZRoutedRpc's peer ids, ZNetView RPCs delivered to
// the handlers registered on the target, ZoneSystem and ZInput. Only members the mod calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public static class StringExtensionMethods
{
    // Deterministic string hash, as Valheim's ZDO keys use.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public static readonly Vector2i zero = new(0, 0);
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public bool Equals(Vector2i o) => this == o;
    public override bool Equals(object o) => o is Vector2i v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x}, {y})";
}

public sealed class ZPackage
{
    MemoryStream _stream = new();
    BinaryWriter _writer;
    BinaryReader _reader;
    public ZPackage() { _writer = new BinaryWriter(_stream); _reader = new BinaryReader(_stream); }
    public ZPackage(byte[] data) : this() { _writer.Write(data); _stream.Position = 0; }
    public byte[] GetArray() { _writer.Flush(); return _stream.ToArray(); }
    public void Write(int v) => _writer.Write(v);
    public void Write(uint v) => _writer.Write(v);
    public void Write(long v) => _writer.Write(v);
    public void Write(float v) => _writer.Write(v);
    public void Write(bool v) => _writer.Write(v);
    public void Write(string v) => _writer.Write(v ?? "");
    public void Write(ZDOID id) { _writer.Write(id.UserID); _writer.Write(id.ID); }
    public void Write(Vector2i v) { _writer.Write(v.x); _writer.Write(v.y); }
    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public ZDOID ReadZDOID() => new(_reader.ReadInt64(), _reader.ReadUInt32());
    public Vector2i ReadVector2i() => new(_reader.ReadInt32(), _reader.ReadInt32());
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new(0, 0);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID o) => this == o;
    public override bool Equals(object o) => o is ZDOID z && this == z;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
}

// An object's networked data: typed values by key hash, owner peer and a data revision that
// grows with each change.
public sealed class ZDO
{
    public ZDOID m_uid;
    long _owner;
    readonly Dictionary<int, object> _values = new();
    public uint DataRevision { get; private set; }
    public Vector3 m_position;
    internal ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }
    public long GetOwner() => _owner;
    public bool HasOwner() => _owner != 0;
    public bool IsOwner() => _owner != 0 && _owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) { if (_owner == uid) return; _owner = uid; }
    void SetValue(int key, object value)
    {
        if (_values.TryGetValue(key, out var old) && (Equals(old, value) || old is byte[] a && value is byte[] b && a.SequenceEqual(b))) return;
        _values[key] = value; DataRevision++;
    }
    T GetValue<T>(int key, T def) => _values.TryGetValue(key, out var v) && v is T t ? t : def;
    public void Set(int key, byte[] value) => SetValue(key, value?.ToArray());
    public void Set(string name, bool value) => SetValue(name.GetStableHashCode(), value);
    public byte[] GetByteArray(int key, byte[] def = null) => GetValue(key, def);
    public bool GetBool(string name, bool def = false) => GetValue(name.GetStableHashCode(), def);
}

public sealed class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    static long s_sessionID;
    uint _nextId = 1;
    readonly Dictionary<ZDOID, ZDO> _objects = new();
    // A new session over the world's saved objects, which wait for an owner.
    public ZDOMan(long sessionID, IEnumerable<ZDO> saved = null)
    {
        instance = this; s_sessionID = sessionID;
        foreach (var zdo in saved ?? Enumerable.Empty<ZDO>()) { zdo.SetOwner(0); _objects[zdo.m_uid] = zdo; _nextId = Math.Max(_nextId, zdo.m_uid.ID + 1); }
    }
    public static long GetSessionID() => s_sessionID;
    public ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, _nextId++), position); zdo.SetOwner(s_sessionID);
        _objects[zdo.m_uid] = zdo; return zdo;
    }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : _objects.TryGetValue(id, out var z) ? z : null;
    // One process holds the whole world, so every peer already sees the data.
    public void ForceSendZDO(long peerID, ZDOID id) { }
    public void Shutdown() { if (instance == this) instance = null; }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public bool m_ready;
    public bool IsReady() => m_ready;
}

public sealed class World
{
    public string m_name;
    public long m_uid;
    public World(string name, long uid) { m_name = name; m_uid = uid; }
}

public sealed class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    public List<ZNetPeer> m_peers = new();
    public bool m_isServer = true;
    public bool m_isDedicated;
    public int m_nrOfPlayers = 1;
    public World m_world;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public int GetNrOfPlayers() => m_nrOfPlayers;
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world?.m_uid ?? 0;
    public bool HasPeer(long uid) => m_peers.Any(p => p.m_uid == uid);
}

public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; private set; }
    public long m_id;
    readonly long _server;
    public ZRoutedRpc(long id, long serverPeerID) { instance = this; m_id = id; _server = serverPeerID; }
    public long GetServerPeerID() => _server;
    public void Shutdown() { if (instance == this) instance = null; }
}

public sealed class ZNetView : MonoBehaviour
{
    // The saved object the next view is created for, as ZNetScene sets it when it loads the world.
    public static ZDO m_initZDO;
    ZDO m_zdo;
    readonly Dictionary<int, Delegate> _rpcs = new();
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public bool HasOwner() => m_zdo != null && m_zdo.HasOwner();
    void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = m_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position);
        m_initZDO = null;
        if (!m_zdo.HasOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }
    void OnDestroy() { if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo); }
    public void Register<T>(string name, Action<long, T> f) => _rpcs[name.GetStableHashCode()] = f;
    // Sends to the owner of the object.
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.GetOwner(), method, parameters);
    // Every peer of this process shares the object, so the call reaches its handler here.
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        // targetID is ignored, so this view's own handler runs once with this session as sender.
        // Valheim delivers the call to the target peer, or to every peer for a broadcast.
        if (m_zdo == null || !_rpcs.TryGetValue(method.GetStableHashCode(), out var f)) return;
        long sender = ZDOMan.GetSessionID();
        var received = parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p);
        f.DynamicInvoke(new object[] { sender }.Concat(received).ToArray());
    }
}

public sealed class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    readonly Dictionary<ZDO, ZNetView> _instances = new();
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    internal void AddInstance(ZDO zdo, ZNetView view) => _instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => _instances.Remove(zdo);
    public ZNetView FindInstance(ZDO zdo) => zdo != null && _instances.TryGetValue(zdo, out var v) && v != null ? v : null;
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    readonly HashSet<GlobalKeys> m_globalKeys = new();
    /// <summary>
    /// Nothing here ever adds a key, so this is always false in the stub. In Valheim the world's
    /// progress and commands set global keys.
    /// </summary>
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
    // Dungeon interiors stand high above the world, as in the game.
    public bool IsInsideDungeon(Vector3 p) => Character.InInterior(p);
}

public enum GlobalKeys { TeleportAll, NoMap, NoPortals }

public sealed class ZInput
{
    public static ZInput instance { get; set; }
    // The host's input has no button state to reset.
    public static void ResetAllButtonStates() { }
}
