/*
 * Turns chat lines that start with "!" into server-wide announcements on a Valheim server or host.
 * Awake binds the config and caches the stable hashes of the two chat RPC names before Harmony
 * applies the patches. A prefix on ZRoutedRpc.RouteRPC and a postfix on HandleRoutedRPC both pass
 * every routed RPC to ChatInterceptor.ProcessRoutedRPC. That method keeps only server-side chat
 * packets, drops repeats of the same payload, reads the sender name and text, and dispatches on
 * the first word. Every command handler ends in Plugin.Broadcast, and the duplicate table is
 * static state shared by both patch paths.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ServerChatCommands
{
    [BepInPlugin(ModGUID, ModName, ModVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGUID = "org.bepinex.plugins.serverchatcommands";
        public const string ModName = "ServerChatCommands";
        public const string ModVersion = "1.0.5";

        /// <summary>
        /// Set in Awake. Handle8Ball needs it to start the delayed oracle coroutine and falls back
        /// to a single broadcast while it is null.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Kept so OnDestroy can unpatch exactly the patches applied under ModGUID.
        /// </summary>
        private Harmony _harmony;

        // --- Configuration Settings ---
        public static ConfigEntry<bool> ModEnabled;
        /// <summary>
        /// Broadcast casts this to MessageHud.MessageType and accepts only 1 or 2. Any other
        /// configured number is treated as 2.
        /// </summary>
        public static ConfigEntry<int> BannerDisplayType;
        public static ConfigEntry<int> DefaultDiceSides;
        /// <summary>
        /// Caps only a die size typed after !roll. DefaultDiceSides is used as configured, without
        /// this cap.
        /// </summary>
        public static ConfigEntry<int> MaxDiceSides;
        /// <summary>
        /// Read only when UseSystemLocalTime is false. Fractional values such as 5.5 work because
        /// the value is passed to DateTime.AddHours.
        /// </summary>
        public static ConfigEntry<float> IrlTimeOffsetHours;
        public static ConfigEntry<string> IrlTimeLabel;

        // --- Chat RPC method hashes ---
        internal static int ChatMessageHash;
        /// <summary>
        /// Compared with RoutedRPCData.m_methodHash. Both stay zero until Awake has run.
        /// </summary>
        internal static int SayHash;

        public static ConfigEntry<bool> UseSystemLocalTime;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Setup BepInEx Config
            ModEnabled = Config.Bind("General", "Enabled", true, "Enable or disable ServerChatCommands.");
            BannerDisplayType = Config.Bind("Display", "BannerType", 2, "Notification banner style: 1 = TopLeft notification, 2 = Center banner.");
            DefaultDiceSides = Config.Bind("Commands", "DefaultDiceSides", 20, "Default die size for !roll (e.g. 20 for d20).");
            MaxDiceSides = Config.Bind("Commands", "MaxDiceSides", 1000000, "Maximum allowed die size for !roll.");
            UseSystemLocalTime = Config.Bind("Time", "UseSystemLocalTime", true, "Use the local computer's system time and time zone instead of manual UTC offset.");
            IrlTimeOffsetHours = Config.Bind("Time", "IrlTimeOffsetHours", -7f, "Hours offset from UTC for IRL clock (e.g. -7 for PDT, -8 for PST, -5 for EST, 0 for UTC).");
            IrlTimeLabel = Config.Bind("Time", "IrlTimeLabel", "PT", "Label for IRL time zone (e.g. PST, PDT, PT, EST, UTC).");

            // --- Chat RPC identifiers to intercept ---
            ChatMessageHash = "ChatMessage".GetStableHashCode();
            SayHash = "Say".GetStableHashCode();

            // Patching comes after the config entries and hashes exist, because the patched
            // methods read them as soon as any routed RPC passes through.
            _harmony = new Harmony(ModGUID);
            _harmony.PatchAll();

            Log.LogInfo($"{ModName} v{ModVersion} loaded successfully! Registered RPC hashes: ChatMessage={ChatMessageHash}, Say={SayHash}");
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that failed before the Harmony instance was created.
            _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// With a ZRoutedRpc instance, the message goes out as a routed "ShowMessage" call.
        /// Otherwise it is shown only on the local HUD, and if neither exists it is only logged.
        /// Exceptions are logged and not rethrown, so a command handler never fails because of
        /// display.
        /// </summary>
        public static void Broadcast(string message)
        {
            try
            {
                int type = BannerDisplayType.Value;
                if (type != 1 && type != 2)
                    type = 2;

                // Send routed RPC to all online players' message HUDs
                if (ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ShowMessage", new object[] { type, message });
                }
                // Show directly in host's HUD
                else if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage((MessageHud.MessageType)type, message);
                }

                Log.LogInfo($"[ChatCommand Broadcast] {message}");
            }
            catch (Exception e)
            {
                Log.LogError($"Failed to broadcast message: {e}");
            }
        }
    }

    // --- THE MULTIPLAYER PROXY STRATEGY ---
    // Intercepts ZRoutedRpc.RouteRPC, which Valheim uses to proxy all chat messages to clients.
    [HarmonyPatch(typeof(ZRoutedRpc), "RouteRPC")]
    public static class RouteRPCPatch
    {
        /// <summary>
        /// A void prefix cannot skip the original, so RouteRPC still forwards the packet unchanged
        /// after inspection.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(ZRoutedRpc.RoutedRPCData rpcData)
        {
            if (rpcData == null)
                return;

            ChatInterceptor.ProcessRoutedRPC(rpcData);
        }
    }

    // --- THE LOCAL SINGLE PLAYER / HOST STRATEGY ---
    // Intercepts local handling when hosting or playing single-player worlds.
    [HarmonyPatch(typeof(ZRoutedRpc), "HandleRoutedRPC")]
    public static class HandleRoutedRPCPatch
    {
        /// <summary>
        /// Runs after the game has handled the packet locally. If RouteRPC also fired for the same
        /// packet, IsDuplicate drops the second pass.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(ZRoutedRpc.RoutedRPCData data)
        {
            if (data == null)
                return;

            ChatInterceptor.ProcessRoutedRPC(data);
        }
    }

    // --- COMMAND PROCESSING AND DEDUPLICATION ENGINE ---
    public static class ChatInterceptor
    {
        /// <summary>
        /// Keys are "senderPeerID:methodHash:payloadHash". Values are the Time.realtimeSinceStartup
        /// at which that key was last accepted.
        /// </summary>
        private static readonly Dictionary<string, float> RecentMessages = new Dictionary<string, float>();
        /// <summary>
        /// A key seen again within this many seconds of its stored time is treated as the same
        /// packet. MaxTracked is the size above which stale entries are pruned.
        /// </summary>
        private const float DuplicateWindowSeconds = 2.0f;
        private const int MaxTracked = 256;

        /// <summary>
        /// The checks run from cheapest to costliest: the config flag, null data, server role,
        /// method hash, the duplicate check, and finally deserialization. A packet that passes the
        /// duplicate check but fails later still stays recorded in RecentMessages.
        /// </summary>
        public static void ProcessRoutedRPC(ZRoutedRpc.RoutedRPCData data)
        {
            if (!Plugin.ModEnabled.Value)
                return;

            if (data == null || data.m_parameters == null)
                return;

            // Ensure games only runs command handler on active server builds (prevents client-side double executions)
            if (ZNet.instance == null || !ZNet.instance.IsServer())
                return;

            // Match method hashes against the chat RPC methods: "ChatMessage" and "Say"
            bool isChatMessage = (data.m_methodHash == Plugin.ChatMessageHash);
            bool isSay = (data.m_methodHash == Plugin.SayHash);

            if (!isChatMessage && !isSay)
                return;

            // Deduplication: on server/host, both the HandleRoutedRPC and RouteRPC patches may fire for same packet
            if (IsDuplicate(data))
                return;

            string text = null;
            string playerName = null;

            try
            {
                // The whole parameter package is re-read as raw bytes here, the same bytes
                // IsDuplicate hashed.
                byte[] rawBytes = data.m_parameters.GetArray();
                if (rawBytes == null || rawBytes.Length == 0)
                    return;

                // Deserialize the RPC parameters into a ZPackage
                ZPackage pkg = new ZPackage(rawBytes);
                // Reading must start at the first byte because the fields are read strictly in
                // order.
                pkg.SetPos(0);

                if (isChatMessage)
                {
                    // ChatMessage format: pos, senderId, sender user info/name, text
                    pkg.ReadVector3();  // position
                    // The position and senderId are read only to move past them. If the read order
                    // differs from the packet's layout, a read here throws, the catch below logs a
                    // warning, and the message is ignored.
                    pkg.ReadInt();      // senderId

                    UserInfo userInfo = new UserInfo();
                    userInfo.Deserialize(ref pkg);
                    playerName = userInfo.GetDisplayName();
                    // Falls back to the raw Name when the display name is empty. If both are
                    // empty, the peer lookup further down resolves a name.
                    if (string.IsNullOrEmpty(playerName))
                        playerName = userInfo.Name;

                    text = pkg.ReadString();
                }
                else if (isSay)
                {
                    // Say format: senderId, sender user info/name, text
                    pkg.ReadInt(); // senderId

                    UserInfo userInfo = new UserInfo();
                    userInfo.Deserialize(ref pkg);
                    playerName = userInfo.GetDisplayName();
                    if (string.IsNullOrEmpty(playerName))
                        playerName = userInfo.Name;

                    text = pkg.ReadString();
                }
            }
            catch (Exception ex)
            {
                // A malformed packet only produces a warning. Nothing is broadcast for it.
                Plugin.Log.LogWarning("Failed to deserialize chat packet: " + ex.Message);
                return;
            }

            if (string.IsNullOrEmpty(text))
                return;

            // Surrounding whitespace is removed before the prefix test, so "  !roll 6 " becomes
            // "!roll 6" and is accepted.
            text = text.Trim();
            if (!text.StartsWith("!"))
                return;

            // Fallback resolution when the packet carries no player name
            if (string.IsNullOrEmpty(playerName))
            {
                // Looks up the sending peer by ID. When there is no peer or its name is empty,
                // "Viking" is used, the same default HandleOnline uses.
                var peer = ZNet.instance?.GetPeer(data.m_senderPeerID);
                if (peer != null && !string.IsNullOrEmpty(peer.m_playerName))
                    playerName = peer.m_playerName;
                else
                    playerName = "Viking";
            }

            ExecuteCommand(playerName, text);
        }

        /// <summary>
        /// Returns true only when the same key was accepted less than DuplicateWindowSeconds ago.
        /// Otherwise it records the current time and returns false. Any exception also yields
        /// false, so the message is processed rather than silently lost.
        /// </summary>
        private static bool IsDuplicate(ZRoutedRpc.RoutedRPCData data)
        {
            try
            {
                byte[] rawBytes = data.m_parameters.GetArray();
                if (rawBytes == null || rawBytes.Length == 0)
                    return false;

                // FNV-1a hash of the payload bytes
                uint h = 2166136261; // FNV offset basis
                for (int i = 0; i < rawBytes.Length; i++)
                    h = (h ^ rawBytes[i]) * 16777619;
                // Identical bytes from the same peer and method always produce the same key. Any
                // change in text or sender produces a different key.
                string key = $"{data.m_senderPeerID}:{data.m_methodHash}:{h}";

                float now = Time.realtimeSinceStartup;
                if (RecentMessages.TryGetValue(key, out float lastTime) && (now - lastTime) < DuplicateWindowSeconds)
                {
                    return true;
                }

                // The time is stored only when the packet is not a duplicate. For a message
                // repeated every 1.5 s, t=0 is accepted, t=1.5 is dropped because 1.5 is under 2
                // from the stored 0, and t=3.0 is accepted again.
                RecentMessages[key] = now;

                // Pruning runs only after more than 256 keys exist and removes only entries older
                // than 10 s. If every entry is recent, the table stays above 256 until they age
                // out.
                if (RecentMessages.Count > MaxTracked)
                {
                    // Keys are collected first, because removing from a Dictionary while
                    // enumerating it throws.
                    List<string> keysToRemove = new List<string>();
                    foreach (var kvp in RecentMessages)
                    {
                        if ((now - kvp.Value) > 10.0f)
                            keysToRemove.Add(kvp.Key);
                    }
                    foreach (var k in keysToRemove)
                        RecentMessages.Remove(k);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Duplicate check error: " + ex.Message);
            }

            return false;
        }

        private static void ExecuteCommand(string player, string rawText)
        {
            // Splits on single spaces and drops empty pieces. For example, "!ROLL   6" becomes
            // ["!ROLL", "6"], and the command is lowercased to "!roll". Unknown commands match no
            // case and produce no output.
            string[] parts = rawText.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
                return;

            string cmd = parts[0].ToLowerInvariant();

            switch (cmd)
            {
                case "!roll":
                    HandleRoll(player, parts);
                    break;
                case "!coin":
                case "!coinflip":
                    HandleCoinflip(player);
                    break;
                case "!8ball":
                case "!oracle":
                    Handle8Ball(player, parts);
                    break;
                case "!time":
                    HandleTime();
                    break;
                case "!playtime":
                case "!uptime":
                    HandlePlaytime();
                    break;
                case "!afk":
                    HandleAfk(player, parts);
                    break;
                case "!online":
                case "!players":
                    HandleOnline();
                    break;
                case "!help":
                case "!commands":
                    HandleHelp();
                    break;
            }
        }

        private static void HandleRoll(string player, string[] parts)
        {
            int sides = Plugin.DefaultDiceSides.Value;
            // Only an integer of 2 or more overrides the default. For example, "!roll 5000000"
            // with MaxDiceSides 1000000 rolls a d1000000, while "!roll 1" or "!roll x" keeps the
            // default.
            if (parts.Length > 1 && int.TryParse(parts[1], out int custom) && custom >= 2)
            {
                sides = Math.Min(custom, Plugin.MaxDiceSides.Value);
            }

            // The int overload of Random.Range excludes its maximum, so sides + 1 gives results
            // from 1 to sides inclusive.
            int result = UnityEngine.Random.Range(1, sides + 1);
            string msg = $"<color=#FFA500>🎲 {player} rolled a d{sides} and got a </color><color=#FF3333><b>{result}</b></color><color=#FFA500>!</color>";
            Plugin.Broadcast(msg);
        }

        private static void HandleCoinflip(string player)
        {
            // Random.value lies in [0, 1]. Values below 0.5 give Heads and the rest give Tails.
            string side = UnityEngine.Random.value < 0.5f ? "Heads" : "Tails";
            string msg = $"<color=#FFA500>🪙 {player} flipped a coin: {side}!</color>";
            Plugin.Broadcast(msg);
        }

        /// <summary>
        /// One entry is chosen by a uniform index, so each of the 15 answers has a 1-in-15 chance.
        /// </summary>
        private static readonly string[] OracleAnswers = new[]
        {
            "The Allfather nods in favor.",
            "Thor strikes with a resounding yes!",
            "The runes foretell glorious victory.",
            "Freya smiles warmly upon this path.",
            "By the glory of Valhalla, yes.",
            "The ravens bring glad tidings; proceed!",
            "The mists of Niflheim conceal the outcome.",
            "The Norns weave an uncertain fate.",
            "The wind shifts; consult the ravens once more.",
            "The tides of destiny are murmuring, wait and see.",
            "Odin frowns upon this path.",
            "Loki weaves deceit; trust it not.",
            "Hel closes her gates; the answer is no.",
            "Dark omens gather; turn back while you can.",
            "A troll's misfortune awaits that choice."
        };

        private static void Handle8Ball(string player, string[] parts)
        {
            // The question is rebuilt from the split words, so runs of spaces collapse to one. The
            // answer is picked now, before the delay.
            string question = parts.Length > 1 ? string.Join(" ", parts, 1, parts.Length - 1) : null;
            int index = UnityEngine.Random.Range(0, OracleAnswers.Length);
            string answer = OracleAnswers[index];

            if (Plugin.Instance != null)
            {
                Plugin.Instance.StartCoroutine(OracleRoutine(player, question, answer));
            }
            else
            {
                Plugin.Broadcast($"<color=#66CCFF>🔮 Oracle speaks to {player}: \"{answer}\"</color>");
            }
        }

        /// <summary>
        /// Broadcasts the question first, then the stored answer 3 seconds later. Because
        /// WaitForSeconds uses scaled game time, a paused or slowed time scale stretches the delay.
        /// </summary>
        private static System.Collections.IEnumerator OracleRoutine(string player, string question, string answer)
        {
            if (!string.IsNullOrEmpty(question))
                Plugin.Broadcast($"<color=#66CCFF>🔮 {player} asks the Oracle: \"{question}\"</color>");
            else
                Plugin.Broadcast($"<color=#66CCFF>🔮 {player} consults the Oracle...</color>");

            yield return new WaitForSeconds(3.0f);

            Plugin.Broadcast($"<color=#66CCFF>🔮 The Oracle speaks: \"{answer}\"</color>");
        }

        private static void HandleTime()
        {
            int day = (EnvMan.instance != null) ? EnvMan.instance.GetDay() : 1;
            float dayFraction = (EnvMan.instance != null) ? EnvMan.instance.GetDayFraction() : 0f;
            // Converts the day fraction to a clock time. For example, 0.3125 × 24 = 7.5 becomes
            // h=7, m=30, shown as 07:30 in the Morning phase. Without EnvMan, the time shows as
            // Day 1, 00:00.
            float totalHours = dayFraction * 24f;
            int h = (int)totalHours;
            int m = (int)((totalHours - h) * 60f);

            string phase;
            // Hours 5–8 are Morning, 9–16 Day, and 17–20 Evening. Hours 21 through 4 fall to
            // Night.
            if (h >= 5 && h < 9) phase = "Morning";
            else if (h >= 9 && h < 17) phase = "Day";
            else if (h >= 17 && h < 21) phase = "Evening";
            else phase = "Night";

            string realTimeStr;
            if (Plugin.UseSystemLocalTime.Value)
            {
                DateTime pcNow = DateTime.Now;
                // Uses the host machine's clock and the time zone's daylight or standard name,
                // formatted like "3:05 PM".
                realTimeStr = pcNow.ToString("h:mm tt") + " " + (TimeZoneInfo.Local.IsDaylightSavingTime(pcNow)
                    ? TimeZoneInfo.Local.DaylightName : TimeZoneInfo.Local.StandardName);
            }
            else
            {
                DateTime utcNow = DateTime.UtcNow;
                // A fixed offset with no daylight-saving adjustment. For example, 14:00 UTC with
                // -7 shows "7:00 AM PT" using the configured label.
                DateTime irlNow = utcNow.AddHours(Plugin.IrlTimeOffsetHours.Value);
                realTimeStr = irlNow.ToString("h:mm tt") + " " + Plugin.IrlTimeLabel.Value;
            }

            string msg = $"<color=#A0E0FF>⏳ In-Game: Day {day}, {phase} ({h:D2}:{m:D2}) | IRL: {realTimeStr}</color>";
            Plugin.Broadcast(msg);
        }

        private static void HandlePlaytime()
        {
            int day = (EnvMan.instance != null) ? EnvMan.instance.GetDay() : 1;
            double seconds = (ZNet.instance != null) ? ZNet.instance.GetTimeSeconds() : 0.0;
            TimeSpan ts = TimeSpan.FromSeconds(seconds);
            // TotalHours is not wrapped at 24. For example, 93,600 seconds shows as 26h 0m.
            int hours = (int)ts.TotalHours;
            int mins = ts.Minutes;

            string msg = $"<color=#A0E0FF>📜 Server Age: Day {day} | Active Playtime: {hours}h {mins}m</color>";
            Plugin.Broadcast(msg);
        }

        private static void HandleAfk(string player, string[] parts)
        {
            // Everything after "!afk" becomes the note. A bare "!afk" omits the parentheses.
            string note = parts.Length > 1 ? string.Join(" ", parts, 1, parts.Length - 1) : null;
            string msg = !string.IsNullOrEmpty(note)
                ? $"<color=#FFB347>💤 {player} is now AFK ({note})</color>"
                : $"<color=#FFB347>💤 {player} is now AFK</color>";
            Plugin.Broadcast(msg);
        }

        private static void HandleOnline()
        {
            var peers = ZNet.instance?.GetPeers();
            // The count is the size of ZNet's peer list, and each peer gets one "name (ping ms)"
            // entry.
            int count = (peers != null) ? peers.Count : 0;
            List<string> names = new List<string>();
            if (peers != null)
            {
                foreach (var peer in peers)
                {
                    var name = !string.IsNullOrEmpty(peer.m_playerName) ? peer.m_playerName : "Viking";
                    int ping = 0;
                    if (peer.m_socket != null)
                    {
                        // Only the ping output is used. A peer without a socket is listed with 0
                        // ms.
                        peer.m_socket.GetConnectionQuality(out float localQuality, out float remoteQuality, out ping, out float outByteSec, out float inByteSec);
                    }
                    names.Add($"{name} ({ping}ms)");
                }
            }
            string nameList = names.Count > 0 ? string.Join(", ", names) : "None";
            string msg = $"<color=#77DD77>🛡\uFE0F Online Vikings ({count}): {nameList}</color>";
            Plugin.Broadcast(msg);
        }

        private static void HandleHelp()
        {
            // The command list is broadcast to every player, not just the sender.
            string msg = "<color=#FFA500>Commands: !roll [sides], !coinflip, !8ball [question], !time, !playtime, !afk [note], !online, !pin</color>";
            Plugin.Broadcast(msg);
        }
    }
}
