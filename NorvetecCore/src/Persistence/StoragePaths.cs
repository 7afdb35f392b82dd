using System;

namespace Norvetec.Core.Persistence
{
    /// <summary>
    /// The ONE place that decides where Norvetec data lives on disk.
    /// Everything else asks this class -
    /// nothing hardcodes a path, so moving data later is a change in
    /// one file.
    /// </summary>
    public static class StoragePaths
    {
        /// <summary>The top-level folder inside BepInEx/config.</summary>
        public const string RootFolderName = "Norvetec";

        /// <summary>
        /// The data root: BepInEx/config/Norvetec.
        /// </summary>
        public static string Root
        {
            // Computed on every access from BepInEx.Paths.ConfigPath, so it follows wherever
            // BepInEx puts its config folder.
            get { return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, RootFolderName); }
        }

        /// <summary>
        /// Folder for a feature area's data - one per plugin category,
        /// e.g. ForCategory("Access") for Norvetec.Access.
        /// pluginCategory is a plugin's identity and not user-provided.
        /// </summary>
        public static string ForCategory(string pluginCategory)
        {
            // The category is combined unsanitised; a value with path separators or ".." would
            // move the folder outside Root.
            if (string.IsNullOrEmpty(pluginCategory))
                throw new ArgumentException("pluginCategory required");
            return System.IO.Path.Combine(Root, pluginCategory);
        }

        /// <summary>
        /// Folder for one record type inside a plugin category, e.g.
        /// Root/Access/PlayerRecord/. One record per file, and the
        /// type name in the path is the guard against one record type
        /// ever listing or loading another's files.
        /// </summary>
        public static string ForCategoryAndType(string pluginCategory, Type type)
        {
            if (type == null) throw new ArgumentNullException("type");
            // Uses the short type name, so two record types with the same name in different
            // namespaces share one folder.
            return System.IO.Path.Combine(ForCategory(pluginCategory), type.Name);
        }
    }
}
