/*
 * Tests the economy features from end to end and in process: ledger balances and admin commands,
 * ban freezes from Access, hacksilver credit, wanted orders, contracts, market stalls, properties
 * with rent, and treasuries. Most tests start a HostProcess server with Alice as admin and connect
 * client processes to it. They send chat or host commands and wait for output lines that match a
 * regex, then lift 8-character ids out of those lines for later commands. To make time pass, a
 * test rewrites a date field in a stored Economy JSON record, either while the server runs or
 * between two runs on the same root. The in-process tests call Filtering and EconomyService
 * directly, after pointing EconomyStores at fresh JSON stores through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Norvetec.Core.Persistence;
using Norvetec.Economy;
using Norvetec.Economy.Data;
using Xunit;

namespace Norvetec.Tests
{
    /// <summary>
    /// Holds the shared player ids and the server helper used by every test class in this document,
    /// plus the ledger, order, contract and Filtering tests.
    /// </summary>
    public class EconomyTests
    {
        /// <summary>
        /// Fixed player ids. Server makes AliceId the admin, and Bob has no admin rights, so
        /// commands sent as Bob check the refusals.
        /// </summary>
        internal const string AliceId = "Steam_76561198000000001";
        internal const string BobId = "Steam_76561198000000002";

        /// <summary>A server with Alice as admin.</summary>
        internal static HostProcess Server(string root = null) { return HostProcess.Server(root, 0, "--admin", AliceId); }

        /// <summary>
        /// Tracks one balance through the admin commands. Bob gets 100 once, and every later step
        /// either is refused or leaves that 100 as it is. That is why repair-balance and history
        /// both come back to one entry of +100.
        /// </summary>
        [Fact]
        public void Ledger_balance_history_and_admin_grant_freeze_unfreeze_repair_run_and_refuse_a_player()
        {
            // The server puts Alice on the admin list, so her economy commands pass the admin
            // check and Bob's are refused.
            using var server = Server();
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            alice.Send("/economy grant Bob 100 welcome");
            alice.WaitFor(@"Bob's new balance: 100");
            // A non-numeric amount must fail with the usage text and grant nothing, so Bob's
            // balance stays at 100.
            alice.Send("/economy grant Bob abc welcome");
            alice.WaitFor(@"Usage: grant <player> <amount> <reason>");
            // The same grant sent by a non-admin is refused before any amount is parsed.
            bob.Send("/economy grant Alice 5 gift");
            bob.WaitFor(@"\[Chat\] .*Admin only\.");
            bob.Send("/economy history Alice");
            bob.WaitFor(@"Only an admin can check another player's history\.");
            bob.Send("/economy balance");
            bob.WaitFor(@"You have 100 gold");
            alice.Send("/economy freeze Bob");
            alice.WaitFor(@"Bob's currency frozen\.");
            alice.Send("/economy balance Bob");
            alice.WaitFor(@"Bob's balance is 100 gold \(FROZEN\)");
            // A grant to a frozen owner is refused with the ledger's frozen message, so the
            // balance stays at 100 while frozen.
            alice.Send("/economy grant Bob 5 more");
            alice.WaitFor(@"Currency is frozen\.");
            alice.Send("/economy unfreeze Bob");
            alice.WaitFor(@"Bob's currency unfrozen\.");
            // Repair rebuilds the balance from the ledger entries. The only entry is the +100
            // grant, because the refused and frozen grants wrote nothing, so the rebuilt value is
            // still 100.
            alice.Send("/economy repair-balance Bob");
            alice.WaitFor(@"Bob's balance rebuilt from the ledger: 100");
            // History for 5 entries prints a header with the real count (1) and then each entry as
            // delta, resulting balance and kind with reason.
            alice.Send("/economy history Bob 5");
            alice.WaitFor(@"=== Bob's currency history \(1\) ===");
            alice.WaitFor(@"\+100 -> 100  \(AdminGrant: welcome\)");
        }

        [Fact]
        public void A_ban_from_Access_freezes_the_ledger_an_unban_unfreezes_it_and_hacksilver_is_credited_at_the_rate()
        {
            using var hugin = HostProcess.Hugin("test-secret");
            string root = HostProcess.NewRoot("server");
            // These config values must be written before the server starts from this root, or the
            // server would start without the backend address and secret.
            HostProcess.SetConfig(root, "com.norvetec.access.hugin", "Hugin", "BaseUrl", "http://127.0.0.1:" + hugin.Port);
            HostProcess.SetConfig(root, "com.norvetec.access.hugin", "Hugin", "Secret", "test-secret");
            using var server = Server(root);
            using var bob = server.Client("Bob", BobId);
            // 251 hacksilver credits 125 gold, the same figure as ComputeConvertedGold(251, 0.5f)
            // further down: 251 times 0.5 is 125.5, and the credited amount is 125.
            hugin.Send("/hacksilver " + BobId + " 251");
            bob.WaitFor(@"Converted 251 hacksilver -> 125 gold\. New balance: 125");
            // A ban pushed from the backend freezes the player's currency, and the unban lifts the
            // freeze. Both show up in the server log keyed by the player id.
            hugin.Send("/ban " + BobId + " griefing");
            server.WaitFor(@"\[Economy\] FROZE currency for " + BobId);
            hugin.Send("/unban " + BobId);
            server.WaitFor(@"\[Economy\] UNFROZE currency for " + BobId);
        }

        /// <summary>
        /// Alice creates two orders and Bob finds one by filter. The order's owner can fulfil or
        /// cancel it, but not both, and once both orders are closed the list is empty.
        /// </summary>
        [Fact]
        public void Wanted_orders_are_created_listed_and_cancelled_or_fulfilled_by_their_buyer_with_the_listed_id()
        {
            using var server = Server();
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            alice.Send("/order create Iron bars gold:50");
            alice.WaitFor(@"Wanted order created\.");
            alice.Send("/order create Twenty wolf pelts");
            alice.WaitFor(@"Wanted order created\.");
            // 201 characters is one over the 200-character limit, which IsWithinLength checks at
            // the boundary in the Filtering test.
            alice.Send("/order create " + new string('x', 201));
            alice.WaitFor(@"Description is too long \(max 200 characters\)\.");
            bob.Send("/order list iron");
            // The list line reads "[Chat] [id] text (gold)". The gold:50 token is taken out of the
            // description and shown as "(50 gold)".
            string iron = bob.WaitFor(@"\[Chat\] \[\w{8}\] Iron bars \(50 gold\)");
            // "[Chat] " is 7 characters, so searching for '[' from index 7 finds the bracket
            // around the order id. Skipping that bracket and taking 8 characters gives the id.
            string ironId = iron.Substring(iron.IndexOf('[', 7) + 1, 8);
            bob.Send("/order cancel " + ironId);
            // Only the order's creator may cancel it, so Bob is refused even though he holds the
            // right id.
            bob.WaitFor(@"You do not own that order\.");
            alice.Send("/order fulfill " + ironId);
            alice.WaitFor(@"Wanted order marked fulfilled\.");
            // Fulfilled to Cancelled is not a legal order transition (see the transition test), so
            // a closed order cannot be reopened or closed again.
            alice.Send("/order cancel " + ironId);
            alice.WaitFor(@"That order is already Fulfilled\.");
            alice.Send("/order list");
            string pelts = alice.WaitFor(@"\[Chat\] \[\w{8}\] Twenty wolf pelts");
            alice.Send("/order cancel " + pelts.Substring(pelts.IndexOf('[', 7) + 1, 8));
            alice.WaitFor(@"Wanted order cancelled\.");
            alice.Send("/order list");
            alice.WaitFor(@"No open wanted orders\.");
        }

        /// <summary>
        /// Walks six contracts through every ending: completed with gold, disputed and ruled
        /// cancelled, withdrawn, declined, cancelled while open, and expired. Bob starts with 100
        /// gold so the first contract can move 30.
        /// </summary>
        [Fact]
        public void Contracts_are_proposed_answered_claimed_confirmed_with_gold_disputed_ruled_withdrawn_and_cancelled()
        {
            using var server = Server();
            using var alice = server.Client("Alice", AliceId);
            using var bob = server.Client("Bob", BobId);
            // Waits until Access has registered Bob, so the grant below can resolve him by name.
            server.WaitFor(@"\[Access\] CONNECTED 'Bob'");
            alice.Send("/economy grant Bob 100 seed");
            alice.WaitFor(@"Bob's new balance: 100");
            // The text before "get:" is what Alice gives and the text after it is what she gets.
            // The gold:30 token is paid by the recipient once the contract is accepted.
            alice.Send("/contract propose Bob 10 wood get: 2 iron gold:30");
            string offer = bob.WaitFor(@"Alice proposes a contract: give 10 wood / get 2 iron \(30 gold, you pay if accepted\)\. /contract accept \w{8}");
            bob.Send("/contract pending");
            bob.WaitFor(@"\[\w{8}\] from Alice: give 10 wood / get 2 iron \(30 gold\)");
            bob.Send("/contract accept " + Id(offer, "accept"));
            string open = bob.WaitFor(@"Contract \w{8} is Open\.");
            string cid = Id(open, "Contract");
            // A one-character prefix of an id that was already accepted matches no pending
            // proposal, so accept is refused.
            bob.Send("/contract accept " + Id(offer, "accept").Substring(0, 1));
            bob.WaitFor(@"No such pending proposal");
            alice.Send("/contract list");
            alice.WaitFor(@"\[" + cid + @"\] Open with Bob: give 10 wood / get 2 iron");
            alice.Send("/contract claim " + cid);
            alice.WaitFor(@"Fulfillment claimed\.");
            // The party that claimed fulfilment cannot also confirm it. The other party has to
            // confirm.
            alice.Send("/contract confirm " + cid);
            alice.WaitFor(@"You claimed it - the other party confirms\.");
            bob.Send("/contract confirm " + cid);
            bob.WaitFor(@"Contract completed\.");
            bob.Send("/economy balance");
            // After completion the 30 gold has moved: Bob has 100 - 30 = 70 and Alice shows 30.
            bob.WaitFor(@"You have 70 gold");
            alice.Send("/economy balance");
            alice.WaitFor(@"You have 30 gold");
            alice.Send("/contract show " + cid);
            alice.WaitFor(@"=== Contract " + cid + @" \[Completed\] ===");
            alice.Send("/contract show zzzzzzzz");
            alice.WaitFor(@"\[Chat\] <color=#FF0000>No such contract\.");

            // Second contract: the claim is disputed, which freezes it, and only an admin ruling
            // can close it. The ruling here cancels it.
            bob.Send("/contract propose Alice 5 stone get: 1 bread");
            string second = alice.WaitFor(@"/contract accept \w{8}");
            alice.Send("/contract accept " + Id(second, "accept"));
            string cid2 = Id(alice.WaitFor(@"Contract \w{8} is Open\."), "Contract");
            bob.Send("/contract claim " + cid2);
            bob.WaitFor(@"Fulfillment claimed\.");
            alice.Send("/contract dispute " + cid2 + " no bread came");
            alice.WaitFor(@"Contract disputed and frozen\.");
            bob.Send("/contract rule " + cid2 + " cancel settled");
            bob.WaitFor(@"Failed: Admin only\.");
            alice.Send("/contract rule " + cid2 + " cancel settled between them");
            alice.WaitFor(@"Ruling recorded\.");
            bob.Send("/contract show " + cid2);
            bob.WaitFor(@"=== Contract " + cid2 + @" \[Cancelled\] ===");

            // Third and fourth proposals: the proposer withdraws one and the recipient declines
            // the other, so neither becomes a contract.
            bob.Send("/contract propose Alice one axe get: one bow");
            string third = alice.WaitFor(@"/contract accept \w{8}");
            bob.Send("/contract withdraw " + Id(third, "accept"));
            bob.WaitFor(@"Proposal withdrawn\.");
            alice.Send("/contract propose Bob one net get: one fish");
            alice.Send("/contract pending");
            string fourth = alice.WaitFor(@"\[\w{8}\] to Bob: give one net");
            // The pending line reads "[Chat] [id] to Bob: ...". The same skip of 7 characters and
            // take of 8 gives the proposal id.
            bob.Send("/contract decline " + fourth.Substring(fourth.IndexOf('[', 7) + 1, 8));
            bob.WaitFor(@"Response recorded\. Declined\.");
            // Core's validator takes at most 20 Economy messages a second per sender; a player types slower.
            System.Threading.Thread.Sleep(1100);
            // Fifth contract: once accepted, it is open, and either party may cancel it.
            alice.Send("/contract propose Bob one hide get: one tooth");
            string fifth = bob.WaitFor(@"/contract accept \w{8}");
            bob.Send("/contract accept " + Id(fifth, "accept"));
            string cid5 = Id(bob.WaitFor(@"Contract \w{8} is Open\."), "Contract");
            bob.Send("/contract cancel " + cid5);
            bob.WaitFor(@"Contract cancelled\.");

            // Pauses again for the same per-sender message limit before the next run of contract
            // commands.
            System.Threading.Thread.Sleep(1100);
            alice.Send("/contract propose Bob one horn get: one mead");
            string sixth = bob.WaitFor(@"/contract accept \w{8}");
            bob.Send("/contract accept " + Id(sixth, "accept"));
            string cid6 = Id(bob.WaitFor(@"Contract \w{8} is Open\."), "Contract");
            // Moves the stored expiry a minute into the past while the server runs. The next claim
            // finds the contract expired, refuses it, and tells the other party.
            SetStoredDate(server.Root, "ContractRecord", cid6, "ExpiresAtUtc", DateTime.UtcNow.AddMinutes(-1));
            alice.Send("/contract claim " + cid6);
            alice.WaitFor(@"That contract already expired\.");
            bob.WaitFor(@"Contract " + cid6 + @" expired before completion\.");
        }

        /// <summary>Moves a date in a stored Economy record (time passing for the record): the file whose key starts with the id.</summary>
        internal static void SetStoredDate(string root, string type, string idPrefix, string field, DateTime value)
        {
            // Records of each Economy type live in their own folder under the server root's
            // BepInEx config path, one JSON file per record.
            string folder = Path.Combine(root, "BepInEx", "config", "Norvetec", "Economy", type);
            // Takes the first file whose name starts with the id. The caller passes the printed
            // 8-character id, which is a prefix of the stored key. If no file matches, the index
            // throws.
            string file = Directory.GetFiles(folder, idPrefix + "*.json")[0];
            // Rewrites every `"field": "..."` pair in the file with the new date in round-trip "o"
            // format. The JSON must write the field as a quoted string with exactly one space
            // after the colon for this pattern to match.
            string json = System.Text.RegularExpressions.Regex.Replace(File.ReadAllText(file), "\"" + field + "\": \"[^\"]*\"",
                "\"" + field + "\": \"" + value.ToString("o") + "\"");
            File.WriteAllText(file, json);
        }

        /// <summary>The 8-character id that follows the word in a printed line.</summary>
        internal static string Id(string line, string word)
        {
            // Captures the 8 word characters after the word and a single space. For example,
            // "Contract ab12cd34 is Open." with word "Contract" gives "ab12cd34".
            return System.Text.RegularExpressions.Regex.Match(line, word + @" (\w{8})").Groups[1].Value;
        }

        // --- Rules the jobs rest on, in-process ------------------------------------------------------------------------

        [Fact]
        public void Filtering_parses_gold_and_hours_tokens_splits_give_get_and_resolves_player_names()
        {
            // The gold token is taken out where it stood, so the spaces on both sides remain:
            // "Iron bars gold:50 please" leaves "Iron bars  please", with two spaces, and 50.
            Filtering.ParseGoldToken("Iron bars gold:50 please", out string text, out long? gold);
            Assert.Equal(("Iron bars  please", 50L), (text, gold.Value));
            // A gold token whose value is not a number stays in the text, and gold comes back
            // null.
            Filtering.ParseGoldToken("Iron gold:abc", out text, out gold);
            Assert.Equal(("Iron gold:abc", (long?)null), (text, gold));
            // A trailing hours token is removed along with the space before it, leaving "10 wood"
            // and 12.
            Filtering.ParseHoursToken("10 wood hours:12", out text, out int? hours);
            Assert.Equal(("10 wood", 12), (text, hours.Value));
            Assert.True(Filtering.SplitGiveGet("10 wood get: 2 iron", out string give, out string get, out _));
            Assert.Equal(("10 wood", "2 iron"), (give, get));
            // Without a "get:" part the split fails, and the error message starts with "Missing
            // get:".
            Assert.False(Filtering.SplitGiveGet("10 wood", out _, out _, out string error));
            Assert.StartsWith("Missing get:", error);
            // The length check is inclusive: 200 characters pass and 201 fail.
            Assert.True(Filtering.IsWithinLength(new string('x', 200), 200));
            Assert.False(Filtering.IsWithinLength(new string('x', 201), 200));

            var names = new List<string> { "Alice", "Bob Stone", "Bobby" };
            // A name can span several tokens. "bob stone" matches "Bob Stone" regardless of case,
            // and used = 2 leaves "5" for the caller to read as the next argument.
            Assert.True(Filtering.ResolvePlayerName(names, new[] { "bob", "stone", "5" }, out string name, out int used));
            Assert.Equal(("Bob Stone", 2), (name, used));
            // A fragment inside a single name matches it: "lic" is only in "Alice".
            Assert.True(Filtering.ResolvePlayerName(names, new[] { "lic" }, out name, out _));
            Assert.Equal("Alice", name);
            // "bo" fits both "Bob Stone" and "Bobby", so the ambiguous match fails.
            Assert.False(Filtering.ResolvePlayerName(names, new[] { "bo" }, out _, out _));
            // 251 × 0.5 = 125.5 becomes 125. A negative input gives 0 rather than a debit.
            Assert.Equal(125L, Filtering.ComputeConvertedGold(251, 0.5f));
            Assert.Equal(0L, Filtering.ComputeConvertedGold(-5, 0.5f));
        }

        /// <summary>
        /// Pins the state machines the contract, rental and order jobs follow, along with the two
        /// date rules the sweeps use.
        /// </summary>
        [Fact]
        public void Filtering_allows_only_the_legal_contract_rental_and_order_transitions()
        {
            // Open must pass through FulfillClaimed before it can complete. A direct Open to
            // Completed is refused below.
            Assert.True(Filtering.IsLegalContractTransition("Open", "FulfillClaimed"));
            Assert.True(Filtering.IsLegalContractTransition("FulfillClaimed", "Completed"));
            Assert.True(Filtering.IsLegalContractTransition("Disputed", "Cancelled"));
            Assert.False(Filtering.IsLegalContractTransition("Open", "Completed"));
            Assert.False(Filtering.IsLegalContractTransition("Completed", "Disputed"));
            // Rentals can move between Active and Overdue in both directions, but Terminated is
            // final.
            Assert.True(Filtering.IsLegalRentalTransition("Active", "Overdue"));
            Assert.True(Filtering.IsLegalRentalTransition("Overdue", "Active"));
            Assert.False(Filtering.IsLegalRentalTransition("Terminated", "Active"));
            Assert.True(Filtering.IsLegalOrderTransition("Open", "Fulfilled"));
            Assert.False(Filtering.IsLegalOrderTransition("Fulfilled", "Cancelled"));
            // A transition to the same state counts as illegal.
            Assert.False(Filtering.IsLegalOrderTransition("Open", "Open"));
            var now = DateTime.UtcNow;
            // Only contracts still in play expire. A disputed contract past its expiry is not
            // expired, so a pending ruling is not cut short.
            Assert.True(Filtering.ContractIsExpired("Open", now.AddMinutes(-1), now));
            Assert.False(Filtering.ContractIsExpired("Disputed", now.AddMinutes(-1), now));
            // Rent counts as due when the due time equals now. A null due time is never due.
            Assert.True(Filtering.IsRentDue(now, now));
            Assert.False(Filtering.IsRentDue(null, now));
        }

        /// <summary>
        /// Runs the ledger write path in process against fresh JSON stores under a new game root.
        /// No server process is involved.
        /// </summary>
        [Fact]
        public void Ledger_write_path_applies_a_transaction_id_once_and_refuses_frozen_owners_and_negative_results()
        {
            // Points BepInEx paths at a new root, so the stores created next and the config file
            // read and write there rather than in another test's data.
            BepInEx.Paths.SetGameRoot(HostProcess.NewRoot("ledger"));
            var balances = new JsonPersistentStore<CurrencyBalanceRecord>("Economy", null);
            // The stores and the starting-balance setting must be in place before the first
            // TryApplyDelta, which reads them through EconomyStores and EconomyPlugin.
            SetStore(nameof(EconomyStores.Balances), balances);
            SetStore(nameof(EconomyStores.Transactions), new JsonPersistentStore<CurrencyTransactionRecord>("Economy", null));
            // A starting balance of 10 for owners with no balance record: the first deposit of 40
            // then gives 10 + 40 = 50.
            EconomyPlugin.StartingGoldBalance = new ConfigFile(Path.Combine(BepInEx.Paths.ConfigPath, "economy-test.cfg"), false)
                .Bind("Economy", "StartingGoldBalance", 10L, "");

            Assert.True(EconomyService.TryApplyDelta("guild_g1", 40, "deposit", "tx-1", out long balance, out _));
            Assert.Equal(50L, balance);
            // The same transaction id applied a second time changes nothing and still succeeds,
            // returning the balance of 50.
            Assert.True(EconomyService.TryApplyDelta("guild_g1", 40, "deposit", "tx-1", out balance, out _));
            Assert.Equal(50L, balance);
            Assert.Equal(50L, EconomyService.GetBalance("guild_g1"));
            // Rebuilding from the transactions gives the same 50 as the stored balance.
            Assert.Equal(50L, EconomyService.RepairBalance("guild_g1"));
            // Withdrawing 51 from 50 would leave -1, so it is refused.
            Assert.False(EconomyService.TryApplyDelta("guild_g1", -51, "withdraw", "tx-2", out _, out string error));
            Assert.Equal("Insufficient funds.", error);
            // An empty transaction id is refused before any amount is checked.
            Assert.False(EconomyService.TryApplyDelta("guild_g1", -5, "withdraw", "", out _, out error));
            Assert.Equal("Missing transaction id.", error);
            // Saves a frozen balance directly into the store, so the next delta on this owner must
            // be refused as frozen.
            balances.Save("guild_g2", new CurrencyBalanceRecord { SchemaVersion = 1, OwnerIdValue = "guild_g2", Balance = 5, Frozen = true });
            Assert.False(EconomyService.TryApplyDelta("guild_g2", 1, "deposit", "tx-3", out _, out error));
            Assert.Equal("Currency is frozen.", error);
        }

        /// <summary>
        /// Replaces a public static store property on EconomyStores by name, so the service under
        /// test reads and writes the stores built here.
        /// </summary>
        private static void SetStore(string name, object store)
        {
            typeof(EconomyStores).GetProperty(name, BindingFlags.Public | BindingFlags.Static).SetValue(null, store);
        }
    }

    /// <summary>The stall job: a placed marker registers its stall, and taking the piece down deregisters it.</summary>
    public class EconomyStallTests
    {
        /// <summary>
        /// Checks the shop content first: the pieces and the recipe taught on join, and the Shop
        /// Hammer item set up by copying Hammer, whose name stays a localisation key. Then a stall
        /// is placed, registered, edited and removed, and a second stall is taken down with its
        /// piece.
        /// </summary>
        [Fact]
        public void Shop_content_is_registered_and_taught_and_a_placed_stall_is_edited_listed_removed_and_taken_down_with_its_piece()
        {
            using var server = EconomyTests.Server();
            using var alice = server.Client("Alice", EconomyTests.AliceId);
            using var bob = server.Client("Bob", EconomyTests.BobId);
            alice.WaitFor(@"\[Game\] Alice learnt the piece Market Stall");
            alice.WaitFor(@"\[Game\] Alice learnt the piece Treasury Chest");
            alice.WaitFor(@"\[Game\] Alice learnt the recipe NorvetecShopTool_Recipe");
            alice.Send("!value NorvetecShopTool ItemDrop.m_itemData.m_shared.m_name");
            alice.WaitFor(@"\[Host\] NorvetecShopTool .* = Shop Hammer");
            alice.Send("!value Hammer ItemDrop.m_itemData.m_shared.m_name");
            alice.WaitFor(@"\[Host\] Hammer .* = \$item_hammer");
            alice.Send("!value NorvetecShopTool_Recipe m_craftingStation");
            alice.WaitFor(@"= piece_workbench");

            // The marker is placed at the default distance. The registered stall's position ends
            // in 2.00 on the z axis.
            alice.Send("!place NorvetecMarketStallMarker");
            server.WaitFor(@"\[Economy\] Stall registered: \w+ at \(0\.00, 0\.00, 2\.00\)");
            // A marker placed 3 away lies inside the first stall's claim. It is refused and marked
            // handled, so it is logged once and not tried again.
            alice.Send("!place NorvetecMarketStallMarker 3");
            server.WaitFor(@"Stall at \(0\.00, 0\.00, 3\.00\) could not be registered: That area overlaps an existing MarketStall claim\. Marking it handled");
            alice.Send("/market edit name Alice Goods");
            alice.WaitFor(@"Listing updated\.");
            // Gold on a listing must be a non-negative whole number, so -5 is refused and the
            // listing is left as it was.
            alice.Send("/market edit gold -5");
            alice.WaitFor(@"Failed: Gold amount must be a non-negative whole number\.");
            alice.Send("/market edit offers wood and stone");
            alice.WaitFor(@"Listing updated\.");
            alice.Send("/market list goods");
            alice.WaitFor(@"\[Chat\] Alice Goods - offers: wood and stone");
            // A GuildOnly listing is hidden from Bob, who is not in Alice's guild, so his list
            // comes back empty.
            alice.Send("/market edit visibility GuildOnly");
            alice.WaitFor(@"Listing updated\.");
            bob.Send("/market list");
            bob.WaitFor(@"No market listings found\.");
            alice.Send("/market remove");
            alice.WaitFor(@"Listing removed\.");
            alice.Send("/market list");
            alice.WaitFor(@"No market listings found\.");

            // Moving 20 away keeps the next stall clear of the first stall's claim.
            alice.Send("!move 20 0");
            alice.Send("!place NorvetecMarketStallMarker");
            // The listing id is taken from the server log line and then expected in the removal
            // line once the piece is removed.
            string line = server.WaitFor(@"\[Economy\] Stall registered: \w+ at \(20\.00");
            string listing = System.Text.RegularExpressions.Regex.Match(line, @"registered: (\w+)").Groups[1].Value;
            alice.Send("!remove NorvetecMarketStallMarker");
            server.WaitFor(@"Stall removed: " + listing);
            // Across the whole run only the overlapping marker failed to register, and it failed
            // only once.
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(server.Output, @"could not be registered"));
        }
    }

    /// <summary>Properties and rent: the rent sweep runs as the server starts, so time passes for the stored agreements between two runs.</summary>
    public class EconomyPropertyTests
    {
        /// <summary>
        /// Runs the server twice on the same root. The first run registers and sells a property and
        /// sets up three rentals. The dates are then moved back, and the second run's sweep at
        /// startup collects, marks overdue, or evicts.
        /// </summary>
        [Fact]
        public void Properties_are_registered_sold_with_their_pieces_and_rented_and_the_sweep_collects_marks_overdue_and_evicts()
        {
            string root = HostProcess.NewRoot("server"), aliceRoot = HostProcess.NewRoot("Alice"), bobRoot = HostProcess.NewRoot("Bob");
            // Maps each rent amount ("10", "1000", "999") to its agreement id, so the dates can be
            // moved after the first server has closed.
            var agreements = new Dictionary<string, string>();
            using (var server = EconomyTests.Server(root))
            using (var alice = server.Client("Alice", EconomyTests.AliceId, aliceRoot))
            using (var bob = server.Client("Bob", EconomyTests.BobId, bobRoot))
            {
                server.WaitFor(@"\[Access\] CONNECTED 'Bob'");
                alice.Send("/economy grant Bob 100 seed");
                alice.WaitFor(@"Bob's new balance: 100");
                // Register a claim of radius 8 at the current spot. Placing a floor inside it
                // gives the sale one piece to rewrite.
                alice.Send("/property register 8");
                string sold = EconomyTests.Id(alice.WaitFor(@"Property \w{8} registered \(radius 8m\)"), "Property");
                alice.Send("!place wood_floor");
                alice.WaitFor(@"\[Host\] Placed wood_floor");
                // A second claim at the same spot overlaps the first and is refused.
                alice.Send("/property register 8");
                alice.WaitFor(@"\[Chat\] <color=#FF0000>That area overlaps an existing RentalProperty claim\.");
                // A price of 0 is refused. Bob then declines an offer at 25, and a new offer at 20
                // is accepted, so his balance goes from 100 to 80.
                alice.Send("/property sell " + sold + " Bob 0");
                alice.WaitFor(@"Price must be a positive whole number\.");
                alice.Send("/property sell " + sold + " Bob 25");
                bob.Send("/property decline " + EconomyTests.Id(bob.WaitFor(@"for 25 gold\. /property accept \w{8}"), "accept"));
                bob.WaitFor(@"\[Chat\] <color=#00FF00>Declined\.");
                alice.Send("/property sell " + sold + " Bob 20");
                string sale = bob.WaitFor(@"offers to sell you property " + sold + @" for 20 gold\. /property accept \w{8}");
                bob.Send("/property accept " + EconomyTests.Id(sale, "accept"));
                bob.WaitFor(@"Bought property " + sold + @" for 20 gold\.");
                // On sale, the one floor piece in the claim gets Bob as its shown owner and its
                // access owner.
                server.WaitFor(@"ownership rewrite for " + EconomyTests.BobId + @": 1 piece\(s\) in claim, 1 display-rewritten, 1 access-rewritten");
                bob.Send("/property list");
                bob.WaitFor(@"\[" + sold + @"\] radius 8m - vacant");

                // Each rental sits on its own property, 30 m apart. Rent 10 will be collected,
                // 1000 will go overdue, and 999 will be evicted.
                foreach (var (x, rent) in new[] { (30, "10"), (60, "1000"), (90, "999") })
                {
                    alice.Send("!move " + x + " 0");
                    // Gives the move time to land before the new claim is registered at that spot.
                    System.Threading.Thread.Sleep(300);
                    alice.Send("/property register 8");
                    string property = EconomyTests.Id(alice.WaitFor(@"Property \w{8} registered"), "Property");
                    if (x == 30)
                    {
                        // Rent is capped at 10000 and the period must be 1 to 90 days, so both
                        // offers are refused before the real offer.
                        alice.Send("/property rent offer " + property + " Bob 20000 1");
                        alice.WaitFor(@"Rent must be a positive whole number, at most 10000\.");
                        alice.Send("/property rent offer " + property + " Bob 10 0");
                        alice.WaitFor(@"Period days must be between 1 and 90\.");
                    }
                    alice.Send("/property rent offer " + property + " Bob " + rent + " 1");
                    alice.WaitFor(@"Offered Bob a rental on property " + property);
                    bob.Send("/property pending");
                    string offer = bob.WaitFor(@"\] RentalOffer from Alice .*/property accept \w{8}");
                    bob.Send("/property accept " + EconomyTests.Id(offer, "accept"));
                    bob.WaitFor(@"Renting property " + property + " \\(" + rent + " gold / 1d\\)");
                }
                bob.Send("/property list");
                for (int i = 0; i < 3; i++)
                {
                    string line = bob.WaitFor(@"\[\w{8}\] property \w{8} - Active - \d+ gold/period");
                    agreements[System.Text.RegularExpressions.Regex.Match(line, @"(\d+) gold/period").Groups[1].Value] = line.Substring(line.IndexOf('[', 7) + 1, 8);
                }
                // Paying before the due time is refused. The due time is then moved an hour back
                // and the payment of 10 goes through, leaving Bob 70.
                bob.Send("/property rent pay " + agreements["10"]);
                bob.WaitFor(@"Not due yet - next due");
                EconomyTests.SetStoredDate(root, "RentalAgreementRecord", agreements["10"], "NextDueAtUtc", DateTime.UtcNow.AddHours(-1));
                bob.Send("/property rent pay " + agreements["10"]);
                alice.WaitFor(@"Bob paid rent \(10 gold\) on agreement " + agreements["10"]);
                bob.Send("/property rent status " + agreements["10"]);
                bob.WaitFor(@"=== Rental " + agreements["10"] + @" \[Active\] ===");
                alice.Send("/property rent status zzzzzzzz");
                alice.WaitFor(@"\[Chat\] <color=#FF0000>No such agreement\.");
            }

            // The first server has closed here, so the sweep at the next start sees these dates.
            // Rents 10 and 1000 are an hour due, and rent 999 is five days due.
            EconomyTests.SetStoredDate(root, "RentalAgreementRecord", agreements["10"], "NextDueAtUtc", DateTime.UtcNow.AddHours(-1));
            EconomyTests.SetStoredDate(root, "RentalAgreementRecord", agreements["1000"], "NextDueAtUtc", DateTime.UtcNow.AddHours(-1));
            EconomyTests.SetStoredDate(root, "RentalAgreementRecord", agreements["999"], "NextDueAtUtc", DateTime.UtcNow.AddDays(-5));
            using (var server = EconomyTests.Server(root))
            using (var bob = server.Client("Bob", EconomyTests.BobId, bobRoot))
            {
                bob.Send("/economy balance");
                // 60 = 100 - 20 for the sale - 10 paid by hand - 10 collected by the sweep. The
                // sweep cannot take 1000 from 60, so that rental only goes Overdue. The rental
                // five days due is Terminated.
                bob.WaitFor(@"You have 60 gold");
                bob.Send("/property rent status " + agreements["1000"]);
                bob.WaitFor(@"=== Rental " + agreements["1000"] + @" \[Overdue\] ===");
                bob.Send("/property rent status " + agreements["999"]);
                bob.WaitFor(@"=== Rental " + agreements["999"] + @" \[Terminated\] ===");
                // Ending an agreement works once. A second end finds it already Terminated.
                bob.Send("/property rent end " + agreements["10"]);
                bob.WaitFor(@"Rental agreement ended\.");
                bob.Send("/property rent end " + agreements["10"]);
                bob.WaitFor(@"This agreement is already Terminated\.");
            }
        }
    }

    /// <summary>Treasuries and their panel (the panel is printed with !ui and worked with !fill and !click).</summary>
    public class EconomyTreasuryTests
    {
        /// <summary>
        /// Limits the daily withdrawal to 50 through config before the server starts. Deposits turn
        /// Coins items into ledger gold and withdrawals turn gold back, with each refusal shown in
        /// chat or on the panel.
        /// </summary>
        [Fact]
        public void A_placed_treasury_opens_its_panel_and_deposits_and_withdraws_coins_within_the_limits()
        {
            string root = HostProcess.NewRoot("server");
            HostProcess.SetConfig(root, "com.norvetec.economy", "Economy", "MaxTreasuryWithdrawalPerDay", "50");
            using var server = EconomyTests.Server(root);
            using var alice = server.Client("Alice", EconomyTests.AliceId);
            using var bob = server.Client("Bob", EconomyTests.BobId);
            alice.Send("!give Coins 300");
            alice.Send("!place NorvetecTreasury");
            // A treasury placed outside any guild hall belongs to the placing player, so its
            // balance is Alice's own ledger balance.
            server.WaitFor(@"Treasury registered: \w+ \(Player " + EconomyTests.AliceId + @"\)");
            Open(alice);
            alice.WaitFor(@"\[UI\] text: Treasury$");
            Shows(alice, @"\[UI\] text: 0 gold");
            alice.WaitFor(@"\[UI\] field 1: '' \(amount\)");
            alice.WaitFor(@"\[UI\] button \d+: Deposit");
            alice.WaitFor(@"\[UI\] button \d+: Withdraw");
            alice.WaitFor(@"\[UI\] button \d+: Close");

            // Field 1 is the amount field. Depositing 100 takes 100 of the 300 coins, leaving 200
            // items and 100 gold.
            alice.Send("!fill 1 100");
            alice.Send("!click Deposit");
            alice.WaitFor(@"\[Chat\] .*Deposited 100 gold\.");
            Shows(alice, @"\[UI\] text: 100 gold");
            alice.WaitFor(@"\[UI\] text: Deposited 100 gold\.");
            alice.Send("!inventory");
            alice.WaitFor(@"\[Host\] item \$item_coins x200");
            // 6000 is above the per-action limit of 5000, so nothing moves.
            alice.Send("!fill 1 6000");
            alice.Send("!click Deposit");
            alice.WaitFor(@"Amount exceeds the per-action limit \(5000\)\.");
            alice.Send("!fill 1 40");
            alice.Send("!click Withdraw");
            alice.WaitFor(@"\[Chat\] .*Withdrew 40 gold\.");
            Shows(alice, @"\[UI\] text: 60 gold");
            // 40 has already been withdrawn today, and 40 + 20 = 60 goes over the limit of 50, so
            // this is refused.
            alice.Send("!fill 1 20");
            alice.Send("!click Withdraw");
            alice.WaitFor(@"daily withdrawal limit \(50; 40 already withdrawn today\)");
            alice.Send("!fill 1 0");
            alice.Send("!click Deposit");
            Shows(alice, @"\[UI\] text: Enter a positive amount\.");
            alice.Send("!inventory");
            // 300 - 100 + 40 = 240 coins, which matches 60 gold in the ledger.
            alice.WaitFor(@"\[Host\] item \$item_coins x240");
            alice.Send("/economy balance");
            alice.WaitFor(@"You have 60 gold");
            // Close shuts the panel, so Deposit is no longer a button that can be clicked.
            alice.Send("!click Close");
            alice.Send("!click Deposit");
            alice.WaitFor(@"No open button 'Deposit'");
            Open(alice);
            // Escape also closes the panel. The pause lets it close before the check.
            alice.Send("!press Escape");
            System.Threading.Thread.Sleep(300);
            alice.Send("!click Close");
            alice.WaitFor(@"No open button 'Close'");

            // Bob moves to the treasury's spot to be in reach, but the panel refuses him because
            // it is not his.
            bob.Send("!move 0 0");
            Open(bob);
            Shows(bob, @"\[UI\] text: This is not your Treasury\.");
        }

        /// <summary>
        /// A treasury placed in a registered guild hall belongs to the guild. Deposits go to the
        /// guild's balance, not Alice's, and non-members are refused.
        /// </summary>
        [Fact]
        public void A_treasury_inside_a_guild_hall_is_the_guilds_and_lets_only_members_in()
        {
            using var server = EconomyTests.Server();
            using var alice = server.Client("Alice", EconomyTests.AliceId);
            using var bob = server.Client("Bob", EconomyTests.BobId);
            alice.Send("/guild create Vikings VIK");
            alice.WaitFor(@"Guild \[VIK\] created\.");
            // Five walls at distances 2 to 6 give the hall enough guild-built pieces to register.
            for (int d = 2; d <= 6; d++)
            {
                alice.Send("!place wood_wall " + d);
                alice.WaitFor(@"\[Host\] Placed wood_wall");
            }
            // The walls may not be counted yet when the first request arrives, so registration is
            // retried every 300 ms, up to 30 tries.
            for (int i = 0; ; i++)
            {
                alice.Send("/guild hall register 20");
                if (alice.WaitFor(@"Guild hall registered\.|Only \d guild-built piece").Contains("registered")) break;
                Assert.True(i < 29, "/guild hall register never counted the walls:\n" + alice.Output);
                System.Threading.Thread.Sleep(300);
            }
            alice.Send("!give Coins 50");
            alice.Send("!place NorvetecTreasury 1");
            server.WaitFor(@"Treasury registered: \w+ \(Guild \w+\)");
            Open(alice);
            Shows(alice, @"\[UI\] text: 0 gold");
            alice.Send("!fill 1 30");
            alice.Send("!click Deposit");
            alice.WaitFor(@"\[Chat\] .*Deposited 30 gold\.");
            Shows(alice, @"\[UI\] text: 30 gold");
            alice.Send("/economy balance");
            // The 30 gold went to the guild, so Alice's own balance stays at 0.
            alice.WaitFor(@"You have 0 gold");
            bob.Send("!move 0 0");
            Open(bob);
            Shows(bob, @"\[UI\] text: Not a member of this guild\.");
        }

        /// <summary>Uses the treasury in reach (its hover text says it is registered) and prints the panel.</summary>
        private static void Open(HostProcess player)
        {
            // Interacts until the hover text shows a registered treasury. The TimeoutException
            // filter holds only while i < 10, so the eleventh failure propagates and fails the
            // test.
            for (int i = 0; ; i++)
            {
                player.Send("!interact");
                try { player.WaitFor(@"\[Host\] Hover: Treasury \| \[Interact\] Open", 1000); break; }
                catch (TimeoutException) when (i < 10) { }
            }
            // Prints the open canvases once the interaction has opened the treasury panel.
            player.Send("!ui");
            player.WaitFor(@"\[UI\] canvas NorvetecTreasuryCanvas");
        }

        /// <summary>Prints the open panels until a line matches (the panel fills in as replies arrive).</summary>
        private static void Shows(HostProcess player, string pattern)
        {
            // Reprints the panels until the pattern shows up. As in Open, the eleventh timeout
            // propagates and fails the test.
            for (int i = 0; ; i++)
            {
                player.Send("!ui");
                try { player.WaitFor(pattern, 1000); return; }
                catch (TimeoutException) when (i < 10) { }
            }
        }
    }
}
