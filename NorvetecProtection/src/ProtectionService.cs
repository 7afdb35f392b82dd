/*
 * Runs admin-only offline-build tooling for a server and its clients. A /decay chat command on the
 * client packs a small payload into a MessageEnvelope and sends it to the server. The server's
 * registered handlers check server role and admin status, then collect piece observations, build
 * census reports, list or destroy destruction candidates, and answer with one text reply. Full
 * sweeps, whether requested or driven by the Ticker component on a timer, diff against a persisted
 * revision ledger and save it. They then re-evaluate each owner's decay verdict, push warning
 * notices, reconcile the persisted candidate ledger and optionally destroy a capped number of
 * candidates, each destroy going through one re-checking path that tries to append an audit
 * record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using Norvetec.Core;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;
using Norvetec.Core.Locations;
using Norvetec.Core.Networking;
using Norvetec.Core.Persistence;
using Norvetec.Protection.Census;
using Norvetec.Protection.Decay;
using UnityEngine;

namespace Norvetec.Protection
{
    /// <summary>
    /// Static, so the stores below are shared by every handler and by Ticker. Replies are routed
    /// back by looking up the requester's connected peer, so a requester who disconnects
    /// mid-request gets no reply.
    /// </summary>
    public static class ProtectionService
    {
        /// <summary>
        /// Shown after an unknown subcommand. The longer usage block printed when no subcommand is
        /// given is separate text in HandleDecayCommand, so both need editing together when
        /// subcommands change.
        /// </summary>
        public const string CommandHelpText =
            "/decay census | around [radius] | candidates | destroy <id> - admin-only offline-build tools (destroy is the only destructive subcommand, ADR-0025 Stage 2)";

        /// <summary>
        /// Server-wide revision ledger, loaded and saved whole on each full sweep; local sweeps
        /// only read it. All four stores stay null until Init runs.
        /// </summary>
        private static IPersistentStore<RevisionLedgerRecord> _store;
        /// <summary>
        /// Holds each owner's last decay verdict so EvaluateAndNotifyDecay reacts only to changes,
        /// not to every sweep.
        /// </summary>
        private static IPersistentStore<DecayWarningRecord> _warningStore;
        /// <summary>
        /// Dry-run list of destroyable pieces keyed by "&lt;userId&gt;:&lt;id&gt;" strings. It is
        /// rebuilt per owner by each sweep, read by the candidates command, and shrunk by destroy
        /// attempts that resolve an entry.
        /// </summary>
        private static IPersistentStore<DestructionCandidateLedgerRecord> _destructionCandidateStore;
        /// <summary>
        /// Audit trail of completed destructions, appended to by TryDestroyOneCandidate only after
        /// the world object has been destroyed.
        /// </summary>
        private static IPersistentStore<DestructionRecord> _destructionRecordStore;

        // How many top offenders to list in-game per census command - the full report is server-log only.
        private const int SummaryTopPlayers = 8;

        /// <summary>
        /// Borrowed from the plugin and may be null, which is why every log call below is guarded.
        /// </summary>
        private static ManualLogSource Log { get { return ProtectionPlugin.Log; } }

        /// <summary>
        /// Opens all four stores under the same "Protection" name and registers every handler on
        /// both client and server. Each server handler returns at once when this process is not the
        /// server, and both client handlers return early on a dedicated server, so one registration
        /// serves both roles.
        /// </summary>
        public static void Init()
        {
            // Must run before any message arrives or any sweep starts: OnRequestCensus and
            // RunSweepAndPersist use these fields without a null check.
            _store = NorvetecCore.OpenStore<RevisionLedgerRecord>("Protection");
            _warningStore = NorvetecCore.OpenStore<DecayWarningRecord>("Protection");
            _destructionCandidateStore = NorvetecCore.OpenStore<DestructionCandidateLedgerRecord>("Protection");
            _destructionRecordStore = NorvetecCore.OpenStore<DestructionRecord>("Protection");
            NorvetecCore.Messages.RegisterHandler("Protection", "RequestCensus", OnRequestCensus);
            NorvetecCore.Messages.RegisterHandler("Protection", "RequestCensusAround", OnRequestCensusAround);
            // Every reply lands in OnCensusResult: the payload is human-readable text either way.
            NorvetecCore.Messages.RegisterHandler("Protection", "CensusResult", OnCensusResult);
            // Push-only, no reply expected - fires when the automatic sweep newly escalates this player's adoption-decay verdict.
            NorvetecCore.Messages.RegisterHandler("Protection", "DecayWarningNotice", OnDecayWarningNotice);
            // Dry-run listing of who's currently eligible for destruction + a request to destroy one candidate.
            NorvetecCore.Messages.RegisterHandler("Protection", "RequestDestructionCandidates", OnRequestDestructionCandidates);
            NorvetecCore.Messages.RegisterHandler("Protection", "RequestDestroyCandidate", OnRequestDestroyCandidate);
            // A per-piece listing (each piece's own id, not aggregated by owner) of everything within a radius.
            NorvetecCore.Messages.RegisterHandler("Protection", "RequestPieceList", OnRequestPieceList);
        }

        /// <summary>
        /// Client-side /decay &lt;subcommand&gt; dispatch (see <see cref="CommandHelpText"/> for what each
        /// does and what authorisation it needs). Unknown subcommands print the full usage line rather than guessing.
        /// </summary>
        public static void HandleDecayCommand(string[] args)
        {
            // args[0] is the command word itself, so a bare "/decay" has Length 1 and gets the
            // usage block instead of a request.
            if (args == null || args.Length < 2)
            {
                Print("/decay census  -  full server sweep (admin only)");
                Print("/decay around [radius 1-500]  -  local sweep around you (admin only)");
                Print("/decay list [radius 1-500]  -  list every piece's id near you, not just eligible ones (admin only, read-only)");
                Print("/decay candidates  -  ADR-0025 Stage 1: list pieces currently eligible for destruction (dry-run only, admin only)");
                Print("/decay destroy <id>  -  ADR-0025 Stage 2: destroy exactly one named piece from the candidate list (admin only, irreversible)");
                return;
            }

            // Lower-cased so "/decay Census" and "/decay census" both match.
            string sub = args[1].ToLowerInvariant();
            switch (sub)
            {
                case "census":
                    SendToServer("RequestCensus", EncodeEmpty(), "Requesting full census...");
                    break;
                case "around":
                    // Default radius when none is given. The accepted range is strictly above 0
                    // and at most 500, so "0" and "600" print usage while "0.5" passes.
                    float radius = 60f;
                    if (args.Length >= 3)
                    {
                        if (!float.TryParse(args[2], out radius) || radius <= 0f || radius > 500f)
                        {
                            Print("Usage: /decay around [radius 1-500]");
                            // This break leaves the whole switch, so a bad radius sends nothing to
                            // the server.
                            break;
                        }
                    }
                    ZPackage around = new ZPackage();
                    // Payload is one float, matching the ReadSingle in OnRequestCensusAround; the
                    // server repeats the range check on its side.
                    around.Write(radius);
                    SendToServer("RequestCensusAround", around.GetArray(), "Requesting local census...");
                    break;
                case "candidates":
                    SendToServer("RequestDestructionCandidates", EncodeEmpty(), "Requesting destruction-candidate list...");
                    break;
                case "list":
                    // Defaults to 20 m rather than the 60 m of "around"; the same range rule
                    // applies and OnRequestPieceList enforces it again.
                    float listRadius = 20f;
                    if (args.Length >= 3)
                    {
                        if (!float.TryParse(args[2], out listRadius) || listRadius <= 0f || listRadius > 500f)
                        {
                            Print("Usage: /decay list [radius 1-500]");
                            break;
                        }
                    }
                    ZPackage list = new ZPackage();
                    list.Write(listRadius);
                    SendToServer("RequestPieceList", list.GetArray(), "Requesting piece list...");
                    break;
                case "destroy":
                    // The id is passed through as typed. It only has to match a candidate-ledger
                    // key exactly, and any mismatch comes back from the server as not on the list.
                    if (args.Length < 3 || string.IsNullOrEmpty(args[2]))
                    {
                        Print("Usage: /decay destroy <id>  (id from /decay candidates)");
                        break;
                    }
                    ZPackage destroy = new ZPackage();
                    // Single string payload, read by ReadString in OnRequestDestroyCandidate.
                    destroy.Write(args[2]);
                    SendToServer("RequestDestroyCandidate", destroy.GetArray(), "Requesting destruction of '" + args[2] + "'...");
                    break;
                default:
                    Print("Unknown /decay subcommand '" + sub + "'. Usage: " + CommandHelpText);
                    break;
            }
        }

        /// <summary>
        /// Client side of every server reply. ReplyResult writes an ok flag then the text. The flag
        /// is read only to advance past it, since success and failure are both shown as plain chat
        /// text.
        /// </summary>
        private static void OnCensusResult(MessageEnvelope envelope)
        {
            // A headless dedicated server has no local console to write to.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try
            {
                // A null payload becomes an empty buffer. Any read failure, including a short or
                // missing payload, lands in the catch, which prints a fixed message instead.
                ZPackage reader = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                reader.ReadBool();
                Print(reader.ReadString());
            }
            catch (Exception) { Print("Census reply was unreadable."); }
        }

        /// <summary>
        /// Server-push-only handler for the decay warning notice. Text-only payload.
        /// </summary>
        private static void OnDecayWarningNotice(MessageEnvelope envelope)
        {
            // Same as OnCensusResult: a headless dedicated server has no local console to write to.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try
            {
                // PushDecayNotice writes only a string with no ok flag, so unlike OnCensusResult
                // nothing is skipped first. Empty text and read failures print nothing.
                ZPackage reader = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                string text = reader.ReadString();
                if (!string.IsNullOrEmpty(text))
                {
                    Print(text);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Writes to the local chat window. When there is no chat instance, such as on a dedicated
        /// server, the text is dropped without error.
        /// </summary>
        private static void Print(string text)
        {
            try
            {
                if (Chat.instance != null) Chat.instance.AddString(text);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the default, invalid id when there is no network, when this process is the
        /// server, or on any exception. On a client the identity is derived from the first entry of
        /// GetPeers.
        /// </summary>
        private static StablePlayerId ResolveLocalIdentity()
        {
            try
            {
                if (ZNet.instance == null || ZNet.instance.IsServer()) return default(StablePlayerId);
                List<ZNetPeer> peers = ZNet.instance.GetPeers();
                if (peers == null || peers.Count == 0) return default(StablePlayerId);
                return PeerIdentity.FromPeer(peers[0]);
            }
            catch (Exception) { return default(StablePlayerId); }
        }

        /// <summary>
        /// Stamps the request with the local identity, which the server uses for the admin check
        /// and for routing the reply. The pending text is printed only after the transport accepts
        /// the envelope, so a failed send shows one error and no progress line.
        /// </summary>
        private static void SendToServer(string messageType, byte[] payload, string pendingMessage)
        {
            StablePlayerId local = ResolveLocalIdentity();
            if (!local.IsValid) { Print("Could not resolve your own identity yet - try again in a moment."); return; }
            // SequenceNumber is 0 here and in every other envelope this class builds; nothing in
            // this class orders or deduplicates messages.
            MessageEnvelope env = new MessageEnvelope
            {
                ProtocolVersion = 1, Category = "Protection", MessageType = messageType,
                SenderId = local, SequenceNumber = 0, PayloadBytes = payload
            };
            if (!NorvetecCore.Transport.SendToServer(env))
            {
                Print("Could not reach the server right now.");
                return;
            }
            if (!string.IsNullOrEmpty(pendingMessage)) Print(pendingMessage);
        }

        /// <summary>
        /// Payload for requests whose server handler reads nothing (census and candidates): one
        /// empty string, so the envelope still carries bytes.
        /// </summary>
        private static byte[] EncodeEmpty()
        {
            ZPackage writer = new ZPackage();
            writer.Write(string.Empty);
            return writer.GetArray();
        }

        /// <summary>
        /// Full census on request. It calls the same RunSweepAndPersist as the timed sweep, so a
        /// manual request also updates warnings and candidates and can trigger auto-destruction.
        /// </summary>
        private static void OnRequestCensus(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId sender = envelope.SenderId;

            string denyReason;
            if (!TryAuthorizeAdmin(sender, out denyReason))
            {
                ReplyResult(sender, false, denyReason);
                return;
            }

            CensusReport report = RunSweepAndPersist(PieceCensus.CollectAll());
            LogReport(report, "full");
            // The requester gets only the short summary; the full per-owner breakdown goes to the
            // server log first.
            ReplyResult(sender, true, FormatSummary(report, "Full census"));
        }

        private static void OnRequestDestructionCandidates(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId sender = envelope.SenderId;

            string denyReason;
            if (!TryAuthorizeAdmin(sender, out denyReason)) { ReplyResult(sender, false, denyReason); return; }

            // Only reads the ledger, so the list reflects the last sweep. Nothing is destroyed or
            // saved here.
            if (_destructionCandidateStore == null) { ReplyResult(sender, false, "Not initialised."); return; }
            DestructionCandidateLedgerRecord ledger = DestructionCandidateStore.LoadOrEmpty(_destructionCandidateStore);
            ReplyResult(sender, true, FormatDestructionCandidates(ledger));
        }

        /// <summary>
        /// Sorts by time since first flagged, largest first, so the longest-eligible pieces appear
        /// at the top. At most 24 entries are listed: with 30 candidates the header still says 30,
        /// then 24 lines and a truncation marker. Ages are days with one decimal, so a piece
        /// flagged 36 hours ago prints 1.5d.
        /// </summary>
        private static string FormatDestructionCandidates(DestructionCandidateLedgerRecord ledger)
        {
            if (ledger.Candidates == null || ledger.Candidates.Count == 0) return "0 pieces currently eligible for destruction.";
            DateTime now = DateTime.UtcNow;
            const int Max = 24;
            StringBuilder sb = new StringBuilder();
            sb.Append(ledger.Candidates.Count).Append(" piece(s) eligible. Use the id with /decay destroy <id> (Stage 2, admin, irreversible).\n");
            int shown = 0;
            foreach (DestructionCandidateEntry c in ledger.Candidates.Values.OrderByDescending(c => now - c.FirstFlaggedUtc))
            {
                if (shown >= Max) { sb.Append("...(truncated)"); break; }
                double days = (now - c.FirstFlaggedUtc).TotalDays;
                sb.Append("  [").Append(c.ZdoKey).Append("] ")
                  .Append(c.PrefabName).Append(" @ (")
                  .Append(c.PosX.ToString("0")).Append(",").Append(c.PosY.ToString("0")).Append(",").Append(c.PosZ.ToString("0")).Append(") owner ")
                  .Append(c.OwnerStablePlayerId).Append(", eligible ")
                  .Append(days.ToString("0.0")).Append("d\n");
                shown++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Explicit admin command: destroys exactly one named candidate from the dry-run
        /// ledger, identified by its "&lt;userId&gt;:&lt;id&gt;" key. Re-checks the piece and its exemption
        /// fresh before touching anything (never trusts the stored snapshot alone) and authorises only admins.
        /// </summary>
        private static void OnRequestDestroyCandidate(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId sender = envelope.SenderId;

            string denyReason;
            if (!TryAuthorizeAdmin(sender, out denyReason)) { ReplyResult(sender, false, denyReason); return; }

            string zdoKeyArg;
            try
            {
                ZPackage reader = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                zdoKeyArg = reader.ReadString();
            }
            catch (Exception) { ReplyResult(sender, false, "Malformed request."); return; }

            if (string.IsNullOrEmpty(zdoKeyArg)) { ReplyResult(sender, false, "Usage: /decay destroy <id>  (id from /decay candidates)"); return; }
            if (_destructionCandidateStore == null || _destructionRecordStore == null) { ReplyResult(sender, false, "Not initialised."); return; }

            // The admin's host name becomes the audit label stored in the DestructionRecord. If it
            // cannot be read the record says "unknown", but the destroy still proceeds because
            // authorisation already passed above.
            string adminHost = "unknown";
            try { ZNetPeer adminPeer = FindPeer(sender); adminHost = (adminPeer != null && adminPeer.m_socket != null) ? adminPeer.m_socket.GetHostName() : "unknown"; } catch (Exception) { }

            DestructionCandidateLedgerRecord ledger = DestructionCandidateStore.LoadOrEmpty(_destructionCandidateStore);
            string detail;
            DestroyOutcome outcome = TryDestroyOneCandidate(ledger, zdoKeyArg, adminHost, "Stage2-ManualAdmin", out detail);
            // Saved whatever the outcome, because refusals that resolve an entry also remove it
            // from the ledger; when nothing changed, the same ledger is written back.
            DestructionCandidateStore.Save(_destructionCandidateStore, ledger, Log);
            // Only Destroyed is reported as ok; every refusal's reason comes back as the detail
            // text.
            ReplyResult(sender, outcome == DestroyOutcome.Destroyed, detail);
        }

        /// <summary>
        /// The checkpoint-protected, audit-logged destruction every trigger goes through -
        /// <see cref="OnRequestDestroyCandidate"/> (manual admin command) and
        /// <see cref="RunAutoDestructionIfEnabled"/> (automatic sweep) are both just callers of this.
        /// <paramref name="triggeredByLabel"/> is the audit field both get recorded under (an admin's host name,
        /// or the literal "AutoSweep"); <paramref name="stageLabel"/> goes into log messages/the record's Stage field.
        /// Any one of "no longer on the candidate list", "gone from the live world", "now exempt", or
        /// "verdict is no longer Warn100" aborts without destroying anything (and the definitively-resolved
        /// outcomes remove the entry from the candidate list). A destroy that was approved but then threw
        /// stays on the list. Every attempt is logged server-side with its outcome.
        /// </summary>
        private static DestroyOutcome TryDestroyOneCandidate(DestructionCandidateLedgerRecord ledger, string zdoKeyArg, string triggeredByLabel, string stageLabel, out string detail)
        {
            DestructionCandidateEntry entry;
            // Lookup is by exact key, so the caller must pass the id string as the candidates list
            // shows it. Nothing is removed on this path because there is no entry.
            if (ledger.Candidates == null || !ledger.Candidates.TryGetValue(zdoKeyArg, out entry))
            {
                detail = "'" + zdoKeyArg + "' is not on the current destruction-candidate list. Run /decay candidates first.";
                if (Log != null) Log.LogInfo("[Protection] ADR-0025 " + stageLabel + ": '" + zdoKeyArg + "' not on candidate list - refused, nothing destroyed. (triggered by " + triggeredByLabel + ")");
                return DestroyOutcome.NotOnList;
            }

            // Key format is "<userId>:<id>". For example, "123:45" splits into userId 123 and id
            // 45. A key with extra colons or non-numeric parts is refused but left on the list,
            // unlike the refusals that follow.
            string[] parts = zdoKeyArg.Split(':');
            long userId; uint id;
            if (parts.Length != 2 || !long.TryParse(parts[0], out userId) || !uint.TryParse(parts[1], out id))
            {
                detail = "Malformed id '" + zdoKeyArg + "'.";
                if (Log != null) Log.LogWarning("[Protection] ADR-0025 " + stageLabel + ": malformed id '" + zdoKeyArg + "' (was on the candidate list, but not a parseable ZdoKey - should not happen). Refused, nothing destroyed.");
                return DestroyOutcome.MalformedId;
            }
            ZDOID targetId = new ZDOID(userId, id);

            PieceObservation fresh;
            // A fresh observation of just this one object, so exemption and owner come from the
            // live world rather than from the snapshot taken when the piece was flagged.
            if (!PieceCensus.TryObserveSingle(targetId, out fresh))
            {
                ledger.Candidates.Remove(zdoKeyArg);
                detail = "'" + zdoKeyArg + "' no longer exists. Removed from the candidate list; nothing destroyed.";
                if (Log != null) Log.LogInfo("[Protection] ADR-0025 " + stageLabel + ": '" + zdoKeyArg + "' no longer exists - refused, removed from candidate list, nothing destroyed.");
                return DestroyOutcome.NoLongerExists;
            }
            // Exempt pieces are dropped from the list instead of destroyed, so a piece that became
            // protected after being flagged survives.
            if (fresh.Exempt)
            {
                ledger.Candidates.Remove(zdoKeyArg);
                detail = "'" + zdoKeyArg + "' is no longer eligible (now exempt - hall/claim). Removed from the candidate list, not destroyed.";
                if (Log != null) Log.LogInfo("[Protection] ADR-0025 " + stageLabel + ": '" + zdoKeyArg + "' now exempt (hall/claim) - refused, removed from candidate list, nothing destroyed.");
                return DestroyOutcome.NowExempt;
            }

            // Re-verify the owner's current verdict the same way the dry run flagged them.
            double windowDays = ProtectionPlugin.AbandonmentWindowDays != null ? ProtectionPlugin.AbandonmentWindowDays.Value : 0d;
            DateTime now = DateTime.UtcNow;
            // Builds a one-entry map so the owner is resolved exactly as in a sweep: guild hall,
            // rental location or player record. An owner with no resolvable last-seen time is
            // evaluated with null.
            Dictionary<string, DateTime> ownerLastSeen = BuildLastSeenMap(new List<PieceObservation> { fresh });
            DateTime? freshLastSeen = null;
            { DateTime lastSeen; if (ownerLastSeen.TryGetValue(fresh.OwnerStablePlayerId ?? string.Empty, out lastSeen)) freshLastSeen = lastSeen; }
            DecayVerdict freshVerdict = DecayPolicy.Evaluate(freshLastSeen, now, windowDays);
            // Only Warn100 permits destruction. Any other verdict, for instance after the owner
            // was seen again, removes the entry instead.
            if (freshVerdict != DecayVerdict.Warn100)
            {
                ledger.Candidates.Remove(zdoKeyArg);
                detail = "'" + zdoKeyArg + "' is no longer eligible (owner verdict is now " + freshVerdict + ", not Warn100). Removed from the candidate list, not destroyed.";
                if (Log != null) Log.LogInfo("[Protection] ADR-0025 " + stageLabel + ": '" + zdoKeyArg + "' live verdict is now " + freshVerdict + " (not Warn100) - refused, removed from candidate list, nothing destroyed.");
                return DestroyOutcome.VerdictNotWarn100;
            }

            // Fetched again just before destroying. This branch covers the object disappearing
            // after TryObserveSingle succeeded.
            ZDO zdo = ZDOMan.instance.GetZDO(targetId);
            if (zdo == null)
            {
                ledger.Candidates.Remove(zdoKeyArg);
                detail = "'" + zdoKeyArg + "' vanished between the re-check and now. Nothing destroyed.";
                if (Log != null) Log.LogInfo("[Protection] ADR-0025 " + stageLabel + ": '" + zdoKeyArg + "' vanished between re-check and destroy - refused, removed from candidate list, nothing destroyed.");
                return DestroyOutcome.Vanished;
            }

            // Actually destroy: take ownership first, then destroy.
            try
            {
                // Ownership is set to this session before DestroyZDO is called. An exception in
                // either call returns DestroyThrew and keeps the entry, so a later attempt can
                // retry.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
            }
            catch (Exception ex)
            {
                detail = "Destroy failed: " + ex.Message;
                if (Log != null) Log.LogError("[Protection] ADR-0025 " + stageLabel + " destroy FAILED for " + zdoKeyArg + ": " + ex);
                return DestroyOutcome.DestroyThrew;
            }

            // The entry is removed only after the destroy call returned. The record takes prefab,
            // position and owner from the fresh observation and the eligibility age from the
            // ledger entry's FirstFlaggedUtc. For example, a piece flagged 3.5 days earlier
            // records EligibleForDays 3.5.
            ledger.Candidates.Remove(zdoKeyArg);
            double daysEligible = (now - entry.FirstFlaggedUtc).TotalDays;
            DestructionRecord record = new DestructionRecord
            {
                ZdoKey = zdoKeyArg,
                PrefabName = fresh.PrefabName,
                PosX = fresh.PosX,
                PosY = fresh.PosY,
                PosZ = fresh.PosZ,
                OwnerStablePlayerId = fresh.OwnerStablePlayerId,
                Verdict = freshVerdict.ToString(),
                EligibleForDays = daysEligible,
                DestroyedByAdminHostName = triggeredByLabel,
                DestroyedAtUtc = now,
                Stage = stageLabel
            };
            // A failed append does not undo the destruction. It only adds a warning to the detail
            // text, and the store is handed the log to report the error.
            bool recorded = DestructionRecordStore.Append(_destructionRecordStore, record, Log);

            detail = "Destroyed " + fresh.PrefabName + " (" + zdoKeyArg + "), owner " + fresh.OwnerStablePlayerId + ", eligible " + daysEligible.ToString("0.0") + " days.";
            if (!recorded) detail += " WARNING: audit record failed to write - this destruction is NOT in the audit trail, see error log.";
            if (Log != null) Log.LogInfo("[Protection] ADR-0025 " + stageLabel + ": DESTROYED " + fresh.PrefabName + " (" + zdoKeyArg + ") owner " + fresh.OwnerStablePlayerId + ", eligible " + daysEligible.ToString("0.0") + "d, triggered by '" + triggeredByLabel + "'.");
            return DestroyOutcome.Destroyed;
        }

        /// <summary>
        /// Automatic destruction: called at the end of each census sweep's
        /// EvaluateAndNotifyDecay. Reuses <see cref="TryDestroyOneCandidate"/> unchanged (same checkpoint
        /// re-check as the manual destroy, same audit record) - the only difference is the trigger is the sweep
        /// rather than a named admin command. Gated by <see cref="ProtectionPlugin.EnableAutoDestruction"/>
        /// and capped by <see cref="ProtectionPlugin.MaxAutoDestructionsPerSweep"/>.
        /// </summary>
        private static void RunAutoDestructionIfEnabled(DestructionCandidateLedgerRecord candidateLedger)
        {
            // Off unless the config entry exists and is true; a missing or non-positive cap below
            // also disables it.
            if (ProtectionPlugin.EnableAutoDestruction == null || !ProtectionPlugin.EnableAutoDestruction.Value) return;
            if (candidateLedger == null || candidateLedger.Candidates == null || candidateLedger.Candidates.Count == 0) return;

            int cap = ProtectionPlugin.MaxAutoDestructionsPerSweep != null ? ProtectionPlugin.MaxAutoDestructionsPerSweep.Value : 0;
            if (cap <= 0) return;

            // Snapshot the candidate keys up front - TryDestroyOneCandidate mutates the dictionary as it
            // goes (removing entries on destroy/definitive-reject), so iterating it live would throw.
            List<string> keys = candidateLedger.Candidates.Keys.Take(cap).ToList();
            // attempted counts every call, refusals included, so it can exceed destroyed.
            int attempted = 0, destroyed = 0;
            foreach (string key in keys)
            {
                string detail;
                DestroyOutcome outcome = TryDestroyOneCandidate(candidateLedger, key, "AutoSweep", "Stage3-Automatic", out detail);
                attempted++;
                if (outcome == DestroyOutcome.Destroyed) destroyed++;
            }
            if (Log != null) Log.LogInfo("[Protection] ADR-0025 Stage 3: auto-destruction sweep attempted " + attempted + " candidate(s) (cap " + cap + "), destroyed " + destroyed + ".");
        }

        /// <summary>
        /// Local census around the requester's server-side position. It compares against the full
        /// ledger but never updates or saves it and runs no decay evaluation, so warnings and
        /// candidates stay untouched.
        /// </summary>
        private static void OnRequestCensusAround(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId sender = envelope.SenderId;

            string denyReason;
            if (!TryAuthorizeAdmin(sender, out denyReason))
            {
                ReplyResult(sender, false, denyReason);
                return;
            }

            float radius;
            try
            {
                ZPackage reader = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                radius = reader.ReadSingle();
            }
            catch (Exception) { ReplyResult(sender, false, "Malformed request."); return; }
            // Re-checks the bounds the client applies: 0, negative and over-500 values are
            // refused.
            if (radius <= 0f || radius > 500f) { ReplyResult(sender, false, "Radius must be between 1 and 500."); return; }

            Vector3 center;
            if (!TryGetServerPosition(sender, out center))
            {
                ReplyResult(sender, false, "Could not determine your position. Try again in a moment.");
                return;
            }
            List<PieceObservation> local = PieceCensus.CollectAround(center, radius);
            // A local sweep compares against the whole server-wide ledger without updating it.
            RevisionLedgerRecord ledger = RevisionLedgerStore.LoadOrEmpty(_store);
            Dictionary<string, DateTime> localLastSeen = BuildLastSeenMap(local);
            CensusReport localReport = CensusAggregator.Aggregate(local, ledger.Revisions, localLastSeen, DateTime.UtcNow);
            LogReport(localReport, "around r=" + radius.ToString("0"));
            ReplyResult(sender, true, FormatSummary(localReport, "Local census (r=" + radius.ToString("0") + "m)"));
        }

        /// <summary>
        /// Lists every piece in range, exempt and unattributed ones included, with no ledger or
        /// decay work.
        /// </summary>
        private static void OnRequestPieceList(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;
            StablePlayerId sender = envelope.SenderId;

            string denyReason;
            if (!TryAuthorizeAdmin(sender, out denyReason)) { ReplyResult(sender, false, denyReason); return; }

            float radius;
            try
            {
                ZPackage reader = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                radius = reader.ReadSingle();
            }
            catch (Exception) { ReplyResult(sender, false, "Malformed request."); return; }
            if (radius <= 0f || radius > 500f) { ReplyResult(sender, false, "Radius must be between 1 and 500."); return; }

            Vector3 center;
            if (!TryGetServerPosition(sender, out center))
            {
                ReplyResult(sender, false, "Could not determine your position. Try again in a moment.");
                return;
            }
            List<PieceObservation> local = PieceCensus.CollectAround(center, radius);
            ReplyResult(sender, true, FormatPieceList(local, radius));
        }

        /// <summary>
        /// Pieces appear in collection order, at most 24 lines. An entry with no owner shows
        /// "(unattributed)" and exempt ones are tagged. The header count covers all pieces, even
        /// past the cap.
        /// </summary>
        private static string FormatPieceList(List<PieceObservation> observations, float radius)
        {
            if (observations == null || observations.Count == 0) return "0 pieces within " + radius.ToString("0") + "m.";
            const int Max = 24;
            StringBuilder sb = new StringBuilder();
            sb.Append(observations.Count).Append(" piece(s) within ").Append(radius.ToString("0")).Append("m.\n");
            int shown = 0;
            foreach (PieceObservation p in observations)
            {
                if (shown >= Max) { sb.Append("...(truncated)"); break; }
                sb.Append("  [").Append(p.ZdoKey ?? "?").Append("] ")
                  .Append(p.PrefabName).Append(" @ (")
                  .Append(p.PosX.ToString("0")).Append(",").Append(p.PosY.ToString("0")).Append(",").Append(p.PosZ.ToString("0")).Append(") owner ")
                  .Append(string.IsNullOrEmpty(p.OwnerStablePlayerId) ? "(unattributed)" : p.OwnerStablePlayerId)
                  .Append(p.Exempt ? " [exempt]" : "")
                  .Append("\n");
                shown++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Runs the ledger diff over the given pieces, persists the updated ledger, and returns the report.
        /// The per-owner "last seen" attribution is resolved here, once per sweep, never per piece.
        /// </summary>
        internal static CensusReport RunSweepAndPersist(List<PieceObservation> observations)
        {
            // Aggregate is handed the ledger as loaded, before Update applies this sweep's
            // observations and Save writes it back.
            RevisionLedgerRecord ledger = RevisionLedgerStore.LoadOrEmpty(_store);
            Dictionary<string, DateTime> lastSeen = BuildLastSeenMap(observations);
            CensusReport report = CensusAggregator.Aggregate(observations, ledger.Revisions, lastSeen, DateTime.UtcNow);
            RevisionLedgerStore.Update(ledger, observations);
            RevisionLedgerStore.Save(_store, ledger, Log);
            // Decay evaluation runs only after the ledger is saved, so an exception there cannot
            // lose the ledger update. It also performs candidate reconciliation and
            // auto-destruction.
            EvaluateAndNotifyDecay(report, observations);
            return report;
        }

        /// <summary>
        /// Re-evaluates each owner's adoption-decay verdict from this sweep's fresh last-seen
        /// data and reacts on any change. Escalations get logged and pushed to the owner's
        /// own connected peer (or published to the guild for guild halls); a de-escalation (owner seen
        /// again) is logged but not pushed.
        /// Always a no-op when <see cref="ProtectionPlugin.AbandonmentWindowDays"/> is &lt;= 0.
        /// </summary>
        private static void EvaluateAndNotifyDecay(CensusReport report, List<PieceObservation> observations)
        {
            // A missing config entry is treated as 0, which turns off the whole step: no verdict
            // changes, notices, candidate reconciliation or auto-destruction.
            double windowDays = ProtectionPlugin.AbandonmentWindowDays != null ? ProtectionPlugin.AbandonmentWindowDays.Value : 0d;
            if (windowDays <= 0d) return;
            if (_warningStore == null || report == null || report.Players == null) return;

            DateTime now = DateTime.UtcNow;
            // A null candidate ledger, when its store was never opened, skips reconciliation, and
            // then the closing log, auto-destruction and save are skipped too.
            DestructionCandidateLedgerRecord candidateLedger = _destructionCandidateStore != null ? DestructionCandidateStore.LoadOrEmpty(_destructionCandidateStore) : null;
            bool candidateLedgerTouched = false;
            foreach (PlayerCensusSummary p in report.Players)
            {
                if (p == null || string.IsNullOrEmpty(p.StablePlayerId)) continue;

                // The previous verdict comes from the warning store and the current one from this
                // sweep's OwnerLastSeenUtc. Only a difference between them leads to a store write
                // and a possible notice.
                DecayVerdict previous = DecayWarningStore.GetLastVerdict(_warningStore, p.StablePlayerId);
                DecayVerdict current = DecayPolicy.Evaluate(p.OwnerLastSeenUtc, now, windowDays);

                // Destruction dry-run ledger: reconcile this owner's eligible-piece list against
                // whatever the verdict actually is for this sweep (rebuild if still eligible, drop if no longer eligible).
                if (candidateLedger != null)
                {
                    // At Warn100, every non-exempt piece of this owner from the sweep is passed,
                    // and Where defers filtering until Reconcile enumerates it. Otherwise null is
                    // passed.
                    IEnumerable<PieceObservation> eligibleForOwner = current == DecayVerdict.Warn100 && observations != null
                        ? observations.Where(o => o != null && !o.Exempt && o.OwnerStablePlayerId == p.StablePlayerId)
                        : null;
                    DestructionCandidateStore.Reconcile(candidateLedger, p.StablePlayerId, eligibleForOwner, now);
                    candidateLedgerTouched = true;
                }

                // Reconciliation above has already run, so the candidate list is refreshed even
                // for owners whose verdict did not change.
                if (current == previous) continue;

                // Persisted for escalations and resets alike, so the next sweep compares against
                // this verdict.
                DecayWarningStore.SetVerdict(_warningStore, p.StablePlayerId, current, now, Log);

                if (DecayPolicy.IsEscalation(previous, current))
                {
                    if (Log != null) Log.LogInfo("[Protection] Decay verdict escalated for " + p.StablePlayerId + ": " + previous + " -> " + current + " (" + p.PieceCount + " pieces).");

                    // The window is truncated to whole days for the text, so 7.9 becomes 7. A null
                    // result sends nothing, though the change is still stored and logged.
                    string noticeText = DecayPolicy.NoticeText(current, p.PieceCount + " pieces", (int)windowDays);
                    if (noticeText != null)
                    {
                        string guildId;
                        if (GroupOwnerKey.TryGetGuildId(p.StablePlayerId, out guildId))
                        {
                            // Guild halls notice every connected member of the guild, not just one owner.
                            NorvetecCore.Events.Publish(new GroupDecayVerdictEvent("Protection", guildId, noticeText, p.PieceCount));
                        }
                        else
                        {
                            // An offline owner gets nothing. Because the new verdict is already
                            // stored, the next sweep sees no change and the notice is not sent
                            // again.
                            PushDecayNotice(StablePlayerId.FromPersistedString(p.StablePlayerId), noticeText);
                        }
                    }
                }
                else
                {
                    if (Log != null) Log.LogInfo("[Protection] Decay verdict reset for " + p.StablePlayerId + ": " + previous + " -> " + current + " (owner seen again).");
                }
            }

            // The dry-run candidate list should reflect this sweep's decisions even when every
            // owner's verdict happened to be unchanged.
            // Automatic destruction runs at the end of the sweep so the ledger it sees is
            // exactly what the sweep just reconciled, and the checkpoint re-check still applies.
            if (candidateLedgerTouched)
            {
                if (Log != null) Log.LogInfo("[Protection] Destruction Stage 1 (dry-run, ADR-0025): " + candidateLedger.Candidates.Count + " piece(s) currently eligible.");
                RunAutoDestructionIfEnabled(candidateLedger);
                // Saved after auto-destruction, so entries removed by destroy attempts go out in
                // the same save as the sweep's reconciliation.
                DestructionCandidateStore.Save(_destructionCandidateStore, candidateLedger, Log);
            }
        }

        /// <summary>
        /// Delivers the text twice: as a DecayWarningNotice envelope that the client prints to
        /// chat, and as a HUD notice. The envelope's SenderId is the recipient's own id, as in
        /// ReplyResult. Failures are logged and do not stop the sweep loop.
        /// </summary>
        private static void PushDecayNotice(StablePlayerId to, string text)
        {
            try
            {
                ZNetPeer peer = FindPeer(to);
                if (peer == null) return; // offline owner: nothing to push
                ZPackage writer = new ZPackage();
                writer.Write(text ?? string.Empty);
                MessageEnvelope env = new MessageEnvelope
                {
                    ProtocolVersion = 1, Category = "Protection", MessageType = "DecayWarningNotice",
                    SenderId = to, SequenceNumber = 0, PayloadBytes = writer.GetArray()
                };
                NorvetecCore.Transport.Send(peer.m_uid, env);
                // Also deliver as a HUD notice, not only as chat text.
                HudNotice.Send(peer.m_uid, HudNotice.TopLeft, text, Log);
            }
            catch (Exception ex) { if (Log != null) Log.LogWarning("[Protection] Decay notice push failed for " + to + ": " + ex.Message); }
        }

        /// <summary>
        /// Each owner is resolved once per call however many pieces they have. Guild keys use the
        /// matching guild hall's group activity, rental keys their location's activity, and others
        /// the player record's last seen time.
        /// </summary>
        private static Dictionary<string, DateTime> BuildLastSeenMap(List<PieceObservation> observations)
        {
            // Owners are deduplicated first, so an owner with 500 pieces is resolved once. Owners
            // whose resolution finds nothing or throws are absent from the map, and callers treat
            // absence as an unknown last-seen time.
            Dictionary<string, DateTime> map = new Dictionary<string, DateTime>();
            HashSet<string> owners = new HashSet<string>();
            foreach (PieceObservation o in observations)
            {
                if (o != null && !string.IsNullOrEmpty(o.OwnerStablePlayerId)) owners.Add(o.OwnerStablePlayerId);
            }
            foreach (string owner in owners)
            {
                try
                {
                    string guildId;
                    string locationId;
                    // Guild keys are checked before rental keys. A key matching either never falls
                    // through to the player lookup, even when no activity time is found.
                    if (GroupOwnerKey.TryGetGuildId(owner, out guildId))
                    {
                        // Guild-owned pieces use the guild hall's last group activity.
                        IRegisteredLocation location = NorvetecCore.Locations.GetByType(LocationType.GuildHall)
                            .FirstOrDefault(l => string.Equals(l.OwnerGuildId, guildId, StringComparison.Ordinal));
                        if (location != null && location.GroupLastActivityUtc.HasValue) map[owner] = location.GroupLastActivityUtc.Value;
                        continue;
                    }
                    if (RentalOwnerKey.TryGetLocationId(owner, out locationId))
                    {
                        IRegisteredLocation rentalLocation = NorvetecCore.Locations.GetById(locationId);
                        if (rentalLocation != null && rentalLocation.GroupLastActivityUtc.HasValue) map[owner] = rentalLocation.GroupLastActivityUtc.Value;
                        continue;
                    }
                    // Plain player keys use the player record's LastSeenUtc; a missing record
                    // leaves the owner out of the map.
                    IPlayerRecord rec = NorvetecCore.Players.GetById(StablePlayerId.FromPersistedString(owner));
                    if (rec != null) map[owner] = rec.LastSeenUtc;
                }
                catch (Exception) { /* treat as unknown attribution */ }
            }

            return map;
        }

        // --- Admin authorization ---

        private static bool TryAuthorizeAdmin(StablePlayerId actor, out string denyReason)
        {
            // Checks run in order: valid identity, connected peer, readable socket host name, then
            // that host name on the server's admin list. Each failure sets a reason string that
            // the caller sends back to the requester.
            denyReason = null;
            try
            {
                if (!actor.IsValid) { denyReason = "Unresolvable identity."; return false; }
                ZNetPeer peer = FindPeer(actor);
                if (peer == null) { denyReason = "Could not find your connection."; return false; }
                string hostName = null;
                try { hostName = (peer.m_socket != null ? peer.m_socket.GetHostName() : null); } catch (Exception) { }
                if (string.IsNullOrEmpty(hostName)) { if (Log != null) Log.LogInfo("[Protection] Admin check DENIED (no socket hostname) for '" + actor + "'."); denyReason = "Could not verify your connection."; return false; }
                // A missing network instance counts as not admin. The denial log prints the host
                // name beside the admin list so a mismatch between them shows in the server log.
                if (ZNet.instance == null || !ZNet.instance.IsAdmin(hostName))
                {
                    // Diagnostic: log WHY the admin check failed (host alias vs. on-file admin list).
                    if (Log != null) Log.LogInfo("[Protection] Admin check DENIED (not on admin list) for '" + actor + "': hostName='" + hostName + "' adminList=[" + string.Join(",", ZNet.instance != null ? ZNet.instance.GetAdminList().ToArray() : new List<string>().ToArray()) + "].");
                    denyReason = "Admin only.";
                    return false;
                }
                if (Log != null) Log.LogInfo("[Protection] Admin check PASSED for '" + actor + "' (hostName='" + hostName + "').");
                return true;
            }
            catch (Exception ex) { if (Log != null) Log.LogWarning("[Protection] Admin check threw for '" + actor + "': " + ex); denyReason = "Admin check failed: " + ex.Message; return false; }
        }

        /// <summary>
        /// Linear scan of connected peers by derived identity. Returns null when none matches or
        /// when anything throws, including a missing network instance.
        /// </summary>
        private static ZNetPeer FindPeer(StablePlayerId id)
        {
            try
            {
                foreach (ZNetPeer p in ZNet.instance.GetConnectedPeers())
                {
                    if (PeerIdentity.FromPeer(p) == id) return p;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Position comes from the peer's character object as the server holds it, not from
        /// anything the client sent. Returns false when the peer is unknown, has no character id,
        /// or the object is not loaded.
        /// </summary>
        private static bool TryGetServerPosition(StablePlayerId id, out Vector3 position)
        {
            position = Vector3.zero;
            try
            {
                ZNetPeer peer = FindPeer(id);
                if (peer == null || peer.m_characterID.IsNone()) return false;
                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null) return false;
                position = zdo.GetPosition();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Checked at the top of each server handler, so the same registered handlers do nothing on
        /// clients.
        /// </summary>
        private static bool IsServerAuthority()
        {
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        /// <summary>
        /// Writes the ok flag then the text, the order OnCensusResult reads. Replies to requesters
        /// who are no longer connected are dropped.
        /// </summary>
        private static void ReplyResult(StablePlayerId to, bool ok, string text)
        {
            try
            {
                ZPackage writer = new ZPackage();
                writer.Write(ok);
                writer.Write(text ?? string.Empty);
                MessageEnvelope env = new MessageEnvelope
                {
                    ProtocolVersion = 1, Category = "Protection", MessageType = "CensusResult",
                    SenderId = to, SequenceNumber = 0, PayloadBytes = writer.GetArray()
                };
                ZNetPeer peer = FindPeer(to);
                if (peer == null) return;
                NorvetecCore.Transport.Send(peer.m_uid, env);
            }
            catch (Exception) { /* the count still made it to the log - nothing else to do if the reply can't be delivered */ }
        }

        /// <summary>
        /// The full per-owner breakdown, sorted by piece count, goes only to the server log; the
        /// requester's chat gets the shorter FormatSummary. Last seen is shown in hours, so 30
        /// hours ago prints "30.0h ago".
        /// </summary>
        private static void LogReport(CensusReport report, string kind)
        {
            if (Log == null) return;
            Log.LogInfo("[Protection] Census (" + kind + "): " + report.TotalPieces + " pieces, " + report.UnattributedCount +
                " unattributed (ruins/dungeons), " + report.ExemptCount + " exempt (registered hall/claim), " + report.NewSinceLastLedger + " new to ledger this sweep.");
            foreach (PlayerCensusSummary p in report.Players.OrderByDescending(p => p.PieceCount))
            {
                string seenText = p.OwnerLastSeenUtc.HasValue ? (DateTime.UtcNow - p.OwnerLastSeenUtc.Value).TotalHours.ToString("0.0") + "h ago" : "unknown";
                Log.LogInfo("[Protection]   " + p.StablePlayerId + ": " + p.PieceCount + " pieces, " + p.UnworkedCount +
                    " unworked, " + p.TouchedSinceLastSweep + " touched since last sweep, owner last seen " + seenText + ".");
            }
        }

        /// <summary>
        /// Header totals plus the top 8 owners by piece count. For example, 11 owners gives 8 lines
        /// and "... and 3 more".
        /// </summary>
        private static string FormatSummary(CensusReport report, string title)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(title).Append(": ").Append(report.TotalPieces).Append(" pieces, ")
                .Append(report.UnattributedCount).Append(" unattributed (ruins), ")
                .Append(report.ExemptCount).Append(" exempt (hall/claim).");
            foreach (PlayerCensusSummary p in report.Players.OrderByDescending(x => x.PieceCount).Take(SummaryTopPlayers))
            {
                sb.Append('\n').Append("  ").Append(p.StablePlayerId).Append(": ")
                    .Append(p.PieceCount).Append(" pcs (").Append(p.UnworkedCount).Append(" unworked, ")
                    .Append(p.TouchedSinceLastSweep).Append(" touched)");
            }
            if (report.Players.Count > SummaryTopPlayers)
                sb.Append('\n').Append("  ... and ").Append(report.Players.Count - SummaryTopPlayers).Append(" more (full report in server log).");
            return sb.ToString();
        }

        /// <summary>
        /// Timer component that drives automatic full sweeps on the server. Update runs every frame
        /// but returns early until the next due time.
        /// </summary>
        internal class Ticker : MonoBehaviour
        {
            /// <summary>
            /// Starts at 0, so the first server frame runs a sweep right away.
            /// </summary>
            private float _nextSweep;
            private bool _firstRunDone;

            private void Update()
            {
                try
                {
                    if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
                    if (Time.unscaledTime < _nextSweep) return;
                    int intervalMinutes = ProtectionPlugin.CensusIntervalMinutes != null ? ProtectionPlugin.CensusIntervalMinutes.Value : 60;
                    // The next due time is set before the sweep runs, so a sweep that throws still
                    // waits a full interval instead of retrying every frame. Intervals under one
                    // minute are raised to 60 s: 0 minutes gives 60 s, and 60 minutes gives 3600
                    // s.
                    _nextSweep = Time.unscaledTime + Mathf.Max(60f, intervalMinutes * 60f);

                    if (!_firstRunDone)
                    {
                        // First sweep establishes the baseline - "everything is new" on that first pass is
                        // expected, not a finding; the normal report logging already covers it.
                        _firstRunDone = true;
                    }

                    // Automatic sweeps log the full report but send no chat reply, since there is
                    // no requester.
                    LogReport(RunSweepAndPersist(PieceCensus.CollectAll()), "auto");
                }
                catch (Exception ex)
                {
                    // Never kill the host tick for a report - the next interval just tries again.
                    if (Log != null) Log.LogWarning("[Protection] Automatic census sweep failed (open until next tick): " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Only Destroyed counts as success for the manual reply and the automatic tally; the other
        /// values name which check stopped the attempt.
        /// </summary>
        private enum DestroyOutcome
        {
            Destroyed = 0,
            NotOnList = 1,
            MalformedId = 2,
            NoLongerExists = 3,
            NowExempt = 4,
            VerdictNotWarn100 = 5,
            Vanished = 6,
            /// <summary>
            /// Besides NotOnList, which has no entry, MalformedId and this value are the only
            /// outcomes that leave the candidate list unchanged, so a later attempt tries the same
            /// entry again.
            /// </summary>
            DestroyThrew = 7
        }
    }
}
