/*
 * Runs end-to-end tests of the guild features, plus two direct calls into GuildService. Each test
 * starts a server HostProcess and named clients, then drives them by sending chat commands and
 * host commands that begin with "!". It checks results by waiting for regex matches in each
 * process's output. Until, FoundWithBob, RegisterHall and Interact wrap the repeated sequences;
 * Until retries because the server learns of players, placed pieces and positions a moment after
 * the client acts. Tests that need settings write them with SetConfig into a fresh root before
 * Server(root) starts on it.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Norvetec.Core.Identity;
using Norvetec.Guilds;
using Norvetec.Guilds.Data;
using Xunit;

namespace Norvetec.Tests
{
    /// <summary>
    /// Every process is held by a using declaration, so clients and server are disposed when the
    /// test method returns, in reverse order of declaration. Output is only read through WaitFor
    /// and Saw.
    /// </summary>
    public class GuildsTests
    {
        /// <summary>
        /// The three ids must differ, because the membership assert and TryAuthorize tell players
        /// apart only by this persisted id string.
        /// </summary>
        private const string AliceId = "Steam_76561198000000001";
        private const string BobId = "Steam_76561198000000002";
        private const string CarlId = "Steam_76561198000000003";
        /// <summary>
        /// The same value goes to HostProcess.Hugin and to the server's Hugin config, so both sides
        /// of the link share it.
        /// </summary>
        private const string Secret = "test-secret";

        /// <summary>Sends the line until its answer (matching pattern) contains want, as a player tries again; returns that answer.</summary>
        private static string Until(HostProcess p, string line, string pattern, string want)
        {
            // At most 30 tries with a 300 ms pause after each miss: about 9 s of sleeping on top
            // of the time WaitFor spends, before the TimeoutException.
            for (int i = 0; i < 30; i++)
            {
                p.Send(line);
                // The pattern must match both the failing and the wanted reply; otherwise a
                // failing reply would leave WaitFor waiting for a match that never comes, instead
                // of looping.
                string answer = p.WaitFor(pattern);
                // want is a plain substring for Contains, not a regex, so callers write brackets
                // and dots in it unescaped.
                if (answer.Contains(want)) return answer;
                System.Threading.Thread.Sleep(300);
            }
            // The whole process output is put into the message, so a failed run shows every answer
            // that was seen.
            throw new System.TimeoutException("'" + line + "' never answered with '" + want + "':\n" + p.Output);
        }

        /// <summary>Once the server has seen Bob arrive, Alice founds VIK (Vikings) and Bob joins it as a member.</summary>
        private static void FoundWithBob(HostProcess server, HostProcess alice, HostProcess bob)
        {
            // The invite looks Bob up among online players, so this first waits for the server's
            // own log of his connection before Alice starts.
            server.WaitFor(@"\[Access\] CONNECTED 'Bob'");
            alice.Send("/guild create Vikings VIK");
            // Alice is founder, so she can invite; the ranks of both players in the later tests
            // follow from this order.
            alice.WaitFor(@"Guild \[VIK\] created\.");
            // Bob shows in the server's player list a moment after he joins: invite again until he does.
            Until(alice, "/guild invite Bob", @"Invitation sent|No online player named 'Bob'", "Invitation sent");
            bob.WaitFor(@"Alice invited you to join Vikings \[VIK\]");
            bob.Send("/guild accept VIK");
            bob.WaitFor(@"You joined the guild\.");
        }

        /// <summary>
        /// The guild id is the file name of the only JSON file in the Guild folder. Single throws
        /// if there are zero or several files, so call this only while exactly one guild exists.
        /// </summary>
        private static string GuildIdOf(HostProcess server)
        {
            return Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(server.Root, "BepInEx", "config", "Norvetec", "Guilds", "Guild"), "*.json").Single());
        }

        // ---- issue 10: guilds, membership, ranks, chat channels and tags ----

        [Fact]
        public void Create_invite_accept_decline_and_leave()
        {
            using var server = HostProcess.Server();
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            // A ten-letter tag fails the six-letter limit before any guild exists, so the next
            // step still finds Alice in no guild.
            alice.Send("/guild create Vikings TOOLONGTAG");
            alice.WaitFor(@"Could not create guild: Guild tag is too long \(max 6\)\.");
            alice.Send("/guild invite Nobody");
            alice.WaitFor(@"Failed: You are not in a guild\.");
            FoundWithBob(server, alice, bob);
            alice.Send("/guild invite Nobody");
            alice.WaitFor(@"Failed: No online player named 'Nobody'\.");
            // Leaving frees Bob, so the second invite creates a fresh pending invite that the list
            // and decline steps can see.
            bob.Send("/guild leave");
            bob.WaitFor(@"You left the guild\.");
            // Bob is already in the server's player list at this point, so a single invite is
            // enough without Until.
            alice.Send("/guild invite Bob");
            bob.WaitFor(@"Alice invited you");
            bob.Send("/guild invites");
            bob.WaitFor(@"=== Pending invites ===");
            bob.WaitFor(@"VIK");
            // The decline names no tag; only the one invite from VIK is pending here.
            bob.Send("/guild decline");
            bob.WaitFor(@"Invitation declined\.");
        }

        [Fact]
        public void Promote_demote_transfer_and_kick()
        {
            using var server = HostProcess.Server();
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            FoundWithBob(server, alice, bob);
            // Bob joined with the lowest rank, which lacks the kick permission.
            bob.Send("/guild kick Alice");
            bob.WaitFor(@"Failed: Your rank cannot do that\.");
            alice.Send("/guild promote Bob");
            alice.WaitFor(@"Member promoted\.");
            // One promote already put Bob on the rank just below the founder, so the next step
            // would reach Alice's own rank and is refused.
            alice.Send("/guild promote Bob");
            alice.WaitFor(@"Failed: You cannot promote someone to your own rank or above\.");
            alice.Send("/guild demote Bob");
            alice.WaitFor(@"Member demoted\.");
            // Demoting below the lowest rank is refused rather than ignored.
            alice.Send("/guild demote Bob");
            alice.WaitFor(@"Failed: They are already at the lowest rank\.");
            // Transfer is only an offer; leadership changes when Bob accepts.
            alice.Send("/guild transfer Bob");
            alice.WaitFor(@"Leadership offered\.");
            bob.Send("/guild transfer accept");
            bob.WaitFor(@"You now lead the guild\.");
            // Now leader, Bob may kick Alice, and her client is told by name and tag.
            bob.Send("/guild kick Alice");
            bob.WaitFor(@"Member kicked\.");
            alice.WaitFor(@"You were removed from Vikings \[VIK\]");
        }

        [Fact]
        public void Disband_twice_and_the_offline_member_hears_it_on_the_next_connect()
        {
            using var server = HostProcess.Server();
            using var alice = server.Client("Alice", AliceId);
            string bobRoot = HostProcess.NewRoot("Bob");
            // The using block disposes Bob right after founding, so he is an offline member when
            // the guild is disbanded.
            using (var bob = server.Client("Bob", BobId, bobRoot))
                FoundWithBob(server, alice, bob);
            alice.WaitFor(@"Bob went offline\.");
            // Disband starts only when the who list shows one online member, so the server has
            // surely dropped Bob.
            Until(alice, "/guild who", @"=== Online \(\d+\) ===|No guild members online", "(1)");
            // The first disband only asks for confirmation; the second, within 60 seconds, carries
            // it out.
            alice.Send("/guild disband");
            alice.WaitFor(@"Type /guild disband again within 60 seconds");
            alice.Send("/guild disband");
            alice.WaitFor(@"disbanded");
            // Bob returns with the same id and the same client root, and must learn of the disband
            // on connect.
            using var bob2 = server.Client("Bob", BobId, bobRoot);
            bob2.WaitFor(@"Vikings.*disbanded|disbanded.*Vikings");
        }

        [Fact]
        public void A_ban_from_Access_removes_the_player_from_the_guild()
        {
            using var hugin = HostProcess.Hugin(Secret);
            string root = HostProcess.NewRoot("server");
            // The server log must print bus events, because the test waits on an 'Event ... from
            // Guilds' line to know the ban was processed.
            HostProcess.SetConfig(root, "com.norvetec.core", "Core", "VerboseLogging", "true");
            HostProcess.SetConfig(root, "com.norvetec.access.hugin", "Hugin", "BaseUrl", "http://127.0.0.1:" + hugin.Port);
            HostProcess.SetConfig(root, "com.norvetec.access.hugin", "Hugin", "Secret", Secret);
            using var server = HostProcess.Server(root);
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            FoundWithBob(server, alice, bob);
            // The ban is sent through the Hugin process and not by any player, so removal from the
            // guild has to come from the Access side.
            hugin.Send("/ban " + BobId + " griefing");
            server.WaitFor(@"Event PlayerLeftGuildEvent from Guilds");
            // The persisted guild file is read back and parsed as a Guild, so the check covers the
            // saved state and not just chat output.
            var guild = JsonConvert.DeserializeObject<Guild>(File.ReadAllText(Path.Combine(root, "BepInEx", "config", "Norvetec", "Guilds", "Guild", GuildIdOf(server) + ".json")));
            // After the ban only the founder's id is left among the members.
            Assert.Equal(new[] { AliceId }, guild.Members.Select(m => m.StablePlayerIdValue));
        }

        [Fact]
        public void Ranks_permissions_and_tag_colour()
        {
            using var server = HostProcess.Server();
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            FoundWithBob(server, alice, bob);
            // A default Member lacks the charter permission until the founder grants it to the
            // member rank below.
            bob.Send("/guild charter We stand together");
            bob.WaitFor(@"Failed: Your rank cannot do that\.");
            alice.Send("/guild rank perm member charter on");
            alice.WaitFor(@"Permission updated\.");
            bob.Send("/guild charter We stand together");
            bob.WaitFor(@"Charter updated\.");
            // The number is the new rank's tier, which the rank list then prints after the name.
            alice.Send("/guild rank create Scout 10");
            alice.WaitFor(@"Rank created\.");
            // Rename keeps the rank's tier; the list check looks for the new name with tier 10.
            alice.Send("/guild rank rename Scout Ranger");
            alice.WaitFor(@"Rank renamed\.");
            alice.Send("/guild rank list");
            alice.WaitFor(@"Ranger\s+\(tier 10\)");
            alice.Send("/guild rank delete Ranger");
            alice.WaitFor(@"Rank deleted\.");
            // Tag colour is reserved to the founder whatever permissions a rank holds, so Bob is
            // refused.
            bob.Send("/guild tagcolor #00FF00");
            bob.WaitFor(@"Failed: Only the founder can recolor the tag\.");
            alice.Send("/guild tagcolor #FF0000");
            alice.WaitFor(@"Tag color updated\.");
        }

        [Fact]
        public void Announcement_comes_as_motd_and_presence_lines_reach_guildmates()
        {
            using var server = HostProcess.Server();
            using var alice = server.Client("Alice", AliceId);
            string bobRoot = HostProcess.NewRoot("Bob");
            // Bob leaves the using block after the announcement is posted, so he was present when
            // it went out and is offline before he returns.
            using (var bob = server.Client("Bob", BobId, bobRoot))
            {
                FoundWithBob(server, alice, bob);
                alice.Send("/guild announce Raid at dusk");
                alice.WaitFor(@"Announcement posted\.");
            }
            alice.WaitFor(@"Bob went offline\.");
            // Alice stays online past her own tag request (6 s after she entered the world) before Bob returns.
            System.Threading.Thread.Sleep(6000);
            using var bob2 = server.Client("Bob", BobId, bobRoot);
            // The notice arrives some time after connect, so this wait allows 30 seconds.
            bob2.WaitFor(@"Notice: Raid at dusk", 30000);
            // The tags Bob's client asks for once he is in the world reach Alice too: his lines show his tag on her screen.
            alice.WaitFor(@"\[Guilds\] Tag sync received: 2 tagged");
            bob2.Send("back again");
            // Plain chat, not a guild channel: the [VIK] tag before Bob's name proves the synced
            // tag is used.
            alice.WaitFor(@"\[Chat\] .*\[VIK\].*back again");
        }

        [Fact]
        public void Who_list_and_info_print_in_chat()
        {
            using var server = HostProcess.Server();
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            // A founder's name is taken from the server's player list when the guild is created: wait until both are in it.
            server.WaitFor(@"\[Access\] CONNECTED 'Bob'");
            // Two separate guilds, each with its own founder, give the list and info commands a
            // second guild to find.
            alice.Send("/guild create Vikings VIK");
            alice.WaitFor(@"Guild \[VIK\] created\.");
            bob.Send("/guild create Black Ravens RAV");
            bob.WaitFor(@"Guild \[RAV\] created\.");
            // Alice shows by name in the server's player list a moment after she joins: ask again until she does.
            Until(alice, "/guild who", @" - Founder|No guild members online", "Alice - Founder");
            alice.Send("/guild list");
            // The list is checked for the second guild's name, proving it shows guilds Alice is
            // not in.
            alice.WaitFor(@"Ravens");
            alice.Send("/guild info RAV");
            alice.WaitFor(@"Black Ravens \[RAV\]");
            alice.Send("/guild info Nowhere");
            alice.WaitFor(@"No guild named 'Nowhere'\.");
        }

        [Fact]
        public void Guild_and_officer_channels_and_tags_in_normal_chat()
        {
            string root = HostProcess.NewRoot("server");
            string bobRoot = HostProcess.NewRoot("Bob");
            // The colour is set in both the server root and Bob's client root, and Bob's output is
            // checked for it.
            HostProcess.SetConfig(root, "com.norvetec.guilds", "Guilds", "GuildChatColor", "#123456");
            HostProcess.SetConfig(bobRoot, "com.norvetec.guilds", "Guilds", "GuildChatColor", "#123456");
            using var server = HostProcess.Server(root);
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId, bobRoot);
            FoundWithBob(server, alice, bob);
            // /g sends to the guild channel; Bob's line carries the configured colour around the
            // word Guild.
            alice.Send("/g shields up");
            bob.WaitFor(@"<color=#123456>Guild</color>.*Alice.*shields up");
            // A default Member is refused on the officer channel.
            bob.Send("/o secret plan");
            bob.WaitFor(@"Officers only\.");
            // Bob is promoted into a custom rank given chat (officer-equivalent), not the built-in officer rank.
            alice.Send("/guild rank create Herald 10");
            alice.WaitFor(@"Rank created\.");
            alice.Send("/guild rank perm Herald chat on");
            alice.WaitFor(@"Permission updated\.");
            alice.Send("/guild promote Bob");
            alice.WaitFor(@"Member promoted\.");
            // Bob now holds chat through Herald, so he receives Alice's officer line.
            alice.Send("/o meet at the hall");
            bob.WaitFor(@"Alice.*meet at the hall");
            // A line without a channel prefix still shows the sender's guild tag.
            alice.Send("hello everyone");
            bob.WaitFor(@"\[Chat\] .*\[VIK\].*hello everyone");
        }

        [Fact]
        public void Discord_lines_reach_the_guild_and_linked_global_chat_is_published()
        {
            using var hugin = HostProcess.Hugin(Secret);
            string root = HostProcess.NewRoot("server");
            HostProcess.SetConfig(root, "com.norvetec.core", "Core", "VerboseLogging", "true");
            HostProcess.SetConfig(root, "com.norvetec.access.hugin", "Hugin", "BaseUrl", "http://127.0.0.1:" + hugin.Port);
            HostProcess.SetConfig(root, "com.norvetec.access.hugin", "Hugin", "Secret", Secret);
            using var server = HostProcess.Server(root);
            using var alice = server.Client("Alice", AliceId);
            // The welcome line carries a six-character link code; the regex below extracts the
            // code and Hugin claims it to link Alice's account.
            string welcome = alice.WaitFor(@"Your Norvetec link code is \w{6}");
            hugin.Send("/claim " + Regex.Match(welcome, @"code is (\w{6})").Groups[1].Value);
            alice.WaitFor(@"Discord linked\.");
            // Bob, not linked, speaks where Alice hears him: his line is not relayed. In no guild yet, her global
            // chat is relayed too. A client forwards at most one chat line every 2 seconds: each line waits that out.
            using var bob = server.Client("Bob", BobId);
            server.WaitFor(@"\[Access\] CONNECTED 'Bob'");
            // Each of these pauses waits out the client's two-second chat limit, so every line is
            // forwarded.
            System.Threading.Thread.Sleep(2000);
            bob.Send("Unlinked words");
            alice.WaitFor(@"Bob: Unlinked words");
            System.Threading.Thread.Sleep(2000);
            alice.Send("Fair winds");
            server.WaitFor(@"Event GuildChatSentEvent from Guilds");
            // The Hugin log must show the line under the global channel, proving that the server
            // published it.
            hugin.WaitFor(@"\[Hugin\] Event .*""global"".*Fair winds");
            // Checked only after Alice's line reached Hugin, so Bob's earlier line had time to be
            // relayed if it were going to be.
            Assert.False(hugin.Saw("Unlinked words"), hugin.Output);
            System.Threading.Thread.Sleep(2000);
            // After this Alice is in a guild, so GuildIdOf finds exactly one file and guildsay can
            // target it.
            alice.Send("/guild create Vikings VIK");
            alice.WaitFor(@"Guild \[VIK\] created\.");
            hugin.Send("/guildsay " + GuildIdOf(server) + " shields up");
            // The relayed line may show the Discord marker before or after the text, so both
            // orders match.
            alice.WaitFor(@"\(Discord\).*shields up|shields up.*\(Discord\)");
            alice.Send("hello world");
            // The test only checks that the server raises the event again now that Alice is in a
            // guild.
            server.WaitFor(@"Event GuildChatSentEvent from Guilds");
        }

        // ---- issue 11: halls, alliances, map sharing, chest guard, the info panel, the authorization provider ----

        /// <summary>Alice (standing at 0,0) places five walls and registers a hall of radius 20 around her.</summary>
        private static void RegisterHall(HostProcess alice)
        {
            // Five walls at distances 2 to 6 lie inside radius 20 and meet the five-piece minimum
            // shown by the failing register.
            for (int d = 2; d <= 6; d++)
            {
                alice.Send("!place wood_wall " + d);
                alice.WaitFor(@"\[Host\] Placed wood_wall");
            }
            // The walls reach the server a frame after they are placed: register again until they are counted.
            Until(alice, "/guild hall register 20", @"Guild hall registered\.|Only \d guild-built piece", "registered");
        }

        [Fact]
        public void Hall_register_locate_show_greet_and_clear()
        {
            using var server = HostProcess.Server();
            using var alice = server.Client("Alice", AliceId);
            // Bob starts at 200,200, far outside the hall, so the later move into it can trigger
            // the entry greeting.
            using var bob = server.Client("Bob", BobId, null, "--pos", "200,200");
            alice.Send("/guild create Vikings VIK");
            alice.WaitFor(@"Guild \[VIK\] created\.");
            alice.Send("/guild hall register 100");
            // Radius 100 lies outside the allowed range of 5 to 60.
            alice.WaitFor(@"Failed: Radius must be between 5 and 60\.");
            alice.Send("/guild hall register 20");
            // Until RegisterHall places walls there are no guild-built pieces within 20 m.
            alice.WaitFor(@"Failed: Only 0 guild-built piece\(s\) within 20 m \(need 5\)");
            RegisterHall(alice);
            alice.Send("/guild hall locate");
            alice.WaitFor(@"Hall: 0m \w+ of you at \(0, 0\), radius 20\.");
            alice.WaitFor(@"\[Map\] Pin Bed 'Guild hall \[VIK\]' at \(0\.00, 0\.00, 0\.00\)");
            // Alice moves to 0,-30; the hall centre is then 30 m away and the reply gives its
            // direction as N.
            alice.Send("!move 0 -30");
            // The server sees her new position a moment later, so locate is repeated until the
            // distance updates.
            Until(alice, "/guild hall locate", @"Hall: \d+m \w+ of you", "Hall: 30m N of you");
            alice.Send("/guild info");
            alice.WaitFor(@"=== Vikings \[VIK\] ===");
            alice.Send("/guild hall show");
            alice.WaitFor(@"Hall ring shown\.");
            alice.Send("!lines");
            // The ring is one looped line, and its first point lies 20 m along x from the centre,
            // matching the radius.
            alice.WaitFor(@"\[Host\] line NorvetecHallRing 65 point\(s\) loop: \(20\.00, 0\.40, 0\.00\)");
            // 5,5 is about 7 m from the centre, well inside radius 20, so Bob hears the territory
            // greeting.
            bob.Send("!move 5 5");
            bob.WaitFor(@"You enter Vikings \[VIK\] territory\.");
            alice.Send("/guild hall clear");
            alice.WaitFor(@"Hall registration cleared\.");
            // Clearing the registration also removes the hall's map pin.
            alice.WaitFor(@"\[Map\] Pin 'Guild hall \[VIK\]' removed");
        }

        [Fact]
        public void Protection_decay_verdict_for_the_hall_reaches_online_members()
        {
            // A 30 s abandonment window and a census each minute: the hall's group activity, pushed at registration, ages past it.
            string root = HostProcess.NewRoot("server");
            HostProcess.SetConfig(root, "com.norvetec.protection", "Protection", "CensusIntervalMinutes", "1");
            // 30 seconds written as a fraction of a day; "R" with the invariant culture keeps full
            // precision and a dot decimal whatever the machine's culture is.
            HostProcess.SetConfig(root, "com.norvetec.protection", "Protection", "AbandonmentWindowDays", (30.0 / 86400).ToString("R", System.Globalization.CultureInfo.InvariantCulture));
            using var server = HostProcess.Server(root);
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            FoundWithBob(server, alice, bob);
            RegisterHall(alice);
            // Up to 150 s covers the one-minute census interval plus the 30 s window; the notice
            // goes to Bob, a member and not the registrant.
            bob.WaitFor(@"\[VIK\] Notice: Norvetec notice: .*Your builds \(\d+ pieces?\)", 150000);
        }

        [Fact]
        public void Alliances_propose_accept_chat_list_break_and_dissolve_on_disband()
        {
            using var server = HostProcess.Server();
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            using var carl = server.Client("Carl", CarlId);
            using var dan = server.Client("Dan", "Steam_76561198000000004");
            // Guild messages reach the players in the server's player list: wait until the last of the four is in it.
            server.WaitFor(@"\[Access\] CONNECTED 'Dan'");
            alice.Send("/guild create Vikings VIK");
            bob.Send("/guild create Ravens RAV");
            carl.Send("/guild create Wolves WOL");
            dan.Send("/guild create Bears BEA");
            alice.WaitFor(@"Guild \[VIK\] created\.");
            bob.WaitFor(@"Guild \[RAV\] created\.");
            carl.WaitFor(@"Guild \[WOL\] created\.");
            dan.WaitFor(@"Guild \[BEA\] created\.");
            // Proposing to one's own tag is refused before any offer is made.
            alice.Send("/guild ally propose VIK");
            alice.WaitFor(@"Failed: You cannot ally with your own guild\.");
            alice.Send("/guild ally propose RAV");
            alice.WaitFor(@"Alliance offered\.");
            bob.WaitFor(@"Vikings \[VIK\] offers an alliance");
            bob.Send("/guild ally accept VIK");
            bob.WaitFor(@"Alliance formed\.");
            // Carl offers and Alice accepts, so VIK ends with two allies, RAV and WOL.
            carl.Send("/guild ally propose VIK");
            alice.WaitFor(@"Wolves \[WOL\] offers an alliance");
            alice.Send("/guild ally accept WOL");
            alice.WaitFor(@"Alliance formed\.");
            // A third alliance exceeds the cap of two, so the offer to BEA is refused.
            alice.Send("/guild ally propose BEA");
            alice.WaitFor(@"Failed: Your guild already has 2 alliances \(the cap\)\. Break one first\.");
            // /a goes to every allied guild: both Bob and Carl must hear it.
            alice.Send("/a to arms");
            bob.WaitFor(@"Alice.*to arms");
            carl.WaitFor(@"Alice.*to arms");
            alice.Send("/guild ally list");
            alice.WaitFor(@"=== Allies ===");
            alice.WaitFor(@"Ravens|Wolves");
            // Breaking, like disbanding, needs the same command twice within 60 seconds.
            alice.Send("/guild ally break RAV");
            alice.WaitFor(@"Type /guild ally break RAV again within 60 seconds");
            alice.Send("/guild ally break RAV");
            alice.WaitFor(@"Alliance broken\.");
            // WOL is still allied when Carl disbands, so Alice is told why the alliance ended.
            carl.Send("/guild disband");
            carl.WaitFor(@"Type /guild disband again");
            carl.Send("/guild disband");
            alice.WaitFor(@"Your alliance with Wolves \[WOL\] ended: they disbanded\.");
        }

        [Fact]
        public void Map_sharing_shows_hidden_guildmates_to_the_guild_only()
        {
            using var server = HostProcess.Server();
            using var alice = server.Client("Alice", AliceId);
            // Bob at 30,40 gives a known position for the shown map entry.
            using var bob = server.Client("Bob", BobId, null, "--pos", "30,40");
            using var carl = server.Client("Carl", CarlId);
            FoundWithBob(server, alice, bob);
            // Hiding takes Bob off the plain map list; only guildmates should still get his
            // position.
            bob.Send("!hide");
            // The server sends its player list once a second.
            Until(carl, "!map", @"\[Host\] map( Bob |: )", "hidden");
            // Alice is Bob's guildmate, so her map shows his real position although he is hidden.
            Until(alice, "!map", @"\[Host\] map( Bob |: )", "shown at (30.00, 0.00, 40.00)");
        }

        [Fact]
        public void Map_sharing_off_sends_the_plain_list()
        {
            string root = HostProcess.NewRoot("server");
            // With map sharing off, even the guildmate gets the plain list, where Bob shows as
            // hidden.
            HostProcess.SetConfig(root, "com.norvetec.guilds", "Guilds", "GuildMapSharing", "false");
            using var server = HostProcess.Server(root);
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId, null, "--pos", "30,40");
            FoundWithBob(server, alice, bob);
            bob.Send("!hide");
            Until(alice, "!map", @"\[Host\] map( Bob |: )", "hidden");
        }

        /// <summary>Uses the chest in reach once it has reached this client's world; returns the game's answer.</summary>
        private static string Interact(HostProcess player, string answer = @"\[Game\] piece_chest (opened|refused)", string want = "[Game]")
        {
            // Nothing to interact with means the chest has not yet reached this client, so Until
            // tries again; want stops on the first game answer, whether opened or refused.
            return Until(player, "!interact", @"Nothing to interact with|" + answer, want);
        }

        [Fact]
        public void Chest_guard_locks_hall_chests_to_members_with_the_permission()
        {
            using var server = HostProcess.Server();
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            // Carl starts at 100,100, outside the hall, and is in no guild.
            using var carl = server.Client("Carl", CarlId, null, "--pos", "100,100");
            FoundWithBob(server, alice, bob);
            RegisterHall(alice);
            alice.Send("!place piece_chest 1");
            alice.WaitFor(@"\[Host\] Placed piece_chest");
            // Moving to 0,0 puts Carl beside the chest Alice placed inside the hall.
            carl.Send("!move 0 0");
            // The lock takes hold once the hall's guard table has reached the client (tag sync).
            Until(carl, "!interact", @"Nothing to interact with|\[Game\] piece_chest (opened|refused)", "refused");
            // The refusal also prints a chat line explaining the lock.
            Assert.True(carl.Saw(@"\[Chat\] Locked: guild members only\."), carl.Output);
            Assert.Contains("opened", Interact(alice));
            // Bob's default member rank holds the chests permission, so he gets in.
            Until(bob, "!interact", @"Nothing to interact with|\[Game\] piece_chest (opened|refused)", "opened");
            // Promoted from member (chests) into a rank without chests, Bob is locked out. His client asks for the
            // tags once, 6 s after he enters the world: wait that out, so only the rank change can tell him.
            System.Threading.Thread.Sleep(6000);
            // Tier 1 is just above Member, so the next promote moves Bob into Recruit, which has
            // no permissions yet.
            alice.Send("/guild rank create Recruit 1");
            alice.WaitFor(@"Rank created\.");
            alice.Send("/guild promote Bob");
            alice.WaitFor(@"Member promoted\.");
            // The "Nothing to interact with" pattern is left out because the chest is already in
            // Bob's world.
            Until(bob, "!interact", @"\[Game\] piece_chest (opened|refused)", "refused");
            // Granting chests to Recruit lets Bob open the chest again without another rank
            // change.
            alice.Send("/guild rank perm Recruit chests on");
            alice.WaitFor(@"Permission updated\.");
            Until(bob, "!interact", @"\[Game\] piece_chest (opened|refused)", "opened");
        }

        [Fact]
        public void Info_panel_shows_the_guild_and_its_buttons_act_through_the_server()
        {
            using var server = HostProcess.Server();
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            FoundWithBob(server, alice, bob);
            alice.Send("/guild charter We stand together");
            alice.WaitFor(@"Charter updated\.");
            alice.Send("/guild info");
            // The info command opens the panel instead of printing the guild in chat.
            alice.WaitFor(@"\(panel opened\)");
            alice.Send("!ui");
            alice.WaitFor(@"\[UI\] text: Vikings \[VIK\]");
            alice.WaitFor(@"\[UI\] text: Founder: Alice   Members: 2");
            alice.WaitFor(@"\[UI\] text: Hall: none \| Charter: We stand together");
            alice.WaitFor(@"\[UI\] text: Bob  -  Member");
            // The button and field numbers are their positions in the panel as printed by !ui; the
            // clicks and fills below address them.
            alice.WaitFor(@"\[UI\] button 4: \+");
            alice.WaitFor(@"\[UI\] field 1: '' \(new rank name\)");
            alice.WaitFor(@"\[UI\] button 16: chests");
            alice.WaitFor(@"\[UI\] button 41: Close");
            // The panel's plus button promotes Bob through the server, which answers with a chat
            // line.
            alice.Send("!click + 2");
            alice.WaitFor(@"Member promoted\.");
            alice.WaitFor(@"\(panel opened\)"); // the panel is shown again from the server's answer
            // With the tier field still empty the server refuses with the tier range 1-99 and
            // creates nothing.
            alice.Send("!fill 1 Scout");
            alice.Send("!click Create");
            alice.WaitFor(@"Tier must be a number 1-99");
            alice.Send("!fill 2 10");
            alice.Send("!click Create");
            alice.WaitFor(@"Rank created\.");
            alice.WaitFor(@"\(panel opened\)");
            // Enter in a field submits the row too; each step asks for the rank once.
            alice.Send("!fill 1 Guard");
            alice.Send("!hold Return");
            alice.Send("!fill 2 20");
            alice.Send("!release Return");
            alice.WaitFor(@"Rank created\.");
            alice.WaitFor(@"\(panel opened\)");
            // No reply anywhere in Alice's output was a failure, so the Enter path did not submit
            // an incomplete rank.
            Assert.False(alice.Saw(@"Failed"), alice.Output);
            alice.Send("!click Close");
            alice.WaitFor(@"\[Host\] Clicked Close");
            // A second click finds no open button, proving the first click closed the panel.
            alice.Send("!click Close");
            alice.WaitFor(@"\[Host\] No open button 'Close'");
            alice.Send("/guild tagcolor #FF0000");
            alice.WaitFor(@"Tag color updated\.");
            bob.Send("/guild info");
            bob.WaitFor(@"\(panel opened\)");
            bob.Send("!ui");
            // Bob's panel shows the tag in the founder's new colour.
            bob.WaitFor(@"\[UI\] text: Vikings \[<color=#FF0000>VIK</color>\]");
            // Bob was promoted from the panel above, so his row now reads Officer; the optional
            // closing colour tag allows for coloured names.
            bob.WaitFor(@"\[UI\] text: .*Bob(</color>)?  -  Officer");
            bob.WaitFor(@"\[UI\] button \d+: Close");
            bob.Send("!press Escape");
            // Escape should close the panel; the half-second pause gives it time before the click
            // checks that no Close button is open.
            System.Threading.Thread.Sleep(500);
            bob.Send("!click Close");
            bob.WaitFor(@"\[Host\] No open button 'Close'");
        }

        // ---- rules ----

        [Fact]
        public void Name_and_tag_rules()
        {
            Assert.True(GuildService.ValidateNameAndTag("Vikings", "VIK", out _));
            // An empty name fails even with a good tag.
            Assert.False(GuildService.ValidateNameAndTag("", "VIK", out _));
            // 33 characters is over the name length limit.
            Assert.False(GuildService.ValidateNameAndTag(new string('n', 33), "VIK", out _));
            // Names with markup are refused, since names are shown in chat and the panel.
            Assert.False(GuildService.ValidateNameAndTag("<b>Vik</b>", "VIK", out _));
            // Seven characters exceeds the six-character tag limit shown earlier.
            Assert.False(GuildService.ValidateNameAndTag("Vikings", "TOOLONG", out _));
            // Brackets are refused in a tag, since tags are printed inside brackets.
            Assert.False(GuildService.ValidateNameAndTag("Vikings", "[V]", out _));
        }

        [Fact]
        public void TryAuthorize_needs_every_requested_permission_of_a_member()
        {
            // The guild is built in memory with two ranks and two members, so no server or file is
            // involved.
            var guild = new Guild();
            guild.Ranks.Add(new GuildRank { RankId = "founder", Name = "Founder", Tier = 100, Permissions = GuildPermission.AllFounderPermissions });
            guild.Ranks.Add(new GuildRank { RankId = "member", Name = "Member", Tier = 0, Permissions = GuildPermission.HallContainers });
            guild.Members.Add(new GuildMember { StablePlayerIdValue = AliceId, RankId = "founder" });
            guild.Members.Add(new GuildMember { StablePlayerIdValue = BobId, RankId = "member" });
            StablePlayerId alice = StablePlayerId.FromPersistedString(AliceId), bob = StablePlayerId.FromPersistedString(BobId);
            // Several flags are requested at once, and the founder rank holds all of them.
            Assert.True(GuildService.TryAuthorize(guild, alice, GuildPermission.KickMembers | GuildPermission.Disband, out _, out _, out _));
            // The rank output is the member's rank, found by its RankId.
            Assert.True(GuildService.TryAuthorize(guild, bob, GuildPermission.HallContainers, out _, out var rank, out _));
            Assert.Equal("member", rank.RankId);
            // Every requested flag is needed: Bob holds HallContainers but not KickMembers, so the
            // call fails with the rank reason.
            Assert.False(GuildService.TryAuthorize(guild, bob, GuildPermission.HallContainers | GuildPermission.KickMembers, out _, out _, out var reason));
            Assert.Equal("Your rank cannot do that.", reason);
            // Carl is no member, so even a request for no permission fails.
            Assert.False(GuildService.TryAuthorize(guild, StablePlayerId.FromPersistedString(CarlId), GuildPermission.None, out _, out _, out _));
        }
    }
}
