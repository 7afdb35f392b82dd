/*
 * Tests proximity voice chat in two ways: live server and client runs driven by host commands, and
 * direct calls into the mute list, the mu-law codec and the packet receiver. Clients get test
 * microphones through --mic. Results are read by polling !audio for playing sources and !gui for
 * the panel's controls, because sound and counters lag behind the commands. Settings come from
 * each player's own config file, which several tests write beforehand or read back afterwards. A
 * test that reuses a player's root disposes the first client explicitly before joining again.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using Norvetec.VoiceChat;
using Norvetec.VoiceChat.Audio;
using Norvetec.VoiceChat.Network;
using UnityEngine;
using Xunit;

namespace Norvetec.Tests
{
    public class VoiceChatTests
    {
        /// <summary>
        /// This is a bare numeric id. Join adds the Steam_ prefix, while source names and the mute
        /// list use the number alone.
        /// </summary>
        private const string AliceId = "76561198000000001";
        /// <summary>
        /// Test microphone spec for --mic. The device list later shows it as Tone 440Hz.
        /// </summary>
        private const string Tone = "tone:440:0.1";

        /// <summary>Sends a host command until a printed line matches (sound and counters take a moment).</summary>
        private static string Poll(HostProcess p, string command, string pattern, int tries = 30)
        {
            for (int i = 0; ; i++)
            {
                p.Send(command);
                // Each try resends the command and waits 400 ms. The filter only swallows a
                // timeout while i < tries, so with 30 it sends up to 31 times, about 12.4 s,
                // before the last TimeoutException escapes.
                try { return p.WaitFor(pattern, 400); }
                catch (TimeoutException) when (i < tries) { }
            }
        }

        /// <summary>The index `!gui` prints for the first control matching the pattern.</summary>
        private static string GuiIndex(HostProcess p, string pattern)
        {
            // Returns the leading number of the matched line, the index that !guiclick and
            // !guislide accept.
            return Regex.Match(Poll(p, "!gui", @"\[GUI\] \d+ " + pattern), @"\[GUI\] (\d+)").Groups[1].Value;
        }

        private static HostProcess Join(HostProcess server, string name, string id, string root = null, params string[] extra)
        {
            var c = server.Client(name, "Steam_" + id, root, extra);
            c.WaitFor(@"\[Core\] Applied \d+"); // the join is complete once the server's config push has landed
            return c;
        }

        [Fact]
        public void Push_to_talk_is_heard_nearby_with_a_gain_falling_with_distance_and_not_beyond_the_max()
        {
            using var server = HostProcess.Server();
            using var alice = Join(server, "Alice", AliceId, null, "--mic", Tone);
            // Bob stands 3 m from Alice at the origin.
            using var bob = Join(server, "Bob", "76561198000000002", null, "--pos", "3,0");
            alice.Send("!hold V");
            // At 3 m Bob's source for Alice peaks at 0.29 or 0.30. At 30 m it drops to 0.14–0.16,
            // about half.
            Poll(bob, "!audio", @"source ProxVoice_" + AliceId + @" playing .*peak=0\.(29|30)");
            alice.Send("!move 30 0");
            Poll(bob, "!audio", @"source ProxVoice_" + AliceId + @" playing .*peak=0\.1[4-6]");
            // At 60 m Alice is beyond the maximum distance: Bob's panel counts her as far and her
            // source stops.
            alice.Send("!move 60 0");
            bob.Send("!press F9");
            Poll(bob, "!gui", @"far [1-9]");
            Poll(bob, "!audio", @"source ProxVoice_" + AliceId + " stopped");
            alice.Send("!release V");
            // After the release, Alice's first label is back to the idle panel hint.
            Poll(alice, "!gui", @"\[GUI\] 0 label: Mic \[F9\] panel");
        }

        /// <summary>The player's own settings file is in effect, not the server's (VoiceChat's settings are not pushed).</summary>
        [Fact]
        public void Toggle_voice_activation_and_always_on_transmit_as_set()
        {
            using var server = HostProcess.Server();
            string root = HostProcess.NewRoot("Alice");
            // Written to Alice's own root, not to the server's.
            HostProcess.SetConfig(root, "norvetec.voicechat", "VoiceChat", "TransmitMode", "AlwaysOn");
            HostProcess.SetConfig(root, "norvetec.voicechat", "VoiceChat", "OutputVolume", "1.75");
            var alice = Join(server, "Alice", AliceId, root, "--mic", Tone);
            alice.Send("!press F9");
            Poll(alice, "!gui", "window: Proximity Voice Chat");
            Poll(alice, "!gui", @"\[GUI\] 0 label: Transmitting");
            // Switches to toggle mode, where each V press flips transmission on or off.
            alice.Send("!guiclick Toggle (press");
            Poll(alice, "!gui", @"\[GUI\] 0 label: Mic \[F9\] panel");
            alice.Send("!press V");
            Poll(alice, "!gui", "Currently: ON");
            alice.Send("!press V");
            Poll(alice, "!gui", "Currently: off");
            alice.Send("!guiclick Voice activation");
            Poll(alice, "!gui", @"\[GUI\] 0 label: Transmitting");
            // Raises the voice-activation slider (range 0.001..0.3) to 0.2, after which the
            // Transmitting label is gone.
            alice.Send("!guislide " + GuiIndex(alice, @"slider .*\(0\.001\.\.0\.3\)$") + " 0.2");
            Poll(alice, "!gui", @"\[GUI\] 0 label: Mic \[F9\] panel");
            string cfg = File.ReadAllText(Path.Combine(root, "BepInEx", "config", "norvetec.voicechat.cfg"));
            Assert.Contains("TransmitMode = VoiceActivation", cfg);
            // OutputVolume was never touched in the panel, so finding 1.75 shows that Alice's own
            // file was rewritten and kept it.
            Assert.Contains("OutputVolume = 1.75", cfg);
            // Disposed explicitly so the same root can be joined again below.
            alice.Dispose();

            // Joins without a microphone, since only the saved mode is checked.
            using var again = Join(server, "Alice", AliceId, root);
            again.Send("!config norvetec.voicechat VoiceChat TransmitMode");
            again.WaitFor(@"\[VoiceChat\] TransmitMode = VoiceActivation$");
        }

        [Fact]
        public void Muting_a_player_stops_their_voice_survives_a_restart_and_unmute_all_undoes_it()
        {
            using var server = HostProcess.Server();
            using var alice = Join(server, "Alice", AliceId, null, "--mic", Tone);
            string bobRoot = HostProcess.NewRoot("Bob");
            // Bob gets a root of his own so his mute carries over between his two sessions.
            var bob = Join(server, "Bob", "76561198000000002", bobRoot);
            alice.Send("!hold V");
            Poll(bob, "!audio", "ProxVoice_" + AliceId + " playing");
            bob.Send("!press F9");
            Poll(bob, "!gui", @"toggle \[ \] mute Alice");
            bob.Send("!guiclick mute Alice");
            Poll(bob, "!gui", @"toggle \[x\] mute Alice \[" + AliceId + @"\]");
            Poll(bob, "!audio", "ProxVoice_" + AliceId + " stopped");
            // The mute is saved in Bob's config as Alice's numeric id.
            Assert.Contains("MutedPlayerIDs = " + AliceId, File.ReadAllText(Path.Combine(bobRoot, "BepInEx", "config", "norvetec.voicechat.cfg")));
            bob.Dispose();

            using var bob2 = Join(server, "Bob", "76561198000000002", bobRoot);
            bob2.Send("!press F9");
            // After the rejoin the panel counts a mute and no source plays.
            Poll(bob2, "!gui", @"muted [1-9]");
            Poll(bob2, "!audio", @"\[Audio\] 0 source\(s\)");
            Poll(bob2, "!gui", @"button \[Unmute all\]");
            bob2.Send("!guiclick Unmute all");
            // Unmute all brings Alice's voice back.
            Poll(bob2, "!audio", "ProxVoice_" + AliceId + " playing");
        }

        [Fact]
        public void The_panel_picks_a_device_rebinds_a_key_sets_a_buffer_dumps_and_closes()
        {
            using var server = HostProcess.Server();
            // Gives the client two test devices. The 880 Hz one starts unchecked.
            using var alice = Join(server, "Alice", AliceId, null, "--mic", Tone + ",tone:880:0.1");
            Poll(alice, "!gui", @"\[GUI\] 0 label: Mic \[F9\] panel");
            alice.Send("!press F9");
            Poll(alice, "!gui", @"toggle \[ \] Tone 880Hz");
            alice.Send("!guiclick Tone 880Hz");
            // Picking the device restarts capture on it at 24000 Hz.
            alice.WaitFor(@"Microphone started: Tone 880Hz @ 24000Hz");
            Poll(alice, "!gui", @"toggle \[x\] Tone 880Hz");
            Assert.Contains("MicrophoneDevice = Tone 880Hz", File.ReadAllText(Path.Combine(alice.Root, "BepInEx", "config", "norvetec.voicechat.cfg")));
            alice.Send("!guiclick " + GuiIndex(alice, @"button \[Rebind\]"));
            Poll(alice, "!gui", @"Press any key");
            // A mouse click during capture is ignored and the prompt stays.
            alice.Send("!press Mouse0"); // a click while capturing is not taken as the key
            Poll(alice, "!gui", @"Press any key");
            alice.Send("!press B");
            Poll(alice, "!gui", @"Push-to-talk key: \[B\]");
            // Sets the prime buffer slider (0..300 ms) to 120.
            alice.Send("!guislide " + GuiIndex(alice, @"slider .*\(0\.\.300\)") + " 120");
            Poll(alice, "!gui", "Prime buffer: 120ms");
            alice.Send("!guiclick Dump to log");
            // The dump lists both devices and shows the chosen one capturing.
            alice.WaitFor(@"\[ProxChat\]\[DIAG\] version=.* devices=\[Tone 440Hz, Tone 880Hz\] active=Tone 880Hz capturing=True");
            alice.Send("!guiclick Close");
            // After Close only one GUI item remains.
            Poll(alice, "!gui", @"\[GUI\] 1 item\(s\)");
        }

        [Fact]
        public void The_legacy_settings_file_is_carried_over_at_start()
        {
            string root = HostProcess.NewRoot("server");
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            // The legacy file holds a comment line, an inline #louder comment and an [Audio]
            // section. Both settings are carried over and the inline comment is dropped from the
            // value.
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "com.proxchat.mod.cfg"),
                "[VoiceChat]\nTransmitMode = AlwaysOn\n\n[Audio]\n# old section\nOutputVolume = 1.25 #louder\n");
            using var server = HostProcess.Server(root);
            // Passes the server output as the failure message so a failed check shows the log.
            Assert.True(server.Saw(@"Carried 2 setting\(s\) over from the legacy com\.proxchat\.mod\.cfg"), server.Output);
            string cfg = File.ReadAllText(Path.Combine(root, "BepInEx", "config", "norvetec.voicechat.cfg"));
            Assert.Contains("TransmitMode = AlwaysOn", cfg);
            Assert.Contains("OutputVolume = 1.25", cfg);
            server.Dispose();

            // A setting changed after the carry-over survives the next start.
            HostProcess.SetConfig(root, "norvetec.voicechat", "VoiceChat", "TransmitMode", "PushToTalk");
            // Restarting with the legacy file still present leaves the changed TransmitMode in
            // place.
            using var again = HostProcess.Server(root);
            Assert.Contains("TransmitMode = PushToTalk", File.ReadAllText(Path.Combine(root, "BepInEx", "config", "norvetec.voicechat.cfg")));
        }

        [Fact]
        public void A_mute_query_before_the_settings_are_bound_keeps_the_saved_mutes()
        {
            string root = HostProcess.NewRoot("mutes");
            HostProcess.SetConfig(root, "norvetec.voicechat", "VoiceChat", "MutedPlayerIDs", "5");
            // Binds a ConfigFile in-process, with no server, so the static settings can be driven
            // directly.
            var config = new BepInEx.Configuration.ConfigFile(Path.Combine(root, "BepInEx", "config", "norvetec.voicechat.cfg"), true);
            Configuration.MutedPlayerIDs = null;
            // Queries a mute while nothing is bound. The saved 5 must survive this.
            MuteList.IsMuted(5);
            Configuration.MutedPlayerIDs = config.Bind("VoiceChat", "MutedPlayerIDs", "", "");
            // Adding 7 after binding gives "5,7", which shows the earlier query did not replace
            // the saved list.
            MuteList.SetMuted(7, true);
            // The value is read before Clear runs.
            string saved = Configuration.MutedPlayerIDs.Value;
            MuteList.Clear();
            Assert.Equal("5,7", saved);
        }

        [Fact]
        public void Mu_law_round_trip_keeps_the_signal_within_a_step()
        {
            var pcm = new float[480];
            // Builds 480 samples of a sine whose amplitude ramps up from 0.
            for (int i = 0; i < pcm.Length; i++) pcm[i] = (float)Math.Sin(i * 0.05) * (i / 480f);
            byte[] coded = AudioCompression.Compress(pcm, 0, pcm.Length);
            float[] back = AudioCompression.Decompress(coded, 0, coded.Length);
            // Encoding gives one byte per sample.
            Assert.Equal(pcm.Length, coded.Length);
            // Every decoded sample is within 0.03 of the input.
            for (int i = 0; i < pcm.Length; i++) Assert.InRange(back[i] - pcm[i], -0.03f, 0.03f);
            // A single zero sample decodes back to exactly 0.
            Assert.Equal(0f, AudioCompression.Decompress(AudioCompression.Compress(new float[1], 0, 1), 0, 1)[0]);
        }

        [Fact]
        public void Received_packets_are_checked_for_sequence_rate_range_and_self()
        {
            var net = new GameObject("voice").AddComponent<VoiceNetwork>();
            Player.m_localPlayer = new GameObject("me").AddComponent<Player>(); // id 0 at the origin
            // The handler is private, so it is reached by reflection.
            var receive = typeof(VoiceNetwork).GetMethod("OnReceiveVoiceData", BindingFlags.Instance | BindingFlags.NonPublic);
            void Deliver(long id, int seq, int rate, float x)
            {
                var pkg = new ZPackage();
                // Packet layout: version, sender id, sequence, one byte, sample rate, 96
                // compressed samples, then the x, y and z position.
                pkg.Write(VoiceNetwork.PacketVersion); pkg.Write(id); pkg.Write(seq); pkg.Write((byte)0);
                pkg.Write(rate); pkg.Write(AudioCompression.Compress(new float[96], 0, 96));
                pkg.Write(x); pkg.Write(0f); pkg.Write(0f);
                // 9 is the delivering peer. The package is rebuilt from its bytes so the handler
                // reads it from the start.
                receive.Invoke(net, new object[] { 9L, new ZPackage(pkg.GetArray()) });
            }
            // The six deliveries tally as follows. Seq 10 is accepted and the repeated 10 is
            // stale. Seq 11 with rate 12345 is invalid. Seq 12 at x=80 is out of range. Sender 0
            // is the local player, so it counts as self. Seq 13 at x=2 is accepted, giving 2 OK.
            Deliver(5, 10, 24000, 1f);
            Deliver(5, 10, 24000, 1f);
            Deliver(5, 11, 12345, 1f);
            Deliver(5, 12, 24000, 80f);
            Deliver(0, 1, 24000, 1f);
            Deliver(5, 13, 24000, 2f);
            Assert.Equal((2, 1, 1, 1, 1), (net.RecvOk, net.RecvDroppedStale, net.RecvDroppedInvalid, net.RecvDroppedRange, net.RecvDroppedSelf));
        }
    }
}
