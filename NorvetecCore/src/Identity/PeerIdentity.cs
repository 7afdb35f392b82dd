using System;

namespace Norvetec.Core.Identity
{
    /// <summary>Derives a player's stable id from a connected peer's host name.</summary>
    public static class PeerIdentity
    {
        /// <summary>A zero Steam id is never a valid player.</summary>
        private const ulong WellKnownZeroSteamId = 0UL;

        public static StablePlayerId FromHostName(string hostName)
        {
            if (string.IsNullOrEmpty(hostName)) { return default(StablePlayerId); }
            Splatform.PlatformUserID uid;
            // A platform id is only used when it both parses and is valid; anything else falls
            // through.
            if (Splatform.PlatformUserID.TryParse(hostName, out uid) && uid.IsValid) { return StablePlayerId.FromPlatformUserId(uid); }
            // A host name that does not parse as a platform id is treated as a bare Steam id.
            return StablePlayerId.FromPersistedString("Steam_" + hostName);
        }

        public static StablePlayerId FromPeer(ZNetPeer peer)
        {
            if (peer == null || peer.m_socket == null) { return default(StablePlayerId); }
            // GetHostName is not wrapped here, unlike TryGetPlatformUserId, so an exception
            // reaches the caller; Sweep catches it per peer.
            return FromHostName(peer.m_socket.GetHostName());
        }

        /// <summary>TryParse variant of FromHostName for consumers that need the PlatformUserID itself.</summary>
        public static bool TryGetPlatformUserId(ZNetPeer peer, out Splatform.PlatformUserID id)
        {
            id = default(Splatform.PlatformUserID);
            if (peer == null || peer.m_socket == null) { return false; }
            string hostName;
            try { hostName = peer.m_socket.GetHostName(); } catch (Exception) { return false; }
            if (string.IsNullOrEmpty(hostName)) { return false; }
            // On a Steam socket the host name is the numeric Steam id.
            if (peer.m_socket is ZSteamSocket)
            {
                ulong parsedId;
                // A non-numeric or zero host name on a Steam socket yields false instead of a
                // PlatformUserID.
                if (!ulong.TryParse(hostName, out parsedId) || parsedId == WellKnownZeroSteamId) { return false; }
                var steamId = new Splatform.PlatformUserID("Steam", parsedId, true);
                if (!steamId.IsValid) { return false; }
                id = steamId;
                return true;
            }
            // id may hold a parsed but invalid value when this returns false.
            if (Splatform.PlatformUserID.TryParse(hostName, out id)) { return id.IsValid; }
            return false;
        }
    }
}
