// Example host: loads the plugin as the mod loader would and plays a game server whose connected
// players' chat is typed on standard input as "Name: text" ("Name: /s text" shouts).
// Usage: dotnet run --project example -- [--age seconds] Name[:pingMs] ...
using System;
using System.Globalization;
using BepInEx.Bootstrap;
using ServerChatCommands;
using UnityEngine;

var net = new ZNet(isServer: true);
long serverId = 1;
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--age")
    {
        net.m_netTime = double.Parse(args[++i], CultureInfo.InvariantCulture);
        continue;
    }
    string[] player = args[i].Split(':');
    ISocket socket = player.Length > 1 ? new PeerSocket(int.Parse(player[1])) : null;
    net.m_peers.Add(new ZNetPeer { m_uid = serverId + net.m_peers.Count + 1, m_playerName = player[0], m_socket = socket });
}
var rpc = new ZRoutedRpc(serverId);
new EnvMan();
new MessageHud(Console.Out);
Chainloader.LoadPlugins(typeof(Plugin).Assembly);

string line;
while ((line = Console.ReadLine()) != null)
{
    int colon = line.IndexOf(':');
    ZNetPeer peer = colon > 0 ? net.m_peers.Find(p => p.m_playerName == line.Substring(0, colon).Trim()) : null;
    if (peer == null)
    {
        Console.WriteLine("Not a connected player's chat: " + line);
        continue;
    }
    string text = line.Substring(colon + 1).TrimStart();
    bool shout = text.StartsWith("/s ");
    rpc.RPC_RoutedRPC(Chat.Packet(peer.m_uid, peer.m_playerName, shout ? text.Substring(3) : text, shout));
}

MonoBehaviour.WaitForCoroutines();
Chainloader.UnloadPlugins();
