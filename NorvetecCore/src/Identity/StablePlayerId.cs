using System;

namespace Norvetec.Core.Identity
{
    /// <summary>Durable, serializable player identity independent of a live Unity reference.
    /// `Value` is only ever set from a Splatform.PlatformUserID or from a persisted string that
    /// passes a structural check.</summary>
    public struct StablePlayerId : IEquatable<StablePlayerId>
    {
        private readonly string _value;

        private StablePlayerId(string value) { _value = value; }

        /// <summary>
        /// A default instance reports an empty Value, so it can be used as a dictionary key or
        /// compared without null checks.
        /// </summary>
        public string Value { get { return _value ?? string.Empty; } }

        public bool IsValid { get { return !string.IsNullOrEmpty(_value); } }

        /// <summary>Derives the id from Valheim's own platform identity.</summary>
        public static StablePlayerId FromPlatformUserId(Splatform.PlatformUserID platformUserId)
        {
            try
            {
                if (!platformUserId.IsValid) return default(StablePlayerId);
                string text = platformUserId.ToString();
                if (string.IsNullOrEmpty(text)) return default(StablePlayerId);
                return new StablePlayerId(text);
            }
            // Wider than InvalidOperationException: ToString() on a malformed instance may throw
            // anything.
            catch (Exception) { return default(StablePlayerId); }
        }

        /// <summary>Rehydrates an id this mod persisted itself. Only values of the
        /// "&lt;platform&gt;_&lt;id&gt;" shape without whitespace or control characters are accepted;
        /// anything else yields an invalid id.</summary>
        public static StablePlayerId FromPersistedString(string value)
        {
            if (!LooksStructurallyValid(value)) return default(StablePlayerId);
            return new StablePlayerId(value);
        }

        // Deliberately conservative: acceptance here means "structurally plausible for our own
        // persisted data", not "definitely a real id".
        private static bool LooksStructurallyValid(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            // Valheim's native form separates platform and id with '_'.
            if (value.IndexOf('_') < 0) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsWhiteSpace(c) || char.IsControl(c)) return false;
            }
            return true;
        }

        public bool Equals(StablePlayerId other)
        {
            // A default id and one built from an empty string both compare equal, since Value maps
            // null to empty.
            return string.Equals(Value, other.Value, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is StablePlayerId && Equals((StablePlayerId)obj);
        }

        /// <summary>
        /// Hash is taken from Value, matching Equals, so default ids hash alike.
        /// </summary>
        public override int GetHashCode() { return Value.GetHashCode(); }

        public override string ToString() { return IsValid ? Value : "<invalid>"; }

        public static bool operator ==(StablePlayerId a, StablePlayerId b) { return a.Equals(b); }

        public static bool operator !=(StablePlayerId a, StablePlayerId b) { return !a.Equals(b); }
    }
}
