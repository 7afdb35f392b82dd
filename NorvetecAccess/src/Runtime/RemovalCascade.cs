using System;
using Norvetec.Access.Data;
using Norvetec.Access.Gate;
using Norvetec.Core;
using Norvetec.Core.Events;
using Norvetec.Core.Identity;

namespace Norvetec.Access.Runtime
{
    /// <summary>
    /// The three-tier domain/binding split. This class ONLY owns the foundation-staged
    /// side effects of an account action:
    ///
    ///  - Tier 1 / unlink:  DiscordLink record deleted on the server. Characters intact.
    ///  - Tier 2 / ban:     BanRecord active. Local player kicked if online. No other subscriber stratum
    ///                      exists in the foundation wave (Economy, Guilds etc. are unbuilt), so the
    ///                      currency-freeze and guild chains are direct no-ops.
    ///  - Tier 3 / purge:   Ban + purge flag captured on the record. Actual ZDO removal is a no-op
    ///                      from this seam - Norvetec.Protection owns the build ledger and its drain
    ///                      will implement the removal walk.
    ///
    /// All mutations are idempotent: re-applying the same instruction twice leaves storage in
    /// the same state and returns success. Failures are returned as false.
    /// </summary>
    public class RemovalCascade
    {
        readonly BepInEx.Logging.ManualLogSource _log;

        public RemovalCascade(BepInEx.Logging.ManualLogSource log)
        {
            _log = log;
        }

        /// <summary>Tier 1 / unlink. Deletes the DiscordLink. Idempotent.</summary>
        public bool ApplyUnlink(StablePlayerId id)
        {
            // An invalid id counts as success, so the caller treats it as applied and does not
            // retry.
            if (!id.IsValid) return true;
            try
            {
                AccessStores.Links.Delete(id.Value);
            }
            catch (System.Exception e)
            {
                _log.LogError("[Access] Could not delete DiscordLink for " + id + ": " + e);
                return false;
            }
            // Forgetting clears any pending code and grace, so a kick will not fire from an
            // earlier offer after the link is removed.
            if (AccessPlugin.Links != null) AccessPlugin.Links.ForgetPlayer(id);
            _log.LogInfo("[Access] UNLINKED " + id + " (tier 1, binding deleted, nothing else touched).");
            return true;
        }

        /// <summary>
        /// Tier 2 / ban (tier 3 also allowed - purgeBuilds carries through). Persists BanRecord,
        /// kicks the player if online, leaves the DiscordLink untouched. Idempotent.
        /// </summary>
        public bool ApplyBan(StablePlayerId id, string reason, bool purgeBuilds, string instructionId, bool fromDiscord)
        {
            if (!id.IsValid) return true;
            // Calls without an instruction id are refused; the caller must supply a real instructionId.
            if (string.IsNullOrEmpty(instructionId))
            {
                return false;
            }
            BanRecord existing;
            try { existing = AccessStores.Bans.Load(id.Value); }
            catch (System.Exception e)
            {
                _log.LogError("[Access] Could not read BanRecord for " + id + ": " + e);
                return false;
            }
            // This matches only the same instruction on an active record. A different instruction
            // id re-saves the record, kicks again and publishes the event again.
            if (existing != null && existing.IsActive && existing.InstructionId == instructionId)
                return true; // already banned by this instruction; a duplicate delivery is a no-op
            var now = DateTime.UtcNow;
            // Preserve the active ban's timestamp across re-applies; overwrite other fields so a repeat
            // report with a different reason or purge flag takes effect. A lifted ban starts anew.
            if (existing != null && existing.IsActive && existing.BannedAtUtc != default(System.DateTime)) now = existing.BannedAtUtc;
            try
            {
                AccessStores.Bans.Save(id.Value, new BanRecord
                {
                    SchemaVersion = 1,
                    StablePlayerIdValue = id.Value,
                    Reason = reason,
                    BannedAtUtc = now,
                    BannedByDiscordModAction = fromDiscord,
                    PurgeBuilds = purgeBuilds,
                    IsActive = true,
                    LiftedAtUtc = null,
                    InstructionId = instructionId,
                });
            }
            catch (System.Exception e)
            {
                _log.LogError("[Access] Could not persist ban for " + id + ": " + e);
                return false;
            }

            // Tier-2 revocation kick. Only kicks if currently connected.
            if (ServerPeers.TryFind(id, out long peerId, out long charUserId) && peerId != 0)
                ServerPeers.KickPeer(peerId, id.Value, _log);

            // Fire PlayerBannedEvent regardless of subscriber presence.
            NorvetecCore.Events.Publish(new PlayerBannedEvent("Access", id, reason, fromDiscord, purgeBuilds));
            _log.LogInfo("[Access] BANNED " + id + (purgeBuilds ? " (tier 3: purge requested)" : " (tier 2)") + (string.IsNullOrEmpty(reason) ? "" : ": " + reason));

            // Tier-3 purge stays a logged no-op today; Norvetec.Protection owns the ZDO ledger
            // walk. Until then, remove nothing AND warn loud so anyone debugging sees exactly
            // what's missing.
            if (purgeBuilds)
                _log.LogError("[Access] Ban+purge for " + id + " but Norvetec.Protection is absent: builds left STANDING, normal decay will take them. Re-run a purge once Protection ships.");
            else
                _log.LogInfo("[Access] No Economy/Guilds subscribers exist yet, so there is no currency to freeze and no obligations to resolve - revocation is complete.");
            return true;
        }

        /// <summary>Tier 2 / unban. Clears IsActive, stamps LiftedAtUtc. Idempotent.</summary>
        public bool ApplyUnban(StablePlayerId id, string instructionId)
        {
            if (!id.IsValid) return true;
            BanRecord record;
            try { record = AccessStores.Bans.Load(id.Value); }
            catch (System.Exception e)
            {
                _log.LogError("[Access] Could not read BanRecord for " + id + ": " + e);
                return false;
            }
            // Missing or already-lifted records return success without saving, publishing or
            // changing InstructionId.
            if (record == null || !record.IsActive) return true;
            record.IsActive = false;
            record.LiftedAtUtc = DateTime.UtcNow;
            // The unban overwrites the ban's InstructionId, so after this a ban with the original
            // id is no longer treated as a duplicate.
            record.InstructionId = instructionId;
            try { AccessStores.Bans.Save(id.Value, record); }
            catch (System.Exception e)
            {
                _log.LogError("[Access] Could not persist unban for " + id + ": " + e);
                return false;
            }
            NorvetecCore.Events.Publish(new PlayerUnbannedEvent("Access", id));
            _log.LogInfo("[Access] UNBANNED " + id + " (record kept, deactivated - audit trail survives).");
            return true;
        }

        /// <summary>
        /// Kick: disconnect the player without a persisted BanRecord, telling them the reason first
        /// when one is given.
        /// </summary>
        public bool ApplyKick(StablePlayerId id, string reason)
        {
            if (!id.IsValid) return true;
            if (ServerPeers.TryFind(id, out long peerId, out long charUserId) && peerId != 0)
            {
                // The reason is sent only when a character id is known. With a zero id it would be
                // dropped anyway.
                if (!string.IsNullOrEmpty(reason) && charUserId != 0)
                {
                    try { ChatCommands.SendServerMessage(peerId, charUserId, reason); } catch (Exception) { /* best effort */ }
                }
                ServerPeers.KickPeer(peerId, id.Value, _log);
                _log.LogInfo("[Access] KICKED " + id + (string.IsNullOrEmpty(reason) ? "" : ": " + reason));
            }
            // True is returned even when the player is not online and nothing was kicked.
            return true;
        }
    }
}
