/*
 * Tests the Admin plugin's /admin commands and tier storage. Most facts write an AdminTierRecord
 * JSON file into a fresh server root before the server starts. They then join a player and wait
 * for chat and game log lines. The tier reaches the client when it connects, or when Hugin sets it
 * later. The tiers rise from Skald to Hersir to Jarl: freecam and spectate need Skald, and
 * debugmode and teleport need Hersir. The last facts run AdminTierParser and AdminTierStore
 * in-process, with a store that can be made to throw on load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Norvetec.Admin;
using Norvetec.Core.Persistence;
using Xunit;

namespace Norvetec.Tests
{
    public class AdminTests
    {
        private const string AliceId = "Steam_76561198000000001";
        private const string AstridId = "Steam_76561198000000002";

        /// <summary>Writes a tier record by hand under the server root, as an operator would, before the player connects.</summary>
        private static HostProcess ServerWithTier(string playerId, string tier)
        {
            // The record is written in the store's own folder and format (schema, id, tier name,
            // set time), so the server finds it as if the tier had been set earlier.
            string root = HostProcess.NewRoot("server");
            string dir = Path.Combine(root, "BepInEx", "config", "Norvetec", "Admin", "AdminTierRecord");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, playerId + ".json"),
                "{\"SchemaVersion\":1,\"StablePlayerIdValue\":\"" + playerId + "\",\"Tier\":\"" + tier + "\",\"SetAtUtc\":\"2026-01-01T00:00:00Z\"}");
            return HostProcess.Server(root);
        }

        [Fact]
        public void Admin_alone_prints_usage_and_modes_are_refused_below_the_tier()
        {
            // With no tier record Alice is at None, so both modes are refused, each naming the
            // tier it needs.
            using var server = HostProcess.Server();
            using var alice = server.Client("Alice", AliceId);
            // /admin with no mode prints its usage lines, one per mode.
            alice.Send("/admin");
            alice.WaitFor(@"\[Chat\] /admin freecam  -  toggle");
            alice.WaitFor(@"\[Chat\] /admin destroy  -  destroy the nearest piece");
            alice.Send("/admin freecam");
            alice.WaitFor(@"\[Chat\] Admin only \(Skald tier or higher required\)\.");
            alice.Send("/admin debugmode");
            alice.WaitFor(@"\[Chat\] Admin only \(Hersir tier or higher required\)\.");
        }

        // The stored tier reaches the client through PlayerConnectedEvent (Access's session tracker).
        [Fact]
        public void Stored_tier_is_pushed_on_connect_and_unlocks_freecam_and_debugmode()
        {
            using var server = ServerWithTier(AliceId, "Hersir");
            using var alice = server.Client("Alice", AliceId);
            // Waiting for the sync line makes sure the tier has arrived before any command is
            // tried.
            alice.WaitFor(@"Local admin tier synced: Hersir");
            alice.Send("/admin freecam");
            alice.WaitFor(@"\[Game\] Free camera on");
            alice.WaitFor(@"\[Chat\] Freecam on\.");
            // Debugmode turns on god, ghost, no placement cost and fly, then confirms in chat.
            alice.Send("/admin debugmode");
            alice.WaitFor(@"\[Game\] Alice God mode on");
            alice.WaitFor(@"\[Game\] Alice Ghost mode on");
            alice.WaitFor(@"\[Game\] Alice No placement cost on");
            alice.WaitFor(@"\[Game\] Alice Fly mode on");
            alice.WaitFor(@"\[Chat\] Debugmode on");
        }

        [Fact]
        public void A_tier_from_Discord_is_stored_and_pushed_to_the_online_player()
        {
            // This fact uses its own secret, written to the same two places as in the Access
            // facts, so the bridge and Hugin agree.
            using var hugin = HostProcess.Hugin("admin-secret");
            string root = HostProcess.NewRoot("server");
            HostProcess.SetConfig(root, "com.norvetec.access.hugin", "Hugin", "BaseUrl", "http://127.0.0.1:" + hugin.Port);
            HostProcess.SetConfig(root, "com.norvetec.access.hugin", "Hugin", "Secret", "admin-secret");
            using var server = HostProcess.Server(root);
            using var alice = server.Client("Alice", AliceId);
            // None is synced on connect before Hugin sets the tier, so the later Skald line shows
            // a change pushed to an online player.
            alice.WaitFor(@"Local admin tier synced: None");
            hugin.Send("/tier " + AliceId + " Skald");
            server.WaitFor(@"\[Admin\] Tier set for " + AliceId + ": Skald");
            alice.WaitFor(@"Local admin tier synced: Skald");
            // The tier is written to disk under Admin/AdminTierRecord as well as pushed to the
            // client.
            Assert.Contains("\"Skald\"", File.ReadAllText(Path.Combine(root, "BepInEx", "config", "Norvetec", "Admin", "AdminTierRecord", AliceId + ".json")));
            alice.Send("/admin freecam");
            alice.WaitFor(@"\[Game\] Free camera on");
        }

        [Fact]
        public void Teleport_moves_to_the_named_player_and_refuses_unknown_or_ambiguous_names()
        {
            using var server = ServerWithTier(AliceId, "Hersir");
            // Astrid starts at x=30, z=40 through --pos, so the teleport lands at (30, 0, 40).
            using var astrid = server.Client("Astrid", AstridId, null, "--pos", "30,40");
            using var alice = server.Client("Alice", AliceId);
            Thread.Sleep(2500); // the server's player list (with positions) refreshes every second
            alice.Send("/admin tp Zed");
            // A name matching no online player is refused.
            alice.WaitFor(@"\[Chat\] No online player matching 'Zed'\.");
            // 'a' matches both Alice and Astrid, ignoring case, so tp refuses rather than picking
            // one.
            alice.Send("/admin tp a");
            alice.WaitFor(@"\[Chat\] More than one online player matches 'a'");
            // teleport is taken as the long form of tp.
            alice.Send("/admin teleport Astrid");
            alice.WaitFor(@"\[Chat\] Teleported to Astrid\.");
            alice.WaitFor(@"\[Game\] Alice teleported to \(30\.00, 0\.00, 40\.00\)");
        }

        [Fact]
        public void Spectate_moves_to_the_named_player_and_enters_free_camera()
        {
            // Skald is below Hersir, so teleport is refused, while spectate still moves her to
            // Astrid and turns on free camera.
            using var server = ServerWithTier(AliceId, "Skald");
            using var astrid = server.Client("Astrid", AstridId, null, "--pos", "30,40");
            using var alice = server.Client("Alice", AliceId);
            // Same pause as in the teleport fact, so the position list includes Astrid.
            Thread.Sleep(2500);
            alice.Send("/admin teleport Astrid");
            alice.WaitFor(@"\[Chat\] Admin tier too low - Hersir\+ required\.");
            alice.Send("/admin spectate Astrid");
            alice.WaitFor(@"\[Chat\] Spectating Astrid\.");
            alice.WaitFor(@"\[Game\] Alice teleported to \(30\.00, 0\.00, 40\.00\)");
            alice.WaitFor(@"\[Game\] Free camera on");
        }

        [Fact]
        public void Destroy_removes_the_nearest_piece_with_a_cooldown()
        {
            using var server = ServerWithTier(AliceId, "Jarl");
            using var alice = server.Client("Alice", AliceId);
            // Places a floor piece near Alice to give destroy a target.
            alice.Send("!place wood_floor 2");
            alice.WaitFor(@"\[Host\] Placed wood_floor");
            // Polls !pieces up to 50 times at 200 ms, about 10 s, until the server reports the
            // floor, so destroy runs only once the piece exists on the server.
            for (int i = 0; i < 50 && !server.Saw(@"\[Host\] piece .* wood_floor"); i++) { server.Send("!pieces wood_floor"); Thread.Sleep(200); }
            alice.Send("/admin destroy");
            alice.WaitFor(@"\[Chat\] Destroyed wood_floor \(");
            // The server logs each destruction with the actor's tier and id.
            server.WaitFor(@"DESTROYED wood_floor .* by Jarl 'Steam_76561198000000001'");
            // A second try at once hits the cooldown.
            alice.Send("/admin destroy");
            alice.WaitFor(@"\[Chat\] Destroy is on a short cooldown");
            // After 2.1 s destroy is allowed again and finds nothing, since the only floor is
            // gone.
            Thread.Sleep(2100);
            alice.Send("/admin destroy");
            alice.WaitFor(@"\[Chat\] Nothing within 5m to destroy\.");
        }

        /// <summary>
        /// Names match in any case, and an unknown name maps to None rather than failing.
        /// </summary>
        [Theory]
        [InlineData("Jarl", AdminTier.Jarl)]
        [InlineData("hersir", AdminTier.Hersir)]
        [InlineData("SKALD", AdminTier.Skald)]
        [InlineData("King", AdminTier.None)]
        public void Tier_parser_is_case_insensitive_and_unknown_is_none(string text, AdminTier expected)
        {
            Assert.Equal(expected, AdminTierParser.Parse(text));
        }

        [Fact]
        public void A_stored_tier_is_read_back_and_a_missing_or_unreadable_record_is_none()
        {
            var store = new MemoryStore();
            // Stores Hersir for Alice, with null as the last argument, then reads it back through
            // GetTier.
            AdminTierStore.SetTier(store, AliceId, "Hersir", DateTime.UtcNow, null);
            Assert.Equal(AdminTier.Hersir, AdminTierStore.GetTier(store, AliceId));
            // GetTier returns None for a key that was never set.
            Assert.Equal(AdminTier.None, AdminTierStore.GetTier(store, AstridId));
            // Broken makes every Load throw IOException, and GetTier still returns None instead of
            // passing the exception on.
            store.Broken = true;
            Assert.Equal(AdminTier.None, AdminTierStore.GetTier(store, AliceId));
        }

        /// <summary>
        /// Dictionary-backed AdminTierRecord store; setting Broken makes Load throw, which reaches
        /// the read-failure path.
        /// </summary>
        private sealed class MemoryStore : IPersistentStore<AdminTierRecord>
        {
            private readonly Dictionary<string, AdminTierRecord> _records = new Dictionary<string, AdminTierRecord>();
            public bool Broken;
            public AdminTierRecord Load(string key)
            {
                if (Broken) throw new IOException("unreadable");
                return _records.TryGetValue(key, out var r) ? r : null;
            }
            public void Save(string key, AdminTierRecord value) { _records[key] = value; }
            public void Delete(string key) { _records.Remove(key); }
            public IEnumerable<string> ListKeys(string prefix = null) { return _records.Keys; }
        }
    }
}
