using System;
using BepInEx.Logging;
using UnityEngine;

namespace Norvetec.Core.Networking
{
    /// <summary>
    /// Shows vanilla Valheim HUD messages via the ShowMessage routed RPC.
    /// The single place Norvetec gets messages onto a player's screen.
    /// </summary>
    public static class HudNotice
    {
        /// <summary>
        /// Values are passed straight through as the ShowMessage message type.
        /// </summary>
        public const int TopLeft = 1;
        public const int Center = 2;

        /// <summary>Send to one peer (a peer id of 0 sends nothing). Safe to fail silently - a notice is non-critical.</summary>
        public static bool Send(long peerId, int type, string text, ManualLogSource log = null)
        {
            // Checked before touching ZRoutedRpc so an unset peer id or empty text costs nothing.
            if (peerId == 0 || string.IsNullOrEmpty(text))
                return false;
            try
            {
                if (ZRoutedRpc.instance == null)
                    return false;
                ZRoutedRpc.instance.InvokeRoutedRPC(peerId, "ShowMessage", type, text);
                return true;
            }
            catch (Exception ex)
            {
                if (log != null)
                    log.LogWarning("[Core] HUD notice failed for peer " + peerId + ": " + ex.Message);
                return false;
            }
        }
    }
}
