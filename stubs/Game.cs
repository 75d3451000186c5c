// Stand-in for the game's classes that the plugin uses: packages, routed RPCs, the network with its
// peers, the environment's clock and the message HUD. A player's client is only the packet it sends.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run; it keys routed RPC methods.</summary>
    public static int GetStableHashCode(this string text)
    {
        int hash = 17;
        foreach (char c in text)
            hash = unchecked(hash * 31 + c);
        return hash;
    }
}

/// <summary>A buffer of values, written and read in the same order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();
    public void SetPos(int pos) => m_stream.Position = pos;

    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value);

    public void Write(Vector3 value)
    {
        m_writer.Write(value.x);
        m_writer.Write(value.y);
        m_writer.Write(value.z);
    }

    public void Write(ZPackage package)
    {
        byte[] data = package.GetArray();
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public string ReadString() => m_reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZPackage ReadPackage() => new ZPackage(m_reader.ReadBytes(ReadInt()));
}

public class UserInfo
{
    public string Name;

    public string GetDisplayName() => Name;
    public void Serialize(ref ZPackage pkg) => pkg.Write(Name ?? "");
    public void Deserialize(ref ZPackage pkg) => Name = pkg.ReadString();
}

public interface ISocket
{
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
    void Send(ZPackage pkg);
}

/// <summary>A player's connection with a fixed ping; no player's client runs here, so what is sent goes nowhere.</summary>
public class PeerSocket : ISocket
{
    private readonly int m_ping;

    public PeerSocket(int ping) => m_ping = ping;

    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = 1f;
        ping = m_ping;
        outByteSec = inByteSec = 0f;
    }

    public void Send(ZPackage pkg)
    {
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public ISocket m_socket;
}

public class ZNet
{
    public static ZNet instance;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>The world's age in seconds.</summary>
    public double m_netTime;
    private readonly bool m_isServer;

    public ZNet(bool isServer)
    {
        m_isServer = isServer;
        instance = this;
    }

    public bool IsServer() => m_isServer;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;
    public double GetTimeSeconds() => m_netTime;
}

/// <summary>RPCs addressed to one peer or to everybody; the server hands them on to the other peers.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly long m_id;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public class RoutedRPCData
    {
        public long m_senderPeerID;
        public long m_targetPeerID;
        public int m_methodHash;
        public ZPackage m_parameters = new ZPackage();

        public void Serialize(ZPackage pkg)
        {
            pkg.Write(m_senderPeerID);
            pkg.Write(m_targetPeerID);
            pkg.Write(m_methodHash);
            pkg.Write(m_parameters);
        }

        public void Deserialize(ZPackage pkg)
        {
            m_senderPeerID = pkg.ReadLong();
            m_targetPeerID = pkg.ReadLong();
            m_methodHash = pkg.ReadInt();
            m_parameters = pkg.ReadPackage();
        }
    }

    /// <param name="id">This side's own peer id.</param>
    public ZRoutedRpc(long id)
    {
        m_id = id;
        instance = this;
    }

    /// <summary>The handler gets the sender's id and the parameters.</summary>
    public void Register(string name, Action<long, ZPackage> handler) => m_functions[name.GetStableHashCode()] = handler;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var data = new RoutedRPCData { m_senderPeerID = m_id, m_targetPeerID = targetPeerID, m_methodHash = methodName.GetStableHashCode() };
        foreach (object parameter in parameters)
        {
            if (parameter is int number)
                data.m_parameters.Write(number);
            else
                data.m_parameters.Write((string)parameter);
        }
        Dispatch(data, true);
    }

    /// <summary>A routed RPC that arrives from a peer on the wire.</summary>
    public void RPC_RoutedRPC(ZPackage pkg)
    {
        var data = new RoutedRPCData();
        pkg.SetPos(0);
        data.Deserialize(pkg);
        Dispatch(data, ZNet.instance.IsServer());
    }

    private void Dispatch(RoutedRPCData data, bool route)
    {
        if (data.m_targetPeerID == m_id || data.m_targetPeerID == Everybody)
            HandleRoutedRPC(data);
        if (route && data.m_targetPeerID != m_id)
            RouteRPC(data);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RouteRPC(RoutedRPCData rpcData)
    {
        var pkg = new ZPackage();
        rpcData.Serialize(pkg);
        foreach (ZNetPeer peer in ZNet.instance.GetPeers())
        {
            if (peer.m_uid != rpcData.m_senderPeerID && (rpcData.m_targetPeerID == Everybody || rpcData.m_targetPeerID == peer.m_uid))
                peer.m_socket?.Send(pkg);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleRoutedRPC(RoutedRPCData data)
    {
        if (m_functions.TryGetValue(data.m_methodHash, out Action<long, ZPackage> handler))
        {
            data.m_parameters.SetPos(0);
            handler(data.m_senderPeerID, data.m_parameters);
        }
    }
}

/// <summary>A player's client: the packet its chat puts on the wire, a routed RPC to everybody.</summary>
public static class Chat
{
    /// <param name="shout">The "ChatMessage" form, with a position; else the "Say" form.</param>
    public static ZPackage Packet(long senderId, string name, string text, bool shout)
    {
        var args = new ZPackage();
        if (shout)
            args.Write(new Vector3());
        args.Write((int)senderId);
        new UserInfo { Name = name }.Serialize(ref args);
        args.Write(text);
        var data = new ZRoutedRpc.RoutedRPCData
        {
            m_senderPeerID = senderId,
            m_targetPeerID = ZRoutedRpc.Everybody,
            m_methodHash = (shout ? "ChatMessage" : "Say").GetStableHashCode(),
            m_parameters = args,
        };
        var pkg = new ZPackage();
        data.Serialize(pkg);
        return pkg;
    }
}

public class EnvMan
{
    public static EnvMan instance;
    public double m_dayLengthSec = 1800;

    public EnvMan() => instance = this;

    /// <summary>Days count from 1, each m_dayLengthSec of the world's age long.</summary>
    public int GetDay() => (int)(ZNet.instance.GetTimeSeconds() / m_dayLengthSec) + 1;

    /// <summary>0 at midnight, 0.5 at noon.</summary>
    public float GetDayFraction() => (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);
}

/// <summary>The HUD: prints each message with its banner type, and answers the "ShowMessage" routed RPC.</summary>
public class MessageHud
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2,
    }

    public static MessageHud instance;
    private readonly TextWriter m_output;

    public MessageHud(TextWriter output)
    {
        m_output = output;
        instance = this;
        ZRoutedRpc.instance?.Register("ShowMessage", (sender, pkg) => ShowMessage((MessageType)pkg.ReadInt(), pkg.ReadString()));
    }

    public void ShowMessage(MessageType type, string text)
    {
        lock (m_output)
            m_output.WriteLine($"[{type}] {text}");
    }
}
