/*
 * Tests the Access plugin both end to end and in-process. Most facts start a server, and a Hugin
 * process when one is given, through HostProcess. They drive it by sending slash commands to Hugin
 * or to players, then wait for matching log lines and check the stored JSON files. Server writes
 * each server's cfg values before the server starts, so the Hugin address, the secret and the kick
 * settings are all in place when it reads them. The last facts skip the processes: they swap
 * AccessStores.Bans or reach LinkFlow's private members by reflection to pin the gate policy, the
 * ban guard, the code alphabet and the grace timing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using Norvetec.Access;
using Norvetec.Access.Bridge;
using Norvetec.Access.Data;
using Norvetec.Access.Gate;
using Norvetec.Access.Runtime;
using Norvetec.Core.Identity;
using Norvetec.Core.Persistence;
using Xunit;

namespace Norvetec.Tests
{
    public class AccessTests
    {
        /// <summary>
        /// Ids in the persisted Steam_ form that StablePlayerId.FromPersistedString accepts; every
        /// fact here uses them as player ids, file names and command arguments.
        /// </summary>
        private const string AliceId = "Steam_76561198000000001";
        private const string BobId = "Steam_76561198000000002";
        /// <summary>
        /// Given both to the Hugin process and to the server's Hugin cfg, so the bridge and Hugin
        /// hold the same secret.
        /// </summary>
        private const string Secret = "test-secret";

        /// <summary>A server whose Access settings point at the Hugin stand-in; Core logs every event published.</summary>
        private static HostProcess Server(HostProcess hugin, bool kickUnlinked = false, string root = null)
        {
            // Each call gets a fresh root unless one is passed in, as the moderation fact does
            // after seeding a link file there.
            root = root ?? HostProcess.NewRoot("server");
            HostProcess.SetConfig(root, "com.norvetec.core", "Core", "VerboseLogging", "true");
            // Without a Hugin process no bridge settings are written, as in the registry fact,
            // which needs only Core and Access.
            if (hugin != null)
            {
                HostProcess.SetConfig(root, "com.norvetec.access.hugin", "Hugin", "BaseUrl", "http://127.0.0.1:" + hugin.Port);
                HostProcess.SetConfig(root, "com.norvetec.access.hugin", "Hugin", "Secret", Secret);
            }
            // Only the linking fact turns kicking on, with a one-minute grace that the later !wait
            // 61 steps past.
            if (kickUnlinked)
            {
                HostProcess.SetConfig(root, "com.norvetec.access", "Access", "KickUnlinkedPlayers", "true");
                HostProcess.SetConfig(root, "com.norvetec.access", "Access", "LinkGraceMinutes", "1");
            }
            return HostProcess.Server(root);
        }

        /// <summary>
        /// Where the JSON store keeps one record per key:
        /// BepInEx/config/Norvetec/&lt;folder&gt;/&lt;id&gt;.json, with folder naming plugin and
        /// record type, such as Access/BanRecord.
        /// </summary>
        private static string StoredPath(string root, string folder, string id)
        {
            return Path.Combine(root, "BepInEx", "config", "Norvetec", folder, id + ".json");
        }

        [Fact]
        public void Join_gate_refuses_a_banned_player_and_admits_the_others()
        {
            using var hugin = HostProcess.Hugin(Secret);
            using var server = Server(hugin);
            hugin.Send("/ban " + BobId + " griefing");
            // Waiting for BANNED puts the stored ban ahead of Bob's join, so the refusal comes
            // from the gate at connect time and not from a kick.
            server.WaitFor(@"\[Access\] BANNED " + BobId + @" \(tier 2\): griefing");
            using var bob = server.Joining("Bob", BobId);
            bob.WaitFor(@"Disconnected by the server: You are not allowed");
            server.WaitFor(@"REFUSED join: player='Bob' id=" + BobId + " reason=banned: griefing");
            // Alice has no ban record, so the gate admits her.
            using var alice = server.Client("Alice", AliceId);
            server.WaitFor(@"\[Access\] CONNECTED 'Alice'");
        }

        [Fact]
        public void Unlinked_players_get_a_code_a_claim_links_them_and_the_rest_are_kicked_when_grace_ends()
        {
            using var hugin = HostProcess.Hugin(Secret);
            using var server = Server(hugin, kickUnlinked: true);
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            // The welcome line carries the six-character code and the one-minute grace; the code
            // is captured so Hugin can claim it.
            string welcome = alice.WaitFor(@"\[Chat\] \(shout\) Norvetec: Welcome, Alice! Your Norvetec link code is \w{6} .*You have 1 min");
            string code = Regex.Match(welcome, @"code is (\w{6})").Groups[1].Value;
            // Waiting for the link_offer makes sure Hugin holds this code before /claim is sent.
            hugin.WaitFor(@"""event"":""link_offer"",""code"":""" + code);
            hugin.Send("/claim " + code);
            alice.WaitFor(@"\[Chat\] \(shout\) Norvetec: Discord linked\. Welcome to Norvetec\.");
            hugin.WaitFor(@"""event"":""discord_linked"",""stable_player_id"":""" + AliceId + @""",""discord_id"":""100000000000000001""");
            // A claim writes two records: the DiscordLink under Access and LinkedDiscordId on
            // Core's PlayerRecord.
            Assert.Matches(@"""DiscordId"":\s*""100000000000000001""", File.ReadAllText(StoredPath(server.Root, "Access/DiscordLink", AliceId)));
            Assert.Matches(@"""LinkedDiscordId"":\s*""100000000000000001""", File.ReadAllText(StoredPath(server.Root, "Core/PlayerRecord", AliceId)));

            // Bob, still unlinked, gets the reminder with his code and the minutes left.
            bob.WaitFor(@"Norvetec: Still not linked\. Your code is  \w{6} .*minute\(s\) left before disconnect");
            // Asks the host to wait 61 seconds, one past the grace; Bob is kicked, while Alice,
            // now linked, is never disconnected.
            server.Send("!wait 61");
            bob.WaitFor(@"Time's up - you haven't linked Discord yet");
            bob.WaitFor(@"Disconnected by the server: You were kicked");
            Assert.False(alice.Saw("Disconnected by the server"));
        }

        [Fact]
        public void Joining_and_leaving_update_the_player_registry_and_publish_connect_and_disconnect()
        {
            using var server = Server(null);
            // Alice is not in a using block, because disposing her partway through is what
            // produces the disconnect events checked below.
            var alice = server.Client("Alice", AliceId);
            server.WaitFor(@"\[Core\] Event PlayerConnectedEvent from Access");
            server.WaitFor(@"\[Access\] CONNECTED 'Alice' \(" + AliceId + @"\)");
            Assert.Matches(@"""DisplayName"":\s*""Alice""", File.ReadAllText(StoredPath(server.Root, "Core/PlayerRecord", AliceId)));
            alice.Dispose();
            server.WaitFor(@"\[Core\] Event PlayerDisconnectedEvent from Access");
            server.WaitFor(@"\[Access\] DISCONNECTED 'Alice'");
        }

        [Fact]
        public void Discord_moderation_unlinks_kicks_bans_and_unbans()
        {
            // A link record is written before the server starts, so Alice connects already linked
            // and /unlink has a record to remove.
            string root = HostProcess.NewRoot("server");
            string link = StoredPath(root, "Access/DiscordLink", AliceId);
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            // The fields are schema version, stable id, Discord id and link time, in the
            // DiscordLink record's JSON form.
            File.WriteAllText(link, "{\"SchemaVersion\":1,\"StablePlayerIdValue\":\"" + AliceId + "\",\"DiscordId\":\"555\",\"LinkedAtUtc\":\"2026-01-01T00:00:00Z\"}");
            using var hugin = HostProcess.Hugin(Secret);
            using var server = Server(hugin, root: root);
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);

            hugin.Send("/unlink " + AliceId);
            server.WaitFor(@"\[Access\] UNLINKED " + AliceId);
            // Unlink deletes the file rather than marking it, and Alice, now unlinked, is offered
            // a fresh code at once.
            Assert.False(File.Exists(link));
            alice.WaitFor(@"Your Norvetec link code is \w{6}");

            hugin.Send("/kick " + AliceId + " mind your manners");
            // The kick reason is shouted to the player before the disconnect.
            alice.WaitFor(@"\[Chat\] \(shout\) Norvetec: mind your manners");
            alice.WaitFor(@"Disconnected by the server: You were kicked");

            hugin.Send("/ban " + BobId + " griefing");
            // Banning an online player kicks him, publishes PlayerBannedEvent and stores the
            // record with IsActive true.
            bob.WaitFor(@"Disconnected by the server: You were kicked");
            server.WaitFor(@"\[Core\] Event PlayerBannedEvent from Access");
            Assert.Matches(@"""IsActive"":\s*true", File.ReadAllText(StoredPath(root, "Access/BanRecord", BobId)));

            // Unban keeps the record and turns IsActive false, so the first ban's BannedAtUtc is
            // still there to compare against.
            hugin.Send("/unban " + BobId);
            server.WaitFor(@"\[Core\] Event PlayerUnbannedEvent from Access");
            string lifted = File.ReadAllText(StoredPath(root, "Access/BanRecord", BobId));
            Assert.Matches(@"""IsActive"":\s*false", lifted);

            // A new ban after the unban carries its own date, not the lifted one's.
            hugin.Send("/ban " + BobId + " again");
            server.WaitFor(@"\[Access\] BANNED " + BobId + @" \(tier 2\): again");
            // Text read before the re-ban still holds the first timestamp; finding it in the new
            // file would mean the lifted record's date was kept.
            string firstBan = Regex.Match(lifted, @"""BannedAtUtc"":\s*""([^""]+)").Groups[1].Value;
            Assert.DoesNotContain(firstBan, File.ReadAllText(StoredPath(root, "Access/BanRecord", BobId)));
        }

        [Fact]
        public void Discord_chat_reaches_every_player()
        {
            using var hugin = HostProcess.Hugin(Secret);
            using var server = Server(hugin);
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            // /say is shouted to every connected client under the sender name Hugin sends,
            // prefixed [Discord].
            hugin.Send("/say hello all");
            alice.WaitFor(@"\[Chat\] \(shout\) Hugo: \[Discord\] hello all");
            bob.WaitFor(@"\[Chat\] \(shout\) Hugo: \[Discord\] hello all");
        }

        /// <summary>
        /// In-memory IPersistentStore for the in-process facts: Load returns null for a missing
        /// key, Save overwrites, and ListKeys ignores the prefix and returns every key.
        /// </summary>
        private sealed class MemoryStore<T> : IPersistentStore<T> where T : class
        {
            private readonly Dictionary<string, T> _rows = new Dictionary<string, T>();
            public T Load(string key) { return _rows.TryGetValue(key, out var v) ? v : null; }
            public void Save(string key, T value) { _rows[key] = value; }
            public void Delete(string key) { _rows.Remove(key); }
            public IEnumerable<string> ListKeys(string prefix = null) { return _rows.Keys; }
        }

        [Fact]
        public void Gate_policy_refuses_only_an_active_ban_or_an_unresolvable_id()
        {
            var bans = new MemoryStore<BanRecord>();
            // Replaces the static Bans store by reflection so GatePolicy reads this dictionary;
            // being static, it stays set for any later in-process use.
            typeof(AccessStores).GetProperty("Bans").SetValue(null, bans);
            var bob = StablePlayerId.FromPersistedString(BobId);
            // A default StablePlayerId is invalid, so it is refused with its own reason before any
            // ban lookup.
            Assert.Equal("unresolvable platform identity", GatePolicy.Evaluate(default(StablePlayerId)));
            Assert.Null(GatePolicy.Evaluate(bob));
            bans.Save(BobId, new BanRecord { IsActive = true, Reason = "griefing" });
            Assert.Equal("banned: griefing", GatePolicy.Evaluate(bob));
            // An active ban with no reason still refuses, with placeholder text in place of the
            // reason.
            bans.Save(BobId, new BanRecord { IsActive = true });
            Assert.Equal("banned: no reason recorded", GatePolicy.Evaluate(bob));
            // Only IsActive decides: an inactive record that still has a reason admits the player.
            bans.Save(BobId, new BanRecord { IsActive = false, Reason = "griefing" });
            Assert.Null(GatePolicy.Evaluate(bob));
        }

        [Fact]
        public void A_ban_without_an_instruction_id_is_refused()
        {
            var cascade = new RemovalCascade(new ManualLogSource("Access"));
            // With no instruction id passed, ApplyBan reports failure by returning false.
            Assert.False(cascade.ApplyBan(StablePlayerId.FromPersistedString(BobId), "griefing", false, null, false));
        }

        [Fact]
        public void Link_codes_are_six_characters_without_look_alikes()
        {
            var log = new ManualLogSource("Access");
            var flow = new LinkFlow(new HuginBridge(null, null, log), log);
            // GenerateCode is private and reached by reflection; 200 draws make it unlikely that a
            // stray character goes unseen. The allowed set has no 0, 1, I, L, O or U.
            var generate = typeof(LinkFlow).GetMethod("GenerateCode", BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < 200; i++)
                Assert.Matches("^[23456789ABCDEFGHJKMNPQRSTVWXYZ]{6}$", (string)generate.Invoke(flow, null));
        }

        /// <summary>One grace tick for a player holding a code since elapsedSeconds ago; true when it kicked them.</summary>
        private static bool KickedAfter(float elapsedSeconds, bool kickUnlinked, int graceMinutes)
        {
            // A throwaway cfg file in a fresh root backs both bindings; the static AccessPlugin
            // entries are reassigned on every call, so each case reads its own values.
            var cfg = new ConfigFile(Path.Combine(HostProcess.NewRoot("cfg"), "access.cfg"), false);
            AccessPlugin.Log = new ManualLogSource("Access");
            AccessPlugin.KickUnlinkedPlayers = cfg.Bind("Access", "KickUnlinkedPlayers", kickUnlinked, "");
            AccessPlugin.LinkGraceMinutes = cfg.Bind("Access", "LinkGraceMinutes", graceMinutes, "");
            var flow = new LinkFlow(new HuginBridge(null, null, AccessPlugin.Log), AccessPlugin.Log);
            // The code and the grace start are planted straight into LinkFlow's private
            // dictionaries, so the tick sees a player who got a code elapsedSeconds ago.
            var codes = (Dictionary<string, string>)typeof(LinkFlow).GetField("_lastCode", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(flow);
            var started = (Dictionary<string, float>)typeof(LinkFlow).GetField("_graceStarted", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(flow);
            codes[BobId] = "ABC234";
            // The start time is backdated from UnityEngine.Time.unscaledTime by the elapsed
            // seconds.
            started[BobId] = UnityEngine.Time.unscaledTime - elapsedSeconds;
            flow.TickGrace(StablePlayerId.FromPersistedString(BobId), 1, 0, "Bob");
            // A kick removes the player's code, so a missing entry is how a kick is detected.
            return !codes.ContainsKey(BobId);
        }

        [Fact]
        public void Grace_ends_after_the_configured_minutes_never_under_one_and_only_with_kicking_on()
        {
            // Two minutes is 120 s: at 119 s the player stays, at 120 s the player is kicked.
            Assert.False(KickedAfter(119, true, 2));
            Assert.True(KickedAfter(120, true, 2));
            // A grace of zero minutes is raised to the one-minute floor, so 59 s stays and 60 s
            // kicks.
            Assert.False(KickedAfter(59, true, 0));
            Assert.True(KickedAfter(60, true, 0));
            // With kicking off, even 100000 s never kicks.
            Assert.False(KickedAfter(100000, false, 2));
        }
    }
}
