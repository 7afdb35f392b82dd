/*
 * Starts the Access plugin once Norvetec.Core is ready. Awake binds the settings, opens the
 * stores, installs the join gate and builds the bridge and link flow, then forwards selected suite
 * events to Hugin. Update pumps the bridge every frame. On the server it also asks Hugin for
 * instructions every few seconds. ApplyBatch runs each new instruction through Apply's action
 * switch. It then acknowledges only the instructions that succeeded and have an id, so any that
 * failed are offered again on a later poll.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Norvetec.Access.Bridge;
using Norvetec.Access.Gate;
using Norvetec.Access.Runtime;
using Norvetec.Core;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;
using UnityEngine;

namespace Norvetec.Access
{
    /// <summary>
    /// Starts the Access part: the join gate, session tracking, the Discord link flow and the Hugin
    /// bridge. On the server, Update polls Hugin for instructions, applies each by its action and
    /// acknowledges the applied ones; the suite's Discord-bound events go out through the bridge.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.norvetec.core")]
    public class AccessPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.norvetec.access";
        public const string PluginName = "Norvetec.Access";
        public const string PluginVersion = "0.1.0";
        public const string Category = "Access";
        /// <summary>
        /// Seconds of unscaled time between instruction polls. Update adds this to the current time
        /// to set _nextFetch.
        /// </summary>
        private const float InstructionPollSeconds = 3f;

        public static ManualLogSource Log;
        /// <summary>
        /// Set in Awake and stays null if Core was not ready. Apply's "link" case reads it.
        /// </summary>
        public static LinkFlow Links;
        public static ConfigEntry<bool> KickUnlinkedPlayers;
        public static ConfigEntry<int> LinkGraceMinutes;
        public static ConfigEntry<string> DiscordInviteUrl;
        public static ConfigEntry<string> HuginUrl;
        public static ConfigEntry<string> HuginSecret;

        private HuginBridge _bridge;
        private RemovalCascade _cascade;
        /// <summary>
        /// Highest next_cursor reported by Hugin so far. Each poll sends it, and ApplyBatch uses it
        /// to drop instructions that were already handled.
        /// </summary>
        private long _cursor;
        /// <summary>
        /// Unscaled time before which Update makes no new fetch. It starts at 0, so the first
        /// server frame polls at once.
        /// </summary>
        private float _nextFetch;

        private void Awake()
        {
            // Assigned before the readiness check so the error below can be logged even though
            // Access then stops.
            Log = base.Logger;

            // Returning here leaves _bridge null, which makes Update a no-op for the whole
            // session.
            if (!NorvetecCore.IsReady)
            {
                Log.LogError("[Access] Norvetec.Core is present but not initialised. Access will not start.");
                return;
            }

            KickUnlinkedPlayers = Config.Bind(Category, "KickUnlinkedPlayers", false,
                "Disconnect a player who has not linked Discord when LinkGraceMinutes runs out.");
            LinkGraceMinutes = Config.Bind(Category, "LinkGraceMinutes", 10,
                "Minutes an unlinked player may play before the kick (at least 1).");
            DiscordInviteUrl = Config.Bind(Category, "DiscordInviteUrl", "",
                "Invite link added to the welcome line. Empty: none.");
            // The bridge settings have a file of their own: Core's config push sends every entry of the
            // plugins' Config to each client, and the secret must stay on the server.
            var hugin = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, PluginGuid + ".hugin.cfg"), true);
            HuginUrl = hugin.Bind("Hugin", "BaseUrl", "",
                "Base URL of the Hugin service (the Discord bot's bridge). Empty: no link codes, no instructions.");
            HuginSecret = hugin.Bind("Hugin", "Secret", "",
                "Shared secret sent as the X-Norvetec-Auth header.");

            // The stores are opened before the gate decision and patch are installed, which lets
            // the gate read stored data from its first join.
            AccessStores.Open();
            JoinGate.GateDecision = GatePolicy.Evaluate;
            try
            {
                // If patching throws, PatchApplied stays false, and the ready line below reports
                // the join gate as OFF.
                new Harmony(PluginGuid).PatchAll(typeof(AccessPlugin).Assembly);
                JoinGate.PatchApplied = true;
            }
            catch (Exception e)
            {
                Log.LogError("[Access] Join gate patch failed; bans are not enforced at join: " + e);
            }

            // The URL and secret are read once here, so later edits to those entries reach no
            // other bridge instance.
            _bridge = new HuginBridge(HuginUrl.Value, HuginSecret.Value, Log);
            Links = new LinkFlow(_bridge, Log);
            _cascade = new RemovalCascade(Log);
            // The session tracker lives on this plugin's GameObject and therefore shares its
            // lifetime.
            gameObject.AddComponent<PlayerSessionTracker>().Initialize(Log);

            NorvetecCore.Events.Subscribe<DiscordLinkedEvent>(e => Relay("discord_linked", new Dictionary<string, object>
                { ["stable_player_id"] = e.PlayerId.Value, ["discord_id"] = e.DiscordId }));
            NorvetecCore.Events.Subscribe<GuildChatSentEvent>(e => Relay("guild_chat", new Dictionary<string, object>
                { ["guild_id"] = e.GuildId, ["channel"] = e.Channel, ["tag"] = e.Tag, ["stable_player_id"] = e.SenderId.Value, ["sender_name"] = e.SenderName, ["text"] = e.Text }));
            // A null Members list is sent as an empty array, so a disbanded guild still posts a
            // valid "members" field.
            NorvetecCore.Events.Subscribe<GuildRosterSyncEvent>(e => Relay("guild_roster", new Dictionary<string, object>
            {
                ["guild_id"] = e.GuildId, ["name"] = e.Name, ["tag"] = e.Tag, ["disbanded"] = e.Disbanded,
                ["members"] = (e.Members ?? new List<GuildRosterMember>()).Select(m => new { stable_player_id = m.StablePlayerIdValue, discord_id = m.DiscordId, rank_id = m.RankId, display_name = m.DisplayName }).ToList(),
            }));
            NorvetecCore.Events.Subscribe<AdminTierSyncConfirmedEvent>(e => Relay("admin_tier_confirmed", new Dictionary<string, object>
                { ["stable_player_id"] = e.StablePlayerId, ["tier"] = e.Tier }));
            // BareOwnerId is sent under owner_id, and ActorId is sent as its string Value.
            NorvetecCore.Events.Subscribe<TreasuryActivityRelayEvent>(e => Relay("treasury_activity", new Dictionary<string, object>
            {
                ["treasury_id"] = e.TreasuryId, ["owner_kind"] = e.OwnerKind, ["owner_id"] = e.BareOwnerId, ["actor_id"] = e.ActorId.Value,
                ["amount"] = e.Amount, ["is_withdrawal"] = e.IsWithdrawal, ["balance_after"] = e.BalanceAfter,
            }));

            Log.LogInfo("[Access] " + PluginName + " v" + PluginVersion + " ready. Join gate " + (JoinGate.PatchApplied ? "on" : "OFF")
                + ", Hugin bridge " + (_bridge.Configured ? "configured" : "not configured") + ".");
        }

        private void Update()
        {
            // Null only when Awake stopped early because Core was not ready.
            if (_bridge == null) return;
            // Runs before the server check, so the bridge is pumped on clients as well.
            _bridge.PumpMainThread();
            // Polling only happens on the server and at most once per InstructionPollSeconds.
            // Clients and menu scenes, where ZNet.instance is null, never fetch.
            if (Time.unscaledTime < _nextFetch || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            _nextFetch = Time.unscaledTime + InstructionPollSeconds;
            // ApplyBatch is handed over as the callback that runs with the returned batch.
            _bridge.FetchInstructions(_cursor, ApplyBatch);
        }

        private void ApplyBatch(HuginBridge.InstructionBatch batch)
        {
            // Polls may overlap, so a batch can repeat instructions at or before the cursor already reached.
            long since = _cursor;
            // The cursor only moves forward. Example: with _cursor at 10, a batch with next_cursor
            // 15 and instructions at cursors 9, 11 and 15 skips 9, applies 11 and 15, and leaves
            // _cursor at 15.
            if (batch.next_cursor > _cursor) _cursor = batch.next_cursor;
            var applied = new List<string>();
            foreach (var ins in batch.instructions)
            {
                // Compares against since, the value from before this batch, so instructions in
                // this batch at or below the new cursor are still applied.
                if (ins == null || ins.cursor <= since) continue;
                bool ok;
                // A throwing instruction counts as not applied, and the rest of the batch still
                // runs.
                try { ok = Apply(ins); }
                catch (Exception e) { Log.LogError("[Access] Hugin instruction " + ins.instruction_id + " (" + ins.action + ") threw: " + e); ok = false; }
                // Unapplied instructions stay unacknowledged, so Hugin delivers them again.
                if (!ok || string.IsNullOrEmpty(ins.instruction_id)) continue;
                // An instruction with an empty id is applied but never acknowledged, because it
                // cannot be named in the ack.
                applied.Add(ins.instruction_id);
                Log.LogInfo("[Access] Hugin instruction " + ins.instruction_id + " (" + ins.action + ") applied.");
            }
            // Sent even when the array is empty.
            _bridge.AckInstructions(applied.ToArray());
        }

        private bool Apply(HuginBridge.Instruction ins)
        {
            // Parsed up front for the cases that need a typed id. The "link" case passes the raw
            // string instead.
            var id = StablePlayerId.FromPersistedString(ins.stable_player_id);
            switch (ins.action)
            {
                // Each case returns whether the action succeeded. False keeps the instruction
                // unacknowledged.
                case "link": return Links.ApplyLinkInstruction(ins.stable_player_id, ins.discord_id);
                case "unlink": return _cascade.ApplyUnlink(id);
                case "ban": return _cascade.ApplyBan(id, ins.reason, ins.purge_builds, ins.instruction_id, true);
                case "unban": return _cascade.ApplyUnban(id, ins.instruction_id);
                case "kick": return _cascade.ApplyKick(id, ins.reason);
                // An empty guild_id goes to global chat. Any other value becomes a
                // DiscordChatInboundEvent for that guild's handlers.
                case "chat_relay":
                    if (string.IsNullOrEmpty(ins.guild_id)) ChatCommands.BroadcastGlobalChat(ins.discord_name, ins.message_text);
                    else NorvetecCore.Events.Publish(new DiscordChatInboundEvent(Category, ins.guild_id, ins.discord_id, ins.discord_name, ins.message_text));
                    return true;
                case "admin_tier":
                    NorvetecCore.Events.Publish(new AdminTierChangedEvent(Category, ins.stable_player_id, ins.tier));
                    return true;
                // Returns true as soon as the event is published. The instruction is acknowledged
                // whatever the subscribers do with it.
                case "hacksilver":
                    NorvetecCore.Events.Publish(new HacksilverConversionRequestedEvent(Category, id, ins.amount, ins.instruction_id));
                    return true;
                default:
                    Log.LogWarning("[Access] Unknown Hugin instruction '" + ins.action + "' (" + ins.instruction_id + "); left unacknowledged.");
                    return false;
            }
        }

        /// <summary>Sends one of the suite's events to Hugin (server side, where they are raised).</summary>
        private void Relay(string eventName, Dictionary<string, object> fields)
        {
            if (!_bridge.Configured) return;
            // A failed post is only logged. There is no retry or queue here.
            _bridge.PostGameEvent(eventName, fields, ok => { if (!ok) Log.LogWarning("[Access] Hugin did not take " + eventName + "."); });
        }
    }
}
