/*
 * Creates the GhostBuster preferences category and its entries, and keeps the allowed-player list
 * as two in-memory collections mirrored into the Friends string entry. Init must run first: it
 * creates every entry and parses Friends once into _friends (plain names) and _friendIds (platform
 * id to display name). After that the collections are the working copy. SetFriend and ClearFriends
 * change them, write them back into Friends, save the file and call GhostState.RefreshFriendFlags,
 * while IsFriend and ImpersonatesFriend only read them.
 */
using System;
using System.Collections.Generic;
using MelonLoader;

namespace GhostBuster
{
    /// <summary>
    /// User settings backed by MelonPreferences.
    /// Allowed players are stored in the Friends entry: plain names, or "id:&lt;platformid&gt;=&lt;name&gt;"
    /// entries bound to an account. A player with a platform id is matched by that id, otherwise by name.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Name-only allows, compared ignoring case.
        /// </summary>
        private static readonly HashSet<string> _friends = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Account-bound allows, mapping an exactly compared platform id to a normalized display
        /// name that may be empty.
        /// </summary>
        private static readonly Dictionary<string, string> _friendIds = new Dictionary<string, string>(StringComparer.Ordinal);

        private static MelonPreferences_Category _cat;

        internal static MelonPreferences_Entry<bool>  Enabled;
        internal static MelonPreferences_Entry<bool>  AlertToast;
        internal static MelonPreferences_Entry<bool>  AlertLog;
        internal static MelonPreferences_Entry<bool>  Beacons;
        internal static MelonPreferences_Entry<bool>  EntityEstimate;
        internal static MelonPreferences_Entry<bool>  UnderworldHeuristic;
        internal static MelonPreferences_Entry<float> PoseTolerance;
        internal static MelonPreferences_Entry<float> PoseHoldSeconds;
        internal static MelonPreferences_Entry<float> UnderworldY;
        internal static MelonPreferences_Entry<float> RadarSeconds;
        internal static MelonPreferences_Entry<string> Friends;
        internal static MelonPreferences_Entry<bool>  AutoSave;
        internal static MelonPreferences_Entry<bool>  KnownAlert;
        internal static MelonPreferences_Entry<bool>  RigEnabled;
        internal static MelonPreferences_Entry<bool>  RigThroughWalls;
        internal static MelonPreferences_Entry<bool>  BeepSound;
        internal static MelonPreferences_Entry<float> BeepVolume;
        internal static MelonPreferences_Entry<bool>  JoinSummary;
        internal static MelonPreferences_Entry<bool>  RedNameTags;
        internal static MelonPreferences_Entry<bool>  DebugLogging;
        internal static MelonPreferences_Entry<float> FarMeters;
        internal static MelonPreferences_Entry<float> SkyY;

