/*
 * Message-type keys for guild traffic. Most requests pair with a reply named by adding "Result".
 * HallGreetNotice and TransferNotice have no reply constant. The locate reply is HallLocateResult
 * rather than RequestHallLocateResult. Senders and receivers must use the same constant, so
 * renaming a value breaks matching on either side.
 */
namespace Norvetec.Guilds
{
    /// <summary>Names of guild messages sent through the envelope transport; each equals its own name.</summary>
    internal static class GuildMessageType
    {
        internal const string AcceptTransfer = "AcceptTransfer";
        internal const string AcceptTransferResult = "AcceptTransferResult";
        internal const string ClearHall = "ClearHall";
        internal const string ClearHallResult = "ClearHallResult";
        internal const string DeclineTransfer = "DeclineTransfer";
        internal const string DeclineTransferResult = "DeclineTransferResult";
        internal const string DisbandGuild = "DisbandGuild";
        internal const string DisbandGuildResult = "DisbandGuildResult";
        internal const string HallGreetNotice = "HallGreetNotice";
        /// <summary>
        /// Reply to RequestHallLocate, so appending "Result" to the request name will not find it.
        /// </summary>
        internal const string HallLocateResult = "HallLocateResult";
        internal const string PostAnnouncement = "PostAnnouncement";
        internal const string PostAnnouncementResult = "PostAnnouncementResult";
        internal const string ProposeTransfer = "ProposeTransfer";
        internal const string ProposeTransferResult = "ProposeTransferResult";
        internal const string RegisterHall = "RegisterHall";
        internal const string RegisterHallResult = "RegisterHallResult";
        internal const string RequestHallLocate = "RequestHallLocate";
        internal const string TransferNotice = "TransferNotice";
        internal const string UpdateCharter = "UpdateCharter";
        internal const string UpdateCharterResult = "UpdateCharterResult";
    }
}
