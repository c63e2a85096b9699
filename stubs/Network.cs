// Stand-in for the game's networking: packages of fields, sockets, named calls between peers and
// the network manager, which runs as a server or a client over TCP on 127.0.0.1.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using UnityEngine;

// One position serves reads and writes, so a package written here is read after SetPos(0).
public class ZPackage
{
    private readonly MemoryStream stream = new();
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public ZPackage(byte[] data) : this()
    {
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
    }

    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);

    public void Write(byte[] value)
    {
        writer.Write(value.Length);
        writer.Write(value);
    }

    public void Write(Vector3 value)
    {
        writer.Write(value.x);
        writer.Write(value.y);
        writer.Write(value.z);
    }

    public void Write(ZDOID value)
    {
        writer.Write(value.UserID);
        writer.Write(value.ID);
    }

    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());

    public byte[] ReadByteArray()
    {
        int length = reader.ReadInt32();
        // BinaryReader.ReadBytes returns a short array at the end instead of throwing.
        if (length < 0 || length > stream.Length - stream.Position) throw new EndOfStreamException();
        return reader.ReadBytes(length);
    }

    public int Size() => (int)stream.Length;
    public int GetPos() => (int)stream.Position;
    public void SetPos(int position) => stream.Position = position;
    public byte[] GetArray() => stream.ToArray();
}

public interface ISocket
{
    string GetHostName();
    bool IsConnected();
    void Send(ZPackage package);
    // Returns null when nothing is waiting.
    ZPackage Recv();
    void Close();
}

// Frames are an int length and the package's bytes. A background thread reads them into a queue
// that the main thread drains, as the game handles network input only on its main thread.
public sealed class TcpSocket : ISocket
{
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    private readonly ConcurrentQueue<ZPackage> received = new();
    private volatile bool open = true;
    internal string hostName;

    public TcpSocket(TcpClient client)
    {
        this.client = client;
        stream = client.GetStream();
        hostName = client.Client.RemoteEndPoint.ToString();
        new Thread(Read) { IsBackground = true }.Start();
    }

    public string GetHostName() => hostName;
    public bool IsConnected() => open;

    public ZPackage Recv() => received.TryDequeue(out ZPackage package) ? package : null;

    public void Send(ZPackage package)
    {
        byte[] body = package.GetArray();
        byte[] frame = new byte[4 + body.Length];
        BitConverter.GetBytes(body.Length).CopyTo(frame, 0);
        body.CopyTo(frame, 4);
        try
        {
            lock (stream) stream.Write(frame, 0, frame.Length);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException) { open = false; }
    }

    public void Close()
    {
        open = false;
        client.Close();
    }

    private void Read()
    {
        try
        {
            byte[] header = new byte[4];
            while (true)
            {
                Fill(stream, header);
                byte[] body = new byte[BitConverter.ToInt32(header, 0)];
                Fill(stream, body);
                received.Enqueue(new ZPackage(body));
            }
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or SocketException) { }
        // Set only after the last frame is queued, so a closed socket has nothing more to come.
        open = false;
    }

    internal static void Fill(Stream stream, byte[] buffer)
    {
        for (int done = 0, got; done < buffer.Length; done += got)
        {
            if ((got = stream.Read(buffer, done, buffer.Length - done)) == 0) throw new EndOfStreamException();
        }
    }
}

public class ZRpc
{
    private readonly ISocket socket;
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> handlers = new();

    public ZRpc(ISocket socket) => this.socket = socket;

    public void Register<T>(string method, Action<ZRpc, T> handler) => handlers[method] = (rpc, package) => handler(rpc, (T)(object)package);

    public void Invoke(string method, ZPackage package)
    {
        ZPackage call = new();
        call.Write(method);
        call.Write(package.GetArray());
        socket.Send(call);
    }

