using System.Collections.Generic;

namespace Norvetec.Core.Persistence
{
    /// <summary>A persisted record carrying the version of its shape.</summary>
    public interface ISchemaVersioned
    {
        int SchemaVersion { get; set; }
    }

    /// <summary>Keyed records of one type. Obtained through NorvetecCore.OpenStore.</summary>
    public interface IPersistentStore<T> where T : class
    {
        /// <summary>Null when the key is absent or unreadable.</summary>
        T Load(string key);
        /// <summary>Throws when the record cannot be written.</summary>
        void Save(string key, T value);
        void Delete(string key);
        /// <summary>Keys starting with prefix; every key when prefix is null or empty.</summary>
        IEnumerable<string> ListKeys(string prefix = null);
    }
}
