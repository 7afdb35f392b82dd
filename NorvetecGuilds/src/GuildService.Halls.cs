/*
 * Parses guild-create payloads, feeds each guild hall's latest member activity to the Core
 * location registry, relays group-decay verdicts to online members, and serves hall, charter and
 * announcement messages between client and server. Server handlers follow one sequence: check
 * server authority, resolve the sender's guild, check the rank permission, read and validate the
 * payload, change the guild, append history, save, and only then publish events and reply. Client
 * handlers print the server's reply, and the hall-locate reply also places one cached map pin held
 * in _hallPin. RegisterHallExperienceHandlers, RegisterManagementHandlers and
 * SubscribeGroupDecayVerdict must run before any of these messages or events reach their handlers.
 * Hall registration can require a census of member-built pieces, which scans ZDOMan per piece
 * prefab using a prefab-name list cached for the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norvetec.Core;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;
using Norvetec.Core.Locations;
using Norvetec.Core.Networking;
using Norvetec.Guilds.Data;
using UnityEngine;

namespace Norvetec.Guilds
{
    public static partial class GuildService
    {
        // ------------------------------------------------------------------
        // Create
        // ------------------------------------------------------------------

        /// <summary>
        /// Reads a create request payload safely. Returns false instead
        /// of throwing on malformed payloads.
        /// </summary>
        private static bool TryReadCreatePayload(byte[] bytes, out string name, out string tag, out string error)
        {
            // The out values are set before the try so every return path leaves them defined: on
            // success error stays null, and on failure name and tag stay null.
            name = null;
            tag = null;
            error = null;

            try
            {
                // A null payload is read as an empty one, and any read failure below lands in the
                // catch and returns false instead of throwing to the caller.
                ZPackage pkg = new ZPackage(bytes ?? new byte[0]);
                // The payload is read as two strings in a fixed order, name first and tag second.
                name = pkg.ReadString();
                tag = pkg.ReadString();
                return true;
            }
            catch (Exception ex)
            {
                // The caller receives only this generic text; the exception's own message goes to
                // the warning log.
                error = "Malformed request.";
                if (Log != null)
                    Log.LogWarning("[Guilds] CreateGuild payload parse failed: " + ex.Message);
                return false;
            }
        }

        // ------------------------------------------------------------------
        // Group Decay - hall presence feed
        //
        // Feeds one aggregate per-guild timestamp: the most recent LastSeenUtc across the
        // members' player records. A read failure simply skips that member.
        // ------------------------------------------------------------------

        /// <summary>
        /// Pushes the guild's current group activity (most recent member LastSeenUtc) to its
        /// registered hall. Safe to call when the guild has no hall.
        /// </summary>
        internal static void PushGroupActivityForHall(Guild guild)
        {
            // A guild without a hall id returns at once, so the seeding pass and hall registration
            // can call this for any guild.
            if (guild == null || string.IsNullOrEmpty(guild.HallLocationId)) return;
            try
            {
                // The result is null when no member record could be read, and then nothing is
                // pushed for this hall.
                DateTime? recent = MostRecentMemberActivity(guild);
                if (recent.HasValue)
                    NorvetecCore.Locations.UpdateGroupActivity(guild.HallLocationId, recent.Value);
            }
            catch (Exception ex)
            {
                // Failures from the Core update are logged, not rethrown, so callers such as
                // OnRegisterHall still go on to reply.
                if (Log != null) Log.LogWarning("[Guilds] PushGroupActivityForHall failed for " + guild.GuildId + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Takes the latest LastSeenUtc over all members. Example: two members last seen at 10:00
        /// and 12:30 give 12:30. Members with an empty id, no record or a failing lookup are
        /// skipped, and if all are skipped the result is null.
        /// </summary>
        private static DateTime? MostRecentMemberActivity(Guild guild)
        {
            DateTime? best = null;
            foreach (GuildMember m in guild.Members)
            {
                if (m == null || string.IsNullOrEmpty(m.StablePlayerIdValue)) continue;
                try
                {
                    IPlayerRecord rec = NorvetecCore.Players.GetById(StablePlayerId.FromPersistedString(m.StablePlayerIdValue));
                    if (rec == null) continue;
                    // The first readable record sets best; later records replace it only when
                    // strictly later, so equal times keep the earlier one.
                    if (!best.HasValue || rec.LastSeenUtc > best.Value) best = rec.LastSeenUtc;
                }
                catch (Exception)
                {
                    // A member whose record cannot be read contributes nothing this pass.
                }
            }
            return best;
        }

        /// <summary>
        /// One-shot seeding pass: pushes each guild's current group activity to its hall
        /// from the persisted guild data.
        /// </summary>
        internal static void SeedGroupActivityForAllHalls()
        {
            // Counts guilds handed to the push, not pushes that succeeded, because
            // PushGroupActivityForHall swallows its own failures.
            int seeded = 0;
            try
            {
                // An exception from AllGuilds or from the loop ends the whole pass early and skips
                // the summary log below.
                foreach (Guild g in AllGuilds())
                {
                    if (g == null || string.IsNullOrEmpty(g.HallLocationId)) continue;
                    PushGroupActivityForHall(g);
                    seeded++;
                }
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Guilds] SeedGroupActivityForAllHalls failed: " + ex.Message);
                return;
            }
            // The summary is logged only when at least one guild had a hall id.
            if (Log != null && seeded > 0)
                Log.LogInfo("[Guilds] Seeded group activity for " + seeded + " guild hall(s) from persisted data.");
        }

        /// <summary>
        /// Subscribes to Core's GroupDecayVerdictEvent. A failed subscription is logged
        /// and otherwise skipped.
        /// </summary>
        internal static void SubscribeGroupDecayVerdict()
        {
            try
            {
                // Once subscribed, every published GroupDecayVerdictEvent reaches
                // OnGroupDecayVerdict; if this call throws, no verdicts are delivered to guild
                // members.
                NorvetecCore.Events.Subscribe<GroupDecayVerdictEvent>(OnGroupDecayVerdict);
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Guilds] GroupDecayVerdictEvent subscription failed: " + ex.Message);
            }
        }

        private static void OnGroupDecayVerdict(GroupDecayVerdictEvent evt)
        {
            // An event without an owning guild id or without verdict text has nothing to send and
            // is dropped.
            if (evt == null || string.IsNullOrEmpty(evt.OwnerGuildId) || string.IsNullOrEmpty(evt.VerdictText)) return;
            // Only the server sends notices; a client, or a process whose network is not up yet,
            // ignores the event.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            try
            {
                Guild guild = LoadGuild(evt.OwnerGuildId);
                if (guild == null)
                {
                    // Unknown or disbanded guild - there are no guild members to tell.
                    if (Log != null) Log.LogInfo("[Guilds] Received GroupDecayVerdictEvent for unknown/disbanded guild " + evt.OwnerGuildId + " - nothing to notify.");
                    return;
                }

                // The online set is built once and compared against each member's persisted stable
                // id string.
                HashSet<string> online = OnlinePlayerIds();
                // The chat payload is encoded once and the same bytes go to every recipient.
                byte[] payload = EncodeChatMessage(guild.Tag, "Notice", string.Empty, evt.VerdictText);
                int delivered = 0;
                foreach (GuildMember m in guild.Members)
                {
                    if (m == null || string.IsNullOrEmpty(m.StablePlayerIdValue)) continue;
                    if (!online.Contains(m.StablePlayerIdValue)) continue;
                    StablePlayerId target = StablePlayerId.FromPersistedString(m.StablePlayerIdValue);
                    // A persisted id string that does not yield a valid StablePlayerId gets no
                    // notice, even when it matched the online set.
                    if (!target.IsValid) continue;
                    // Each online member gets both a guild chat line and a top-left HUD notice;
                    // delivered counts members, not messages.
                    PushNotice(target, "GuildChatMessage", payload);
                    PushHudNotice(target, HudTopLeft, evt.VerdictText);
                    delivered++;
                }

                if (Log != null)
                    Log.LogInfo("[Guilds] Received GroupDecayVerdictEvent for guild " + guild.Name + " (" + evt.PieceCount
                        + " pieces) - notified " + delivered + " online member(s).");
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Guilds] OnGroupDecayVerdict failed: " + ex.Message);
            }
        }

        // ------------------------------------------------------------------
        // Hall experience (locate / entry)
        //
        // A member asks the server, which answers with a distance and 8-point compass
        // bearing from the member's current position (read server-side) to the hall's
        // registered centre, with the coordinates. The client then drops a map pin at
        // the hall.
        // ------------------------------------------------------------------

        internal static void RegisterHallExperienceHandlers()
        {
            // The request handler runs on the server, while the result and greeting handlers run
            // on the receiving client.
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.RequestHallLocate, OnRequestHallLocate);
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.HallLocateResult, OnHallLocateResult);
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.HallGreetNotice, OnHallGreetNotice);
        }

        /// <summary>Client: the server's hall-entry line (guild name, tag, own guild, ally).</summary>
        private static void OnHallGreetNotice(MessageEnvelope envelope)
        {
            // A dedicated server has no local player to show text to; a hosting client, where
            // IsDedicated is false, still prints.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try
            {
                ZPackage pkg = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                string guildName = pkg.ReadString();
                string tag = pkg.ReadString();
                bool own = pkg.ReadBool();
                // The ally flag is an optional trailing field, so a payload that ends after the
                // own flag reads as not allied.
                bool ally = false;
                try { ally = pkg.ReadBool(); } catch (Exception) { ally = false; }

                // Example: own true gives "Welcome to Name [TAG]."; own false with ally true gives
                // "Welcome, ally of Name [TAG]."; both false gives "You enter Name [TAG]
                // territory."
                Print(own
                    ? "Welcome to " + guildName + " [" + tag + "]."
                    : (ally ? "Welcome, ally of " + guildName + " [" + tag + "]." : "You enter " + guildName + " [" + tag + "] territory."));
            }
            catch (Exception)
            {
                // Reached when the name, tag or own flag cannot be read, so the player still sees
                // a generic line.
                Print("You enter a guild hall.");
            }
        }

        private static void OnRequestHallLocate(MessageEnvelope envelope)
        {
            // Only the server answers locate requests.
            if (!IsServerAuthority()) return;

            StablePlayerId actor;
            Guild guild;
            string error;
            if (!TryGetActorAndGuild(envelope, out actor, out guild, out error))
            {
                // With no resolved actor, the reply goes to the raw sender id, and the lookup's
                // error is replaced by this fixed text.
                PushNotice(envelope.SenderId, GuildMessageType.HallLocateResult, EncodeSingleString("You are not in a guild."));
                return;
            }

            if (string.IsNullOrEmpty(guild.HallLocationId))
            {
                PushNotice(actor, GuildMessageType.HallLocateResult, EncodeSingleString("No hall is registered."));
                return;
            }

            // A guild can still hold a hall id whose record Core no longer returns; that case gets
            // its own message.
            IRegisteredLocation hall = NorvetecCore.Locations.GetById(guild.HallLocationId);
            if (hall == null)
            {
                PushNotice(actor, GuildMessageType.HallLocateResult, EncodeSingleString("Hall is registered, but its location record is missing."));
                return;
            }

            // Server authority: the distance uses the player's CURRENT position, read from the
            // server's own record of the character - the client sends nothing but the request.
            Vector3 myPos;
            if (!TryGetServerPosition(actor, out myPos))
            {
                PushNotice(actor, GuildMessageType.HallLocateResult, EncodeSingleString("Could not determine your position. Try again in a moment."));
                return;
            }

            // Distance is taken on the ground plane only; height differences are ignored.
            float dx = hall.CenterPosition.x - myPos.x;
            float dz = hall.CenterPosition.z - myPos.z;
            // Example: hall centre (100, 200) and player at (70, 160) give dx 30 and dz 40, so
            // dist is 50, and Compass8 returns "NE" (about 36.9 degrees).
            float dist = (float)Math.Sqrt(dx * dx + dz * dz);

            // Compass from world axes ("North" = +Z, as on the map).
            string compass = Compass8(dx, dz);

            // Reply layout: text line, then hall x, hall z and radius as floats, then the tag
            // string; OnHallLocateResult reads them in this order. The error replies above carry
            // only a text line, so the client places no pin for them.
            ZPackage response = new ZPackage();
            response.Write("Hall: " + dist.ToString("0") + "m " + compass
                + " of you at (" + hall.CenterPosition.x.ToString("0") + ", " + hall.CenterPosition.z.ToString("0")
                + "), radius " + hall.Radius.ToString("0") + ".");
            // Numbers for the client-side pin (appended after the text line).
            response.Write(hall.CenterPosition.x);
            response.Write(hall.CenterPosition.z);
            response.Write(hall.Radius);
            // A null tag is written as empty so the client always has a string to read.
            response.Write(guild.Tag ?? string.Empty);
            PushNotice(actor, GuildMessageType.HallLocateResult, response.GetArray());
        }

        /// <summary>8-point compass bearing from world deltas.</summary>
        internal static string Compass8(float dx, float dz)
        {
            // Atan2(dx, dz) measures clockwise from +Z: dx 10, dz 0 gives 90 degrees, "E"; dx 0,
            // dz -10 gives 180, "S".
            double angle = Math.Atan2(dx, dz) * 180.0 / Math.PI; // 0 = North (+Z), clockwise
            // Atan2 returns values from -180 to 180; shifting negatives gives 0 to 360, e.g. -45
            // becomes 315, which maps to "NW".
            if (angle < 0) angle += 360.0;
            string[] points = new string[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Each point covers 45 degrees centred on it; the modulo folds 360 back to "N" (350 /
            // 45 = 7.78, rounds to 8, becomes 0). Math.Round rounds exact halves to even: 22.5
            // degrees gives 0.5, so "N", while 67.5 gives 1.5, so "E". dx and dz both 0 give 0, so
            // "N".
            int index = (int)Math.Round(angle / 45.0) % 8;
            return points[index];
        }

        private static void OnHallLocateResult(MessageEnvelope envelope)
        {
            // A dedicated server has no chat or map to show the reply on.
            if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
            try
            {
                ZPackage pkg = new ZPackage(envelope.PayloadBytes ?? new byte[0]);
                // The text line is printed first, for success and error replies alike.
                Print(pkg.ReadString());
                // Optional trailing pin data (when missing, the chat line above stands).
                try
                {
                    // If these trailing values cannot be read, the empty catch below leaves just
                    // the printed line and no pin.
                    float x = pkg.ReadSingle();
                    float z = pkg.ReadSingle();
                    // The radius is read only to move past it to the tag.
                    pkg.ReadSingle(); // radius (unused client-side)
                    string tag = pkg.ReadString();
                    DropHallPin(x, z, tag);
                }
                catch (Exception) { }
            }
            catch (Exception)
            {
                // Reached only when the text line itself cannot be read.
                Print("Hall location reply was unreadable.");
            }
        }

        // Client-side native map pin for the hall (only this machine's pin). Replaced on each
        // new locate result.
        internal static void DropHallPin(float x, float z, string tag)
        {
            try
            {
                // A dedicated server has no minimap to pin on.
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
                Minimap map = Minimap.instance;
                if (map == null) return;

                // _hallPin holds the one pin this client added; removing it before adding keeps at
                // most one hall pin on the map. A failed removal is ignored, but the old reference
                // is still dropped.
                if (_hallPin != null)
                {
                    try { map.RemovePin(_hallPin); } catch (Exception) { }
                    _hallPin = null;
                }

                // Height is set to 0; only x and z come from the reply.
                Vector3 pos = new Vector3(x, 0f, z);
                // Example: tag "ABC" names the pin "Guild hall [ABC]"; a null or empty tag gives
                // "Guild hall".
                string name = string.IsNullOrEmpty(tag) ? "Guild hall" : ("Guild hall [" + tag + "]");
                // The returned pin is stored so the next locate result or ClearHallPin can remove
                // it.
                _hallPin = map.AddPin(pos, Minimap.PinType.Bed, name, false, false, 0L, default(Splatform.PlatformUserID));
            }
            catch (Exception ex)
            {
                // By this point the text reply is already printed, so a pin failure is only
                // logged.
                if (Log != null) Log.LogWarning("[Guilds] Hall pin failed (chat line stands): " + ex.Message);
            }
        }

        // Removes the cached hall pin, e.g. once the hall registration is cleared.
        internal static void ClearHallPin()
        {
            try
            {
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
                if (_hallPin != null && Minimap.instance != null)
                {
                    try { Minimap.instance.RemovePin(_hallPin); } catch (Exception) { }
                }
                // The reference is cleared even when the minimap is gone, so a later DropHallPin
                // does not try to remove a stale pin.
                _hallPin = null;
            }
            catch (Exception) { }
        }

        private static void HandleHallLocate(string[] args)
        {
            // The request carries only an empty string; OnRequestHallLocate reads no payload
            // fields and takes the position from the server.
            SendToServer(GuildMessageType.RequestHallLocate, EncodeSingleString(string.Empty));
        }

        // ------------------------------------------------------------------
        // Charter
        // ------------------------------------------------------------------

        internal static void RegisterManagementHandlers()
        {
            // Each request type gets a server handler paired with a client result handler that
            // prints a fixed success line. ClearHallResult also removes the local hall pin, and
            // AcceptTransfer and DeclineTransfer share OnRespondTransfer with a true or false
            // flag.
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.UpdateCharter, OnUpdateCharter);
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.UpdateCharterResult,
                delegate(MessageEnvelope r) { HandleSimpleResultReply(r, "Charter updated."); });
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.PostAnnouncement, OnPostAnnouncement);
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.PostAnnouncementResult,
                delegate(MessageEnvelope r) { HandleSimpleResultReply(r, "Announcement posted."); });
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.RegisterHall, OnRegisterHall);
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.RegisterHallResult,
                delegate(MessageEnvelope r) { HandleSimpleResultReply(r, "Guild hall registered."); });
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.ClearHall, OnClearHall);
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.ClearHallResult,
                delegate(MessageEnvelope r) { HandleSimpleResultReply(r, "Hall registration cleared."); ClearHallPin(); });
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.ProposeTransfer, OnProposeTransfer);
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.ProposeTransferResult,
                delegate(MessageEnvelope r) { HandleSimpleResultReply(r, "Leadership offered."); });
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.TransferNotice,
                OnTransferNotice);
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.AcceptTransfer,
                delegate(MessageEnvelope e) { OnRespondTransfer(e, true); });
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.AcceptTransferResult,
                delegate(MessageEnvelope r) { HandleSimpleResultReply(r, "You now lead the guild."); });
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.DeclineTransfer,
                delegate(MessageEnvelope e) { OnRespondTransfer(e, false); });
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.DeclineTransferResult,
                delegate(MessageEnvelope r) { HandleSimpleResultReply(r, "Transfer declined."); });
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.DisbandGuild, OnDisbandGuild);
            NorvetecCore.Messages.RegisterHandler("Guilds", GuildMessageType.DisbandGuildResult,
                delegate(MessageEnvelope r) { OnDisbandGuildResult(r); });
        }

        private static void OnUpdateCharter(MessageEnvelope envelope)
        {
            // Clients ignore charter updates; only the server changes guild data.
            if (!IsServerAuthority()) return;

            StablePlayerId actor;
            Guild guild;
            string error;
            if (!TryGetActorAndGuild(envelope, out actor, out guild, out error))
            {
                // The sender could not be resolved to a guild, so the reply goes to the raw sender
                // id with the lookup's own error.
                ReplyResult(envelope.SenderId, GuildMessageType.UpdateCharterResult, false, error, string.Empty);
                return;
            }

            GuildMember member;
            GuildRank rank;
            // The member returned here supplies the display name used in the history entry.
            if (!TryAuthorize(guild, actor, GuildPermission.EditCharter, out member, out rank, out error))
            {
                ReplyResult(actor, GuildMessageType.UpdateCharterResult, false, error, string.Empty);
                return;
            }

            string charter;
            if (!TryReadSingleString(envelope.PayloadBytes, out charter, out error))
            {
                ReplyResult(actor, GuildMessageType.UpdateCharterResult, false, error, string.Empty);
                return;
            }
            // The length limit applies to the raw text, before angle brackets are stripped.
            if (charter.Length > GuildsPlugin.MaxCharterLength.Value)
            {
                ReplyResult(actor, GuildMessageType.UpdateCharterResult, false,
                    "Charter is too long (max " + GuildsPlugin.MaxCharterLength.Value + ").", string.Empty);
                return;
            }

            // Every '<' and '>' is removed before storing; e.g. "<b>Hold</b>" becomes "bHold/b".
            guild.Charter = charter.Replace("<", string.Empty).Replace(">", string.Empty);
            // The history entry is added to the guild before the save, so both are written by the
            // same TrySaveGuild call.
            AppendHistory(guild, "CharterUpdated", actor, null, member.DisplayNameCache + " updated the charter.");

            // A success reply is sent only after the save returns true.
            if (!TrySaveGuild(guild))
            {
                ReplyResult(actor, GuildMessageType.UpdateCharterResult, false,
                    "Server failed to save the guild. Try again.", string.Empty);
                return;
            }

            ReplyResult(actor, GuildMessageType.UpdateCharterResult, true, null, string.Empty);
        }

        private static void HandleCharter(string[] args)
        {
            // The first two tokens are skipped and the remaining tokens are rejoined with single
            // spaces; with fewer than three tokens only the usage line is printed.
            if (args.Length < 3) { Print("Usage: /guild charter <text>"); return; }
            string text = string.Join(" ", args.Skip(2).ToArray());
            SendToServer(GuildMessageType.UpdateCharter, EncodeSingleString(text));
        }

        // ------------------------------------------------------------------
        // Announcements
        // ------------------------------------------------------------------

        private static void OnPostAnnouncement(MessageEnvelope envelope)
        {
            // Only the server accepts announcements.
            if (!IsServerAuthority()) return;

            StablePlayerId actor;
            Guild guild;
            string error;
            if (!TryGetActorAndGuild(envelope, out actor, out guild, out error))
            {
                ReplyResult(envelope.SenderId, GuildMessageType.PostAnnouncementResult, false, error, string.Empty);
                return;
            }

            GuildMember member;
            GuildRank rank;
            if (!TryAuthorize(guild, actor, GuildPermission.ManageAnnouncements, out member, out rank, out error))
            {
                ReplyResult(actor, GuildMessageType.PostAnnouncementResult, false, error, string.Empty);
                return;
            }

            string text;
            if (!TryReadSingleString(envelope.PayloadBytes, out text, out error))
            {
                ReplyResult(actor, GuildMessageType.PostAnnouncementResult, false, error, string.Empty);
                return;
            }
            // Whitespace-only text is rejected before the length check, and both checks look at
            // the raw text.
            if (string.IsNullOrWhiteSpace(text))
            {
                ReplyResult(actor, GuildMessageType.PostAnnouncementResult, false, "Announcement cannot be empty.", string.Empty);
                return;
            }
            // The configured maximum is inclusive: text exactly MaxAnnouncementLength long passes.
            if (text.Length > GuildsPlugin.MaxAnnouncementLength.Value)
            {
                ReplyResult(actor, GuildMessageType.PostAnnouncementResult, false,
                    "Announcement is too long (max " + GuildsPlugin.MaxAnnouncementLength.Value + ").", string.Empty);
                return;
            }

            string clean = text.Replace("<", string.Empty).Replace(">", string.Empty);
            // The entry stores the stripped text, the author's stable id value and the server's
            // UTC time. The list is then trimmed from the front to Guild.MaxAnnouncements, so the
            // oldest entries drop first.
            guild.Announcements.Add(new GuildAnnouncement
            {
                Text = clean,
                AuthorStablePlayerIdValue = actor.Value,
                PostedAtUtc = DateTime.UtcNow
            });
            while (guild.Announcements.Count > Guild.MaxAnnouncements) guild.Announcements.RemoveAt(0);
            // The history line repeats the stripped text after the author's display name.
            AppendHistory(guild, "AnnouncementPosted", actor, null, member.DisplayNameCache + ": " + clean);

            if (!TrySaveGuild(guild))
            {
                ReplyResult(actor, GuildMessageType.PostAnnouncementResult, false,
                    "Server failed to save the guild. Try again.", string.Empty);
                return;
            }

            // The event is published only after the save succeeds, so listeners never see an
            // announcement that failed to persist.
            NorvetecCore.Events.Publish(new GuildAnnouncementPostedEvent("Guilds", guild.GuildId, actor, clean));
            ReplyResult(actor, GuildMessageType.PostAnnouncementResult, true, null, string.Empty);
        }

        private static void HandleAnnounce(string[] args)
        {
            if (args.Length < 3) { Print("Usage: /guild announce <text>"); return; }
            string text = string.Join(" ", args.Skip(2).ToArray());
            SendToServer(GuildMessageType.PostAnnouncement, EncodeSingleString(text));
        }

        // ------------------------------------------------------------------
        // Hall
        // ------------------------------------------------------------------

        private static void OnRegisterHall(MessageEnvelope envelope)
        {
            // Only the server registers halls.
            if (!IsServerAuthority()) return;

            StablePlayerId actor;
            Guild guild;
            string error;
            if (!TryGetActorAndGuild(envelope, out actor, out guild, out error))
            {
                ReplyResult(envelope.SenderId, GuildMessageType.RegisterHallResult, false, error, string.Empty);
                return;
            }

            GuildMember member;
            GuildRank rank;
            // ManageHall permission is required; the member found here names the actor in the
            // history entry.
            if (!TryAuthorize(guild, actor, GuildPermission.ManageHall, out member, out rank, out error))
            {
                ReplyResult(actor, GuildMessageType.RegisterHallResult, false, error, string.Empty);
                return;
            }

            float radius;
            // The payload is a single float: the requested radius.
            if (!TryReadSingleFloat(envelope.PayloadBytes, out radius, out error))
            {
                ReplyResult(actor, GuildMessageType.RegisterHallResult, false, error, string.Empty);
                return;
            }
            // Both bounds are inclusive; e.g. with bounds 10 and 50, 10 and 50 pass while 9.9
            // fails.
            if (radius < GuildsPlugin.MinHallRadius.Value || radius > GuildsPlugin.MaxHallRadius.Value)
            {
                ReplyResult(actor, GuildMessageType.RegisterHallResult, false,
                    "Radius must be between " + GuildsPlugin.MinHallRadius.Value + " and " + GuildsPlugin.MaxHallRadius.Value + ".", string.Empty);
                return;
            }

            Vector3 position;
            // The hall centre is the actor's current position on the server; the client sends only
            // the radius.
            if (!TryGetServerPosition(actor, out position))
            {
                ReplyResult(actor, GuildMessageType.RegisterHallResult, false,
                    "Could not determine your position. Try again in a moment.", string.Empty);
                return;
            }

            // Settlement floor: halls claim a real presence, not an empty patch of ground.
            // 0 disables the check.
            int minPieces = 0;
            // A null or unreadable config entry leaves minPieces at 0, which turns the census
            // check off.
            try { minPieces = GuildsPlugin.MinHallPieces != null ? GuildsPlugin.MinHallPieces.Value : 0; }
            catch (Exception) { }
            if (minPieces > 0)
            {
                int built;
                string censusError;
                // When the census cannot run, registration is refused rather than allowed.
                if (!TryCountMemberPieces(guild, position, radius, out built, out censusError))
                {
                    ReplyResult(actor, GuildMessageType.RegisterHallResult, false,
                        "Could not verify existing construction (" + censusError + "). Try again - or set [Guilds] MinHallPieces to 0 to skip the check.", string.Empty);
                    return;
                }
                // Example: minPieces 20 and 12 member-built pieces within the radius gives the
                // "Only 12 ... (need 20)" reply.
                if (built < minPieces)
                {
                    ReplyResult(actor, GuildMessageType.RegisterHallResult, false,
                        "Only " + built + " guild-built piece(s) within " + radius.ToString("0") + " m (need " + minPieces
                        + "). Halls claim real settlements - build first, then register. (Alt-character builds do not count.)", string.Empty);
                    return;
                }
            }

            // Move semantics: one hall per guild. Remove the old entry first.
            string priorHallId = guild.HallLocationId;
            // The prior location is removed from Core before the new one is registered, so each
            // guild holds at most one hall registration there.
            IRegisteredLocation location;
            try
            {
                if (!string.IsNullOrEmpty(priorHallId))
                    NorvetecCore.Locations.Remove(priorHallId);

                // The hall is registered under the guild id with a default player owner, at the
                // actor's position and the validated radius.
                location = NorvetecCore.Locations.Register(
                    LocationType.GuildHall,
                    default(StablePlayerId),
                    guild.GuildId,
                    position,
                    radius,
                    true);
            }
            catch (Exception ex)
            {
                // The exception message from Core goes straight back to the actor as the error
                // text.
                ReplyResult(actor, GuildMessageType.RegisterHallResult, false, ex.Message, string.Empty);
                return;
            }

            // The guild keeps the new location id, which the activity feed, locate requests and
            // the next registration all read.
            guild.HallLocationId = location.LocationId;
            AppendHistory(guild, "HallRegistered", actor, null,
                member.DisplayNameCache + " registered the hall (radius " + radius + ").");

            // A failed save is reported to the actor, but the new location stays registered in
            // Core.
            if (!TrySaveGuild(guild))
            {
                ReplyResult(actor, GuildMessageType.RegisterHallResult, false,
                    "Server failed to save the guild. Try again.", string.Empty);
                return;
            }

            // Listeners receive the event only after the guild record with the new hall id has
            // been saved.
            NorvetecCore.Events.Publish(new GuildHallRegisteredEvent("Guilds", guild.GuildId, location.LocationId, actor));

            // Immediately give the new hall its group activity.
            PushGroupActivityForHall(guild);

            // Tags are rebroadcast after the hall change, and the reply carries the radius as
            // whole-number text, e.g. 32.4 becomes "32".
            BroadcastTagSync();
            ReplyResult(actor, GuildMessageType.RegisterHallResult, true, null, radius.ToString("0"));
        }

        /// <summary>
        /// Counts the member-built pieces within a disc. Census source is ZDOMan (every placed
        /// piece the server knows), not local chunk geometry.
        /// </summary>
        internal static bool TryCountMemberPieces(Norvetec.Guilds.Data.Guild guild, Vector3 center, float radius, out int count, out string error)
        {
            // On any false return, count stays 0 and error holds a short reason that
            // OnRegisterHall puts into its reply.
            count = 0;
            error = null;
            try
            {
                if (ZNet.instance == null) { error = "network not ready"; return false; }
                List<ZNet.PlayerInfo> players = ZNet.instance.GetPlayerList();
                List<ZNetPeer> peers = ZNet.instance.GetConnectedPeers();
                // Both lists are needed for the peer-based fallback below, so either one missing
                // ends the census.
                if (players == null || peers == null) { error = "player list unavailable"; return false; }

                // Guild members are identified by their persisted stable id strings.
                HashSet<string> memberIds = new HashSet<string>();
                foreach (Norvetec.Guilds.Data.GuildMember m in guild.Members)
                    if (m != null && !string.IsNullOrEmpty(m.StablePlayerIdValue))
                        memberIds.Add(m.StablePlayerIdValue);

                // The world's player history records the creators of placed pieces; when it is
                // available it is the primary membership source.
                List<ZNet.CrossNetworkUserInfo> history = null;
                bool historyUsable = false;
                try
                {
                    World w = ZNet.World;
                    // History is used only when the world exposes a non-empty list; otherwise
                    // identification rests on connected peers.
                    if (w != null && w.m_playerHistory != null && w.m_playerHistory.Count > 0)
                    {
                        history = w.m_playerHistory;
                        historyUsable = true;
                    }
                }
                catch (Exception ex)
                {
                    if (Log != null) Log.LogWarning("[Guilds] Player-history read failed, peer fallback only: " + ex.Message);
                }

                // Fallback: the character ids of connected peers that belong to guild members.
                HashSet<long> memberCharIds = new HashSet<long>();
                // For each connected player whose platform id maps to a member, the peer with the
                // same character id adds its UserID. Only online members contribute here, so
                // pieces by offline members can only be counted through history.
                foreach (ZNet.PlayerInfo info in players)
                {
                    StablePlayerId sid;
                    try { sid = StablePlayerId.FromPlatformUserId(info.m_userInfo.m_id); }
                    catch (Exception) { continue; }
                    if (!sid.IsValid || !memberIds.Contains(sid.Value)) continue;
                    foreach (ZNetPeer p in peers)
                    {
                        if (p == null) continue;
                        try
                        {
                            if (p.m_characterID.IsNone() || !p.m_characterID.Equals(info.m_characterID)) continue;
                            memberCharIds.Add(p.m_characterID.UserID);
                        }
                        catch (Exception) { }
                    }
                }

                // The census gives up only when neither source can identify any member.
                if (memberCharIds.Count == 0 && !historyUsable)
                {
                    error = "no guild members with live characters found";
                    return false;
                }

                // Enumerate placed pieces per piece prefab through ZDOMan. The prefab list is
                // resolved from ZNetScene on the server and cached for the session.
                List<string> pieceNames = ResolveServerPiecePrefabNames();
                if (pieceNames == null || pieceNames.Count == 0) { error = "piece prefab list unavailable"; return false; }
                if (ZDOMan.instance == null) { error = "ZDOMan not ready"; return false; }

                // Comparing squared distances avoids a square root. Example: radius 30 gives r2
                // 900; a piece at dx 20, dz 25 gives 400 + 625 = 1025, which is outside.
                float r2 = radius * radius;
                List<ZDO> found = new List<ZDO>();
                foreach (string prefabName in pieceNames)
                {
                    // One list is reused for every prefab and cleared before each prefab's scan.
                    found.Clear();
                    int cursor = 0;
                    bool complete;
                    int safety = 0;
                    // The iterative query is called with the advancing cursor until it reports
                    // complete, with at most 10000 calls per prefab. An exception ends this
                    // prefab's scan with whatever was collected so far, and the census moves on to
                    // the next prefab.
                    do
                    {
                        try { complete = ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefabName, found, ref cursor); }
                        catch (Exception ex)
                        {
                            if (Log != null) Log.LogWarning("[Guilds] Hall census prefab '" + prefabName + "' failed: " + ex.Message);
                            break;
                        }
                        safety++;
                    }
                    while (!complete && safety < 10000);

                    foreach (ZDO z in found)
                    {
                        if (z == null) continue;
                        Vector3 zp;
                        try { zp = z.GetPosition(); } catch (Exception) { continue; }
                        // Only x and z matter; the hall is treated as a vertical cylinder with no
                        // height limit.
                        float ddx = zp.x - center.x, ddz = zp.z - center.z;
                        if (ddx * ddx + ddz * ddz > r2) continue;
                        // Each piece inside the disc is passed to ZdoBuiltByMember with both
                        // identification sources.
                        if (ZdoBuiltByMember(z, memberIds, memberCharIds, history, historyUsable)) count++;
                    }
                }
                // Returns true even when some prefab scans failed and were skipped; count holds
                // the pieces found by the scans that ran.
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Whether a loaded piece was built by a guild member: first by its creator entry in the
        /// world's player history, then by its creator character id.
        /// </summary>
        internal static bool PieceBuiltByMember(Piece p, HashSet<string> memberIds, HashSet<long> memberCharIds,
            List<ZNet.CrossNetworkUserInfo> history, bool historyUsable)
        {
            // Tests the world history first: the piece's creator index is looked up in history and
            // mapped to a stable id. If that finds no member, the creator character id is compared
            // with memberCharIds. Any unexpected failure returns false.
            try
            {
                if (historyUsable && history != null)
                {
                    int creatorIndex = -1;
                    try { creatorIndex = p.GetCreatorPlatformUserIdIndex(); } catch (Exception) { creatorIndex = -1; }
                    // An index of -1 or one past the end of history skips the history check and
                    // moves on to the character-id check.
                    if (creatorIndex >= 0 && creatorIndex < history.Count)
                    {
                        StablePlayerId sid = StablePlayerId.FromPlatformUserId(history[creatorIndex].m_id);
                        if (sid.IsValid && memberIds.Contains(sid.Value)) return true;
                    }
                }
                long creatorChar = 0L;
                // If the creator id cannot be read, the piece counts as not member-built.
                try { creatorChar = p.GetCreator(); }
                catch (Exception) { return false; }
                // A creator id of 0 never matches.
                return creatorChar != 0L && memberCharIds.Contains(creatorChar);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The server's building-piece prefab names, resolved once per session from ZNetScene (every
        /// building piece prefab has a Piece component). Null if the scene/prefabs aren't ready.
        /// </summary>
        internal static List<string> ResolveServerPiecePrefabNames()
        {
            // The attempted flag is set before the scan, so the scan runs at most once per
            // session; a first call made while ZNetScene was not ready leaves null cached for
            // every later call.
            if (_serverPiecePrefabNamesAttempted) return _serverPiecePrefabNames;
            _serverPiecePrefabNamesAttempted = true;
            try
            {
                if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) return null;
                List<string> names = new List<string>();
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (go == null) continue;
                    // A prefab whose component lookup throws is skipped like one without a Piece.
                    Piece p; try { p = go.GetComponent<Piece>(); } catch (Exception) { continue; }
                    if (p == null) continue; // not a building piece
                    names.Add(go.name);
                }
                // Callers all receive this same list instance.
                _serverPiecePrefabNames = names;
                if (Log != null) Log.LogInfo("[Guilds] Hall census resolved " + names.Count + " piece prefab types from ZNetScene.");
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogWarning("[Guilds] Hall census prefab resolution failed: " + ex.Message);
                // A failed scan caches null, so every later call in the session also returns null.
                _serverPiecePrefabNames = null;
            }
            return _serverPiecePrefabNames;
        }
    }
}
