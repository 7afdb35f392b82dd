/*
 * Runs the wanted-order and Treasury features across both sides of a connection. Client console
 * commands and panel actions send small single-purpose messages, and the server handles them only
 * when it holds authority. For a wanted order, the server lists open orders or moves one order to
 * Cancelled or Fulfilled, then publishes an event and replies to the sender. For a Treasury, the
 * server creates and deletes records when pieces are placed or destroyed, answers balance queries
 * after access checks, and runs a deposit in three steps: it credits the ledger first, then the
 * client removes its Coins, then the client's confirm either completes the deposit or reverses the
 * credit. The _pendingTreasuryTxns map, keyed by transaction id, carries each deposit from the
 * request step to the confirm step or to pruning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Norvetec.Core;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;
using Norvetec.Core.Locations;
using Norvetec.Core.Networking;
using Norvetec.Economy.Data;
using Norvetec.Economy.UI;
using UnityEngine;

namespace Norvetec.Economy
{
    public static partial class EconomyService
    {
        // Wanted orders.
        static void OnRequestWantedOrders(MessageEnvelope envelope)
        {
            // Only the server answers the list request; on any other peer the message is dropped
            // with no reply.
            if (!IsServerAuthority())
            {
                return;
            }

            var replyTo = envelope.SenderId;
            // The read's success flag is ignored, so whatever filterArg comes back is passed to
            // the filter as is, even for an empty or short payload.
            TryReadSingleString(envelope.PayloadBytes, out var filterArg, out _);
            // Keeps only orders whose status is exactly "Open" (ordinal, case-sensitive), newest
            // first, capped at 50. With 70 matching open orders, the client receives the 50 most
            // recent.
            var orders = AllOrders()
                .Where(o => string.Equals(o.Status, "Open", StringComparison.Ordinal))
                .Where(o => Filtering.MatchesOrderFilter(o, filterArg))
                .OrderByDescending(o => o.CreatedAtUtc)
                .Take(50)
                .ToList();

            // Wire layout: the count, then four strings per order in the order id, description,
            // gold, guild. OnWantedOrdersResult reads them back in the same order. Gold goes as
            // text and is empty when no amount was offered, so the client can tell "no offer"
            // apart from a number.
            var package = new ZPackage();
            package.Write(orders.Count);
            foreach (var order in orders)
            {
                package.Write(order.OrderId ?? string.Empty);
                package.Write(order.ItemDescription ?? string.Empty);
                package.Write(order.OfferedGoldAmount.HasValue ? order.OfferedGoldAmount.Value.ToString() : string.Empty);
                package.Write(order.GuildId ?? string.Empty);
            }

            PushNotice(replyTo, "RequestWantedOrdersResult", package.GetArray());
        }

        /// <summary>
        /// Cancel and fulfil share one checked path and differ only in the reply type, the target
        /// status and the event raised once the save succeeds.
        /// </summary>
        static void OnCancelWantedOrder(MessageEnvelope envelope)
        {
            HandleTerminalTransition(envelope, "CancelWantedOrderResult", "Cancelled", order =>
            {
                NorvetecCore.Events.Publish(new WantedOrderCancelledEvent("Economy", order.OrderId, StablePlayerId.FromPersistedString(order.BuyerPlayerIdValue)));
            });
        }

        static void OnFulfillWantedOrder(MessageEnvelope envelope)
        {
            HandleTerminalTransition(envelope, "FulfillWantedOrderResult", "Fulfilled", order =>
            {
                NorvetecCore.Events.Publish(new WantedOrderFulfilledEvent("Economy", order.OrderId, StablePlayerId.FromPersistedString(order.BuyerPlayerIdValue)));
            });
        }

        /// <summary>
        /// Runs the checks in a fixed order: server authority, a valid sender, an order id in the
        /// payload, lookup, ownership, then a legal status change. Only after all of these does it
        /// change the status and save. The success callback runs only after the save, so
        /// subscribers never see a transition that failed to persist.
        /// </summary>
        static void HandleTerminalTransition(MessageEnvelope envelope, string resultMessageType, string targetStatus, Action<WantedOrderRecord> onSuccess)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            var actor = envelope.SenderId;
            // Senders without a valid id get no reply at all, because there is no player to
            // address one to.
            if (!actor.IsValid)
            {
                return;
            }

            if (!TryReadSingleString(envelope.PayloadBytes, out var orderId, out _) || string.IsNullOrEmpty(orderId))
            {
                ReplyResult(actor, resultMessageType, false, "Usage requires an order id (see /order list).", string.Empty);
                return;
            }

            // /order list shows the first 8 characters of an id; a prefix that names one order is that order.
            var order = EconomyStores.Orders.Load(orderId);
            // The prefix search runs only when the exact load misses. It matches
            // case-insensitively and stops at two hits, which is enough to tell a unique prefix
            // from an ambiguous one. For example, "a1b2c3d4" matching one order resolves to it;
            // matching two leaves order null, and the player gets "No such order."
            var prefixMatches = order != null ? null : AllOrders().Where(o => o.OrderId != null && o.OrderId.StartsWith(orderId, StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
            if (order == null && prefixMatches.Count == 1) order = prefixMatches[0];
            if (order == null)
            {
                ReplyResult(actor, resultMessageType, false, "No such order.", string.Empty);
                return;
            }

            // Ownership is an ordinal comparison of the stored buyer id string against the
            // sender's id value, so only the buyer can cancel or fulfil.
            if (!string.Equals(order.BuyerPlayerIdValue, actor.Value, StringComparison.Ordinal))
            {
                ReplyResult(actor, resultMessageType, false, "You do not own that order.", string.Empty);
                return;
            }

            // The allowed transitions come from Filtering. When one is refused, the reply reports
            // the order's current status, e.g. "That order is already Cancelled."
            if (!Filtering.IsLegalOrderTransition(order.Status, targetStatus))
            {
                ReplyResult(actor, resultMessageType, false, "That order is already " + order.Status + ".", string.Empty);
                return;
            }

            // The status is set on the loaded record before saving. If the save throws, the player
            // is told to retry and no event is published.
            order.Status = targetStatus;
            try
            {
                EconomyStores.Orders.Save(order.OrderId, order);
            }
            catch (Exception ex)
            {
                Log?.LogError("[Economy] Failed to save order " + order.OrderId + " transition to " + targetStatus + ": " + ex.Message);
                ReplyResult(actor, resultMessageType, false, "Server failed to save the order. Try again.", string.Empty);
                return;
            }

            onSuccess(order);
            ReplyResult(actor, resultMessageType, true, string.Empty, string.Empty);
        }

        /// <summary>
        /// Client side: prints the list that OnRequestWantedOrders encoded. A dedicated server has
        /// no console user, so it ignores the message.
        /// </summary>
        static void OnWantedOrdersResult(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }

            try
            {
                var package = new ZPackage(envelope.PayloadBytes ?? Array.Empty<byte>());
                // A count of zero prints a single line instead of an empty header.
                var count = package.ReadInt();
                if (count == 0)
                {
                    Print("No open wanted orders.");
                    return;
                }
                Print("=== Wanted Orders (" + count + ") ===");
                for (var index = 0; index < count; index++)
                {
                    var orderId = package.ReadString();
                    var desc = package.ReadString();
                    var gold = package.ReadString();
                    var guild = package.ReadString();
                    // Shows only the first 8 characters of each id. That short prefix is what the
                    // player types back for cancel or fulfil, where HandleTerminalTransition
                    // resolves it by unique prefix.
                    var line = "[" + orderId.Substring(0, Math.Min(8, orderId.Length)) + "] " + desc;
                    if (!string.IsNullOrEmpty(gold))
                    {
                        line += " (" + gold + " gold)";
                    }
                    if (!string.IsNullOrEmpty(guild))
                    {
                        line += " [" + guild + "]";
                    }
                    Print(line);
                }
            }
            catch (Exception)
            {
                // A truncated or malformed payload makes ZPackage throw part way through. That is
                // reported as one error line, though any lines already printed stay on screen.
                PrintError("Server reply was unreadable.");
            }
        }
        // ----- Console commands (/order ...). Client only; each forwards one message to the server. -----
        public static void HandleOrderCommand(string[] args)
        {
            // args[0] is never read; the subcommand is args[1], matched case-insensitively after
            // ToLowerInvariant, so "/order LIST" works.
            if (args == null || args.Length < 2)
            {
                PrintOrderHelp();
                return;
            }
            var subcommand = args[1].ToLowerInvariant();
            switch (subcommand)
            {
                case "create":
                    HandleOrderCreate(args);
                    break;
                case "list":
                    HandleOrderList(args);
                    break;
                case "cancel":
                    // Cancel and fulfil share one sender and differ only in the message type the
                    // server dispatches on.
                    HandleOrderTerminal(args, "CancelWantedOrder");
                    break;
                case "fulfill":
                    HandleOrderTerminal(args, "FulfillWantedOrder");
                    break;
                case "help":
                    PrintOrderHelp();
                    break;
                default:
                    Print("Unknown /order subcommand '" + subcommand + "'. Type /order help.");
                    break;
            }
        }

        /// <summary>
        /// Prints the usage text that also backs a bare "/order" and an explicit "/order help".
        /// </summary>
        static void PrintOrderHelp()
        {
            Print("/order create <description> [gold:<amount>]");
            Print("/order list [filter]");
            Print("/order cancel <id>  |  /order fulfill <id>  (id from /order list)");
        }

        static void HandleOrderCreate(string[] args)
        {
            // Needs at least one word after "create". Everything from index 2 onward, including
            // any gold:<amount> token, is rejoined with single spaces and sent as one string for
            // the server to parse.
            if (args.Length < 3)
            {
                Print("Usage: /order create <description> [gold:<amount>]");
                return;
            }
            var rest = string.Join(" ", args.Skip(2));
            SendToServer("CreateWantedOrder", EncodeSingleString(rest), null);
        }

        static void HandleOrderList(string[] args)
        {
            // Without a filter argument, an empty string is sent, so the server still receives a
            // well-formed single-string payload.
            var filter = args.Length >= 3 ? string.Join(" ", args.Skip(2)) : string.Empty;
            SendToServer("RequestWantedOrders", EncodeSingleString(filter), null);
        }

        static void HandleOrderTerminal(string[] args, string messageType)
        {
            if (args.Length < 3)
            {
                // The usage text picks "cancel" or "fulfill" from the message type, so one helper
                // serves both subcommands.
                Print("Usage: /order " + (messageType == "CancelWantedOrder" ? "cancel" : "fulfill") + " <id>");
                return;
            }
            // Only args[2] is sent, so any words after the id are ignored.
            SendToServer(messageType, EncodeSingleString(args[2]), null);
        }

        // ----- Treasury.
        internal static void RegisterTreasuryHandlers()
        {
            // Registers server-side and client-side handlers together on every peer. Each handler
            // checks which side it is running on before acting.
            NorvetecCore.Messages.RegisterHandler("Economy", "RequestTreasuryBalance", OnRequestTreasuryBalance);
            NorvetecCore.Messages.RegisterHandler("Economy", "RequestTreasuryBalanceResult", OnRequestTreasuryBalanceResult);
            NorvetecCore.Messages.RegisterHandler("Economy", "TreasuryDepositRequest", OnTreasuryDepositRequest);
            NorvetecCore.Messages.RegisterHandler("Economy", "TreasuryDepositApply", OnTreasuryDepositApply);
            NorvetecCore.Messages.RegisterHandler("Economy", "TreasuryDepositConfirm", OnTreasuryDepositConfirm);
            // The deposit and withdraw results share one client handler, since both carry the same
            // simple ok/detail payload.
            NorvetecCore.Messages.RegisterHandler("Economy", "TreasuryDepositResult", OnTreasuryActionResult);
            NorvetecCore.Messages.RegisterHandler("Economy", "TreasuryWithdrawRequest", OnTreasuryWithdrawRequest);
            NorvetecCore.Messages.RegisterHandler("Economy", "TreasuryWithdrawApply", OnTreasuryWithdrawApply);
            NorvetecCore.Messages.RegisterHandler("Economy", "TreasuryWithdrawConfirm", OnTreasuryWithdrawConfirm);
            NorvetecCore.Messages.RegisterHandler("Economy", "TreasuryWithdrawResult", OnTreasuryActionResult);
        }

        /// <summary>Client-side feedback for deposit/withdraw: prints the result in the
        /// console and forwards it to the Treasury panel.</summary>
        static void OnTreasuryActionResult(MessageEnvelope envelope)
        {
            // Returns early on a dedicated server, because this result is only meant for a
            // player's console and Treasury panel.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }
            // The panel is notified only when the reply parses. An unreadable reply prints an
            // error but leaves the panel without a result.
            if (!TryReadSimpleResult(envelope.PayloadBytes, out var ok, out var detail, out _))
            {
                PrintError("Server reply was unreadable.");
                return;
            }
            if (ok)
            {
                PrintOk(detail);
            }
            else
            {
                PrintError(detail);
            }
            TreasuryPanel.OnActionResult(ok, detail);
        }

        /// <summary>Server authority. Mints a Treasury record when one is placed. A placement
        /// inside a guild hall is guild-owned; elsewhere it is personal.
        /// Returns the registered record, or null when this peer is not the server.</summary>
        internal static TreasuryRecord RegisterNewTreasury(StablePlayerId placer, Vector3 position, string zdoKeyAnchor)
        {
            // A call on a client, or one without a valid placer, registers nothing and returns
            // null, so callers must handle a null record.
            if (!IsServerAuthority() || !placer.IsValid)
            {
                return null;
            }

            // Defaults to a personal Treasury owned by the placer. The lookup below changes it to
            // guild-owned only when a matching guild hall is found.
            var ownerKind = "Player";
            var ownerIdValue = placer.Value;
            var displayName = "Treasury";
            try
            {
                // When multiple guilds own locations at the exact point, the first match wins.
                var containing = NorvetecCore.Locations.GetAt(position)
                    .FirstOrDefault(l => l.Type == LocationType.GuildHall && !string.IsNullOrEmpty(l.OwnerGuildId));
                // Only a GuildHall location that has a non-empty owner guild counts. Other
                // location types at the point are skipped.
                if (containing != null)
                {
                    ownerKind = "Guild";
                    ownerIdValue = containing.OwnerGuildId;
                    displayName = "Guild Treasury";
                }
            }
            catch (Exception ex)
            {
                // A failed location lookup does not block placement. The Treasury is registered as
                // personal and a warning is logged.
                Log?.LogWarning("[Economy] Treasury guild-hall lookup failed at " + position + " (registering as personal): " + ex.Message);
            }

            // The id is a new GUID in "N" format, 32 hex digits with no hyphens. The position is
            // stored as separate floats so CheckProximity can rebuild the Vector3 later.
            var record = new TreasuryRecord
            {
                SchemaVersion = 1,
                TreasuryId = Guid.NewGuid().ToString("N"),
                OwnerKind = ownerKind,
                OwnerIdValue = ownerIdValue,
                DisplayName = displayName,
                PositionX = position.x,
                PositionY = position.y,
                PositionZ = position.z,
                ZdoKeyAnchor = zdoKeyAnchor,
                CreatedAtUtc = DateTime.UtcNow
            };
            try
            {
                EconomyStores.Treasuries.Save(record.TreasuryId, record);
            }
            catch (Exception ex)
            {
                // When the save fails, the caller gets null, the same as a refused registration,
                // so nothing refers to a record that was never stored.
                Log?.LogError("[Economy] Failed to save new Treasury at " + position + ": " + ex.Message);
                return null;
            }
            Log?.LogInfo("[Economy] Treasury registered: " + record.TreasuryId + " (" + ownerKind + " " + ownerIdValue + ") at " + position);
            return record;
        }

        /// <summary>Server authority. Destroy path; once the piece is gone the Treasury is gone.</summary>
        internal static void RemoveTreasury(string treasuryId)
        {
            // Only the Treasury record is deleted here. The ledger balance held under its owner
            // key is not touched by this method.
            if (!IsServerAuthority() || string.IsNullOrEmpty(treasuryId))
            {
                return;
            }
            try
            {
                EconomyStores.Treasuries.Delete(treasuryId);
                Log?.LogInfo("[Economy] Treasury removed: " + treasuryId);
            }
            catch (Exception ex)
            {
                // A failed delete is logged and swallowed, so the destroy path calling this never
                // sees an exception.
                Log?.LogWarning("[Economy] Treasury removal failed for " + treasuryId + ": " + ex.Message);
            }
        }

        /// <summary>Ledger owner key for a Treasury: a guild Treasury shares its guild's ledger.</summary>
        static string LedgerOwnerKey(TreasuryRecord record)
        {
            // A personal Treasury uses the owner's player id string directly as its ledger key.
            // Every personal Treasury of the same player therefore draws on one balance, while a
            // guild Treasury uses the key GuildTreasuryOwnerKey.For builds from the guild id.
            return string.Equals(record.OwnerKind, "Guild", StringComparison.Ordinal)
                ? GuildTreasuryOwnerKey.For(record.OwnerIdValue)
                : record.OwnerIdValue;
        }

        /// <summary>May the actor approach/view this Treasury? Personal: owner only.
        /// Guild: any member.</summary>
        static bool CanApproach(TreasuryRecord record, StablePlayerId actor, out string denyReason)
        {
            // Personal Treasuries are checked locally by comparing the owner id with the actor's
            // id. Guild Treasuries are delegated to the registered group authorization provider.
            denyReason = null;
            if (string.Equals(record.OwnerKind, "Guild", StringComparison.Ordinal))
            {
                // With no provider registered, every guild Treasury denies access rather than
                // falling back to an open default.
                if (NorvetecCore.GroupAuthorization == null)
                {
                    denyReason = "No guild authorization provider is registered.";
                    return false;
                }
                return NorvetecCore.GroupAuthorization.HasPermission(record.OwnerIdValue, actor,
                    "IsMember", out denyReason);
            }
            if (string.Equals(record.OwnerIdValue, actor.Value, StringComparison.Ordinal))
            {
                return true;
            }
            denyReason = "This is not your Treasury.";
            return false;
        }

        /// <summary>Guild withdrawal is gated on the ManageTreasury guild permission.</summary>
        static bool CanWithdraw(TreasuryRecord record, StablePlayerId actor, out string denyReason)
        {
            // For a guild Treasury, withdrawing needs "ManageTreasury", which is a separate check
            // from the "IsMember" check used for approaching. A personal Treasury allows
            // withdrawal exactly when it allows approach, so only the owner can withdraw.
            denyReason = null;
            if (string.Equals(record.OwnerKind, "Guild", StringComparison.Ordinal))
            {
                if (NorvetecCore.GroupAuthorization == null)
                {
                    denyReason = "No guild authorization provider is registered.";
                    return false;
                }
                return NorvetecCore.GroupAuthorization.HasPermission(record.OwnerIdValue, actor,
                    "ManageTreasury", out denyReason);
            }
            return CanApproach(record, actor, out denyReason);
        }

        /// <summary>
        /// Server-side distance check against the stored Treasury position, using the position
        /// TryGetPosition returns for the actor. When the position is unknown, the request is
        /// denied.
        /// </summary>
        static bool CheckProximity(TreasuryRecord record, StablePlayerId actor, out string denyReason)
        {
            denyReason = null;
            if (!TryGetPosition(actor, out var playerPosition))
            {
                denyReason = "Could not verify your position.";
                return false;
            }
            var treasuryPosition = new Vector3(record.PositionX, record.PositionY, record.PositionZ);
            // The configured radius is raised to at least 1. Comparing squared lengths avoids a
            // square root. With a radius of 5, a player 6 units away gives 36 > 25 and is refused;
            // a setting of 0.2 is treated as 1.
            var radius = Math.Max(1f, EconomyPlugin.TreasuryInteractRadius.Value);
            if ((playerPosition - treasuryPosition).sqrMagnitude > radius * radius)
            {
                denyReason = "You are too far from the Treasury.";
                return false;
            }
            return true;
        }

        /// <summary>Sums withdrawals by this Treasury earlier today (UTC) from the
        /// append-only ledger. Amounts are returned as a positive total.</summary>
        static long TodayWithdrawnTotal(string treasuryId)
        {
            // Reads every stored transaction and keeps those from UTC midnight onward whose reason
            // starts with "TreasuryWithdraw:" plus this id. Deposit and revert rows never match
            // that prefix.
            long withdrawn = 0;
            var reasonPrefix = "TreasuryWithdraw:" + treasuryId;
            var today = DateTime.UtcNow.Date;
            try
            {
                foreach (var key in EconomyStores.Transactions.ListKeys(string.Empty))
                {
                    var txn = EconomyStores.Transactions.Load(key);
                    if (txn == null || txn.AtUtc < today || txn.Reason == null || !txn.Reason.StartsWith(reasonPrefix, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // Withdrawal deltas are negative, so the sum goes negative and is flipped on
                    // return. Two withdrawals of -300 and -200 give withdrawn = -500, so the
                    // method returns 500.
                    withdrawn += txn.Delta; // withdraw rows are negative
                }
            }
            catch (Exception ex)
            {
                // When the scan fails, the total summed so far is still returned. That can
                // undercount today's withdrawals.
                Log?.LogWarning("[Economy] Daily-withdrawal scan failed for treasury " + treasuryId + ": " + ex.Message);
            }
            return -withdrawn;
        }

        /// <summary>Drops pending txns whose client never confirmed within the timeout.
        /// An unconfirmed deposit has its ledger credit reverted.</summary>
        static void PrunePendingTreasuryTxns()
        {
            // An entry counts as stale once its request time is older than now minus
            // PendingTreasuryTxnTimeout. Keys are gathered first because the dictionary cannot be
            // changed while it is being enumerated.
            var cutoff = DateTime.UtcNow - PendingTreasuryTxnTimeout;
            List<string> stale = null;
            foreach (var kvp in _pendingTreasuryTxns)
            {
                if (kvp.Value.RequestedAtUtc >= cutoff)
                {
                    continue;
                }
                if (stale == null)
                {
                    stale = new List<string>();
                }
                stale.Add(kvp.Key);
            }
            if (stale == null)
            {
                return;
            }
            foreach (var key in stale)
            {
                // Only deposits are reverted, because their ledger credit was applied before the
                // client confirmed. Stale withdrawal entries are just dropped. The revert id key +
                // "-revert" is the same one the failed-confirm path in OnTreasuryDepositConfirm
                // uses.
                if (_pendingTreasuryTxns.TryGetValue(key, out var pending) && !pending.IsWithdraw)
                {
                    if (!TryApplyDelta(pending.OwnerKey, -pending.Amount, "TreasuryDepositRevert:" + key, key + "-revert", out _, out var revertError))
                    {
                        Log?.LogWarning("[Economy] Failed to revert unconfirmed Treasury deposit " + key + ": " + revertError);
                    }
                }
                // The entry is removed even if the revert failed. After that, only the warning log
                // records the stuck credit.
                _pendingTreasuryTxns.Remove(key);
            }
        }

        /// <summary>
        /// Field order here must match the reads in OnRequestTreasuryBalanceResult. The balance is
        /// sent as text and parsed back with long.TryParse.
        /// </summary>
        static byte[] EncodeTreasuryBalanceResult(bool ok, string treasuryId, string displayName, string ownerKind, long balance, bool canWithdraw, string reason)
        {
            var package = new ZPackage();
            package.Write(ok);
            package.Write(treasuryId ?? string.Empty);
            package.Write(displayName ?? string.Empty);
            package.Write(ownerKind ?? string.Empty);
            package.Write(balance.ToString());
            package.Write(canWithdraw);
            package.Write(reason ?? string.Empty);
            return package.GetArray();
        }

        static void OnRequestTreasuryBalance(MessageEnvelope envelope)
        {
            // Answers a Treasury panel's balance query. The balance and the withdraw flag are
            // computed only after the actor passes CanApproach.
            if (!IsServerAuthority())
            {
                return;
            }
            var actor = envelope.SenderId;
            if (!actor.IsValid)
            {
                return;
            }
            if (!TryReadSingleString(envelope.PayloadBytes, out var treasuryId, out _) || string.IsNullOrEmpty(treasuryId))
            {
                // A malformed request still gets a failed reply, so the panel receives an answer
                // instead of silence.
                SendTreasuryBalanceReply(actor, false, treasuryId ?? string.Empty, string.Empty, string.Empty, 0, false, "Malformed request.");
                return;
            }
            var record = EconomyStores.Treasuries.Load(treasuryId);
            if (record == null)
            {
                SendTreasuryBalanceReply(actor, false, treasuryId, string.Empty, string.Empty, 0, false, "This Treasury no longer exists.");
                return;
            }
            if (!CanApproach(record, actor, out var denyReason))
            {
                // A denied reply includes the display name and owner kind but reports a balance of
                // 0 and no withdraw rights.
                SendTreasuryBalanceReply(actor, false, treasuryId, record.DisplayName, record.OwnerKind, 0, false, denyReason ?? "Access denied.");
                return;
            }
            var balance = GetBalance(LedgerOwnerKey(record));
            // The reply says whether this actor may also withdraw. For guilds that can differ from
            // being allowed to view.
            var canWithdraw = CanWithdraw(record, actor, out _);
            SendTreasuryBalanceReply(actor, true, treasuryId, record.DisplayName, record.OwnerKind, balance, canWithdraw, string.Empty);
        }

        /// <summary>
        /// Builds the envelope directly rather than going through ReplyResult, because this reply
        /// has its own payload layout. SenderId is set to the recipient's id.
        /// </summary>
        static void SendTreasuryBalanceReply(StablePlayerId to, bool ok, string treasuryId, string displayName, string ownerKind, long balance, bool canWithdraw, string reason)
        {
            var envelope = new MessageEnvelope
            {
                ProtocolVersion = 1,
                Category = "Economy",
                MessageType = "RequestTreasuryBalanceResult",
                SenderId = to,
                SequenceNumber = 0,
                PayloadBytes = EncodeTreasuryBalanceResult(ok, treasuryId, displayName, ownerKind, balance, canWithdraw, reason)
            };
            var peer = FindPeerForPlayer(to);
            // A peer of 0 means the player is no longer connected, so the reply is dropped without
            // a log.
            if (peer == 0)
            {
                return;
            }
            NorvetecCore.Transport.Send(peer, envelope);
        }

        /// <summary>
        /// Client side: decodes the balance reply and hands every field to TreasuryPanel.
        /// </summary>
        static void OnRequestTreasuryBalanceResult(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }
            try
            {
                var package = new ZPackage(envelope.PayloadBytes ?? Array.Empty<byte>());
                var ok = package.ReadBool();
                var treasuryId = package.ReadString();
                var displayName = package.ReadString();
                var ownerKind = package.ReadString();
                var balanceText = package.ReadString();
                // A balance string that fails to parse leaves balance at 0 instead of failing the
                // whole reply.
                long.TryParse(balanceText, out var balance);
                var canWithdraw = package.ReadBool();
                var reason = package.ReadString();
                TreasuryPanel.OnBalanceReply(ok, treasuryId, displayName, ownerKind, balance, canWithdraw, reason);
            }
            catch (Exception)
            {
                // Any read error still produces a failed reply to the panel, with a fixed
                // "unreadable" message and empty fields.
                TreasuryPanel.OnBalanceReply(false, string.Empty, string.Empty, string.Empty, 0, false, "Server reply was unreadable.");
            }
        }

        // ----- Treasury deposit (client -> server) -> apply/confirm (server -> the SAME actor's
        // client only) -> credit ledger + result. A confirm from another actor is ignored and
        // a failed apply returns the gold.
        static byte[] EncodeIdAndAmount(string id, long amount)
        {
            // Deposit apply payload: the id string, then the amount written as decimal text.
            var package = new ZPackage();
            package.Write(id ?? string.Empty);
            package.Write(amount.ToString());
            return package.GetArray();
        }

        static bool TryReadIdAndAmount(byte[] bytes, out string id, out long amount, out string error)
        {
            id = null;
            amount = 0;
            error = null;
            try
            {
                var package = new ZPackage(bytes ?? Array.Empty<byte>());
                id = package.ReadString();
                // A missing field makes ReadString throw, which is reported as "Malformed
                // request.". Text that is present but not a valid long gets "Malformed amount."
                // instead.
                if (!long.TryParse(package.ReadString(), out amount))
                {
                    error = "Malformed amount.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "Malformed request.";
                Log?.LogWarning("[Economy] Treasury payload parse failed: " + ex.Message);
                return false;
            }
        }

        static byte[] EncodeIdAndBool(string id, bool value)
        {
            var package = new ZPackage();
            package.Write(id ?? string.Empty);
            package.Write(value);
            return package.GetArray();
        }

        /// <summary>
        /// Reads the confirm payload: the transaction id, then whether the client actually removed
        /// its Coins.
        /// </summary>
        static bool TryReadIdAndBool(byte[] bytes, out string id, out bool value, out string error)
        {
            id = null;
            value = false;
            error = null;
            try
            {
                var package = new ZPackage(bytes ?? Array.Empty<byte>());
                id = package.ReadString();
                value = package.ReadBool();
                return true;
            }
            catch (Exception ex)
            {
                error = "Malformed request.";
                Log?.LogWarning("[Economy] Treasury payload parse failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Server step one of a deposit. The checks run in order: payload, positive amount,
        /// per-action cap, Treasury exists, access, proximity, and the first failure replies and
        /// stops. With a cap of 10000, a request for 15000 is refused before the Treasury is even
        /// loaded.
        /// </summary>
        static void OnTreasuryDepositRequest(MessageEnvelope envelope)
        {
            if (!IsServerAuthority())
            {
                return;
            }
            var actor = envelope.SenderId;
            if (!actor.IsValid)
            {
                return;
            }
            if (!TryReadIdAndAmount(envelope.PayloadBytes, out var treasuryId, out var amount, out var parseError))
            {
                ReplyResult(actor, "TreasuryDepositResult", false, parseError, string.Empty);
                return;
            }
            if (amount <= 0)
            {
                ReplyResult(actor, "TreasuryDepositResult", false, "Amount must be positive.", string.Empty);
                return;
            }
            if (amount > EconomyPlugin.MaxTreasuryTransactionAmount.Value)
            {
                ReplyResult(actor, "TreasuryDepositResult", false, "Amount exceeds the per-action limit (" + EconomyPlugin.MaxTreasuryTransactionAmount.Value + ").", string.Empty);
                return;
            }
            var record = EconomyStores.Treasuries.Load(treasuryId);
            if (record == null)
            {
                ReplyResult(actor, "TreasuryDepositResult", false, "This Treasury no longer exists.", string.Empty);
                return;
            }
            if (!CanApproach(record, actor, out var denyReason))
            {
                ReplyResult(actor, "TreasuryDepositResult", false, denyReason ?? "Access denied.", string.Empty);
                return;
            }
            if (!CheckProximity(record, actor, out var proximityReason))
            {
                ReplyResult(actor, "TreasuryDepositResult", false, proximityReason, string.Empty);
                return;
            }

            var ownerKey = LedgerOwnerKey(record);
            var transactionId = Guid.NewGuid().ToString("N");
            // The ledger is credited before the client gives up any Coins. A fresh GUID serves as
            // both the ledger transaction id and the pending-entry key that the confirm must echo
            // back.
            if (!TryApplyDelta(ownerKey, amount, "TreasuryDeposit:" + treasuryId, transactionId, out _, out var applyError))
            {
                ReplyResult(actor, "TreasuryDepositResult", false, applyError, string.Empty);
                return;
            }
            // Each new deposit first clears stale entries, so abandoned requests are reverted and
            // the map does not keep growing.
            PrunePendingTreasuryTxns();
            // The pending entry records the actor. OnTreasuryDepositConfirm accepts the confirm
            // only from that same actor.
            _pendingTreasuryTxns[transactionId] = new PendingTreasuryTxn
            {
                OwnerKey = ownerKey,
                TreasuryId = treasuryId,
                ActorId = actor,
                Amount = amount,
                IsWithdraw = false,
                RequestedAtUtc = DateTime.UtcNow
            };
            var applyEnvelope = new MessageEnvelope
            {
                ProtocolVersion = 1,
                Category = "Economy",
                MessageType = "TreasuryDepositApply",
                SenderId = actor,
                SequenceNumber = 0,
                PayloadBytes = EncodeIdAndAmount(transactionId, amount)
            };
            // If the actor has already disconnected, no apply is sent. The pending entry stays
            // until a later prune reverts the credit.
            var peer = FindPeerForPlayer(actor);
            if (peer == 0)
            {
                Log?.LogWarning("[Economy] " + actor + " disconnected before Treasury deposit apply could be sent (transaction " + transactionId + ").");
                return;
            }
            NorvetecCore.Transport.Send(peer, applyEnvelope);
        }

        static void OnTreasuryDepositApply(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }
            // Client step two of a deposit. An unreadable apply message is ignored with no
            // confirm, so the server's pending entry waits for pruning.
            if (!TryReadIdAndAmount(envelope.PayloadBytes, out var transactionId, out var amount, out _))
            {
                return;
            }
            // A confirm is always sent, whether or not the Coins could be removed. The server
            // reverts the ledger credit when removed is false.
            var removed = TryRemoveCoinsFromLocalInventory(amount);
            SendToServerRaw("TreasuryDepositConfirm", EncodeIdAndBool(transactionId, removed));
            if (!removed)
            {
                PrintError("Deposit failed: you no longer have " + amount + " Coins.");
            }
        }

        /// <summary>
        /// Server step three of a deposit. The confirm counts only if its id matches a pending
        /// deposit (not a withdrawal) from the same sender. Any other confirm is ignored with no
        /// reply.
        /// </summary>
        static void OnTreasuryDepositConfirm(MessageEnvelope envelope)
        {
            if (!IsServerAuthority())
            {
                return;
            }
            var actor = envelope.SenderId;
            if (!TryReadIdAndBool(envelope.PayloadBytes, out var transactionId, out var removed, out _))
            {
                return;
            }
            if (!_pendingTreasuryTxns.TryGetValue(transactionId, out var pending)
                || !pending.ActorId.Equals(actor)
                || pending.IsWithdraw)
            {
                return;
            }
            // The entry is removed before acting, so a repeated confirm with the same id finds
            // nothing and is ignored.
            _pendingTreasuryTxns.Remove(transactionId);
            if (removed)
            {
                // The owner kind for the events comes from the shape of the ledger key, so a guild
                // Treasury reports "Guild".
                var ownerKindForEvent = GuildTreasuryOwnerKey.IsGuildKey(pending.OwnerKey) ? "Guild" : "Player";
                NorvetecCore.Events.Publish(new TreasuryDepositedEvent("Economy", pending.TreasuryId, ownerKindForEvent, pending.OwnerKey, actor, pending.Amount));
                var balanceAfterDeposit = GetBalance(pending.OwnerKey);
                // The relay event carries the bare owner id and the ledger balance read after the
                // credit. TreasuryDepositedEvent carries the full ledger key.
                NorvetecCore.Events.Publish(new TreasuryActivityRelayEvent("Economy", pending.TreasuryId, ownerKindForEvent, BareOwnerId(pending.OwnerKey, ownerKindForEvent), actor, pending.Amount, false, balanceAfterDeposit));
                ReplyResult(actor, "TreasuryDepositResult", true, "Deposited " + pending.Amount + " gold.", string.Empty);
            }
            else
            {
                // Client could not remove the Coins; revert the ledger credit.
                if (!TryApplyDelta(pending.OwnerKey, -pending.Amount, "TreasuryDepositRevert:" + transactionId, transactionId + "-revert", out _, out var revertError))
                {
                    // If the revert also fails, the credit stays on the ledger. The error is
                    // logged and the player is told that the gold could not be taken back.
                    Log?.LogError("[Economy] Treasury deposit " + transactionId + " could not be reverted for " + pending.OwnerKey + ": " + revertError);
                    ReplyResult(actor, "TreasuryDepositResult", false, "Deposit failed - your Coins were not removed, and the gold could not be taken back from the Treasury's ledger: " + revertError, string.Empty);
                    return;
                }
                ReplyResult(actor, "TreasuryDepositResult", false, "Deposit failed - your Coins were not removed, so the gold was returned.", string.Empty);
            }
        }

        /// <summary>
        /// Turns a ledger key back into the owner id used in events. A player key is already the
        /// player id. A guild key gives the guild id, or the key itself if it cannot be parsed.
        /// </summary>
        static string BareOwnerId(string ownerKey, string ownerKind)
        {
            if (!string.Equals(ownerKind, "Guild", StringComparison.Ordinal))
            {
                return ownerKey;
            }
            return GuildTreasuryOwnerKey.TryGetGuildId(ownerKey, out var guildId) ? guildId : ownerKey;
        }
    }
}
