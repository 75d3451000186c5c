/*
 * Runs the ServerChatCommands plugin end to end against the stubbed game and loader. Each test
 * builds a Server: it points the config folder at a fresh temp directory, may write a config file
 * there, creates the game singletons and loads every [BepInPlugin] class from the plugin's
 * assembly. Chat goes in as a serialized routed RPC packet through ZRoutedRpc.RPC_RoutedRPC, and
 * the test reads only the HUD text written since that call. Dispose must run before the next
 * Server is built, because the config path and the instances are static.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using ServerChatCommands;
using UnityEngine;
using Xunit;

// The plugin's state is static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServerChatCommands.Tests
{
    /// <summary>A game server with the plugin loaded as the example host joins them, its own config folder and fresh peer ids.</summary>
    sealed class Server : IDisposable
    {
        /// <summary>
        /// Static, so every server and peer built during the run gets a different id.
        /// </summary>
        private static long nextId = 1000;
        private readonly StringWriter hud = new StringWriter();
        public readonly ZNet Net;
        public readonly ZRoutedRpc Rpc;

        public Server(string config = null, bool isServer = true, double worldAge = 0)
        {
            // This must happen before LoadPlugins, because the plugin's config file path is taken
            // from Paths.ConfigPath when the plugin is constructed. A fresh folder means no
            // settings carry over from another test.
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            // With no config given, no file exists, so every setting keeps its default.
            if (config != null)
                File.WriteAllText(ConfigFile, config);
            Net = new ZNet(isServer) { m_netTime = worldAge };
            Rpc = new ZRoutedRpc(nextId++);
            new EnvMan();
            new MessageHud(hud);
            // Loaded last, after the singletons and the config file are in place, since the
            // plugin's Awake runs inside this call.
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
        }

        public string ConfigFile => Path.Combine(Paths.ConfigPath, Plugin.ModGUID + ".cfg");
        public string Hud => hud.ToString();

        public ZNetPeer Join(string name, ISocket socket = null)
        {
            var peer = new ZNetPeer { m_uid = nextId++, m_playerName = name, m_socket = socket };
            Net.m_peers.Add(peer);
            return peer;
        }

        /// <summary>Sends the chat from the peer (a newly joined Astrid if none) and returns what the HUD showed.</summary>
        public string Say(string text, bool shout = false, ZNetPeer from = null)
        {
            from ??= Join("Astrid");
            return Send(Chat.Packet(from.m_uid, from.m_playerName, text, shout));
        }

        public string Send(ZPackage wire)
        {
            // Only the text added after this point is returned, so each call sees just its own
            // reply. Replies that come later from coroutines appear only in Hud.
            int before = Hud.Length;
            Rpc.RPC_RoutedRPC(wire);
            return Hud.Substring(before);
        }

        public void Dispose()
        {
            // Waiting first lets delayed replies finish while the plugin and singletons still
            // exist.
            MonoBehaviour.WaitForCoroutines();
            Chainloader.UnloadPlugins();
            ZNet.instance = null;
            ZRoutedRpc.instance = null;
            EnvMan.instance = null;
            MessageHud.instance = null;
            Directory.Delete(Paths.ConfigPath, true);
        }
    }

    public class ServerTests
    {
        private const string HelpText = "Commands: !roll [sides], !coinflip, !8ball [question], !time, !playtime, !afk [note], !online, !pin";

        [Fact]
        public void Load_BindsSettingsFromTheConfigFileAndPatchesChat()
        {
            // BannerType 1 gives the [TopLeft] prefix checked below. The file is rewritten with
            // every bound setting, so defaults such as DefaultDiceSides appear even though this
            // file named only BannerType.
            using var server = new Server("[Display]\nBannerType = 1\n");

            Assert.StartsWith("[TopLeft] <color=#FFA500>" + HelpText, server.Say("!help"));
            string file = File.ReadAllText(server.ConfigFile);
            Assert.Contains("## Default die size for !roll (e.g. 20 for d20).\nDefaultDiceSides = 20\n", file);
            Assert.Contains("[Time]", file);
            Assert.Contains("IrlTimeLabel = PT", file);
        }

        [Fact]
        public void Unload_ChatNoLongerAnswered()
        {
            using var server = new Server();
            Assert.Contains(HelpText, server.Say("!commands"));

            Chainloader.UnloadPlugins();

            // The second chat comes from a newly joined peer, so the only change from the first
            // call is the unload.
            Assert.Empty(server.Say("!commands", from: server.Join("Bjorn")));
        }

        [Theory]
        [InlineData("!coin", false)]
        [InlineData("!COINFLIP", true)]
        public void Coinflip_BothChatFormsAnswerOnce(string command, bool shout)
        {
            using var server = new Server();
            string shown = server.Say(command, shout);
            Assert.Matches(@"^\[Center\] <color=#FFA500>🪙 Astrid flipped a coin: (Heads|Tails)!</color>\r?\n$", shown);
        }

        [Fact]
        public void Chat_IgnoredOffTheServerWhenDisabledAndWithoutBang()
        {
            // Each case builds and disposes its own Server, since the static config path and
            // instances can't be shared.
            using (var client = new Server(isServer: false))
                Assert.Empty(client.Say("!help"));
            using (var disabled = new Server("[General]\nEnabled = false\n"))
                Assert.Empty(disabled.Say("!help"));
            using (var server = new Server())
                Assert.Empty(server.Say("help !roll"));
        }

        [Fact]
        public void Chat_NameFallsBackToThePeerThenViking()
        {
            using var server = new Server();
            ZNetPeer sigrid = server.Join("Sigrid");
            // An empty name in the packet falls back to the peer with that uid, here Sigrid.
            // Leading spaces before the bang still count as a command.
            Assert.Contains("Sigrid is now AFK", server.Send(Chat.Packet(sigrid.m_uid, "", "  !afk", false)));
            // Uid 424242 matches no joined peer, so the name becomes Viking.
            Assert.Contains("Viking is now AFK", server.Send(Chat.Packet(424242, "", "!afk", true)));
        }

        [Fact]
        public void Chat_UnparsablePacketIsDroppedWithAWarning()
        {
            using var server = new Server();
            var data = new ZRoutedRpc.RoutedRPCData { m_senderPeerID = 7, m_methodHash = "Say".GetStableHashCode() };
            // The parameters hold only an int, so the chat packet can't be read from them.
            data.m_parameters.Write(7);
            var wire = new ZPackage();
            data.Serialize(wire);
            // The stub log writes to Console.Out, so that is captured. It is restored in finally
            // so a failed assert doesn't leave it redirected.
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Assert.Empty(server.Send(wire));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("[Warning:ServerChatCommands] Failed to deserialize chat packet", log.ToString());
        }

        [Theory]
        [InlineData(2)]
        [InlineData(7)]
        public void Broadcast_OtherBannerTypesShowCentered(int type)
        {
            // Types 2 and 7 both show centered, unlike type 1 in the load test.
            using var server = new Server($"[Display]\nBannerType = {type}\n");
            Assert.StartsWith("[Center] ", server.Say("!help"));
        }

        [Fact]
        public void Broadcast_ShowsOnTheHostHudWithoutRoutedRpc()
        {
            using var server = new Server();
            // With the routed RPC singleton gone after loading, the broadcast still reaches the
            // host's own HUD.
            ZRoutedRpc.instance = null;
            Assert.StartsWith("[Center] <color=#FFA500>" + HelpText, server.Say("!help"));
        }

        [Theory]
        [InlineData("!roll 12", 12)]
        [InlineData("!roll   1", 20)]
        [InlineData("!roll six", 20)]
        [InlineData("!roll 5000000", 1000000)]
        public void Roll_SidesFallBackOrClampAndResultInRange(string command, int sides)
        {
            using var server = new Server();
            Match roll = Regex.Match(server.Say(command), @"Astrid rolled a d(\d+) and got a </color><color=#FF3333><b>(\d+)</b>");
            Assert.Equal(sides.ToString(), roll.Groups[1].Value);
            Assert.InRange(int.Parse(roll.Groups[2].Value), 1, sides);
        }

        [Fact]
        public void Oracle_QuestionLineThenTheAnswerAfterTheDelay()
        {
            using var server = new Server();
            // The question's run of spaces is collapsed to one. !oracle without a question gives
            // the consult line. Neither answer is on the HUD yet.
            string asked = server.Say("!8ball will it   rain") + server.Say("!oracle", from: server.Join("Bjorn"));
            Assert.Contains("Astrid asks the Oracle: \"will it rain\"", asked);
            Assert.Contains("Bjorn consults the Oracle...", asked);
            Assert.DoesNotContain("The Oracle speaks", server.Hud);

            var clock = Stopwatch.StartNew();
            // This runs the delayed answers. The measured 2.5 to 5 seconds shows the delay, and
            // both answers must then appear.
            MonoBehaviour.WaitForCoroutines();

            Assert.InRange(clock.Elapsed.TotalSeconds, 2.5, 5);
            Assert.Equal(2, Regex.Matches(server.Hud, "🔮 The Oracle speaks: \"[^\"]+\"").Count);
        }

        [Fact]
        public void Time_InGameFromTheWorldAndIrlFromTheSystemZone()
        {
            // 2 × 1800 + 540 = 4140 s. With 1800-second days that is two whole days, so Day 3. The
            // remaining 540/1800 = 0.3 of a day × 24 h = 7.2 h, shown as 07:12 in the Morning.
            using var server = new Server(worldAge: 2 * 1800 + 540);
            TimeZoneInfo zone = TimeZoneInfo.Local;
            // The expected label is whichever name the local zone uses at this moment.
            string name = zone.IsDaylightSavingTime(DateTime.Now) ? zone.DaylightName : zone.StandardName;
            Assert.Matches(@"In-Game: Day 3, Morning \(07:12\) \| IRL: \d{1,2}:\d\d \w+ " + Regex.Escape(name) + "</color>", server.Say("!time"));
        }

        [Fact]
        public void Time_IrlFromUtcOffsetAndLabel()
        {
            // 1350/1800 = 0.75 of day one × 24 h = 18:00, shown as Evening.
            using var server = new Server("[Time]\nUseSystemLocalTime = false\nIrlTimeOffsetHours = 5.5\nIrlTimeLabel = IST\n", worldAge: 1350);
            // Times taken before and after the call bracket it, so a minute that turns over during
            // the call still passes.
            string before = DateTime.UtcNow.AddHours(5.5).ToString("h:mm tt");
            string shown = server.Say("!time");
            string after = DateTime.UtcNow.AddHours(5.5).ToString("h:mm tt");
            Assert.Contains("In-Game: Day 1, Evening (18:00) | IRL: ", shown);
            Assert.True(shown.Contains(before + " IST</color>") || shown.Contains(after + " IST</color>"), shown);
        }

        [Fact]
        public void Playtime_DayAndTotalHours()
        {
            // 90000/1800 = 50 whole days, so Day 51. 90000 s = 25 h 0 m of playtime.
            using var server = new Server(worldAge: 90000);
            Assert.Contains("Server Age: Day 51 | Active Playtime: 25h 0m", server.Say("!uptime"));
        }

        [Theory]
        [InlineData("!afk", "💤 Astrid is now AFK</color>")]
        [InlineData("!afk  back soon", "💤 Astrid is now AFK (back soon)</color>")]
        public void Afk_WithAndWithoutNote(string command, string expected)
        {
            using var server = new Server();
            Assert.Contains(expected, server.Say(command));
        }

        [Fact]
        public void Online_CountNamesAndPings()
        {
            using var server = new Server();
            // The PeerSocket reports 42 for Astrid, while Bjorn has no socket and shows 0ms.
            // Sending from this existing peer keeps the count at 2.
            ZNetPeer astrid = server.Join("Astrid", new PeerSocket(42));
            server.Join("Bjorn");
            Assert.Contains("Online Vikings (2): Astrid (42ms), Bjorn (0ms)</color>", server.Say("!players", from: astrid));
        }
    }
}
