using Norvetec.Core.Identity;

namespace Norvetec.Core.Authorization
{
    /// <summary>
    /// Answers whether a player may act for a group (a guild). One provider is registered through
    /// NorvetecCore.RegisterGroupAuthorizationProvider.
    /// </summary>
    public interface IGroupAuthorizationProvider
    {
        /// <summary>permissionName is "IsMember" or a permission name the provider knows; denyReason says why not.</summary>
        bool HasPermission(string groupId, StablePlayerId actor, string permissionName, out string denyReason);
    }
}
