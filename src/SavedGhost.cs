/*
 * One saved account: assigned id, platform id, names in stored order, and save and last-seen
 * times.
 */
using System.Collections.Generic;

namespace GhostBuster
{
    internal sealed class SavedGhost
    {
        public string Id;
        public string PlatformId;
        public List<string> Names = new List<string>();
        public System.DateTime SavedAt;
        public System.DateTime LastSeen;

        public string CurrentName
        {
            // The last stored name, or "?" when none is stored.
            get { return Names.Count > 0 ? Names[Names.Count - 1] : "?"; }
        }
    }
}
