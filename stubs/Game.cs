// Stand-in for the game's classes that SmolCraft names, not the game itself: the piece and
// station components, the scene's prefab list, smoke, translations, and a small network of one
// server and its clients over TCP on the loopback address. The methods that SmolCraft hooks keep
// their names and parameter names and are never inlined, so the patches reach them.
// Smoke rule of this stand-in: a spawner reports blocked when a point of SmokeSpawner.Roofs lies
// less than 1 unit away sideways and 0 to 2 units above it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name;
}

public class ZNetView : MonoBehaviour { }
public class Smelter : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { }
public class StationExtension : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
public class Fermenter : MonoBehaviour { }

public class Localization
{
    public static Localization instance { get; } = new Localization();

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>The translation of a "$" key, or the key in brackets when it has none.</summary>
    public string Localize(string text) => m_translations.TryGetValue(text, out var t) ? t : "[" + text + "]";
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    /// <summary>Filled before Awake, as the game loads them.</summary>
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    private void OnDestroy() => instance = null;
}

public class SmokeSpawner : MonoBehaviour
{
    public static readonly List<Vector3> Roofs = new List<Vector3>();

    public float m_interval = 0.5f;
    public Vector3 m_lastPuff;
    private float _timer, _sinceSpawn = float.MaxValue;

    public bool IsPuffing => _sinceSpawn < 2 * m_interval;

    private void Update()
    {
        _sinceSpawn += Time.unscaledDeltaTime;
        _timer += Time.unscaledDeltaTime;
        if (_timer < m_interval) return;
        _timer = 0;
        Spawn();
    }

    /// <summary>Puffs smoke at the spawner's world position.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        _sinceSpawn = 0;
        m_lastPuff = transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsBlocked()
    {
        var p = transform.position;
        return Roofs.Exists(r => Math.Abs(r.x - p.x) < 1 && Math.Abs(r.z - p.z) < 1 && r.y >= p.y && r.y - p.y <= 2);
    }
}

/// <summary>A package of values, read back in the order they were written.</summary>
public class ZPackage
{
    private readonly MemoryStream _written = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        _writer = new BinaryWriter(_written);
        _reader = new BinaryReader(new MemoryStream(data));
    }

    public void Write(int value) => _writer.Write(value);
    public void Write(bool value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value);
    public void Write(float value) => _writer.Write(value);
    public int ReadInt() => _reader.ReadInt32();
    public bool ReadBool() => _reader.ReadBoolean();
    public string ReadString() => _reader.ReadString();
    public float ReadSingle() => _reader.ReadSingle();
    public byte[] GetArray() => _written.ToArray();
}

/// <summary>Named calls with a package over one connection; received calls are handled in Update.</summary>
public class ZRpc
{
    private readonly TcpClient _socket;
    private readonly BinaryWriter _out;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> _handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private readonly ConcurrentQueue<(string method, byte[] data)> _received = new ConcurrentQueue<(string, byte[])>();
    private volatile bool _closed;

    public ZRpc(TcpClient socket)
    {
        _socket = socket;
        _out = new BinaryWriter(socket.GetStream());
        var input = new BinaryReader(socket.GetStream());
        new Thread(() =>
        {
            try { while (true) _received.Enqueue((input.ReadString(), input.ReadBytes(input.ReadInt32()))); }
            catch (Exception) { _closed = true; }
        }) { IsBackground = true }.Start();
    }

    public void Register<T>(string method, Action<ZRpc, T> handler) where T : ZPackage =>
        _handlers[method] = (rpc, pkg) => handler(rpc, (T)pkg);

    public void Invoke(string method, ZPackage pkg)
    {
        var data = pkg.GetArray();
        _out.Write(method);
        _out.Write(data.Length);
        _out.Write(data);
        _out.Flush();
    }

    /// <summary>Handles the calls received so far; false once the connection is gone.</summary>
    internal bool Update()
    {
        var closed = _closed;
        while (_received.TryDequeue(out var call))
            if (_handlers.TryGetValue(call.method, out var handler)) handler(this, new ZPackage(call.data));
        return !closed;
    }

    internal void Close() => _socket.Close();
}

public class ZNetPeer
{
    public ZRpc m_rpc;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Set before the ZNet wakes: a server (listening when m_port is set) or a client of m_port.</summary>
    public static bool m_isServer = true;
    public static int m_port;

    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private TcpListener _listener;

    private void Awake()
    {
        instance = this;
        if (m_isServer && m_port > 0)
        {
            _listener = new TcpListener(IPAddress.Loopback, m_port);
            _listener.Start();
        }
        else if (!m_isServer)
            Connect(new TcpClient(IPAddress.Loopback.ToString(), m_port)).m_rpc.Invoke("PeerInfo", new ZPackage());
    }

    public bool IsServer() => m_isServer;

    public List<ZNetPeer> GetPeers() => _peers;

    private ZNetPeer Connect(TcpClient socket)
    {
        var peer = new ZNetPeer { m_rpc = new ZRpc(socket) };
        _peers.Add(peer);
        OnNewConnection(peer);
        return peer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        if (m_isServer) peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
    }

    /// <summary>The server takes in a joining player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg) => Console.WriteLine("Player joined.");

    private void Update()
    {
        while (_listener != null && _listener.Pending()) Connect(_listener.AcceptTcpClient());
        foreach (var peer in _peers.ToArray())
        {
            if (peer.m_rpc.Update()) continue;
            _peers.Remove(peer);
            // A client that lost its server goes back to the menu, which destroys its ZNet.
            if (!m_isServer) Destroy(gameObject);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        instance = null;
        _listener?.Stop();
        foreach (var peer in _peers) peer.m_rpc.Close();
    }
}
