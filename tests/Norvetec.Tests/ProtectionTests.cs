/*
 * Exercises the building-protection module both on a live server and in isolation. The live tests
 * start a server and clients through HostProcess and drive them with chat and host commands.
 * Config and aged player records are written under the root before HostProcess.Server is called.
 * They then check printed lines and the JSON records the module writes under its data folder. The
 * unit tests call DecayPolicy, the owner-key helpers, the candidate ledger and the census prefab
 * lookup directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Norvetec.Protection.Census;
using Norvetec.Protection.Decay;
using Xunit;

namespace Norvetec.Tests
{
    public class ProtectionTests
    {
        /// <summary>
        /// Identifies the module whose config file SetConfig writes to.
        /// </summary>
        private const string Guid = "com.norvetec.protection";
        private const string AliceId = "Steam_76561198000000001";
        private const string BobId = "Steam_76561198000000002";

        /// <summary>
        /// For example, Data(root, "Protection") gives root/BepInEx/config/Norvetec/Protection,
        /// which holds the records asserted on below.
        /// </summary>
        private static string Data(string root, string type) { return Path.Combine(root, "BepInEx", "config", "Norvetec", type); }

        /// <summary>Sets the owner's last-seen time back in Core's player record, before the server starts.</summary>
        private static void AgeOwner(string root, string id, double days)
        {
            string dir = Data(root, Path.Combine("Core", "PlayerRecord"));
            Directory.CreateDirectory(dir);
            // Uses the round-trip "o" format in the invariant culture so the stamp parses back
            // exactly. First-seen and last-seen get the same time.
            string seen = DateTime.UtcNow.AddDays(-days).ToString("o", CultureInfo.InvariantCulture);
            File.WriteAllText(Path.Combine(dir, id + ".json"),
                "{\"StablePlayerIdValue\":\"" + id + "\",\"DisplayName\":\"Alice\",\"FirstSeenUtc\":\"" + seen + "\",\"LastSeenUtc\":\"" + seen + "\",\"SchemaVersion\":1}");
        }

        /// <summary>A placed piece reaches the server on the client's next update: asks the server until it holds it.</summary>
        private static void ServerHolds(HostProcess server, string placed)
        {
            // Takes the unique id, the second token after "Placed", from the client's placement
            // line.
            string uid = Regex.Match(placed, @"Placed \S+ (\S+)").Groups[1].Value;
            // Makes up to 50 tries 200 ms apart, about 10 s in all, and returns whether or not the
            // server ever listed the piece.
            for (int i = 0; i < 50 && !server.Saw(@"\[Host\] piece " + Regex.Escape(uid) + " "); i++) { server.Send("!pieces"); Thread.Sleep(200); }
        }

        [Fact]
        public void Census_commands_answer_an_admin_in_chat_and_refuse_a_non_admin()
        {
            // Alice is made admin at start and Bob is not, which the last step of this test relies
            // on.
            using var server = HostProcess.Server(null, 0, "--admin", AliceId);
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            alice.Send("!place piece_workbench");
            // Moving 50 m on each axis puts the wall well away from the workbench, so the radius
            // queries below can tell them apart.
            alice.Send("!move 50 50");
            alice.Send("!place wood_wall");
            ServerHolds(server, alice.WaitFor(@"\[Host\] Placed wood_wall"));
            alice.Send("/decay census");
            alice.WaitFor(@"\[Chat\] Full census: 2 pieces, 0 unattributed");
            alice.WaitFor(@"^  " + AliceId + @": 2 pcs \(1 unworked, 0 touched\)");
            // Running a full census leaves the revision ledger on disk.
            Assert.True(File.Exists(Path.Combine(Data(server.Root, "Protection"), "RevisionLedgerRecord", "ledger.json")));
            alice.Send("/decay around 30");
            // Within 30 m of Alice only the wall counts, because the workbench was placed before
            // she moved.
            alice.WaitFor(@"\[Chat\] Local census \(r=30m\): 1 pieces");
            alice.Send("/decay list");
            alice.WaitFor(@"\[Chat\] 1 piece\(s\) within 20m\.");
            alice.WaitFor(@"^  \[\d+:\d+\] wood_wall @ \(50,0,52\) owner " + AliceId);
            alice.Send("/decay candidates");
            // Nothing is eligible, because Alice has just been seen.
            alice.WaitFor(@"\[Chat\] 0 pieces currently eligible for destruction\.");
            bob.Send("/decay census");
            // The same command from a non-admin gets a refusal in chat.
            bob.WaitFor(@"\[Chat\] Admin only\.");
        }

        [Fact]
        public void Sweep_warns_an_aged_online_owner_and_auto_destroys_up_to_the_cap()
        {
            // Window of 30 s: the owner (aged on file; an arrival refresh still leaves ~55 s by the 60 s sweep) is past it.
            string root = HostProcess.NewRoot("server");
            AgeOwner(root, AliceId, 10);
            HostProcess.SetConfig(root, Guid, "Protection", "CensusIntervalMinutes", "1");
            // This is 30 s as a fraction of a day (30 / 86400 ≈ 0.000347). The "R" format keeps
            // the double exact through the text config.
            HostProcess.SetConfig(root, Guid, "Protection", "AbandonmentWindowDays", (30.0 / 86400).ToString("R", CultureInfo.InvariantCulture));
            HostProcess.SetConfig(root, Guid, "Protection", "EnableAutoDestruction", "true");
            // The cap of 1 is why only one of Alice's two pieces goes in the sweep.
            HostProcess.SetConfig(root, Guid, "Protection", "MaxAutoDestructionsPerSweep", "1");
            using var server = HostProcess.Server(root);
            using var alice = server.Client("Alice", AliceId);
            alice.Send("!place wood_wall");
            alice.Send("!place stone_wall 4");
            alice.WaitFor(@"\[Host\] Placed stone_wall");
            // The window is under a day, so the notice reports 0 days. The 90 s wait gives the 60
            // s sweep time to run.
            alice.WaitFor(@"\[Chat\] Norvetec notice: you have passed 0 days offline\. Your builds \(2 pieces\) are now eligible for removal", 90000);
            alice.WaitFor(@"\[HUD TopLeft\] Norvetec notice: you have passed");
            server.WaitFor(@"Stage 3: auto-destruction sweep attempted 1 candidate\(s\) \(cap 1\), destroyed 1\.");
            Assert.Contains("\"LastVerdict\": \"Warn100\"", File.ReadAllText(Path.Combine(Data(root, "Protection"), "DecayWarningRecord", AliceId + ".json")));
            // Exactly one destruction audit record is written, and it is tagged as automatic.
            string audit = Assert.Single(Directory.GetFiles(Path.Combine(Data(root, "Protection"), "DestructionRecord"), "*.json"));
            Assert.Contains("\"Stage\": \"Stage3-Automatic\"", File.ReadAllText(audit));
            server.Send("!pieces");
            // !players acts as a marker: once its peer count prints, the !pieces output sent
            // before it is already in Output.
            server.Send("!players");
            server.WaitFor(@"\[Host\] \d+ peer\(s\)");
            // One piece line is left, because the capped sweep spared the other wall.
            Assert.Single(Regex.Matches(server.Output, @"\[Host\] piece "));
        }

        [Fact]
        public void Admin_destroys_one_candidate_after_the_owner_passed_the_window()
        {
            // Window of 1 s: the owner is past it whether the record on file or an arrival refresh gives last-seen.
            string root = HostProcess.NewRoot("server");
            AgeOwner(root, AliceId, 10);
            // 1 / 86400 days is one second.
            HostProcess.SetConfig(root, Guid, "Protection", "AbandonmentWindowDays", (1.0 / 86400).ToString("R", CultureInfo.InvariantCulture));
            using var server = HostProcess.Server(root, 0, "--admin", BobId);
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            // Waits for the server to accept Alice before she places anything.
            server.WaitFor(@"\[Access\] CONNECTED 'Alice'");
            alice.Send("!place wood_wall");
            alice.WaitFor(@"\[Host\] Placed wood_wall");
            // Lets far more than the 1 s window pass after the placement.
            Thread.Sleep(5000);
            bob.Send("/decay census");
            bob.WaitFor(@"\[Chat\] Full census: 1 pieces");
            bob.Send("/decay candidates");
            bob.WaitFor(@"\[Chat\] 1 piece\(s\) eligible\.");
            // Pulls the bracketed n:n id from the candidate line to name the piece in the destroy
            // command.
            string id = Regex.Match(bob.WaitFor(@"^  \[\d+:\d+\] wood_wall"), @"\[(\d+:\d+)\]").Groups[1].Value;
            bob.Send("/decay destroy " + id);
            bob.WaitFor(@"\[Chat\] Destroyed wood_wall \(" + id + @"\), owner " + AliceId);
            // Uses the same marker as above: once the !players reply prints, the filtered piece
            // list has printed too, and it must hold no wood_wall line.
            server.Send("!pieces wood_wall");
            server.Send("!players");
            server.WaitFor(@"\[Host\] \d+ peer\(s\)");
            Assert.DoesNotContain("wood_wall at", server.Output);
            string audit = Assert.Single(Directory.GetFiles(Path.Combine(Data(root, "Protection"), "DestructionRecord"), "*.json"));
            // The audit record names Bob's id as the admin who destroyed the piece.
            Assert.Contains("\"DestroyedByAdminHostName\": \"" + BobId + "\"", File.ReadAllText(audit));
        }

        [Fact]
        public void Pieces_in_a_guild_hall_are_keyed_to_the_guild_and_its_verdict_is_published()
        {
            string root = HostProcess.NewRoot("server");
            AgeOwner(root, AliceId, 10);
            HostProcess.SetConfig(root, Guid, "Protection", "AbandonmentWindowDays", (1.0 / 86400).ToString("R", CultureInfo.InvariantCulture));
            using var server = HostProcess.Server(root, 0, "--admin", AliceId);
            using var alice = server.Client("Alice", AliceId);
            server.WaitFor(@"\[Access\] CONNECTED 'Alice'");
            alice.Send("/guild create Wolves WLF");
            alice.WaitFor(@"Guild \[WLF\] created");
            // Places five walls at 2 to 6 m, all inside the 30 m hall registered next.
            for (int d = 2; d <= 6; d++) alice.Send("!place wood_wall " + d);
            // Consumes each placement line in turn and confirms that piece on the server before
            // the hall is registered.
            for (int d = 2; d <= 6; d++) ServerHolds(server, alice.WaitFor(@"\[Host\] Placed wood_wall"));
            alice.Send("/guild hall register 30");
            alice.WaitFor(@"Guild hall registered");
            Thread.Sleep(2000);
            alice.Send("/decay census");
            // The census now lists the five pieces under a guild_ key instead of under Alice.
            alice.WaitFor(@"^  guild_\w+: 5 pcs");
            // The guild key's verdict jumps from None straight to Warn100 and is logged.
            server.WaitFor(@"\[Protection\] Decay verdict escalated for guild_\w+: None -> Warn100 \(5 pieces\)");
        }

        [Fact]
        public void Decay_policy_crosses_50_80_and_100_percent_of_the_window()
        {
            var now = new DateTime(2026, 1, 11, 0, 0, 0, DateTimeKind.Utc);
            // With a 10 day window, 4.99 days is just under 50% (5 days), so there is no verdict
            // yet.
            Assert.Equal(DecayVerdict.None, DecayPolicy.Evaluate(now.AddDays(-4.99), now, 10));
            Assert.Equal(DecayVerdict.Warn50, DecayPolicy.Evaluate(now.AddDays(-5), now, 10));
            // 9 of 10 days is 90%, past 80% but short of 100%.
            Assert.Equal(DecayVerdict.Warn80, DecayPolicy.Evaluate(now.AddDays(-9), now, 10));
            Assert.Equal(DecayVerdict.Warn100, DecayPolicy.Evaluate(now.AddDays(-10), now, 10));
            // A window of 0 gives None even after 30 days. A null last-seen and a last-seen in the
            // future also give None.
            Assert.Equal(DecayVerdict.None, DecayPolicy.Evaluate(now.AddDays(-30), now, 0));
            Assert.Equal(DecayVerdict.None, DecayPolicy.Evaluate(null, now, 10));
            Assert.Equal(DecayVerdict.None, DecayPolicy.Evaluate(now.AddDays(1), now, 10));
            Assert.True(DecayPolicy.IsEscalation(DecayVerdict.Warn50, DecayVerdict.Warn80));
            // Falling back to None does not count as an escalation.
            Assert.False(DecayPolicy.IsEscalation(DecayVerdict.Warn100, DecayVerdict.None));
            // The None verdict has no notice text.
            Assert.Null(DecayPolicy.NoticeText(DecayVerdict.None, "3 pieces", 10));
        }

        [Fact]
        public void Piece_prefabs_are_resolved_on_a_sweep_after_the_scene_is_ready()
        {
            // The lookup is private and static, so it is reached by reflection.
            var resolve = typeof(PieceCensus).GetMethod("ResolvePiecePrefabNames", BindingFlags.NonPublic | BindingFlags.Static);
            ZNetScene.instance = null;
            // With no scene instance the lookup returns null rather than a list.
            Assert.Null(resolve.Invoke(null, null));
            new UnityEngine.GameObject("_NetScene").AddComponent<ZNetScene>();
            Assert.Contains("wood_wall", (List<string>)resolve.Invoke(null, null));
            // Resets the static instance so later tests start without a scene.
            ZNetScene.instance = null;
        }

        [Fact]
        public void Owner_keys_round_trip_their_guild_and_location_ids()
        {
            // A guild key is the guild id with guild_ in front.
            Assert.Equal("guild_g_1", GroupOwnerKey.For("g_1"));
            Assert.True(GroupOwnerKey.TryGetGuildId("guild_g_1", out string guild));
            Assert.Equal("g_1", guild);
            // A plain player id is not read as a guild key.
            Assert.False(GroupOwnerKey.TryGetGuildId(AliceId, out _));
            Assert.True(RentalOwnerKey.TryGetLocationId(RentalOwnerKey.For("loc7"), out string location));
            Assert.Equal("loc7", location);
            // Neither a bare Rental_ prefix nor a guild key passes as a rental key, while a key
            // built by RentalOwnerKey.For round-trips.
            Assert.False(RentalOwnerKey.IsRentalKey("Rental_x"));
            Assert.False(RentalOwnerKey.IsRentalKey("guild_x"));
        }

        [Fact]
        public void Candidate_ledger_keeps_first_flag_drops_the_unseen_and_leaves_other_owners()
        {
            var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            var ledger = new DestructionCandidateLedgerRecord();
            PieceObservation P(string key) { return new PieceObservation { ZdoKey = key, PrefabName = "wood_wall" }; }
            // Flags owner A for 1:1 and 1:2 and owner B for 2:1, all at t0.
            DestructionCandidateStore.Reconcile(ledger, "A", new List<PieceObservation> { P("1:1"), P("1:2") }, t0);
            DestructionCandidateStore.Reconcile(ledger, "B", new List<PieceObservation> { P("2:1") }, t0);
            // A day later A's pass sees only 1:1. So 1:2 is dropped, 1:1 keeps its first-flag time
            // and gets a new confirmation time, and B's entry is untouched.
            DestructionCandidateStore.Reconcile(ledger, "A", new List<PieceObservation> { P("1:1") }, t0.AddDays(1));
            Assert.Equal(new[] { "1:1", "2:1" }, new SortedSet<string>(ledger.Candidates.Keys));
            Assert.Equal(t0, ledger.Candidates["1:1"].FirstFlaggedUtc);
            Assert.Equal(t0.AddDays(1), ledger.Candidates["1:1"].LastConfirmedUtc);
            // A null observation list for A removes all of A's entries and leaves B's.
            DestructionCandidateStore.Reconcile(ledger, "A", null, t0.AddDays(2));
            Assert.Equal(new[] { "2:1" }, ledger.Candidates.Keys);
        }
    }
}
