/*
 * Runs a three-tier admin toolkit on both ends of a connection. On a client, /admin subcommands
 * either act locally (freecam, debugmode), gated by the synced tier, or go to the server as
 * Admin-category envelopes. On the server, handlers look up the sender's tier in the persistent
 * store, enforce it, and reply to the sender's peer with AdminMoveResult or AdminRequestResult.
 * The client learns its own tier only from AdminTierSync, which the server pushes on connect and
 * whenever an AdminTierChangedEvent updates the store. Init must run first, since it opens the
 * store and registers every handler.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Norvetec.Core;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;
using Norvetec.Core.Networking;
using Norvetec.Core.Persistence;
using UnityEngine;

namespace Norvetec.Admin
{
    public static class AdminService
    {
        public const string CommandHelpText = "/admin freecam | debugmode | spectate <player> | teleport <player> | destroy - tiered admin toolkit (Jarl/Hersir/Skald)";

        /// <summary>
        /// Server-side tier records keyed by the stable player id string; it stays null until Init
        /// opens it, so every GetTier and SetTier call depends on Init having run.
        /// </summary>
        private static IPersistentStore<AdminTierRecord> _tierStore;

        /// <summary>
        /// Client-side copy of this player's tier, written only by OnAdminTierSync. It gates
        /// freecam, debugmode and the freecam half of a move result locally, while the server
        /// checks its own stored tier for spectate, teleport and destroy.
        /// </summary>
        private static AdminTier _localTier = AdminTier.None;

        // destroy attempt-rate cooldown
        private static readonly Dictionary<string, DateTime> _lastDestroyAttemptAt = new Dictionary<string, DateTime>();
        /// <summary>
        /// Measured per sender from the last attempt that passed the tier check, not from the last
        /// success. A request at t=0 blocks any further request until t=2.0 s, even if the t=0
        /// request found nothing to destroy.
        /// </summary>
        private const double DestroyCooldownSeconds = 2.0;

        // names of all piece prefabs, resolved once from ZNetScene
        private static List<string> _piecePrefabNames;
        /// <summary>
        /// Set only once a resolve has actually run against a loaded scene, so a failed or empty
        /// result is not retried.
        /// </summary>
        private static bool _piecePrefabNamesResolveAttempted;

        /// <summary>
        /// Read through on each use and null until the plugin's Awake has run, which is why every
        /// log call is guarded.
        /// </summary>
        private static ManualLogSource Log { get { return AdminPlugin.Log; } }

        #region initialisation

        /// <summary>
        /// Opens the "Admin" store and registers all six message handlers and both event
        /// subscriptions on every instance, client or server. Each handler checks for itself which
        /// side it is running on.
        /// </summary>
        public static void Init()
        {
            _tierStore = NorvetecCore.OpenStore<AdminTierRecord>("Admin");

            // wire-format handlers
            NorvetecCore.Messages.RegisterHandler("Admin", "RequestAdminTeleport", OnRequestTeleport);
            NorvetecCore.Messages.RegisterHandler("Admin", "RequestAdminSpectate", OnRequestSpectate);
            NorvetecCore.Messages.RegisterHandler("Admin", "RequestAdminDestroy", OnRequestDestroy);
            NorvetecCore.Messages.RegisterHandler("Admin", "AdminTierSync", OnAdminTierSync);
            NorvetecCore.Messages.RegisterHandler("Admin", "AdminMoveResult", OnAdminMoveResult);
            NorvetecCore.Messages.RegisterHandler("Admin", "AdminRequestResult", OnRequestResult);

            NorvetecCore.Events.Subscribe<AdminTierChangedEvent>(OnAdminTierChanged);
            NorvetecCore.Events.Subscribe<PlayerConnectedEvent>(OnPlayerConnected);
        }

        #endregion initialisation

        #region client commands

        /// <summary>
        /// The subcommand is read from args[1] and a player name from args[2], so args[0] is never
        /// inspected. With fewer than two entries, the usage lines are printed instead.
        /// </summary>
        public static void HandleAdminCommand(string[] args)
        {
            if (args == null || args.Length < 2)
            {
                Print("/admin freecam  -  toggle photo-mode free camera (Skald+, achievement-safe)");
                Print("/admin debugmode  -  toggle godmode+ghostmode+no-build-cost+real flight (Hersir+, achievement-safe)");
                Print("/admin spectate <player>  -  teleport near a player and enter freecam (Skald+)");
                Print("/admin teleport <player>  -  teleport to a player (Hersir+)");
                Print("/admin destroy  -  destroy the nearest piece to you (Jarl+, irreversible)");
                return;
            }

            // Only the subcommand is lower-cased. The player name is passed on as typed, and the
            // server matches it case-insensitively.
            string sub = args[1].ToLowerInvariant();
            switch (sub)
            {
                case "freecam":
                    HandleFreecam();
                    break;

                case "debugmode":
                    HandleDebugMode();
                    break;

                case "spectate":
                    if (args.Length < 3 || string.IsNullOrEmpty(args[2]))
                    {
                        Print("Usage: /admin spectate <player>");
                        break;
                    }
                    // The server decides the outcome. The pending text is printed only if the send
                    // succeeded, and the real result arrives later through OnAdminMoveResult.
                    SendToServer("RequestAdminSpectate", EncodeString(args[2]),
                        "Requesting spectate on '" + args[2] + "'...");
                    break;

                case "teleport":
                // "tp" is an alias that shares the teleport path.
                case "tp":
                    if (args.Length < 3 || string.IsNullOrEmpty(args[2]))
                    {
                        Print("Usage: /admin teleport <player>");
                        break;
                    }
                    SendToServer("RequestAdminTeleport", EncodeString(args[2]),
                        "Requesting teleport to '" + args[2] + "'...");
                    break;

                case "destroy":
                    // Destroy carries no target. The server searches around the sender's own
                    // character position, so the payload is only the placeholder string.
                    SendToServer("RequestAdminDestroy", EncodeEmpty(), "Requesting destroy of nearest piece...");
                    break;

                default:
                    Print("Unknown /admin subcommand '" + sub + "'. Usage: " + CommandHelpText);
                    break;
            }
        }

        /// <summary>
        /// Runs purely locally. It checks the synced tier, flips the camera's free-fly state, then
        /// reports the state it reads back rather than assuming the flip worked.
        /// </summary>
        private static void HandleFreecam()
        {
            // freecam uses the game's own free-fly camera (GameCamera.ToggleFreeFly), which is
            // its own toggle.
            if (_localTier < AdminTier.Skald) { Print("Admin only (Skald tier or higher required)."); return; }

            try
            {
                if (GameCamera.instance == null) { Print("Camera not ready yet."); return; }
                GameCamera.instance.ToggleFreeFly();
                Print(GameCamera.InFreeFly() ? "Freecam on." : "Freecam off.");
            }
            catch (Exception e)
            {
                Print("Freecam toggle failed: " + e.Message);
            }
        }

        private static void HandleDebugMode()
        {
            if (_localTier < AdminTier.Hersir) { Print("Admin only (Hersir tier or higher required)."); return; }

            try
            {
                Player p = Player.m_localPlayer;
                if (p == null) { Print("No local player yet."); return; }

                // God mode is the single reference state. If it is off, every flag is switched on,
                // and vice versa, so a player with mixed flags ends up with all four matching.
                bool toggleOn = !p.InGodMode();
                // toggle all flags to match, not just flip one, to mirror the vanilla
                // `debugmode` command's full behaviour.
                p.SetGodMode(toggleOn);
                p.SetGhostMode(toggleOn);
                p.SetNoPlacementCost(toggleOn);
                // Flight only has a toggle, so it is flipped only when it differs from the target.
                // Flipping it unconditionally would turn flight off when it was already on.
                if (p.InDebugFlyMode() != toggleOn) p.ToggleDebugFly();

                Print("Debugmode " + (toggleOn ? "on" : "off") + " (godmode, ghostmode, no-build-cost, flight).");
            }
            catch (Exception e)
            {
                Print("Debugmode toggle failed: " + e.Message);
            }
        }

        #endregion client commands

        #region tier sync / move result (client side)

        /// <summary>
        /// A dedicated server has no local player, so it ignores the message. Elsewhere the single
        /// string in the payload is parsed, and any unknown or empty tier becomes None. A parse
        /// failure is swallowed and leaves the previous tier in place.
        /// </summary>
        private static void OnAdminTierSync(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try
            {
                ZPackage pkg = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                _localTier = AdminTierParser.Parse(pkg.ReadString());
                if (Log != null) Log.LogInfo("[Admin] Local admin tier synced: " + _localTier);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The read order must match ReplyMoveResult: bool ok, string text, floats x, y, z, then
        /// bool enterFreecam. The text is always shown, and the coordinates are read only when ok
        /// is true, so a refusal stops after the text.
        /// </summary>
        private static void OnAdminMoveResult(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try
            {
                ZPackage pkg = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                bool ok = pkg.ReadBool();
                string text = pkg.ReadString();
                Print(text);
                if (!ok) return;

                float x = pkg.ReadSingle();
                float y = pkg.ReadSingle();
                float z = pkg.ReadSingle();
                bool enterFreecam = pkg.ReadBool();

                if (Player.m_localPlayer == null) { Print("No local player to move."); return; }

                Vector3 pos = new Vector3(x, y, z);
                // Keeps the player's current facing. Only the position comes from the server,
                // which takes it from the target player's entry in its player list.
                Player.m_localPlayer.TeleportTo(pos, Player.m_localPlayer.transform.rotation, true);

                // Freecam is entered only when requested, when the local tier is still Skald or
                // higher, and when it is not already on. The InFreeFly check matters because
                // ToggleFreeFly would switch an active freecam off.
                if (enterFreecam && _localTier >= AdminTier.Skald && GameCamera.instance != null &&
                    !GameCamera.InFreeFly())
                {
                    GameCamera.instance.ToggleFreeFly();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The read order matches ReplyResult: bool ok, then text. Success and failure are
        /// displayed the same way, by the text alone. Unlike the other reply handlers, a payload
        /// that cannot be read prints a notice.
        /// </summary>
        private static void OnRequestResult(MessageEnvelope envelope)
        {
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try
            {
                ZPackage pkg = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                bool ok = pkg.ReadBool();
                string text = pkg.ReadString();
                Print(text);
            }
            catch (Exception) { Print("Reply was unreadable."); }
        }

        /// <summary>
        /// Chat failures are swallowed so that printing cannot throw out of a command or message
        /// handler.
        /// </summary>
        private static void Print(string text)
        {
            try
            {
                if (Chat.instance != null) Chat.instance.AddString(text);
            }
            catch (Exception) { }
        }

        #endregion tier sync / move result (client side)

        #region send helpers (client side)

        /// <summary>
        /// Returns default(StablePlayerId) on a server instance, when there are no peers, or on any
        /// error. Otherwise it derives the id from the first entry of the peer list, and
        /// SendToServer refuses to send if the result is not valid.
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
        /// Every request gets the same Admin envelope with protocol 1 and sequence 0. The pending
        /// message is printed only after the transport accepts the send, so a failed send shows
        /// only the error.
        /// </summary>
        private static void SendToServer(string messageType, byte[] payload, string pendingMessage)
        {
            StablePlayerId senderId = ResolveLocalIdentity();
            if (!senderId.IsValid)
            {
                Print("Could not resolve your own identity yet - try again in a moment.");
                return;
            }

            MessageEnvelope envelope = new MessageEnvelope
            {
                ProtocolVersion = 1,
                Category = "Admin",
                MessageType = messageType,
                SenderId = senderId,
                SequenceNumber = 0,
                PayloadBytes = payload
            };

            if (!NorvetecCore.Transport.SendToServer(envelope))
            {
                Print("Could not reach the server right now.");
                return;
            }
            if (!string.IsNullOrEmpty(pendingMessage)) Print(pendingMessage);
        }

        private static byte[] EncodeEmpty()
        {
            ZPackage pkg = new ZPackage();
            pkg.Write(string.Empty); // unused on this path, kept for uniform pipeline
            return pkg.GetArray();
        }

        private static byte[] EncodeString(string s)
        {
            ZPackage pkg = new ZPackage();
            // A null string is written as empty, and TryFindOnlinePlayerByName refuses empty input
            // on the server.
            pkg.Write(s ?? string.Empty);
            return pkg.GetArray();
        }

        #endregion send helpers (client side)

        #region server-side handlers

        /// <summary>
        /// Teleport and spectate share one server path. They differ only in the required tier
        /// (Hersir or Skald), the freecam flag and the reply wording.
        /// </summary>
        private static void OnRequestTeleport(MessageEnvelope envelope)
        {
            HandleMoveRequest(envelope, enterFreecam: false, minTier: AdminTier.Hersir, actionName: "teleport");
        }

        private static void OnRequestSpectate(MessageEnvelope envelope)
        {
            HandleMoveRequest(envelope, enterFreecam: true, minTier: AdminTier.Skald, actionName: "spectate");
        }

        /// <summary>
        /// The steps run in order: tier check, payload read, name lookup, reply. The tier comes
        /// from the server's store for envelope.SenderId and never from the client's copy. Nothing
        /// moves on the server; the reply only tells the client where to teleport itself, and
        /// refusals carry a zero position the client never reads.
        /// </summary>
        private static void HandleMoveRequest(MessageEnvelope envelope, bool enterFreecam, AdminTier minTier, string actionName)
        {
            if (!IsServerAuthority()) return;

            StablePlayerId senderId = envelope.SenderId;
            // A sender with no record, or with text that is not a known tier, reads as None and is
            // refused.
            AdminTier senderTier = AdminTierStore.GetTier(_tierStore, senderId.Value);
            if (senderTier < minTier)
            {
                if (Log != null) Log.LogInfo("[Admin] " + actionName + " DENIED for '" + senderId
                    + "' (tier " + senderTier + ", needs " + minTier + ").");
                ReplyMoveResult(senderId, false, "Admin tier too low - " + minTier + "+ required.", Vector3.zero, false);
                return;
            }

            string targetName;
            try
            {
                ZPackage pkg = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                targetName = pkg.ReadString();
            }
            catch (Exception)
            {
                ReplyMoveResult(senderId, false, "Malformed request.", Vector3.zero, false);
                return;
            }

            Vector3 targetPos;
            string matchedName;
            bool ambiguous;
            if (!TryFindOnlinePlayerByName(targetName, out targetPos, out matchedName, out ambiguous))
            {
                ReplyMoveResult(senderId, false,
                    ambiguous
                        ? "More than one online player matches '" + targetName + "' - be more specific."
                        : "No online player matching '" + targetName + "'.",
                    Vector3.zero, false);
                return;
            }

            // strip angle brackets from the player's name before display so it can't
            // inject rich-text tags into chat.
            string displayName = matchedName.Replace("<", string.Empty).Replace(">", string.Empty);

            if (Log != null) Log.LogInfo("[Admin] " + actionName + " by '" + senderId + "' (tier " + senderTier
                + ") -> '" + matchedName + "'.");
            // Any actionName other than "spectate" gets the "Teleported to" wording.
            ReplyMoveResult(senderId, true,
                actionName == "spectate" ? "Spectating " + displayName + "." : "Teleported to " + displayName + ".",
                targetPos, enterFreecam);
        }

        /// <summary>
        /// The checks run in a fixed order: Jarl tier, cooldown, sender position, nearest piece
        /// within the radius, then destroy. Each failure replies and stops, so nothing is destroyed
        /// unless every earlier step passed.
        /// </summary>
        private static void OnRequestDestroy(MessageEnvelope envelope)
        {
            if (!IsServerAuthority()) return;

            StablePlayerId senderId = envelope.SenderId;
            AdminTier senderTier = AdminTierStore.GetTier(_tierStore, senderId.Value);
            if (senderTier < AdminTier.Jarl)
            {
                if (Log != null) Log.LogInfo("[Admin] destroy DENIED for '" + senderId + "' (tier " + senderTier
                    + ", needs " + AdminTier.Jarl + ").");
                ReplyResult(senderId, false, "Admin tier too low - " + AdminTier.Jarl + "+ required.");
                return;
            }

            DateTime now = DateTime.UtcNow;
            DateTime lastAttempt;
            if (_lastDestroyAttemptAt.TryGetValue(senderId.Value, out lastAttempt))
            {
                // For example, attempts at 10.0 s and 11.5 s are 1.5 s apart, which is below 2.0,
                // so the second is refused and the stamp stays at 10.0. An attempt at 12.0 s is
                // allowed.
                if ((now - lastAttempt).TotalSeconds < DestroyCooldownSeconds)
                {
                    ReplyResult(senderId, false, "Destroy is on a short cooldown - wait a moment and try again.");
                    return;
                }
            }
            _lastDestroyAttemptAt[senderId.Value] = now;

            Vector3 center;
            // The search centre is the sender's character object as the server holds it, not a
            // position sent by the client.
            if (!TryGetServerPosition(senderId, out center))
            {
                ReplyResult(senderId, false, "Could not determine your position. Try again in a moment.");
                return;
            }

            // Distance is measured in 3D, so height differences count toward the 5 m.
            const float searchRadius = 5f;
            ZDO nearestZdo;
            string nearestPrefabName;
            if (!TryFindNearestPieceZdo(center, searchRadius, out nearestZdo, out nearestPrefabName))
            {
                if (Log != null) Log.LogInfo("[Admin] destroy: '" + senderId + "' found nothing within " + searchRadius
                    + "m - nothing destroyed.");
                ReplyResult(senderId, false, "Nothing within " + searchRadius + "m to destroy.");
                return;
            }

            string describedId;
            Vector3 describedPos;
            try
            {
                ZDOID zid = nearestZdo.m_uid;
                describedId = zid.UserID + ":" + zid.ID;
                describedPos = nearestZdo.GetPosition();
            }
            catch (Exception)
            {
                // If reading the id or position throws, "?" and the sender's own position are used
                // instead, so the log line and reply can still be written.
                describedId = "?";
                describedPos = center;
            }

            try
            {
                // claim ownership first, then destroy.
                nearestZdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(nearestZdo);
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogError("[Admin] destroy FAILED for '" + senderId + "' on " + describedId
                    + ": " + e);
                ReplyResult(senderId, false, "Destroy failed: " + e.Message);
                return;
            }

            // Successful destroys are logged at warning level, while denials and empty searches
            // are logged as info.
            if (Log != null) Log.LogWarning("[Admin] DESTROYED " + nearestPrefabName + " (" + describedId + ") @ ("
                + describedPos.x.ToString("0") + "," + describedPos.y.ToString("0") + "," + describedPos.z.ToString("0")
                + ") by Jarl '" + senderId + "'.");
            ReplyResult(senderId, true, "Destroyed " + nearestPrefabName + " (" + describedId + ").");
        }

        /// <summary>
        /// Scans for the nearest piece to <paramref name="center"/> within
        /// <paramref name="radius"/>, using <see cref="ZDOMan.GetAllZDOsWithPrefabIterative"/>
        /// against every known Piece prefab name (resolved lazily, once, from
        /// <see cref="ZNetScene"/>'s own prefab list - see <see cref="ResolvePiecePrefabNames"/>).
        /// </summary>
        private static bool TryFindNearestPieceZdo(Vector3 center, float radius, out ZDO nearest, out string nearestPrefabName)
        {
            // Makes one pass per piece prefab name. Each pass collects every object of that prefab
            // and keeps the closest one within the radius. Squared distances are compared: with
            // radius 5, radiusSqr is 25, so an offset of (3,0,4) gives 25 and qualifies, while
            // (3,0,4.1) gives 25.81 and does not.
            nearest = null;
            nearestPrefabName = null;
            if (ZDOMan.instance == null) return false;

            List<string> prefabNames = ResolvePiecePrefabNames();
            if (prefabNames == null || prefabNames.Count == 0) return false;

            float radiusSqr = radius * radius;
            float nearestDistSqr = float.MaxValue;
            // One list is reused for all prefabs and cleared before each, so objects gathered for
            // the previous name are not rescanned.
            List<ZDO> scratch = new List<ZDO>();

            for (int p = 0; p < prefabNames.Count; p++)
            {
                string prefabName = prefabNames[p];
                scratch.Clear();

                // skip is passed by reference so each call continues where the last stopped. The
                // loop ends when the call reports completion, after 10000 calls, or on an
                // exception. Whatever was gathered for this prefab is still scanned.
                int skip = 0;
                bool complete;
                int safety = 0;
                do
                {
                    try
                    {
                        complete = ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, scratch, ref skip);
                    }
                    catch (Exception) { break; }
                    safety++;
                } while (!complete && safety < 10000);

                for (int i = 0; i < scratch.Count; i++)
                {
                    ZDO z = scratch[i];
                    if (z == null) continue;

                    Vector3 pos;
                    try { pos = z.GetPosition(); } catch (Exception) { continue; }

                    float distSqr = (pos - center).sqrMagnitude;
                    if (distSqr > radiusSqr) continue;
                    // The strict comparison means ties keep the object found first, so prefab
                    // order decides between equally near pieces.
                    if (distSqr >= nearestDistSqr) continue;

                    nearestDistSqr = distSqr;
                    nearest = z;
                    nearestPrefabName = prefabName;
                }
            }

            return nearest != null;
        }

        /// <summary>
        /// Resolves every ZNetScene prefab GameObject's name that actually carries a Piece
        /// component, once.
        /// </summary>
        private static List<string> ResolvePiecePrefabNames()
        {
            // Once an attempt has been recorded, the cached result is returned, and it is null if
            // that attempt failed.
            if (_piecePrefabNamesResolveAttempted) return _piecePrefabNames;

            // Returns null without recording an attempt while the scene is not loaded, so a later
            // destroy request can still resolve the list.
            if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) return null;

            // The flag is set before the loop, so an exception partway through still counts as the
            // one attempt and leaves the list null.
            _piecePrefabNamesResolveAttempted = true;

            try
            {
                List<string> names = new List<string>();
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null) continue;
                    Piece piece;
                    try { piece = prefab.GetComponent<Piece>(); }
                    catch (Exception) { continue; }
                    if (piece == null) continue;
                    // The prefab's name is the key later passed to GetAllZDOsWithPrefabIterative.
                    names.Add(prefab.name);
                }
                _piecePrefabNames = names;
                if (Log != null) Log.LogInfo("[Admin] Resolved " + names.Count + " piece prefab types from ZNetScene.");
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogWarning("[Admin] Resolving piece prefabs failed: " + e.Message);
                _piecePrefabNames = null;
            }

            return _piecePrefabNames;
        }

        /// <summary>
        /// Runs on the server only. It reads the old tier before saving the new one, and publishes
        /// a confirmation only if the parsed tier changed. For example, "hersir" replacing "Hersir"
        /// parses the same and publishes nothing. The sync is pushed regardless; if the player is
        /// offline it is dropped, and OnPlayerConnected resends it on the next connect.
        /// </summary>
        private static void OnAdminTierChanged(AdminTierChangedEvent evt)
        {
            if (!IsServerAuthority() || evt == null || string.IsNullOrEmpty(evt.StablePlayerId)) return;

            AdminTier before = AdminTierStore.GetTier(_tierStore, evt.StablePlayerId);
            AdminTier after = AdminTierParser.Parse(evt.Tier);

            // The event's string is stored as given. Every read goes through AdminTierParser, so
            // any casing works and unknown text counts as None.
            AdminTierStore.SetTier(_tierStore, evt.StablePlayerId, evt.Tier, DateTime.UtcNow, Log);
            if (Log != null) Log.LogInfo("[Admin] Tier set for " + evt.StablePlayerId + ": "
                + (string.IsNullOrEmpty(evt.Tier) ? "(none)" : evt.Tier));

            if (after != before)
            {
                NorvetecCore.Events.Publish(new AdminTierSyncConfirmedEvent("Admin", evt.StablePlayerId, evt.Tier));
            }

            StablePlayerId id = StablePlayerId.FromPersistedString(evt.StablePlayerId);
            PushTierSync(id, evt.Tier);
        }

        private static void OnPlayerConnected(PlayerConnectedEvent evt)
        {
            if (!IsServerAuthority() || evt == null || !evt.PlayerId.IsValid) return;

            // The enum's name is sent, for example "None" for a player with no record, and the
            // client's parser maps it back to the same tier.
            AdminTier tier = AdminTierStore.GetTier(_tierStore, evt.PlayerId.Value);
            PushTierSync(evt.PlayerId, tier.ToString());
        }

        private static void PushTierSync(StablePlayerId to, string tier)
        {
            try
            {
                ZNetPeer peer = FindPeer(to);
                // A player without a connected peer is silently skipped.
                if (peer == null) return;

                ZPackage pkg = new ZPackage();
                pkg.Write(tier ?? string.Empty);

                MessageEnvelope envelope = new MessageEnvelope
                {
                    ProtocolVersion = 1,
                    Category = "Admin",
                    MessageType = "AdminTierSync",
                    SenderId = to,
                    SequenceNumber = 0,
                    PayloadBytes = pkg.GetArray()
                };

                NorvetecCore.Transport.Send(peer.m_uid, envelope);
            }
            catch (Exception e)
            {
                if (Log != null) Log.LogWarning("[Admin] Tier push failed for " + to + ": " + e.Message);
            }
        }

        #endregion server-side handlers

        #region helpers

        /// <summary>
        /// Matches an online player by case-insensitive <c>PlayerInfo.m_name</c>, exact match
        /// first, otherwise a fragment match that must be unique (ambiguous matches are refused
        /// rather than guessed).
        /// </summary>
        private static bool TryFindOnlinePlayerByName(string namePart, out Vector3 position, out string matchedName, out bool ambiguous)
        {
            position = Vector3.zero;
            matchedName = null;
            ambiguous = false;

            try
            {
                if (ZNet.instance == null || string.IsNullOrEmpty(namePart)) return false;
                List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList();
                if (players == null) return false;

                // pass 1: exact, case-insensitive
                for (int i = 0; i < players.Count; i++)
                {
                    ZNet.PlayerInfo p = players[i];
                    // An exact match wins even when the text is also a fragment of other names.
                    // With players "Ulf" and "Ulfrik", "ulf" picks Ulf, while "ul" matches both in
                    // pass 2 and is refused as ambiguous.
                    if (p.m_name != null && string.Equals(p.m_name, namePart, StringComparison.OrdinalIgnoreCase))
                    {
                        matchedName = p.m_name;
                        position = p.m_position;
                        return true;
                    }
                }

                // pass 2: fragment match - must be unique
                ZNet.PlayerInfo? match = null;
                // PlayerInfo is a value type, so a nullable copy marks whether a match was found.
                // A second fragment hit returns at once with ambiguous set.
                for (int i = 0; i < players.Count; i++)
                {
                    ZNet.PlayerInfo p = players[i];
                    if (p.m_name == null) continue;
                    if (p.m_name.IndexOf(namePart, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    if (match != null)
                    {
                        ambiguous = true;
                        return false;
                    }
                    match = p;
                }

                if (match == null) return false;

                matchedName = match.Value.m_name;
                position = match.Value.m_position;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Scans every connected peer, comparing its derived stable id with the requested one.
        /// Returns null when nothing matches or when the peer lookup throws.
        /// </summary>
        private static ZNetPeer FindPeer(StablePlayerId id)
        {
            try
            {
                List<ZNetPeer> peers = ZNet.instance.GetConnectedPeers();
                for (int i = 0; i < peers.Count; i++)
                {
                    if (PeerIdentity.FromPeer(peers[i]) == id) return peers[i];
                }
            }
            catch (Exception) { }
            return null;
        }

        private static bool TryGetServerPosition(StablePlayerId id, out Vector3 position)
        {
            position = Vector3.zero;
            try
            {
                ZNetPeer peer = FindPeer(id);
                // A peer whose character id is none has no object to read a position from, so the
                // lookup fails.
                if (peer == null || peer.m_characterID.IsNone()) return false;

                ZDO zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
                if (zdo == null) return false;

                position = zdo.GetPosition();
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// True on any hosting instance, dedicated or not. Every server handler returns early
        /// without it, so the same handlers do nothing on plain clients.
        /// </summary>
        private static bool IsServerAuthority()
        {
            return ZNet.instance != null && ZNet.instance.IsServer();
        }

        /// <summary>
        /// The write order, bool ok then string text, must match OnRequestResult. If the recipient
        /// has no connected peer, the reply is dropped without notice.
        /// </summary>
        private static void ReplyResult(StablePlayerId to, bool ok, string text)
        {
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(ok);
                pkg.Write(text ?? string.Empty);

                MessageEnvelope envelope = new MessageEnvelope
                {
                    ProtocolVersion = 1,
                    Category = "Admin",
                    MessageType = "AdminRequestResult",
                    SenderId = to,
                    SequenceNumber = 0,
                    PayloadBytes = pkg.GetArray()
                };

                ZNetPeer peer = FindPeer(to);
                if (peer == null) return;
                NorvetecCore.Transport.Send(peer.m_uid, envelope);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The write order must match OnAdminMoveResult. The position and freecam flag are written
        /// even on refusals, so the layout never varies.
        /// </summary>
        private static void ReplyMoveResult(StablePlayerId to, bool ok, string text, Vector3 pos, bool enterFreecam)
        {
            try
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(ok);
                pkg.Write(text ?? string.Empty);
                pkg.Write(pos.x);
                pkg.Write(pos.y);
                pkg.Write(pos.z);
                pkg.Write(enterFreecam);

                MessageEnvelope envelope = new MessageEnvelope
                {
                    ProtocolVersion = 1,
                    Category = "Admin",
                    MessageType = "AdminMoveResult",
                    SenderId = to,
                    SequenceNumber = 0,
                    PayloadBytes = pkg.GetArray()
                };

                ZNetPeer peer = FindPeer(to);
                if (peer == null) return;
                NorvetecCore.Transport.Send(peer.m_uid, envelope);
            }
            catch (Exception) { }
        }

        #endregion helpers
    }
}
