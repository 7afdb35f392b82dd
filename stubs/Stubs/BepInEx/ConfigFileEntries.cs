// Stand-in for BepInEx's ConfigFile lookups by section and key, and the enumeration of its bound entries.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace BepInEx.Configuration
{
    public partial class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        /// <summary>As BepInEx: an entry that is not bound throws KeyNotFoundException.</summary>
        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_entries) return _entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