    // Runs on the main thread, from ZNet.Update.
    internal void Update()
    {
        for (ZPackage call = socket.Recv(); call != null; call = socket.Recv())
        {
            string method = call.ReadString();
            if (handlers.TryGetValue(method, out Action<ZRpc, ZPackage> handler)) handler(this, new ZPackage(call.ReadByteArray()));
        }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    internal bool ready;

    public bool IsReady() => ready;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    // Set by the host before Awake.
    public static bool m_isServer;
    public static int m_port;
    public static string m_serverHost;
    public static string m_platformId;

    private readonly List<ZNetPeer> peers = new();
    private readonly ConcurrentQueue<ZNetPeer> joining = new();
    private TcpListener listener;
    private ZNetPeer serverPeer;
    private long session;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        session = ZDOMan.GetSessionID();
        if (m_isServer)
        {
            listener = new TcpListener(IPAddress.Loopback, m_port);
            listener.Start();
            Console.WriteLine("ZNet: listening on 127.0.0.1:" + m_port);
            new Thread(Accept) { IsBackground = true }.Start();
        }
        else
        {
            string[] parts = m_serverHost.Split(':');
            TcpClient client = new();
            client.Connect(IPAddress.Parse(parts[0]), int.Parse(parts[1]));
            Join(client);
            Console.WriteLine("ZNet: connected to " + m_serverHost);
        }
    }

    private void Accept()
    {
        try
        {
            while (true) Join(listener.AcceptTcpClient());
        }
        catch (Exception error) when (error is SocketException or ObjectDisposedException or InvalidOperationException) { }
    }

    // Each side sends its session ID first, so a peer's uid is known when OnNewConnection runs.
    private void Join(TcpClient client)
    {
        try
        {
            NetworkStream stream = client.GetStream();
            stream.Write(BitConverter.GetBytes(session), 0, 8);
            byte[] uid = new byte[8];
            TcpSocket.Fill(stream, uid);
            TcpSocket socket = new(client);
            joining.Enqueue(new ZNetPeer { m_socket = socket, m_rpc = new ZRpc(socket), m_uid = BitConverter.ToInt64(uid, 0) });
        }
        catch (IOException) { client.Close(); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        while (joining.TryDequeue(out ZNetPeer peer)) OnNewConnection(peer);
        foreach (ZNetPeer peer in peers.ToList())
        {
            // Read before draining: a socket seen closed has already queued its last call.
            bool connected = peer.m_socket.IsConnected();
            peer.m_rpc.Update();
            if (!connected && peers.Contains(peer)) Disconnect(peer);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        listener?.Stop();
        foreach (ZNetPeer peer in peers.Concat(joining)) peer.m_socket.Close();
        peers.Clear();
        serverPeer = null;
        instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnNewConnection(ZNetPeer peer)
    {
        peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (m_isServer) return;
        // The client trusts its server at once; the server waits for PeerInfo.
        serverPeer = peer;
        peer.ready = true;
        ZPackage info = new();
        info.Write(Player.m_localPlayer?.GetPlayerName() ?? "");
        info.Write(m_platformId);
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_PeerInfo(ZRpc rpc, ZPackage package)
    {
        ZNetPeer peer = peers.Find(value => value.m_rpc == rpc);
        peer.m_playerName = package.ReadString();
        ((TcpSocket)peer.m_socket).hostName = package.ReadString();
        peer.ready = true;
        Console.WriteLine("ZNet: peer joined: " + peer.m_playerName + " (uid " + peer.m_uid + ")");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer)
    {
        peers.Remove(peer);
        peer.m_socket.Close();
        if (peer == serverPeer) serverPeer = null;
        Console.WriteLine("ZNet: peer left: " + (m_isServer ? peer.m_playerName : "server") + " (uid " + peer.m_uid + ")");
    }

    public bool IsServer() => m_isServer;
    public ZNetPeer GetServerPeer() => serverPeer;
    public List<ZNetPeer> GetPeers() => peers;
    public ZNetPeer GetPeer(long uid) => peers.Find(peer => peer.m_uid == uid);

    // Read on each call, so an edit to the list takes effect while the server runs.
    public bool IsAdmin(string hostName)
    {
        string path = Path.Combine(Paths.GameRootPath, "adminlist.txt");
        return File.Exists(path) && File.ReadAllLines(path).Select(line => line.Trim())
            .Any(line => line.Length > 0 && line == hostName && !line.StartsWith("//", StringComparison.Ordinal));
    }
}
