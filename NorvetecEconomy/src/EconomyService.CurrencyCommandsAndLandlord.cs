/*
 * Handles the server and client sides of the currency history and admin currency commands, and the
 * landlord's property handlers and helpers. A client command is turned into a single-string
 * payload and sent with SendToServer. The server handler checks it is the authority and that the
 * sender is valid. It then replies with ReplyResult for simple outcomes or PushNotice for
 * structured lists, and each client handler reads the reply back in the order the server wrote it.
 * The landlord helpers read rental agreements straight from EconomyStores and properties from the
 * Core location registry. After a sale, they rewrite the creator data on the pieces inside the
 * claimed circle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Norvetec.Core;
using Norvetec.Core.Identity;
using Norvetec.Core.Locations;
using Norvetec.Core.Networking;
using Norvetec.Economy.Data;
using UnityEngine;

namespace Norvetec.Economy
{
    public static partial class EconomyService
    {
        private static void OnRequestCurrencyHistory(MessageEnvelope envelope)
        {
            // Only the authority answers. Any other instance drops the request without replying.
            if (!IsServerAuthority())
            {
                return;
            }

            // SenderId comes from the connection on receipt, so it names the requester and not a
            // claimed id.
            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid)
            {
                return;
            }

            string args;
            string ignoredReason;
            // The read result is ignored. An unreadable payload leaves args null, and the request
            // is treated as asking for the sender's own history.
            TryReadSingleString(envelope.PayloadBytes, out args, out ignoredReason);
            string[] tokens = (args ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            StablePlayerId subject = actor;
            string subjectName = "You";
            int count = 10;
            int pos = 0;
            // If the first token is a number it is the count, and any further tokens are ignored.
            // Otherwise the first token is a player, and only admins may name one. Example: "Bob
            // 5" checks the admin right, resolves Bob among online players and sets count to 5.
            if (tokens.Length > pos)
            {
                int parsedCount;
                if (int.TryParse(tokens[pos], out parsedCount))
                {
                    count = parsedCount;
                    pos++;
                }
                else
                {
                    string authError;
                    if (!TryAuthorizeAdmin(actor, out authError))
                    {
                        ReplyResult(actor, "RequestCurrencyHistoryResult", false, "Only an admin can check another player's history.", string.Empty);
                        return;
                    }

                    StablePlayerId resolved;
                    string displayName;
                    if (!TryResolveOnlinePlayerId(tokens[pos], out resolved, out displayName))
                    {
                        ReplyResult(actor, "RequestCurrencyHistoryResult", false, "No online player matches '" + tokens[pos] + "'.", string.Empty);
                        return;
                    }
                    subject = resolved;
                    subjectName = displayName;
                    pos++;
                    if (tokens.Length > pos && int.TryParse(tokens[pos], out parsedCount))
                    {
                        count = parsedCount;
                    }
                }
            }

            // Clamps the count to the range 1 to 50. For example, 100 becomes 50, and 0 or -3
            // becomes 1.
            count = Math.Max(1, Math.Min(count, 50));
            var entries = new List<CurrencyTransactionRecord>();
            try
            {
                // Loads every stored transaction and keeps those whose player id matches the
                // subject exactly, so the cost grows with the whole ledger.
                foreach (string key in EconomyStores.Transactions.ListKeys(string.Empty))
                {
                    CurrencyTransactionRecord record = EconomyStores.Transactions.Load(key);
                    if (record != null && string.Equals(record.PlayerIdValue, subject.Value, StringComparison.Ordinal))
                    {
                        entries.Add(record);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Log != null)
                {
                    Log.LogWarning("[Economy] History scan failed: " + ex.Message);
                }
                ReplyResult(actor, "RequestCurrencyHistoryResult", false, "Could not read the currency history. Try again.", string.Empty);
                return;
            }

            // Newest first by AtUtc, cut to count entries.
            List<CurrencyTransactionRecord> sorted = entries.OrderByDescending(t => t.AtUtc).Take(count).ToList();
            // Layout is the subject name, the entry count, then four strings per entry.
            // OnRequestCurrencyHistoryResult reads them back in the same order.
            var payload = new ZPackage();
            payload.Write(subjectName);
            payload.Write(sorted.Count);
            foreach (CurrencyTransactionRecord t in sorted)
            {
                payload.Write(t.AtUtc.ToString("yyyy-MM-dd HH:mm"));
                payload.Write(t.Delta.ToString());
                payload.Write(t.BalanceAfter.ToString());
                payload.Write(t.Reason ?? string.Empty);
            }
            PushNotice(actor, "RequestCurrencyHistoryResult", payload.GetArray());
        }

        private static void OnAdminCurrencyCommand(MessageEnvelope envelope)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid)
            {
                return;
            }

            string authError;
            // Admin rights are checked before the arguments are parsed, so a non-admin never gets
            // the usage text.
            if (!TryAuthorizeAdmin(actor, out authError))
            {
                ReplyResult(actor, "AdminCurrencyCommandResult", false, authError, string.Empty);
                return;
            }

            string args;
            string ignoredReason;
            if (!TryReadSingleString(envelope.PayloadBytes, out args, out ignoredReason) || string.IsNullOrWhiteSpace(args))
            {
                ReplyResult(actor, "AdminCurrencyCommandResult", false, "Usage: grant|freeze|unfreeze|repair-balance <player> [amount] [reason].", string.Empty);
                return;
            }

            // The limit of 3 keeps everything after the player token in one piece. Example: "grant
            // Bob -50 late fee" gives ["grant", "Bob", "-50 late fee"].
            string[] tokens = args.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2)
            {
                ReplyResult(actor, "AdminCurrencyCommandResult", false, "Usage: grant|freeze|unfreeze|repair-balance <player> [amount] [reason].", string.Empty);
                return;
            }

            string action = tokens[0].ToLowerInvariant();
            StablePlayerId target;
            string targetName;
            // All actions need the target to be online, because the id is resolved from connected
            // players.
            if (!TryResolveOnlinePlayerId(tokens[1], out target, out targetName))
            {
                ReplyResult(actor, "AdminCurrencyCommandResult", false, "No online player matches '" + tokens[1] + "' (admin currency actions require the target online - no offline lookup exists yet).", string.Empty);
                return;
            }

            switch (action)
            {
                case "grant":
                    {
                        // Splits the remainder into the amount and the rest of the line. "-50 late
                        // fee" becomes ["-50", "late fee"], so the reason can contain spaces.
                        string[] amountTokens = tokens.Length >= 3 ? tokens[2].Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                        long amount;
                        // Rejects a missing, non-numeric or zero amount. A negative amount
                        // deducts.
                        if (amountTokens.Length < 1 || !long.TryParse(amountTokens[0], out amount) || amount == 0)
                        {
                            ReplyResult(actor, "AdminCurrencyCommandResult", false, "Usage: grant <player> <amount> <reason> (amount may be negative to deduct).", string.Empty);
                            return;
                        }

                        string reason = amountTokens.Length >= 2 ? amountTokens[1] : "unspecified";
                        long newBalance;
                        string error;
                        // Each grant gets a fresh random id, so two identical commands count as
                        // two separate grants.
                        if (!TryApplyDelta(target, amount, "AdminGrant: " + reason, Guid.NewGuid().ToString("N"), out newBalance, out error))
                        {
                            ReplyResult(actor, "AdminCurrencyCommandResult", false, error, string.Empty);
                            return;
                        }

                        if (Log != null)
                        {
                            Log.LogWarning("[Economy] Admin " + actor + " " + (amount > 0 ? "granted " : "deducted ") + Math.Abs(amount) + " gold " + (amount > 0 ? "to " : "from ") + targetName + " (" + target + "): " + reason + ". New balance: " + newBalance);
                        }
                        ReplyResult(actor, "AdminCurrencyCommandResult", true, targetName + "'s new balance: " + newBalance, string.Empty);
                        break;
                    }

                case "freeze":
                    SetFrozen(target, true);
                    ReplyResult(actor, "AdminCurrencyCommandResult", true, targetName + "'s currency frozen.", string.Empty);
                    break;

                case "unfreeze":
                    SetFrozen(target, false);
                    ReplyResult(actor, "AdminCurrencyCommandResult", true, targetName + "'s currency unfrozen.", string.Empty);
                    break;

                case "repair-balance":
                    {
                        long? rebuilt = RepairBalance(target);
                        // A null result means the rebuild failed. The reply tells the admin the
                        // balance was left unchanged.
                        if (rebuilt == null)
                        {
                            ReplyResult(actor, "AdminCurrencyCommandResult", false, "Could not rebuild " + targetName + "'s balance from the ledger; it was left as it was.", string.Empty);
                            break;
                        }
                        ReplyResult(actor, "AdminCurrencyCommandResult", true, targetName + "'s balance rebuilt from the ledger: " + rebuilt, string.Empty);
                        break;
                    }

                default:
                    ReplyResult(actor, "AdminCurrencyCommandResult", false, "Unknown action '" + action + "'. Use grant, freeze, unfreeze, or repair-balance.", string.Empty);
                    break;
            }
        }

        private static void OnCurrencyReasonResult(MessageEnvelope envelope)
        {
            // A dedicated server has no local player to print to, so it ignores result replies.
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }

            bool ok;
            string message;
            string detail;
            // Reads the ok/message/detail layout written by ReplyResult. Detail is not shown.
            if (!TryReadSimpleResult(envelope.PayloadBytes, out ok, out message, out detail))
            {
                PrintError("Server reply was unreadable.");
                return;
            }

            if (ok)
            {
                PrintOk(message);
            }
            else
            {
                PrintError(message);
            }
        }

        private static void OnRequestCurrencyHistoryResult(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated())
            {
                return;
            }

            // A refusal comes in ReplyResult's layout, led by ok=false; a history reply leads with a non-empty name.
            if (TryReadSimpleResult(envelope.PayloadBytes, out bool ok, out string refusal, out _) && !ok)
            {
                PrintError(refusal);
                return;
            }

            try
            {
                // Reads in the order OnRequestCurrencyHistory wrote. Any read past the end throws
                // and is reported as unreadable.
                var reader = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                string subjectName = reader.ReadString();
                int count = reader.ReadInt();
                if (count == 0)
                {
                    Print(subjectName + ": no currency transactions.");
                    return;
                }

                Print("=== " + subjectName + "'s currency history (" + count + ") ===");
                for (int i = 0; i < count; i++)
                {
                    string when = reader.ReadString();
                    string delta = reader.ReadString();
                    string balance = reader.ReadString();
                    string reason = reader.ReadString();
                    // Positive deltas get a leading "+", so -50 shows as "-50" and 50 as "+50".
                    string sign = delta.StartsWith("-", StringComparison.Ordinal) ? string.Empty : "+";
                    Print(when + "  " + sign + delta + " -> " + balance + "  (" + reason + ")");
                }
            }
            catch (Exception)
            {
                PrintError("Server reply was unreadable.");
            }
        }

        /// <summary>Client side of <c>/economy</c>.</summary>
        public static void HandleEconomyCommand(string[] args)
        {
            // args[1] is the subcommand; args[0] is never read.
            if (args == null || args.Length < 2)
            {
                PrintEconomyHelp();
                return;
            }

            string sub = args[1].ToLowerInvariant();
            switch (sub)
            {
                case "balance":
                    SendToServer("RequestBalance", EncodeSingleString(args.Length >= 3 ? args[2] : string.Empty));
                    break;
                case "history":
                    // Everything after the subcommand is joined back into one string, and the
                    // server splits it again into player and count.
                    SendToServer("RequestCurrencyHistory", EncodeSingleString(args.Length >= 3 ? string.Join(" ", args.Skip(2)) : string.Empty));
                    break;
                case "grant":
                    // Needs a player, an amount and at least one reason word. The reason words are
                    // joined from index 4 onward.
                    if (args.Length < 5)
                    {
                        Print("Usage: /economy grant <player> <amount> <reason>.");
                        return;
                    }
                    SendToServer("AdminCurrencyCommand", EncodeSingleString("grant " + args[2] + " " + args[3] + " " + string.Join(" ", args.Skip(4))));
                    break;
                case "freeze":
                case "unfreeze":
                case "repair-balance":
                    if (args.Length < 3)
                    {
                        Print("Usage: /economy " + sub + " <player>.");
                        return;
                    }
                    // Any tokens after the player are dropped.
                    SendToServer("AdminCurrencyCommand", EncodeSingleString(sub + " " + args[2]));
                    break;
                case "help":
                    PrintEconomyHelp();
                    break;
                default:
                    Print("Unknown /economy subcommand '" + sub + "'. Type /economy help.");
                    break;
            }
        }

        private static void PrintEconomyHelp()
        {
            Print("/economy balance [player]  (checking another player is admin-only)");
            Print("/economy history [player] [count]  (default 10, max 50; another player is admin-only)");
            Print("/economy grant <player> <amount> <reason>  (admin, target must be online, negative amount deducts)");
            Print("/economy freeze|unfreeze <player>  (admin, target must be online)");
            Print("/economy repair-balance <player>  (admin, target must be online, rebuilds from the transaction log)");
        }

        // ---- Property handlers + helpers ----

        internal static void RegisterLandlordHandlers()
        {
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "RegisterProperty", OnRegisterProperty);
            // The result messages that carry only ok and a message share OnCurrencyReasonResult.
            // Replies that carry lists get their own handlers.
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "RegisterPropertyResult", OnCurrencyReasonResult);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "RequestProperties", OnRequestProperties);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "RequestPropertiesResult", OnRequestPropertiesResult);

            // Sale + rental.
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "ProposePropertySale", OnProposePropertySale);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "ProposePropertySaleResult", OnCurrencyReasonResult);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "ProposeRentalOffer", OnProposeRentalOffer);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "ProposeRentalOfferResult", OnCurrencyReasonResult);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "PendingProperty", OnPendingProperty);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "PendingPropertyResult", OnPendingPropertyResult);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "RespondProperty", OnRespondProperty);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "RespondPropertyResult", OnCurrencyReasonResult);

            // Rental-only.
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "RentPay", OnRentPay);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "RentPayResult", OnCurrencyReasonResult);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "RentStatus", OnRentStatus);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "RentStatusResult", OnRentStatusResult);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "RentEnd", OnRentEnd);
            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "RentEndResult", OnCurrencyReasonResult);

            Norvetec.Core.NorvetecCore.Messages.RegisterHandler("Economy", "PropertyNotice", OnPropertyNotice);
        }

        /// <summary>
        /// Loads every agreement lazily from the store on each enumeration, skipping null loads.
        /// Callers that enumerate it twice read the store twice.
        /// </summary>
        internal static IEnumerable<RentalAgreementRecord> AllAgreements()
        {
            foreach (string key in EconomyStores.Agreements.ListKeys(string.Empty))
            {
                RentalAgreementRecord record = EconomyStores.Agreements.Load(key);
                if (record != null)
                {
                    yield return record;
                }
            }
        }

        private static IEnumerable<IRegisteredLocation> MyProperties(StablePlayerId owner)
        {
            // Filters all rental property locations by owner id.
            return Norvetec.Core.NorvetecCore.Locations.GetByType(LocationType.RentalProperty).Where(l => l.OwnerPlayerId == owner);
        }

        private static bool TryFindOwnedProperty(StablePlayerId owner, string input, out IRegisteredLocation loc, out bool ambiguous)
        {
            loc = null;
            ambiguous = false;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string needle = input.Trim();
            var mine = MyProperties(owner).ToList();
            // An exact id match, ignoring case, is tried first and wins even when other ids share
            // the prefix.
            IRegisteredLocation exact = mine.FirstOrDefault(l => string.Equals(l.LocationId, needle, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                loc = exact;
                return true;
            }

            // Prefix matching needs at least 4 characters, so a very short input cannot pick a
            // property by accident.
            if (needle.Length < 4)
            {
                return false;
            }

            var prefix = mine.Where(l => l.LocationId.StartsWith(needle, StringComparison.OrdinalIgnoreCase)).ToList();
            if (prefix.Count == 1)
            {
                loc = prefix[0];
                return true;
            }

            // Several prefix matches set ambiguous and return false, which lets callers tell
            // "ambiguous" apart from "not found".
            if (prefix.Count > 1)
            {
                ambiguous = true;
            }
            return false;
        }

        private static bool TryFindAgreement(string input, out RentalAgreementRecord record, out bool ambiguous)
        {
            record = null;
            ambiguous = false;
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }

            string needle = input.Trim();
            // Same matching rules as TryFindOwnedProperty, but across every agreement and not just
            // the caller's.
            RentalAgreementRecord exact = AllAgreements().FirstOrDefault(a => string.Equals(a.AgreementId, needle, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
            {
                record = exact;
                return true;
            }

            if (needle.Length < 4)
            {
                return false;
            }

            // Agreements with a null id are skipped here. The exact-match pass above already
            // handles null safely.
            var prefix = AllAgreements().Where(a => a.AgreementId != null && a.AgreementId.StartsWith(needle, StringComparison.OrdinalIgnoreCase)).ToList();
            if (prefix.Count == 1)
            {
                record = prefix[0];
                return true;
            }

            if (prefix.Count > 1)
            {
                ambiguous = true;
            }
            return false;
        }

        private static void AppendRentHistory(RentalAgreementRecord record, string kind, string note)
        {
            if (record == null)
            {
                return;
            }
            if (record.History == null)
            {
                record.History = new List<RentPaymentHistoryEntry>();
            }
            record.History.Add(new RentPaymentHistoryEntry { AtUtc = DateTime.UtcNow, Kind = kind, Note = note ?? string.Empty });
            // Keeps only the newest MaxHistoryEntries by dropping the oldest entries from the
            // front.
            while (record.History.Count > RentalAgreementRecord.MaxHistoryEntries)
            {
                record.History.RemoveAt(0);
            }
        }

        private static bool SaveAgreement(RentalAgreementRecord record)
        {
            try
            {
                // Agreements are stored under their AgreementId, and a failed save is reported
                // through the return value.
                EconomyStores.Agreements.Save(record.AgreementId, record);
                return true;
            }
            catch (Exception ex)
            {
                if (Log != null)
                {
                    Log.LogError("[Economy] Failed to save rental agreement " + record.AgreementId + ": " + ex.Message);
                }
                return false;
            }
        }

        /// <summary>Best-effort cross-notification to the owner/tenant.</summary>
        private static void NotifyPropertyParty(string playerIdValue, string text)
        {
            try
            {
                // An invalid stored id means the notice is dropped.
                StablePlayerId target = StablePlayerId.FromPersistedString(playerIdValue);
                if (!target.IsValid)
                {
                    return;
                }
                PushNotice(target, "PropertyNotice", EncodeSingleString(text));
            }
            catch (Exception)
            {
                // offline is fine - they'll discover the state when they next look
            }
        }

        private static List<string> ResolveLandlordPiecePrefabNames()
        {
            // The result is cached once an attempt is made, including a null result after a
            // failure, so a failed resolve is not retried.
            if (_landlordPiecePrefabNamesResolveAttempted)
            {
                return _landlordPiecePrefabNames;
            }
            // Before the scene is loaded this returns null without marking an attempt, so a later
            // call tries again.
            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null)
            {
                return null;
            }

            _landlordPiecePrefabNamesResolveAttempted = true;
            try
            {
                var names = new List<string>();
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null)
                    {
                        continue;
                    }
                    Piece piece;
                    try
                    {
                        // A prefab whose GetComponent throws is skipped instead of ending the
                        // scan.
                        piece = go.GetComponent<Piece>();
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    if (piece == null)
                    {
                        continue; // only Pieces carry ZDO Creator/access
                    }
                    names.Add(go.name);
                }
                _landlordPiecePrefabNames = names;
            }
            catch (Exception ex)
            {
                if (Log != null)
                {
                    Log.LogWarning("[Economy] Resolving piece prefabs for ownership rewrite failed: " + ex.Message);
                }
                _landlordPiecePrefabNames = null;
            }
            return _landlordPiecePrefabNames;
        }

        /// <summary>
        /// Enumerates every placed Piece within <paramref name="radius"/> of
        /// <paramref name="center"/>, hands its access control to
        /// <paramref name="buyer"/> and rewrites its displayed Creator to the
        /// same player.
        /// </summary>
        private static void TryRewritePieceOwnership(Vector3 center, float radius, StablePlayerId buyer)
        {
            try
            {
                List<string> prefabNames = ResolveLandlordPiecePrefabNames();
                if (prefabNames == null || prefabNames.Count == 0 || ZDOMan.instance == null)
                {
                    return;
                }

                // Display name: the buyer's index in the world's persisted player
                // history is what ZDOVars.s_creatorIndex resolves to.
                int creatorIndex = -1;
                try
                {
                    World world = ZNet.instance != null ? ZNet.World : null;
                    List<ZNet.CrossNetworkUserInfo> history = world != null ? world.m_playerHistory : null;
                    if (history != null)
                    {
                        // Matches on the string form of the history entry's id against the buyer's
                        // stable id value, comparing exactly.
                        creatorIndex = history.FindIndex(p => string.Equals(p.m_id.ToString(), buyer.Value, StringComparison.Ordinal));
                    }
                }
                catch (Exception)
                {
                    creatorIndex = -1;
                }
                if (creatorIndex < 0 && Log != null)
                {
                    Log.LogWarning("[Economy] ADR-0011 display rewrite skipped for " + buyer + " - not found in world player history.");
                }

                // Access control (ZDO 'creator' key): connected peer only.
                long creatorPlayerId = 0L;
                bool accessControlFound = false;
                try
                {
                    foreach (ZNetPeer peer in ZNet.instance.GetConnectedPeers())
                    {
                        if (PeerIdentity.FromPeer(peer) == buyer)
                        {
                            creatorPlayerId = peer.m_playerID;
                            accessControlFound = true;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // leave Creator itself alone too - a half-applied rewrite is worse than none
                }
                if (!accessControlFound && Log != null)
                {
                    Log.LogWarning("[Economy] ADR-0011 access-control rewrite skipped for " + buyer + " - not currently connected.");
                }

                // Continues if either value was found. Each half is written independently below.
                if (creatorIndex < 0 && !accessControlFound)
                {
                    return; // nothing to rewrite for this buyer this session at all
                }

                int pieceCount = 0;
                int indexWritten = 0;
                int accessWritten = 0;
                // Compared against squared horizontal distance, which avoids a square root.
                // Example: radius 30 gives 900, and a piece at dx 20, dz 25 gives 1025, so it is
                // outside.
                float radiusSq = radius * radius;
                var foundZdos = new List<ZDO>();

                foreach (string prefabName in prefabNames)
                {
                    // The list is reused for each prefab and cleared so counts never carry over
                    // between prefabs.
                    foundZdos.Clear();
                    int iteratorIndex = 0;
                    bool hasNext;
                    int batchGuard = 0;
                    // Asks for more ZDOs while the call returns false, up to 10000 calls per
                    // prefab. An exception ends only this prefab's enumeration.
                    do
                    {
                        try
                        {
                            hasNext = ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, foundZdos, ref iteratorIndex);
                        }
                        catch (Exception)
                        {
                            break; // one prefab's enumeration failing shouldn't abort the rest
                        }
                        batchGuard++;
                    }
                    while (!hasNext && batchGuard < 10000);

                    foreach (ZDO piece in foundZdos)
                    {
                        if (piece == null)
                        {
                            continue;
                        }

                        Vector3 position;
                        try
                        {
                            position = piece.GetPosition();
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        float dx = position.x - center.x;
                        float dz = position.z - center.z;
                        // Height is ignored, so the claim is a vertical cylinder and not a sphere.
                        if ((dx * dx) + (dz * dz) > radiusSq)
                        {
                            continue;
                        }

                        pieceCount++;
                        try
                        {
                            // This session takes ownership of the ZDO before its values are set.
                            piece.SetOwner(ZDOMan.GetSessionID());

                            if (creatorIndex >= 0)
                            {
                                // Writes the buyer's history index, which the game resolves to the
                                // creator name it displays.
                                piece.Set(ZDOVars.s_creatorIndex, creatorIndex, false);
                                indexWritten++;
                            }
                            if (accessControlFound)
                            {
                                // Writes the buyer's peer player id into the creator key, which is
                                // what access checks read.
                                piece.Set(ZDOVars.s_creator, creatorPlayerId);
                                accessWritten++;
                            }
                        }
                        catch (Exception ex)
                        {
                            if (Log != null)
                            {
                                Log.LogWarning("[Economy] ADR-0011 rewrite failed for one piece: " + ex.Message);
                            }
                        }
                    }
                }

                if (Log != null)
                {
                    Log.LogInfo("[Economy] ADR-0011 ownership rewrite for " + buyer + ": " + pieceCount + " piece(s) in claim, " + indexWritten + " display-rewritten, " + accessWritten + " access-rewritten.");
                }
            }
            catch (Exception ex)
            {
                if (Log != null)
                {
                    Log.LogWarning("[Economy] ADR-0011 piece-ownership rewrite failed entirely (registry transfer already stands regardless): " + ex.Message);
                }
            }
        }

        private static void OnRegisterProperty(MessageEnvelope envelope)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid)
            {
                return;
            }

            string arg;
            string reason;
            // The configured default radius applies unless the payload holds a positive number.
            float radius = EconomyPlugin.DefaultRentalPropertyRadius.Value;
            if (TryReadSingleString(envelope.PayloadBytes, out arg, out reason) && !string.IsNullOrWhiteSpace(arg))
            {
                float parsed;
                if (float.TryParse(arg.Trim(), out parsed) && parsed > 0f)
                {
                    radius = parsed;
                }
            }

            UnityEngine.Vector3 center;
            // The property is centred on where the sender is standing now.
            if (!TryGetPosition(actor, out center))
            {
                ReplyResult(actor, "RegisterPropertyResult", false, "Could not determine your position. Try again in a moment.", string.Empty);
                return;
            }

            IRegisteredLocation location;
            try
            {
                // An exception from registration, such as one refusing the location, is passed
                // back to the player as its message text.
                location = Norvetec.Core.NorvetecCore.Locations.Register(LocationType.RentalProperty, actor, null, center, radius, false);
            }
            catch (Exception ex)
            {
                ReplyResult(actor, "RegisterPropertyResult", false, ex.Message, string.Empty);
                return;
            }

            // The event is published only after registration succeeds, with "Player" as the owner
            // kind.
            Norvetec.Core.NorvetecCore.Events.Publish(new PropertyRegisteredEvent("Economy", location.LocationId, "Player", actor));
            ReplyResult(actor, "RegisterPropertyResult", true, "Property " + ShortId(location.LocationId) + " registered (radius " + radius.ToString("0") + "m).", string.Empty);
        }

        private static void OnRequestProperties(MessageEnvelope envelope)
        {
            if (!IsServerAuthority())
            {
                return;
            }

            StablePlayerId actor = envelope.SenderId;
            if (!actor.IsValid)
            {
                return;
            }

            var mine = MyProperties(actor).ToList();
            // Only agreements where the sender is the tenant and whose status is neither
            // Terminated nor Expired.
            var rentedByThem = AllAgreements()
                .Where(a => string.Equals(a.TenantPlayerIdValue, actor.Value, StringComparison.Ordinal)
                    && !string.Equals(a.Status, "Terminated", StringComparison.Ordinal)
                    && !string.Equals(a.Status, "Expired", StringComparison.Ordinal))
                .ToList();

            // Layout is the count of owned properties, then per property its id, radius and
            // occupancy text, then the count of the caller's rentals, then per rental its
            // agreement id, short location id, status and rent. OnRequestPropertiesResult reads it
            // back in the same order.
            var payload = new ZPackage();
            payload.Write(mine.Count);
            foreach (IRegisteredLocation l in mine)
            {
                // A property counts as rented only while it has an agreement that is Active or
                // Overdue. The store is read again for each property.
                RentalAgreementRecord agreement = AllAgreements().FirstOrDefault(a => string.Equals(a.LocationId, l.LocationId, StringComparison.Ordinal) && (string.Equals(a.Status, "Active", StringComparison.Ordinal) || string.Equals(a.Status, "Overdue", StringComparison.Ordinal)));
                payload.Write(l.LocationId ?? string.Empty);
                payload.Write(l.Radius.ToString("0"));
                payload.Write(agreement != null ? "rented to " + NameOf(StablePlayerId.FromPersistedString(agreement.TenantPlayerIdValue)) : "vacant");
            }

            payload.Write(rentedByThem.Count);
            foreach (RentalAgreementRecord a in rentedByThem)
            {
                payload.Write(a.AgreementId ?? string.Empty);
                payload.Write(ShortId(a.LocationId));
                payload.Write(a.Status ?? string.Empty);
                payload.Write(a.RentAmountPerPeriod.ToString());
            }

            PushNotice(actor, "RequestPropertiesResult", payload.GetArray());
        }
    }
}