        /// <summary>
        /// Every entry field is null until this runs, so Describe, Save and the friend methods
        /// depend on it having been called.
        /// </summary>
        internal static void Init()
        {
            _cat = MelonPreferences.CreateCategory("GhostBuster");
            Enabled              = _cat.CreateEntry("Enabled", true, "Enabled", "Master switch for invisibility detection.");
            AlertToast           = _cat.CreateEntry("AlertToast", true, "Pop-up alerts", "Show a BoneLib notification when someone goes invisible.");
            AlertLog             = _cat.CreateEntry("AlertLog", true, "Log to file", "Append detections to UserData/GhostBuster/detections.log.");
            Beacons              = _cat.CreateEntry("Beacons", true, "World beacons", "Draw a pillar at the last-seen / estimated position of invisible players.");
            EntityEstimate       = _cat.CreateEntry("EntityEstimate", true, "Estimate from owned props", "Experimental: estimate position from props the invisible player owns.");
            UnderworldHeuristic  = _cat.CreateEntry("UnderworldHeuristic", true, "Generic out-of-bounds check", "Also flag players parked far below / above / away from the map, or sending an invalid position (variants of the known tools).");
            PoseTolerance        = _cat.CreateEntry("PoseTolerance", 1.0f, "Pose tolerance (m)", "How close to (0,-4096,0) counts as the GhostMode/WristHub parking spot.");
            PoseHoldSeconds      = _cat.CreateEntry("PoseHoldSeconds", 0.25f, "Pose hold (s)", "Seconds the parking-spot pose must persist before alerting.");
            UnderworldY          = _cat.CreateEntry("UnderworldY", -1000.0f, "Under-world Y", "Pelvis below this height for 2s counts as hidden (generic check).");
            RadarSeconds         = _cat.CreateEntry("RadarSeconds", 0.0f, "Auto radar (s)", "0 = off. Otherwise ping the direction/distance of all ghosts this often.");
            Friends              = _cat.CreateEntry("Friends", "", "Allowed ghosts", "Comma separated usernames that never trigger alerts or beacons.");
            AutoSave             = _cat.CreateEntry("AutoSave", false, "Auto-save ghosts", "Automatically save every detected invisible player (name + platform ID) to the saved list.");
            KnownAlert           = _cat.CreateEntry("KnownAlert", true, "Known-ghost join alert", "Alert when a saved ghost joins the lobby, even under a new name.");
            RigEnabled           = _cat.CreateEntry("RigEnabled", true, "Rig outline", "Draw a stick-figure outline of invisible players' real pose at their best-known position.");
            BeepSound            = _cat.CreateEntry("BeepSound", true, "Beep sound", "Play a beep when someone goes invisible (two-tone beep for saved ghosts).");
            BeepVolume           = _cat.CreateEntry("BeepVolume", 0.5f, "Beep volume", "0 to 1.");
            JoinSummary          = _cat.CreateEntry("JoinSummary", true, "Join summary", "Pop-up a few seconds after joining a lobby: how many players, how many invisible / saved / invisible before.");
            DebugLogging         = _cat.CreateEntry("DebugLogging", true, "Debug log", "Write detailed events to UserData/GhostBuster/debug.log (errors are always written).");
            FarMeters            = _cat.CreateEntry("FarMeters", 1500.0f, "Far-away check (m)", "Generic check: a player further than this from you (any direction) counts as hidden. 0 = off.");
            SkyY                 = _cat.CreateEntry("SkyY", 1500.0f, "Sky Y", "Generic check: a player above this height counts as hidden.");
            RedNameTags          = _cat.CreateEntry("RedNameTags", true, "Red name tags", "Turn the name tag of anyone who has gone invisible before red (on your screen only).");
            RigThroughWalls      = _cat.CreateEntry("RigThroughWalls", true, "Rig through walls", "Draw the rig outline on top of walls. Turn off if the outline doesn't show.");
            // Parsing comes last because it reads Friends.Value, which exists only after its
            // CreateEntry.
            RebuildFriends();
        }

        /// <summary>One-line diagnostic dump of all settings.</summary>
        internal static string Describe()
        {
            // Reads every entry's Value and FriendCount, so it throws if called before Init.
            return "Enabled=" + Enabled.Value + " AlertToast=" + AlertToast.Value + " AlertLog=" + AlertLog.Value +
                   " Beacons=" + Beacons.Value + " EntityEstimate=" + EntityEstimate.Value +
                   " Underworld=" + UnderworldHeuristic.Value + "@" + UnderworldY.Value +
                   " PoseTol=" + PoseTolerance.Value + " PoseHold=" + PoseHoldSeconds.Value +
                   " Radar=" + RadarSeconds.Value +
                   " AutoSave=" + AutoSave.Value + " KnownAlert=" + KnownAlert.Value +
                   " Rig=" + RigEnabled.Value + "/walls=" + RigThroughWalls.Value +
                   " Beep=" + BeepSound.Value + "@" + BeepVolume.Value +
                   " JoinSummary=" + JoinSummary.Value +
                   " RedNameTags=" + RedNameTags.Value +
                   " DebugLogging=" + DebugLogging.Value +
                   " Far=" + FarMeters.Value + " SkyY=" + SkyY.Value +
                   " AllowedPlayers=" + FriendCount;
        }

        internal static void Save()
        {
            // Save errors are swallowed and the in-memory values stay as they are.
            try { _cat.SaveToFile(); } catch (Exception) { }
        }

        // ---------------------------------------------------------------------------------
        // Friends
        // ----------------------------------------------------------------------------------

        /// <summary>Normalizing a name: trimmed, ',' and '=' replaced (they are our separators).</summary>
        private static string FriendKey(string name)
        {
            // For example, "Bob=Smith, Jr" becomes "Bob-Smith  Jr" and "id:42" becomes "_id:42";
            // null gives "", which callers treat as no name.
            if (name == null) return "";
            string k = name.Replace(",", " ").Replace("=", "-").Trim();
            // Keep a name from being read back as an "id:" entry.
            if (k.StartsWith("id:", StringComparison.OrdinalIgnoreCase)) k = "_" + k;
            return k;
        }

