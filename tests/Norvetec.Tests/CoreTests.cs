/*
 * Tests Core's services in two layers. First come real server and client processes started through
 * HostProcess, covering the mod check, config push, identity probe and the player registry across
 * restarts. Then come in-process facts on the JSON store, message validator and dispatcher,
 * location registry, stable ids, consent offers, event bus and mod-check policy. The process facts
 * set cfg values and seed PlayerRecord files with Link before the server starts, then match log
 * lines. In-process facts that touch disk first call Paths.SetGameRoot with a fresh root, since
 * the JSON store's folder lies under Paths.ConfigPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using Norvetec.Core.Consent;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;
using Norvetec.Core.Locations;
using Norvetec.Core.ModCheck;
using Norvetec.Core.Networking;
using Norvetec.Core.Persistence;
using UnityEngine;
using Xunit;

namespace Norvetec.Tests
{
    public class CoreTests
    {
        private const string CoreGuid = "com.norvetec.core";
        private const string AliceId = "Steam_76561198000000001";
        private const string BobId = "Steam_76561198000000002";
        private const string CarolId = "Steam_76561198000000003";

        /// <summary>
        /// Parsed once from the persisted form and reused as senders, owners and consent parties.
        /// </summary>
        private static readonly StablePlayerId Alice = StablePlayerId.FromPersistedString(AliceId);
        private static readonly StablePlayerId Bob = StablePlayerId.FromPersistedString(BobId);

        /// <summary>Core's PlayerRecord file of a player whose Discord account is linked, as Access's link flow leaves it.</summary>
        private static string Link(string root, string id)
        {
            // Writes only the id, schema and LinkedDiscordId; the linked id is what puts a player
            // under the mod check.
            string path = Path.Combine(root, "BepInEx", "config", "Norvetec", "Core", "PlayerRecord", id + ".json");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "{ \"StablePlayerIdValue\": \"" + id + "\", \"LinkedDiscordId\": \"100000000000000001\", \"SchemaVersion\": 1 }");
            return path;
        }

        // --- Jobs, through the plugins as the chainloader starts them -----------------------------------------------

        /// <summary>Grace at its one-minute floor: warning at 30 s, kick at 60 s (the check runs on wall-clock time).</summary>
        [Fact]
        public void Mod_check_kicks_a_linked_player_lacking_a_required_plugin_and_leaves_the_verified_and_the_unlinked()
        {
            string root = HostProcess.NewRoot("server");
            HostProcess.SetConfig(root, CoreGuid, "Core", "VerboseLogging", "true");
            // RequireClientMods turns the check on, and the required list names core and balance,
            // so a client started without Norvetec.Balance fails it.
            HostProcess.SetConfig(root, CoreGuid, "Core", "RequireClientMods", "true");
            HostProcess.SetConfig(root, CoreGuid, "Core", "ModCheckGraceMinutes", "1");
            HostProcess.SetConfig(root, CoreGuid, "Core", "ModCheckRequiredPlugins", "com.norvetec.core,com.norvetec.balance");
            Link(root, AliceId);
            Link(root, BobId);
            using var server = HostProcess.Server(root);
            Assert.True(server.Saw(@"\[Core\] Norvetec\.Core v0\.4\.12 ready\. Data root: .*Norvetec"));
            // Carol is unlinked, so she is never checked; Bob is linked but lacks Balance, so he
            // is warned and then kicked; Alice has both plugins.
            using var carol = server.Client("Carol", CarolId, null, "--without", "Norvetec.Balance");
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId, null, "--without", "Norvetec.Balance");
            // The longer wait covers the full minute of grace plus start-up time.
            server.WaitFor(@"\[Core\] Kicking " + BobId + ": client mods not verified within grace", 80000);
            // The countdown is matched from 20 to 39 seconds, since the exact second depends on
            // when the warning is shown after the 30 s mark.
            bob.WaitFor(@"\[HUD Center\] Your Norvetec plugins were not verified: you will be kicked in [23]\d seconds\.");
            bob.WaitFor(@"Disconnected by the server: You were kicked");
            Assert.True(server.Saw(@"Client mods verified for " + AliceId + @" \(.*com\.norvetec\.core=0\.4\.12"));
            Assert.True(server.Saw(@"Mod check for " + BobId + " answered but is missing required plugins: com.norvetec.balance\\."));
            Assert.True(server.Saw(@"\[Core\] Event ClientModCheckWarningEvent from Core"));
            Assert.False(server.Saw(@"Mod check for " + CarolId));
            // After Bob's kick only Alice and Carol remain as peers.
            server.Send("!players");
            server.WaitFor(@"\[Host\] 2 peer\(s\)");
            Assert.True(server.Saw(@"peer \d+ Alice ") && server.Saw(@"peer \d+ Carol "));
        }

        [Fact]
        public void Config_push_sets_the_servers_value_in_the_clients_memory_and_leaves_its_cfg_file_alone()
        {
            string root = HostProcess.NewRoot("server");
            // Server and client hold different StaminaDrainMultiplier values, so the value the
            // client reads shows whose value won.
            HostProcess.SetConfig(root, "com.norvetec.balance", "Balance", "StaminaDrainMultiplier", "1.5");
            string aliceRoot = HostProcess.NewRoot("alice");
            HostProcess.SetConfig(aliceRoot, "com.norvetec.balance", "Balance", "StaminaDrainMultiplier", "0.5");
            using var server = HostProcess.Server(root);
            using var alice = server.Client("Alice", AliceId, aliceRoot);
            server.WaitFor(@"\[Core\] Pushed \d+ server config value\(s\) to " + AliceId);
            alice.WaitFor(@"\[Core\] Applied \d+ of \d+ server config value\(s\) in memory");
            alice.Send("!config com.norvetec.balance Balance StaminaDrainMultiplier");
            alice.WaitFor(@"\[Host\] config com\.norvetec\.balance \[Balance\] StaminaDrainMultiplier = 1\.5$");
            // The client's file still holds 0.5: the pushed 1.5 exists only in memory.
            string cfg = File.ReadAllText(Path.Combine(aliceRoot, "BepInEx", "config", "com.norvetec.balance.cfg"));
            Assert.Contains("StaminaDrainMultiplier = 0.5", cfg);
        }

        [Fact]
        public void Identity_probe_logs_a_reconnecting_player_resolving_to_the_same_id()
        {
            string root = HostProcess.NewRoot("server");
            // Turns the probe lines on; the using block below closes Alice's first session, so her
            // second join counts as a reconnect.
            HostProcess.SetConfig(root, CoreGuid, "Core", "LogIdentityOnConnect", "true");
            using var server = HostProcess.Server(root);
            using (server.Client("Alice", AliceId))
                server.WaitFor(@"Identity probe: 'Alice' joined \(host " + AliceId + "\\) -> " + AliceId);
            server.WaitFor(@"Peer Alice \(\d+\) disconnected");
            using var again = server.Client("Alice", AliceId);
            server.WaitFor(@"Identity probe: 'Alice' reconnected \(host " + AliceId + "\\) -> " + AliceId + @" \(same as before\)");
        }

        [Fact]
        public void Player_registry_keeps_the_link_and_last_seen_across_a_server_restart()
        {
            string root = HostProcess.NewRoot("server");
            HostProcess.SetConfig(root, CoreGuid, "Core", "RequireClientMods", "true");
            // Seeds a link before the first server runs; once it stops, the same file must hold
            // both LastSeenUtc and the link.
            string record = Link(root, AliceId);
            using (var first = HostProcess.Server(root))
            using (first.Client("Alice", AliceId))
                first.WaitFor(@"\[Access\] CONNECTED 'Alice'");
            string json = File.ReadAllText(record);
            Assert.Matches(@"""LastSeenUtc"": ""20\d\d-", json);
            Assert.Matches(@"""LinkedDiscordId"": ""100000000000000001""", json);
            // A second server on the same root restores the record, and Alice, still linked, is
            // checked again and passes.
            using var second = HostProcess.Server(root);
            Assert.True(second.Saw(@"\[Core\] PlayerRegistry restored 1 player\(s\) from disk"));
            using var alice = second.Client("Alice", AliceId);
            second.WaitFor(@"Client mods verified for " + AliceId);
        }

        // --- Rules the jobs rest on, in-process ------------------------------------------------------------------------

        [Fact]
        public void Json_store_saves_loads_falls_back_to_the_backup_and_keeps_sanitised_keys_in_its_folder()
        {
            Paths.SetGameRoot(HostProcess.NewRoot("store"));
            IPersistentStore<PlayerRecord> store = new JsonPersistentStore<PlayerRecord>("Core", null);
            // Saving the same key twice keeps the earlier version as a backup, which the
            // broken-file step reads later.
            store.Save("../Steam:1", new PlayerRecord { DisplayName = "one" });
            store.Save("../Steam:1", new PlayerRecord { DisplayName = "two" });
            store.Save(new string('k', 200), new PlayerRecord { DisplayName = "long" });
            // '../Steam:1' is stored as '_Steam_1' and a 200-character key is cut to 128
            // characters, so keys stay inside the store's folder at a bounded length.
            Assert.Equal(new[] { "_Steam_1", new string('k', 128) }, store.ListKeys().OrderBy(k => k));
            Assert.Equal("two", store.Load("../Steam:1").DisplayName);

            string folder = Path.Combine(Paths.ConfigPath, "Norvetec", "Core", "PlayerRecord");
            // Corrupting the main file makes Load fall back to the backup, which holds the
            // previous save, 'one'.
            File.WriteAllText(Path.Combine(folder, "_Steam_1.json"), "{ broken");
            Assert.Equal("one", store.Load("../Steam:1").DisplayName);
            store.Delete("../Steam:1");
            // After Delete, Load returns null even though a backup had been written.
            Assert.Null(store.Load("../Steam:1"));
        }

        /// <summary>
        /// Builds a message that passes every check by default, so each assertion changes one field
        /// to trip one rule.
        /// </summary>
        private static MessageEnvelope Envelope(string category = "Core", string type = "Ping", int version = 1, byte[] payload = null)
        {
            return new MessageEnvelope { ProtocolVersion = version, Category = category, MessageType = type, SenderId = Alice, PayloadBytes = payload };
        }

        [Fact]
        public void Validator_refuses_bad_version_header_category_sender_size_and_a_flood()
        {
            var validator = new MessageValidator(null);
            // Version 2 is refused; an empty type is a malformed header; 'core' shows that
            // categories are case-sensitive; a default sender is invalid; 16385 bytes is one past
            // 16 KiB.
            Assert.Equal(ValidationResult.WrongProtocolVersion, validator.Validate(Envelope(version: 2)));
            Assert.Equal(ValidationResult.MalformedHeader, validator.Validate(Envelope(type: "")));
            Assert.Equal(ValidationResult.UnknownCategory, validator.Validate(Envelope(category: "core")));
            var anonymous = Envelope();
            anonymous.SenderId = default(StablePlayerId);
            Assert.Equal(ValidationResult.InvalidSender, validator.Validate(anonymous));
            Assert.Equal(ValidationResult.PayloadTooLarge, validator.Validate(Envelope(payload: new byte[16385])));

            // The limit counts per category per second: this many messages pass, the next is
            // refused, and another category still passes at once.
            for (int i = 0; i < MessageValidator.MaxMessagesPerCategoryPerSecond; i++)
                Assert.Equal(ValidationResult.Ok, validator.Validate(Envelope()));
            Assert.Equal(ValidationResult.RateLimited, validator.Validate(Envelope()));
            Assert.Equal(ValidationResult.Ok, validator.Validate(Envelope(category: "Guilds")));
        }

        [Fact]
        public void Dispatcher_refuses_a_second_handler_and_an_unknown_category_and_keeps_the_first_handler()
        {
            var dispatcher = new MessageDispatcher(new MessageValidator(null), null);
            var got = new List<string>();
            dispatcher.RegisterHandler("Core", "Ping", e => got.Add("first"));
            // A second handler for the same category and type throws, and the unregistered 'Trade'
            // category is refused, yet the first Ping handler stays and is the only one called.
            Assert.Throws<InvalidOperationException>(() => dispatcher.RegisterHandler("Core", "Ping", e => got.Add("second")));
            Assert.Throws<ArgumentException>(() => dispatcher.RegisterHandler("Trade", "Ping", e => got.Add("trade")));
            dispatcher.Dispatch(Envelope());
            Assert.Equal(new[] { "first" }, got);
        }

        [Fact]
        public void Location_registry_refuses_overlaps_except_allowed_nesting_and_finds_the_smallest_claim_first()
        {
            Paths.SetGameRoot(HostProcess.NewRoot("locations"));
            var registry = new LocationRegistry(new JsonPersistentStore<PersistedLocationRecord>("Core", null), null);
            // Containment ignores height: the stall sits at y=50 yet is found from y=0.
            var zone = registry.Register(LocationType.ProtectedZone, default(StablePlayerId), "admins", new Vector3(0f, 0f, 0f), 100f, true);
            var hall = registry.Register(LocationType.GuildHall, default(StablePlayerId), "g1", new Vector3(0f, 0f, 0f), 20f, false);
            var stall = registry.Register(LocationType.MarketStall, Alice, null, new Vector3(5f, 50f, 0f), 3f, true);
            // Hall g2 at x=30 with radius 15 reaches in to x=15, inside the hall's radius of 20,
            // so it cuts the hall and is refused.
            Assert.Throws<InvalidOperationException>(() => registry.Register(LocationType.GuildHall, default(StablePlayerId), "g2", new Vector3(30f, 0f, 0f), 15f, false));
            // This arena reaches in to x=90 and cuts the zone's edge at 100, so it is refused; the
            // next one, at x=160, reaches exactly 100 and is accepted.
            Assert.Throws<InvalidOperationException>(() => registry.Register(LocationType.DuelArena, Bob, null, new Vector3(150f, 0f, 0f), 60f, false));
            registry.Register(LocationType.DuelArena, Bob, null, new Vector3(160f, 0f, 0f), 60f, false); // touching the zone's edge
            // The point (5, 0, 1) lies 1 from the stall's centre, inside its radius of 3, and also
            // inside the hall and the zone; the results come smallest radius first.
            Assert.Equal(new[] { stall.LocationId, hall.LocationId, zone.LocationId },
                registry.GetAt(new Vector3(5f, 0f, 1f)).Select(l => l.LocationId));
        }

        [Fact]
        public void Stable_ids_parse_platform_ids_and_bare_steam_host_names_and_refuse_malformed_ones()
        {
            // The Steam platform and number give the Steam_ form; a zero number, a bare number or
            // one with a space is invalid.
            Assert.Equal(AliceId, StablePlayerId.FromPlatformUserId(new Splatform.PlatformUserID("Steam", 76561198000000001UL)).Value);
            Assert.False(StablePlayerId.FromPlatformUserId(new Splatform.PlatformUserID("Steam", 0UL)).IsValid);
            Assert.False(StablePlayerId.FromPersistedString("76561198000000001").IsValid);
            Assert.False(StablePlayerId.FromPersistedString("Steam_7656 1").IsValid);
            // A default id prints as <invalid>.
            Assert.Equal("<invalid>", default(StablePlayerId).ToString());
            // Host names resolve from the persisted form and from a bare number, which is read as
            // Steam; an empty name gives an invalid id.
            Assert.Equal(Alice, PeerIdentity.FromHostName(AliceId));
            Assert.Equal(Alice, PeerIdentity.FromHostName("76561198000000001"));
            Assert.False(PeerIdentity.FromHostName("").IsValid);
        }

        [Fact]
        public void Consent_offers_are_answered_only_by_the_target_cancelled_only_by_the_proposer_and_expire()
        {
            var consent = new ConsentService();
            var payload = new object();
            var offer = consent.Propose("trade", Alice, Bob, payload, TimeSpan.FromMinutes(1));
            Assert.Same(payload, consent.GetPending(Bob).Single().Payload);
            // A second trade from Alice to Bob is refused while the first is pending.
            Assert.Throws<InvalidOperationException>(() => consent.Propose("trade", Alice, Bob, null, TimeSpan.FromMinutes(1)));
            // Only the target may respond: the proposer's answer throws.
            Assert.Throws<UnauthorizedAccessException>(() => consent.Respond(offer.RequestId, Alice, true));
            Assert.Equal(ConsentStatus.Accepted, consent.Respond(offer.RequestId, Bob, true));
            // An answered offer can't be answered again.
            Assert.Throws<InvalidOperationException>(() => consent.Respond(offer.RequestId, Bob, true));

            var duel = consent.Propose("duel", Bob, Alice, null, TimeSpan.FromMinutes(1));
            // Only the proposer may cancel, and a cancelled offer leaves the target's pending
            // list.
            Assert.Throws<UnauthorizedAccessException>(() => consent.Cancel(duel.RequestId, Alice));
            consent.Cancel(duel.RequestId, Bob);
            Assert.Empty(consent.GetPending(Alice));

            // A 50 ms lifetime and a 100 ms sleep put the answer past expiry, so Respond reports
            // Expired instead of Accepted.
            var late = consent.Propose("trade", Alice, Bob, null, TimeSpan.FromMilliseconds(50));
            Thread.Sleep(100);
            Assert.Equal(ConsentStatus.Expired, consent.Respond(late.RequestId, Bob, true));
        }

        [Fact]
        public void Event_bus_delivers_to_every_handler_of_the_type_past_a_throwing_one()
        {
            var bus = new EventBus(new ManualLogSource("CoreTests"));
            var got = new List<string>();
            // The first handler throws, but the second one still runs.
            bus.Subscribe<PlayerConnectedEvent>(e => throw new InvalidOperationException("boom"));
            bus.Subscribe<PlayerConnectedEvent>(e => got.Add(e.PlayerId.Value + " from " + e.SourcePlugin));
            bus.Publish(new PlayerConnectedEvent("Access", Alice));
            // No handler is subscribed to PlayerDisconnectedEvent, so it adds nothing to the list.
            bus.Publish(new PlayerDisconnectedEvent("Access", Alice));
            Assert.Equal(new[] { AliceId + " from Access" }, got);
        }

        [Fact]
        public void Mod_check_policy_warns_once_at_half_grace_kicks_at_full_grace_and_lists_missing_plugins()
        {
            // ShouldWarn fires from half the grace (30 of 60 s) and not again once warned;
            // ShouldKick fires at the full grace, and a grace of zero never kicks.
            Assert.False(ModCheckPolicy.ShouldWarn(29, 60, false));
            Assert.True(ModCheckPolicy.ShouldWarn(30, 60, false));
            Assert.False(ModCheckPolicy.ShouldWarn(45, 60, true));
            Assert.False(ModCheckPolicy.ShouldKick(59.9, 60));
            Assert.True(ModCheckPolicy.ShouldKick(60, 60));
            Assert.False(ModCheckPolicy.ShouldKick(1000, 0));

            // Entries without '=' or with an empty name or version are dropped, leaving core and
            // guilds; names compare without regard to case.
            var versions = ModCheckPolicy.ParseVersions("com.norvetec.core=0.4.12;broken;=1;COM.NORVETEC.GUILDS=1.0;x=");
            Assert.Equal(2, versions.Count);
            // The required list may mix commas, semicolons and spaces, and only balance is missing
            // from the versions.
            Assert.Equal(new[] { "com.norvetec.balance" },
                ModCheckPolicy.MissingRequired(versions, "com.norvetec.core, com.norvetec.guilds;com.norvetec.balance"));
        }
    }
}
