using System.Collections.Generic;

namespace NomadModManager
{
    internal sealed class ModEntry
    {
        public string Rel = "";          // path relative to BepInEx/plugins, for the menu
        public string Full = "";
        public bool IsFolder;            // stored as a directory rather than one DLL

        public ModState State;
        /// <summary>
        /// Staged updates count toward CanRestartFix even when State itself needs no restart.
        /// </summary>
        public bool UpdateStaged;        // a downloaded update waiting for a restart
        public bool InUse;
        public bool LiveLater;
        public bool IsSelf;              // it is this mod manager

        // What it is
        public readonly List<string> Dlls = new List<string>();
        public readonly List<string> OffDlls = new List<string>();
        public readonly List<string> Guids = new List<string>();
        public string Name = "", Version = "", Author = "", Summary = "";
        public string Category = "Miscellaneous";

        // Nexus
        public int NexusId;
        public int SiteId;
        public int SiteVersionId;
        public int SiteLatestId;
        public int AltSiteId;
        /// <summary>
        /// Blank means the version is unknown, which is kept separate from a real "0.0.0".
        /// </summary>
        public string NexusVersion = "";      // blank = unknown, not 0.0.0
        public string UpdateFrom = "Nexus";
        public string SiteLatest = "";
        public string NexusLatest = "";
        public bool UpdateFromOther;
        /// <summary>
        /// A restart can fix a pending change, a failed load or a staged update. LiveLater rules
        /// all of these out.
        /// </summary>
        public bool CanRestartFix => !LiveLater &&
            (State == ModState.NeedsRestart || State == ModState.WillDisable ||
             State == ModState.WillEnable || State == ModState.WillRemove ||
             State == ModState.Failed || UpdateStaged);
        public bool UpdateAvailable;
        public string Note = "";
    }
}
