/*
 * Keeps the set of muted player IDs in memory, loaded lazily from a comma-separated configuration
 * string and written back in full after every change. Each public method calls EnsureLoaded first,
 * so the string is parsed once before the set is first read or changed. SetMuted and Clear then
 * rewrite the whole string and save the configuration file. Errors while loading or saving are
 * swallowed, and the in-memory set stays the working state.
 */
using System;
using System.Collections.Generic;
using Norvetec.VoiceChat;

namespace Norvetec.VoiceChat.Network
{
    public static class MuteList
    {
        private static readonly HashSet<long> _muted = new HashSet<long>();
        private static bool _loaded;

        public static void EnsureLoaded()
        {
            if (_loaded)
            {
                return;
            }

            try
            {
                // If the configuration entry is not bound yet, the flag stays false, so a later
                // call tries loading again.
                if (Configuration.MutedPlayerIDs == null)
                {
                    return;
                }

                // Set before parsing, so a string with bad entries is still parsed only once.
                _loaded = true;

                string raw = Configuration.MutedPlayerIDs.Value;
                if (string.IsNullOrEmpty(raw))
                {
                    return;
                }

                // For example, "12, 34,,abc" gives "12", " 34" and "abc"; the trimmed 12 and 34
                // are added and "abc" fails TryParse and is skipped.
                string[] parts = raw.Split(
                    new char[] { ',' },
                    StringSplitOptions.RemoveEmptyEntries);

                for (int i = 0; i < parts.Length; i++)
                {
                    long id;
                    if (long.TryParse(parts[i].Trim(), out id))
                    {
                        _muted.Add(id);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        public static bool IsMuted(long playerId)
        {
            EnsureLoaded();
            return _muted.Contains(playerId);
        }

        public static void SetMuted(long playerId, bool muted)
        {
            EnsureLoaded();

            if (muted)
            {
                _muted.Add(playerId);
            }
            else
            {
                _muted.Remove(playerId);
            }

            Save();
        }

        public static void Clear()
        {
            EnsureLoaded();
            _muted.Clear();
            Save();
        }

        private static void Save()
        {
            try
            {
                if (Configuration.MutedPlayerIDs == null)
                {
                    return;
                }

                // Order follows HashSet enumeration, so the saved string may list IDs in a
                // different order than they were muted.
                var list = new List<string>();
                foreach (long id in _muted)
                {
                    list.Add(id.ToString());
                }

                Configuration.MutedPlayerIDs.Value = string.Join(",", list.ToArray());
                Configuration.MutedPlayerIDs.ConfigFile.Save();
            }
            catch (Exception)
            {
            }
        }
    }
}