        /// <summary>Load the Friends value into the two collections.</summary>
        private static void RebuildFriends()
        {
            _friends.Clear(); _friendIds.Clear();
            // For example, "Alice, id:123=Bob, id:456, id:=x" gives _friends {Alice} and
            // _friendIds {123→"Bob", 456→""}. The entry with an empty id is dropped, and a
            // repeated id keeps its last name.
            string[] parts = (Friends.Value ?? "").Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                if (p.Length == 0) continue;
                // This prefix check is case-sensitive, while FriendKey escapes any casing, so a
                // stored name cannot turn into an id entry.
                if (p.StartsWith("id:", StringComparison.Ordinal))
                {
                    // id:<platformid> or id:<platformid>=<display name>: an account-bound allow.
                    string rest = p.Substring(3);
                    int eq = rest.IndexOf('=');
                    string pid = eq >= 0 ? rest.Substring(0, eq) : rest;
                    string nm  = eq >= 0 ? rest.Substring(eq + 1) : "";
                    if (pid.Length > 0) _friendIds[pid] = nm;
                }
                else _friends.Add(p);
            }
        }

        private static void WriteFriends()
        {
            // Names come first, in HashSet order, then id entries; an empty display name is
            // written as "id:" plus the id with no "=".
            var entries = new List<string>(_friends);
            foreach (var kv in _friendIds) entries.Add("id:" + kv.Key + (kv.Value.Length > 0 ? "=" + kv.Value : ""));
            Friends.Value = string.Join(",", entries);
        }

        /// <summary>Is this player allowed? By platform id when we have one, otherwise by name.</summary>
        internal static bool IsFriend(string name, string platformId)
        {
            // When an id is known, name entries are ignored: a player called Alice with any id is
            // not allowed by a plain "Alice" entry.
            if (!string.IsNullOrEmpty(platformId)) return _friendIds.ContainsKey(platformId);
            string k = FriendKey(name);
            // An empty key never matches, so a nameless player without an id is never allowed.
            return k.Length > 0 && _friends.Contains(k);
        }

        /// <summary>Allow / unallow a player. With a platform id we key on the account (and drop any
        /// name-only entry for them); without one we key on the name.</summary>
        internal static void SetFriend(string name, string platformId, bool allowed)
        {
            // With an id, the account entry stores the normalized name, and any name-only entry
            // under that name is removed whether allowing or unallowing. The same person is
            // therefore never listed both ways, and unallowing by id also clears a plain-name
            // allow. Without an id and without a name, the method returns without saving.
            string k = FriendKey(name);
            if (!string.IsNullOrEmpty(platformId))
            {
                if (allowed) { _friendIds[platformId] = k; _friends.Remove(k); }
                else         { _friendIds.Remove(platformId); _friends.Remove(k); }
            }
            else
            {
                if (k.Length == 0) return;
                if (allowed) _friends.Add(k); else _friends.Remove(k);
            }
            WriteFriends();
            try { _cat.SaveToFile(); } catch (Exception) { }   // flush now so a crash can't lose it
            GhostState.RefreshFriendFlags();
        }

        /// <summary>Name-spoofing tell: this player claims to be an allowed name but their platform id says
        /// they are someone else. "" / null id => false.</summary>
        internal static bool ImpersonatesFriend(string name, string platformId, out string who)
        {
            who = null;
            if (string.IsNullOrEmpty(platformId)) return false;
            string k = FriendKey(name);
            // Only account entries with a stored name are compared. With {123→"Bob"}, a player
            // named "bob" with id 999 gives true and who "Bob"; with id 123 it gives false.
            // Name-only entries never count.
            if (k.Length == 0) return false;   // an empty name impersonates nobody
            foreach (var kv in _friendIds)
                if (kv.Key != platformId && kv.Value.Length > 0 && string.Equals(kv.Value, k, StringComparison.OrdinalIgnoreCase))
                { who = kv.Value; return true; }
            return false;
        }

        internal static void ClearFriends()
        {
            _friends.Clear(); _friendIds.Clear();
            // Writes the empty string directly instead of going through WriteFriends, then saves
            // and refreshes as SetFriend does.
            Friends.Value = "";
            try { _cat.SaveToFile(); } catch (Exception) { }
            GhostState.RefreshFriendFlags();
        }

        /// <summary>
        /// Counts stored entries, not distinct players.
        /// </summary>
        internal static int FriendCount { get { return _friends.Count + _friendIds.Count; } }
    }
}
