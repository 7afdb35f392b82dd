/*
 * Gold-ledger and messaging helpers: client commands pack their arguments into byte payloads and
 * send them to the server, server handlers reply to the sender's connected peer, and clients print
 * the replies in chat. Every ledger change goes through TryApplyDelta. It logs a transaction keyed
 * by a caller-supplied ID before it updates the owner's balance row, so re-delivered requests are
 * applied once and RepairBalance can rebuild a balance from that log. Ban and unban events freeze
 * or unfreeze a player's balance, and a ban also cancels that player's open contracts. Hacksilver
 * conversion events credit gold through the same ledger path. RegisterHandlers has to run before
 * any of these messages or events can be handled.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Norvetec.Core;
using Norvetec.Core.Chat;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;
using Norvetec.Core.Networking;
using Norvetec.Economy.Data;
using UnityEngine;

namespace Norvetec.Economy
{
    public static partial class EconomyService
    {
        /// <summary>
        /// Takes the contract id from the third token. For tokens "/contract accept abc" it sends
        /// "abc". With no id and allowBare false, it prints the usage text (when one is given) and
        /// sends nothing. With allowBare true, an empty id is sent as-is.
        /// </summary>
        private static void HandleContractIdOnly(string[] args, string messageType, string usage, bool allowBare = false)
        {
            string id = args.Length >= 3 ? args[2] : string.Empty;
            if (string.IsNullOrEmpty(id) && !allowBare)
            {
                if (!string.IsNullOrEmpty(usage)) Print(usage);
                return;
            }
            SendToServer(messageType, EncodeSingleString(id), null);
        }

        /// <summary>
        /// The id and every token from the fourth on are joined with single spaces into one string,
        /// so the server must split off the id at the first space. For example, "/contract dispute
        /// 7f3 late delivery" sends "7f3 late delivery".
        /// </summary>
        private static void HandleContractDispute(string[] args)
        {
            if (args.Length < 4) { Print("Usage: /contract dispute <id> <reason>."); return; }
            SendToServer("DisputeContract", EncodeSingleString(args[2] + " " + string.Join(" ", System.Linq.Enumerable.Skip(args, 3))), null);
        }

        /// <summary>
        /// Needs at least five tokens, so the note always has at least one word. The id, the
        /// verdict and the note are packed into one space-separated string in that order, and the
        /// server has to parse them back in the same order.
        /// </summary>
        private static void HandleContractRule(string[] args)
        {
            if (args.Length < 5) { Print("Usage: /contract rule <id> <complete|cancel> <note>."); return; }
            SendToServer("RuleContract", EncodeSingleString(args[2] + " " + args[3] + " " + string.Join(" ", System.Linq.Enumerable.Skip(args, 4))), null);
        }

        /// <summary>
        /// Can be null before the plugin has set its logger, which is why every log call below
        /// checks it first.
        /// </summary>
        internal static ManualLogSource Log => EconomyPlugin.Log;

        /// <summary>
        /// Each call wires up the message handlers and event subscriptions for one feature area.
        /// Incoming economy messages are only dispatched once this has run.
        /// </summary>
        public static void RegisterHandlers()
        {
            RegisterMarketHandlers();
            RegisterOrderHandlers();
            RegisterContractHandlers();
            RegisterCurrencyHandlers();
            RegisterLandlordHandlers();
            RegisterTreasuryHandlers();
        }

        /// <summary>
        /// False when there is no network instance at all. Server-side handlers return early on
        /// this check, so clients ignore request messages.
        /// </summary>
        internal static bool IsServerAuthority()
        {
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        /// <summary>
        /// Scans the connected peers and returns the uid of the first one whose identity matches.
        /// It returns 0 when nobody matches or the scan throws, for example when ZNet.instance is
        /// null. ReplyResult and PushNotice treat 0 as "not connected".
        /// </summary>
        internal static long FindPeerForPlayer(StablePlayerId id)
        {
            try
            {
                foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                {
                    if (Norvetec.Core.Identity.PeerIdentity.FromPeer(peer) == id) return peer.m_uid;
                }
            }
            catch (Exception) { }
            return 0L;
        }

        /// <summary>
        /// Reads the position from the networked object of the player's character. It returns false
        /// if the player is offline, has no spawned character, the object can't be found, or
        /// anything throws. Only the first matching peer is checked.
        /// </summary>
        internal static bool TryGetPosition(StablePlayerId id, out Vector3 position)
        {
            position = default(Vector3);
            try
            {
                foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                {
                    if (Norvetec.Core.Identity.PeerIdentity.FromPeer(peer) != id) continue;
                    if (peer.m_characterID.IsNone()) return false;
                    ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                    if (zdo == null) return false;
                    position = zdo.GetPosition();
                    return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// The local player's own <see cref="StablePlayerId"/>, taken from the first
        /// ZNet peer on a client.
        /// </summary>
        internal static StablePlayerId ResolveLocalIdentity()
        {
            try
            {
                // Callers treat the default id as invalid. SendToServer then refuses to send, so
                // command handlers never send an envelope without a sender.
                if (ZNet.instance == null) return default(StablePlayerId);
                // On a server, the first peer is a remote client rather than the host itself,
                // so don't guess there.
                if (ZNet.instance.IsServer())
                {
                    if (Log != null) Log.LogWarning("[Economy] Host self-identity for /market or /order commands is not implemented yet.");
                    return default(StablePlayerId);
                }
                // On a client, the identity is derived from the first peer in the list. An empty
                // or null list gives the default id.
                List<ZNetPeer> peers = ZNet.instance.GetPeers();
                if (peers == null || peers.Count == 0) return default(StablePlayerId);
                return Norvetec.Core.Identity.PeerIdentity.FromPeer(peers[0]);
            }
            catch (Exception) { return default(StablePlayerId); }
        }

        internal static void SendToServer(string messageType, byte[] payload, string pendingMessage = null)
        {
            // Identity is resolved before the envelope is built, so a player whose id isn't known
            // yet gets a chat hint and nothing goes out.
            StablePlayerId sender = ResolveLocalIdentity();
            if (!sender.IsValid)
            {
                Print("Could not resolve your own identity yet - try again in a moment.");
                return;
            }
            MessageEnvelope envelope = new MessageEnvelope
            {
                ProtocolVersion = 1,
                Category = "Economy",
                MessageType = messageType,
                SenderId = sender,
                SequenceNumber = 0UL,
                PayloadBytes = payload
            };
            // The pending message is only printed once the transport has accepted the envelope, so
            // "request sent" text never appears for a send that failed. A null or empty pending
            // message prints nothing.
            if (!NorvetecCore.Transport.SendToServer(envelope))
            {
                Print("Could not reach the server right now.");
                return;
            }
            if (!string.IsNullOrEmpty(pendingMessage)) Print(pendingMessage);
        }

        /// <summary>
        /// Server-side reply path. It packs ok, reason and extra with EncodeSimpleResult and sends
        /// them to the recipient's current peer. If the recipient has disconnected, the reply is
        /// logged and dropped, with no retry.
        /// </summary>
        internal static void ReplyResult(StablePlayerId to, string messageType, bool ok, string reason, string extra = null)
        {
            MessageEnvelope envelope = new MessageEnvelope
            {
                ProtocolVersion = 1,
                Category = "Economy",
                MessageType = messageType,
                SenderId = to,
                SequenceNumber = 0UL,
                PayloadBytes = EncodeSimpleResult(ok, reason, extra)
            };
            long peerUid = FindPeerForPlayer(to);
            if (peerUid == 0L)
            {
                if (Log != null) Log.LogWarning("[Economy] " + to.ToString() + " disconnected before a " + messageType + " reply could be sent.");
                return;
            }
            NorvetecCore.Transport.Send(peerUid, envelope);
        }

        /// <summary>
        /// Same envelope shape as ReplyResult, but the caller supplies the payload, and an offline
        /// recipient is skipped without logging.
        /// </summary>
        internal static void PushNotice(StablePlayerId to, string messageType, byte[] payload)
        {
            MessageEnvelope envelope = new MessageEnvelope
            {
                ProtocolVersion = 1,
                Category = "Economy",
                MessageType = messageType,
                SenderId = to,
                SequenceNumber = 0UL,
                PayloadBytes = payload
            };
            long peerUid = FindPeerForPlayer(to);
            if (peerUid == 0L) return;
            NorvetecCore.Transport.Send(peerUid, envelope);
        }

        internal static void HandleSimpleResultReply(MessageEnvelope envelope, string successMessage)
        {
            // A dedicated server has no local chat to print to, so replies that arrive there are
            // ignored.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;

            bool ok;
            string reason;
            string extra;
            if (!TryReadSimpleResult(envelope.PayloadBytes, out ok, out reason, out extra))
            {
                PrintError("Server reply was unreadable.");
                return;
            }
            // A non-empty reason is appended after one space. "Listed." with reason "3 left"
            // prints "Listed. 3 left" in green. A failure prints "Failed: " plus the reason in
            // red.
            if (ok) PrintOk(successMessage + (string.IsNullOrEmpty(reason) ? string.Empty : " " + reason));
            else PrintError("Failed: " + reason);
        }

        /// <summary>
        /// A null text prints as an empty line instead of being passed through as null. PrintOk and
        /// PrintError below do the same, adding a green or red body color.
        /// </summary>
        internal static void Print(string text)
        {
            ChatPrinter.Print(new ChatMessage
            {
                Body = text ?? string.Empty
            });
        }

        internal static void PrintOk(string text)
        {
            ChatPrinter.Print(new ChatMessage
            {
                Body = text ?? string.Empty,
                BodyColorHex = "#00FF00"
            });
        }

        internal static void PrintError(string text)
        {
            ChatPrinter.Print(new ChatMessage
            {
                Body = text ?? string.Empty,
                BodyColorHex = "#FF0000"
            });
        }

        /// <summary>
        /// Wire format is a bool, then reason, then extra, and TryReadSimpleResult reads them back
        /// in exactly this order. Nulls are written as empty strings, so after a round trip they
        /// come back as "" and not null.
        /// </summary>
        internal static byte[] EncodeSimpleResult(bool ok, string reason, string extra)
        {
            ZPackage package = new ZPackage();
            package.Write(ok);
            package.Write(reason ?? string.Empty);
            package.Write(extra ?? string.Empty);
            return package.GetArray();
        }

        internal static bool TryReadSimpleResult(byte[] bytes, out bool ok, out string reason, out string extra)
        {
            // The out values are set before the try block, so a failed read leaves ok false and
            // returns false instead of throwing.
            ok = false;
            reason = null;
            extra = null;
            try
            {
                // Null bytes are read as an empty buffer. Any read failure is caught and reported
                // as an unreadable payload.
                ZPackage package = new ZPackage(bytes ?? new byte[0]);
                ok = package.ReadBool();
                reason = package.ReadString();
                extra = package.ReadString();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Payload holding one string, used by commands whose whole argument is a single id or
        /// text. A null argument is sent as "".
        /// </summary>
        internal static byte[] EncodeSingleString(string s)
        {
            ZPackage package = new ZPackage();
            package.Write(s ?? string.Empty);
            return package.GetArray();
        }

        /// <summary>
        /// Server-side counterpart of EncodeSingleString. On failure, error is set to a message
        /// that can be shown to the player, and the parse exception is only logged.
        /// </summary>
        internal static bool TryReadSingleString(byte[] bytes, out string value, out string error)
        {
            value = null;
            error = null;
            try
            {
                ZPackage package = new ZPackage(bytes ?? new byte[0]);
                value = package.ReadString();
                return true;
            }
            catch (Exception ex)
            {
                error = "Malformed request.";
                if (Log != null) Log.LogWarning("[Economy] Payload parse failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Two strings in order a then b. TryReadTwoStrings must read them in the same order.
        /// </summary>
        internal static byte[] EncodeTwoStrings(string a, string b)
        {
            ZPackage package = new ZPackage();
            package.Write(a ?? string.Empty);
            package.Write(b ?? string.Empty);
            return package.GetArray();
        }

        /// <summary>
        /// Same failure handling as TryReadSingleString. Both outputs stay null when reading fails.
        /// </summary>
        internal static bool TryReadTwoStrings(byte[] bytes, out string a, out string b, out string error)
        {
            a = null;
            b = null;
            error = null;
            try
            {
                ZPackage package = new ZPackage(bytes ?? new byte[0]);
                a = package.ReadString();
                b = package.ReadString();
                return true;
            }
            catch (Exception ex)
            {
                error = "Malformed request.";
                if (Log != null) Log.LogWarning("[Economy] Payload parse failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Evaluated lazily: each record is loaded only as the caller enumerates, so a caller that
        /// stops early skips the remaining loads. Keys whose record loads as null are skipped, and
        /// store exceptions reach the caller.
        /// </summary>
        internal static IEnumerable<MarketListingRecord> AllListings()
        {
            IEnumerable<string> keys = EconomyStores.Listings.ListKeys(string.Empty);
            foreach (string key in keys)
            {
                MarketListingRecord record = EconomyStores.Listings.Load(key);
                if (record != null) yield return record;
            }
        }

        /// <summary>
        /// Same lazy, null-skipping scan as AllListings, over the wanted-order store.
        /// </summary>
        internal static IEnumerable<WantedOrderRecord> AllOrders()
        {
            IEnumerable<string> keys = EconomyStores.Orders.ListKeys(string.Empty);
            foreach (string key in keys)
            {
                WantedOrderRecord record = EconomyStores.Orders.Load(key);
                if (record != null) yield return record;
            }
        }

        internal static MarketListingRecord FindListingByLocationId(string locationId)
        {
            // A null or empty location id returns null without touching the store. Otherwise the
            // match is exact and case-sensitive, and scanning stops at the first hit in the order
            // the store lists its keys.
            if (string.IsNullOrEmpty(locationId)) return null;
            return System.Linq.Enumerable.FirstOrDefault(AllListings(),
                l => string.Equals(l.LocationId, locationId, StringComparison.Ordinal));
        }

        // =====================================================================
        // Currency ledger
        // =====================================================================

        internal static void RegisterCurrencyHandlers()
        {
            // Request types are handled on the server. The matching "Result" types and the
            // conversion notice arrive on clients, and the simple-reason replies share one
            // printer.
            NorvetecCore.Messages.RegisterHandler("Economy", "RequestBalance", OnRequestBalance);
            NorvetecCore.Messages.RegisterHandler("Economy", "RequestBalanceResult", OnCurrencyReasonResult);
            NorvetecCore.Messages.RegisterHandler("Economy", "RequestCurrencyHistory", OnRequestCurrencyHistory);
            NorvetecCore.Messages.RegisterHandler("Economy", "RequestCurrencyHistoryResult", OnRequestCurrencyHistoryResult);
            NorvetecCore.Messages.RegisterHandler("Economy", "AdminCurrencyCommand", OnAdminCurrencyCommand);
            NorvetecCore.Messages.RegisterHandler("Economy", "AdminCurrencyCommandResult", OnCurrencyReasonResult);
            NorvetecCore.Messages.RegisterHandler("Economy", "HacksilverConversionNotice", OnCurrencyReasonResult);

            // These events come from elsewhere in the process, not from the network. Each handler
            // checks server authority itself.
            NorvetecCore.Events.Subscribe<PlayerBannedEvent>(OnPlayerBannedForCurrency);
            NorvetecCore.Events.Subscribe<PlayerUnbannedEvent>(OnPlayerUnbannedForCurrency);
            NorvetecCore.Events.Subscribe<HacksilverConversionRequestedEvent>(OnHacksilverConversionRequested);
        }

        /// <summary>
        /// The single ledger write path. Keyed on a global transaction ID so a
        /// re-delivery is a no-op instead of a double-charge or double-refund.
        /// </summary>
        internal static bool TryApplyDelta(string ownerKey, long delta, string reason, string transactionId, out long newBalance, out string error)
        {
            newBalance = 0L;
            error = null;
            // Both the owner key and the transaction ID are required, because the ID is what makes
            // a repeated call harmless.
            if (string.IsNullOrEmpty(ownerKey)) { error = "Invalid ledger owner."; return false; }
            if (string.IsNullOrEmpty(transactionId)) { error = "Missing transaction id."; return false; }

            CurrencyTransactionRecord existing;
            try { existing = EconomyStores.Transactions.Load(transactionId); }
            catch (Exception ex)
            {
                if (Log != null) Log.LogError("[Economy] Could not read transaction " + transactionId + ": " + ex.Message);
                error = "Ledger read failed.";
                return false;
            }
            // A transaction ID that is already logged returns success with the balance stored at
            // that time. The delta and owner passed in are not compared, so whatever the first
            // call with this ID wrote is what counts.
            if (existing != null)
            {
                newBalance = existing.BalanceAfter;
                return true;
            }

            CurrencyBalanceRecord balance;
            try { balance = EconomyStores.Balances.Load(ownerKey); }
            catch (Exception ex)
            {
                if (Log != null) Log.LogError("[Economy] Could not read balance for " + ownerKey + ": " + ex.Message);
                error = "Ledger read failed.";
                return false;
            }
            // An owner with no balance row starts from the configured starting gold. With a
            // starting gold of 100 and a delta of -30, the candidate is 70 if Filtering accepts
            // it. The row is only saved once the transaction has been logged.
            if (balance == null)
            {
                balance = new CurrencyBalanceRecord
                {
                    SchemaVersion = 1,
                    OwnerIdValue = ownerKey,
                    Balance = EconomyPlugin.StartingGoldBalance.Value,
                    Frozen = false
                };
            }

            long candidate;
            // Filtering decides whether the delta is allowed given the current balance and the
            // frozen flag, and supplies both the new balance and the error text.
            if (!Filtering.TryComputeNewBalance(balance.Balance, delta, balance.Frozen, out candidate, out error))
                return false;

            CurrencyTransactionRecord tx = new CurrencyTransactionRecord
            {
                SchemaVersion = 1,
                TransactionId = transactionId,
                PlayerIdValue = ownerKey,
                Delta = delta,
                BalanceAfter = candidate,
                Reason = reason ?? string.Empty,
                AtUtc = DateTime.UtcNow
            };
            // The log entry is written before the balance row. If the balance save fails, the log
            // still holds the delta and RepairBalance can rebuild from it. A retry with the same
            // ID then takes the early-return path above and does not touch the balance row, so
            // only a repair brings it up to date.
            try { EconomyStores.Transactions.Save(transactionId, tx); }
            catch (Exception ex)
            {
                if (Log != null) Log.LogError("[Economy] Failed to save transaction " + transactionId + ": " + ex.Message);
                error = "Ledger write failed.";
                return false;
            }

            balance.Balance = candidate;
            balance.LastTransactionId = transactionId;
            try { EconomyStores.Balances.Save(ownerKey, balance); }
            catch (Exception ex)
            {
                // Transaction already logged - /economy repair-balance rebuilds
                // this from the full log if this write is ever lost.
                if (Log != null) Log.LogError("[Economy] Transaction " + transactionId + " logged but the balance write failed for " + ownerKey + ": " + ex.Message + " - run /economy repair-balance for this player.");
                error = "Ledger write failed - your balance may be stale until an admin repairs it.";
                // Even on this failure, newBalance reports the logged value, so callers can show
                // what the balance should be.
                newBalance = candidate;
                return false;
            }
            // From here on, both the log and the balance row hold the new value.
            newBalance = candidate;

            // Treasury owners are keyed by a guild id, not a player id, so there's no
            // player to publish a balance change for.
            if (!GuildTreasuryOwnerKey.IsGuildKey(ownerKey))
            {
                // An owner key that doesn't parse back into a valid player id publishes no balance
                // event.
                StablePlayerId playerId = StablePlayerId.FromPersistedString(ownerKey);
                if (playerId.IsValid)
                {
                    NorvetecCore.Events.Publish(new CurrencyBalanceChangedEvent("Economy", playerId, delta, candidate, reason));
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the player's persisted value as the ledger owner key. An invalid player fails
        /// before any store is read.
        /// </summary>
        internal static bool TryApplyDelta(StablePlayerId player, long delta, string reason, string transactionId, out long newBalance, out string error)
        {
            newBalance = 0L;
            if (!player.IsValid) { error = "Invalid player."; return false; }
            return TryApplyDelta(player.Value, delta, reason, transactionId, out newBalance, out error);
        }

        /// <summary>Current gold from the balance record, or the starting balance if there is none yet.</summary>
        internal static long GetBalance(string ownerKey)
        {
            // An empty key or a store read error gives 0. A key with no row gives the starting
            // gold, which matches what TryApplyDelta would start from.
            if (string.IsNullOrEmpty(ownerKey)) return 0L;
            try
            {
                CurrencyBalanceRecord record = EconomyStores.Balances.Load(ownerKey);
                return record != null ? record.Balance : EconomyPlugin.StartingGoldBalance.Value;
            }
            catch (Exception) { return 0L; }
        }

        internal static long GetBalance(StablePlayerId player)
        {
            if (!player.IsValid) return 0L;
            return GetBalance(player.Value);
        }

        /// <summary>
        /// Authoritative check whether a player's currency is frozen.
        /// </summary>
        internal static bool IsFrozen(StablePlayerId player)
        {
            // An invalid player, a missing row or a read error all count as not frozen.
            if (!player.IsValid) return false;
            try
            {
                CurrencyBalanceRecord record = EconomyStores.Balances.Load(player.Value);
                return record != null && record.Frozen;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Sets or clears the frozen flag on a player's balance record.
        /// </summary>
        internal static void SetFrozen(StablePlayerId player, bool frozen)
        {
            // Unfreezing a player who has no row does nothing. Freezing one creates a row with the
            // starting gold, so the flag is stored before any transaction exists. Nothing is
            // written when the flag already has the requested value, and store errors are logged,
            // not thrown.
            if (!player.IsValid) return;
            try
            {
                CurrencyBalanceRecord record = EconomyStores.Balances.Load(player.Value);
                if (record == null)
                {
                    if (!frozen) return;
                    record = new CurrencyBalanceRecord { SchemaVersion = 1, OwnerIdValue = player.Value, Balance = EconomyPlugin.StartingGoldBalance.Value };
                }
                if (record.Frozen == frozen) return;
                record.Frozen = frozen;
                EconomyStores.Balances.Save(player.Value, record);
                if (Log != null) Log.LogInfo("[Economy] " + (frozen ? "FROZE" : "UNFROZE") + " currency for " + player.ToString() + ".");
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogError("[Economy] Failed to " + (frozen ? "freeze" : "unfreeze") + " " + player.ToString() + ": " + ex.Message);
            }
        }

        /// <summary>
        /// If the balance record diverges for any reason, rebuild it from the
        /// transaction log.
        /// </summary>
        internal static long? RepairBalance(string ownerKey)
        {
            // The rebuild starts from the configured starting gold, as the ledger did, and sums
            // every logged delta for this owner. For example, a start of 10 with deltas of +50 and
            // -20 gives 40. The scan reads the whole transaction store, so its cost grows with the
            // total log size, not with this owner's entries.
            long rebuilt = EconomyPlugin.StartingGoldBalance.Value;
            try
            {
                IEnumerable<string> keys = EconomyStores.Transactions.ListKeys(string.Empty);
                foreach (string key in keys)
                {
                    CurrencyTransactionRecord tx = EconomyStores.Transactions.Load(key);
                    if (tx == null) continue;
                    // Matching is exact and case-sensitive on the owner key, so guild and player
                    // keys are kept apart.
                    if (!string.Equals(tx.PlayerIdValue, ownerKey, StringComparison.Ordinal)) continue;
                    rebuilt += tx.Delta;
                }
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogError("[Economy] repair-balance scan failed for " + ownerKey + ": " + ex.Message);
                // A partial sum is not saved over the balance; null reports the failure.
                return null;
            }

            try
            {
                // The existing row is reused, so only Balance changes. Frozen and
                // LastTransactionId keep their stored values, and a missing row is created
                // unfrozen.
                CurrencyBalanceRecord record = EconomyStores.Balances.Load(ownerKey) ?? new CurrencyBalanceRecord { SchemaVersion = 1, OwnerIdValue = ownerKey };
                record.Balance = rebuilt;
                EconomyStores.Balances.Save(ownerKey, record);
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogError("[Economy] repair-balance save failed for " + ownerKey + ": " + ex.Message);
                return null;
            }
            return rebuilt;
        }

        internal static long? RepairBalance(StablePlayerId player)
        {
            // An invalid player yields 0 without reading or writing any store.
            if (!player.IsValid) return 0L;
            return RepairBalance(player.Value);
        }

        private static void OnPlayerBannedForCurrency(PlayerBannedEvent evt)
        {
            // Runs on the server only. A null event or an invalid player id is ignored.
            if (!IsServerAuthority() || evt == null || !evt.PlayerId.IsValid) return;

            // Freeze the ledger row whether or not this banned account currently
            // has anything escrowed.
            SetFrozen(evt.PlayerId, true);

            // Only contracts where the banned player is a party and the status is Open or
            // FulfillClaimed are cancelled, compared case-sensitively. The matches are copied into
            // a list before any save, so the filter finishes before the contract store is
            // modified.
            List<ContractRecord> open = new List<ContractRecord>(System.Linq.Enumerable.Where(AllContracts(),
                c => IsParty(c, evt.PlayerId) && (string.Equals(c.Status, "Open", StringComparison.Ordinal)
                                               || string.Equals(c.Status, "FulfillClaimed", StringComparison.Ordinal))));
            foreach (ContractRecord contract in open)
            {
                // The previous status is kept so the history note records what the cancellation
                // interrupted.
                string priorStatus = contract.Status;
                contract.Status = "Cancelled";
                AppendHistory(contract, "Cancelled", default(StablePlayerId), "System: party banned (was " + priorStatus + ").");
                try { EconomyStores.Contracts.Save(contract.ContractId, contract); }
                catch (Exception ex)
                {
                    if (Log != null) Log.LogError("[Economy] Failed to auto-cancel contract " + contract.ContractId + " on ban: " + ex.Message);
                    // If the save fails, the cancellation event and the notice to the other party
                    // are skipped for this contract, and the loop goes on to the next one.
                    continue;
                }
                NorvetecCore.Events.Publish(new ContractCancelledEvent("Economy", contract.ContractId));

                StablePlayerId other = OtherParty(contract, evt.PlayerId);
                // The other party is told the contract was cancelled because of the ban.
                NotifyParty(other.Value, "Contract " + ShortId(contract.ContractId) + " was cancelled - the other party was banned.");
            }
        }

        private static void OnPlayerUnbannedForCurrency(PlayerUnbannedEvent evt)
        {
            if (!IsServerAuthority() || evt == null || !evt.PlayerId.IsValid) return;
            // Unbanning only clears the freeze. Contracts cancelled at ban time stay cancelled.
            SetFrozen(evt.PlayerId, false);
        }

        /// <summary>
        /// Credits gold for hacksilver that has already been spent in Discord; nothing
        /// below touches the Discord side.
        /// </summary>
        private static void OnHacksilverConversionRequested(HacksilverConversionRequestedEvent evt)
        {
            if (!IsServerAuthority() || evt == null || !evt.PlayerId.IsValid) return;

            // When conversion is disabled, the request is dropped with a warning that points to a
            // manual grant, because the hacksilver has already been spent on the other side.
            if (!EconomyPlugin.EnableHacksilverConversion.Value)
            {
                if (Log != null) Log.LogWarning("[Economy] Hacksilver conversion disabled - dropping request for " + evt.PlayerId.ToString() + " (instruction " + evt.InstructionId + "). Hacksilver was already spent in Discord - use /economy grant to compensate manually.");
                return;
            }

            // Filtering turns the amount and configured rate into gold. A result of 0 or less is
            // logged and skipped, with no ledger entry written.
            long gold = Filtering.ComputeConvertedGold(evt.HacksilverAmount, EconomyPlugin.HacksilverToGoldRate.Value);
            if (gold <= 0L)
            {
                if (Log != null) Log.LogWarning("[Economy] Hacksilver conversion for " + evt.PlayerId.ToString() + " rounded to 0 gold (" + evt.HacksilverAmount + " hacksilver at rate " + EconomyPlugin.HacksilverToGoldRate.Value + ") - skipping. Hacksilver was already spent in Discord.");
                return;
            }

            long newBalance;
            string error;
            // The instruction ID is used as the transaction ID, so a re-delivered instruction
            // credits gold only once. A duplicate still reaches the notice below with the logged
            // balance. An empty instruction ID fails with "Missing transaction id." and is logged
            // for a manual grant.
            if (!TryApplyDelta(evt.PlayerId, gold, "HacksilverConversion:" + evt.InstructionId, evt.InstructionId, out newBalance, out error))
            {
                if (Log != null) Log.LogError("[Economy] Hacksilver conversion FAILED for " + evt.PlayerId.ToString() + " (instruction " + evt.InstructionId + "): " + error + ". Hacksilver was already spent in Discord - needs manual /economy grant.");
                return;
            }

            if (Log != null) Log.LogInfo("[Economy] Converted " + evt.HacksilverAmount + " hacksilver -> " + gold + " gold for " + evt.PlayerId.ToString() + " (instruction " + evt.InstructionId + "). New balance: " + newBalance);
            // The notice reaches the player only while they are online. Otherwise the credit
            // stands and the notice is dropped.
            PushNotice(evt.PlayerId, "HacksilverConversionNotice", EncodeSimpleResult(true, "Converted " + evt.HacksilverAmount + " hacksilver -> " + gold + " gold. New balance: " + newBalance, string.Empty));
        }

        /// <summary>
        /// Resolves a name fragment to an online peer's exact player name, then to its
        /// current player id. Shared by /balance <name> and the admin /currency commands.
        /// </summary>
        private static bool TryResolveOnlinePlayerId(string namePart, out StablePlayerId id, out string matchedName)
        {
            id = default(StablePlayerId);
            matchedName = null;
            try
            {
                List<string> names = new List<string>();
                // Lookups here ignore case. When two peers share a name that differs only in case,
                // the later peer replaces the earlier one, while the names list keeps both.
                Dictionary<string, ZNetPeer> peerByName = new Dictionary<string, ZNetPeer>(StringComparer.OrdinalIgnoreCase);
                foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                {
                    if (peer == null || string.IsNullOrEmpty(peer.m_playerName)) continue;
                    names.Add(peer.m_playerName);
                    peerByName[peer.m_playerName] = peer;
                }
                // The fragment is split on spaces, with empty pieces removed, before Filtering
                // picks one of the online names.
                string[] fragments = (namePart ?? string.Empty).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                string resolved;
                int consumed;
                if (!Filtering.ResolvePlayerName(names, fragments, out resolved, out consumed))
                    return false;
                ZNetPeer matchedPeer;
                // The resolved name must map back to a peer. A name Filtering returns that isn't
                // among the collected peers fails here.
                if (!peerByName.TryGetValue(resolved, out matchedPeer))
                    return false;
                StablePlayerId playerId = Norvetec.Core.Identity.PeerIdentity.FromPeer(matchedPeer);
                if (!playerId.IsValid)
                    return false;
                id = playerId;
                matchedName = resolved;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// `/balance` (the sender's own) or `/balance <name>` - the latter is admin-only,
        /// so a player can't scout another player's wealth.
        /// </summary>
        private static void OnRequestBalance(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId sender = envelope.SenderId;
            if (!sender.IsValid) return;

            string namePart;
            string discard;
            // A payload that can't be read leaves namePart null. It is then treated as empty, so
            // the sender gets their own balance instead of an error.
            TryReadSingleString(envelope.PayloadBytes, out namePart, out discard);
            namePart = (namePart ?? string.Empty).Trim();

            StablePlayerId target = sender;
            string targetLabel = "You";
            if (namePart.Length > 0)
            {
                string why;
                // The admin check only applies when a name is given, so any player can still query
                // their own balance.
                if (!TryAuthorizeAdmin(sender, out why))
                {
                    ReplyResult(sender, "RequestBalanceResult", false,
                        "Only an admin can check another player's balance.", string.Empty);
                    return;
                }
                StablePlayerId resolvedTarget;
                string resolvedLabel;
                if (!TryResolveOnlinePlayerId(namePart, out resolvedTarget, out resolvedLabel))
                {
                    ReplyResult(sender, "RequestBalanceResult", false,
                        "No online player matches '" + namePart + "'.", string.Empty);
                    return;
                }
                target = resolvedTarget;
                targetLabel = resolvedLabel;
            }
            long balance = GetBalance(target);
            bool frozen = IsFrozen(target);
            // The sender's own balance reads "You have 120 gold". A matched player reads "<name>'s
            // balance is 120 gold", with " (FROZEN)" appended when that balance row is frozen.
            string subject = targetLabel == "You" ? " have " : "'s balance is ";
            ReplyResult(sender, "RequestBalanceResult", true,
                targetLabel + subject + balance + " gold" + (frozen ? " (FROZEN)" : string.Empty), string.Empty);
        }
    }
}
