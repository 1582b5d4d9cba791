/*
 * Keeps an in-memory history of players who have gone invisible. Entries are keyed by platform ID
 * when one is known and otherwise by lobby and player id, so one entry follows a player across
 * renames. Init hooks the private handlers to GhostState's Vanished, Reappeared and Left events;
 * they create or update entries, count vanishes, and add the running invisible time into
 * TotalSeconds whenever an Invisible entry changes state. OnSeen is called directly to record new
 * names and to bring back players who left. List, SecondsInvisible and Duration feed both the menu
 * and Export, which writes the sorted history to a timestamped text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelonLoader.Utils;
using UnityEngine;
namespace GhostBuster
{
    // Every player who has ever gone invisible in a Fusion server, whether or
    // not they are still there. Each entry keeps every name they have used,
    // so a player cannot hide their history by renaming.
    internal sealed class HistoryEntry
    {
        public string Key;          // platform ID string, or "s<lobby>:<id>"
        public string GhostId;      // current lobby + id
        public string PlatformId;
        public string Name;
        public string Tool;
        /// <summary>
        /// Incremented on every vanish; WasInvisible treats any value above zero as a past offence.
        /// </summary>
        public int Times;
        public DateTime FirstAt;
        public DateTime LastAt;
        public int Lobby;
        public HistoryState State;
        public float Since;         // time it went invisible when present
        public float TotalSeconds;  // seconds spent invisible so far
        /// <summary>
        /// Only grows: each name is appended once, in the order first seen, and never removed.
        /// </summary>
        public List<string> Names = new List<string>();
    }

    internal enum HistoryState
    {
        Invisible,
        Visible,
        Left
    }

    internal static class GhostHistory
    {
        /// <summary>
        /// Ordinal comparison makes keys case-sensitive, so two IDs differing only in case stay
        /// separate entries.
        /// </summary>
        private static readonly Dictionary<string, HistoryEntry> _entries =
            new Dictionary<string, HistoryEntry>(StringComparer.Ordinal);
        /// <summary>
        /// A soft cap enforced by TrimOldest when a new entry is about to be added.
        /// </summary>
        private const int MaxEntries = 500;

        internal static int Count => _entries.Count;

        /// <summary>
        /// Evicts the single entry with the earliest LastAt, skipping entries currently Invisible
        /// so a live ghost is never dropped. If every entry is Invisible, nothing is removed and
        /// GetOrCreate still adds the new one, so the count can pass MaxEntries.
        /// </summary>
        private static void TrimOldest()
        {
            string oldestKey = null;
            DateTime oldest = DateTime.MaxValue;
            foreach (KeyValuePair<string, HistoryEntry> kv in _entries)
            {
                if (kv.Value.State == HistoryState.Invisible) continue;
                if (kv.Value.LastAt < oldest) { oldest = kv.Value.LastAt; oldestKey = kv.Key; }
            }
            if (oldestKey != null) _entries.Remove(oldestKey);
        }

        /// <summary>
        /// Must run once before any vanish is raised, because earlier events are not recorded.
        /// Calling it twice would subscribe each handler twice and count every vanish double.
        /// </summary>
        internal static void Init()
        {
            GhostState.Vanished += OnVanished;
            GhostState.Reappeared += OnReappeared;
            GhostState.Left += OnLeft;
        }

        /// <summary>
        /// Example: no platform ID, lobby 3, id 7 gives "s3:7". The lobby prefix keeps a reused id
        /// in a later lobby from landing on an earlier player's entry. An empty platform ID is
        /// treated like a missing one.
        /// </summary>
        internal static string KeyFor(GhostRecord r)
        {
            return string.IsNullOrEmpty(r.PlatformId) ? "s" + r.Lobby + ":" + r.Id : r.PlatformId;
        }

        internal static bool TryGet(string key, out HistoryEntry e)
        {
            return _entries.TryGetValue(key, out e);
        }

        /// <summary>
        /// Counts whole minutes, truncated: 59 s gives "&lt;1m", 125 s gives "2m", and 3725 s is 62
        /// minutes, giving "1h 2m".
        /// </summary>
        internal static string Duration(float seconds)
        {
            if (seconds < 60f) return "<1m";
            int m = (int)(seconds / 60f);
            if (m < 60) return m + "m";
            return (m / 60) + "h " + (m % 60) + "m";
        }

        /// <summary>
        /// TotalSeconds holds only finished spells, so an entry that is still Invisible adds the
        /// running spell since Since. Max(0) keeps a Since ahead of the clock from subtracting
        /// time.
        /// </summary>
        internal static float SecondsInvisible(HistoryEntry e)
        {
            float total = e.TotalSeconds;
            if (e.State == HistoryState.Invisible)
                total += Mathf.Max(0f, Time.realtimeSinceStartup - e.Since);
            return total;
        }

        /// <summary>
        /// Test ghosts never count. A record flagged EverHidden or Known answers at once; otherwise
        /// the history decides, so a player who vanished earlier under the same key is still
        /// flagged.
        /// </summary>
        internal static bool WasInvisible(GhostRecord r)
        {
            if (r.IsTest) return false;
            if (r.EverHidden || r.Known) return true;
            return _entries.TryGetValue(KeyFor(r), out HistoryEntry e) && e.Times > 0;
        }

        internal static string Export()
        {
            try
            {
                string dir = Path.Combine(MelonEnvironment.UserDataDirectory, "GhostBuster");
                Directory.CreateDirectory(dir);
                // The name is timestamped to the second, so each export makes a new file rather
                // than replacing the last.
                string path = Path.Combine(dir, "history_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("GhostBuster invisible history - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("(platform ID = the player's Steam / EOS account ID; it stays the same when they rename)");
                sb.AppendLine();
                // Uses List(), so the file has the same order as the menu.
                foreach (HistoryEntry e in List())
                {
                    sb.AppendLine(e.GhostId + " | " + e.State + " | names: " + string.Join(", ", e.Names) +
                        " | platform ID: " + (string.IsNullOrEmpty(e.PlatformId) ? "unknown" : e.PlatformId) +
                        " | invisible " + e.Times + "x, " + Duration(SecondsInvisible(e)) + " in total" +
                        " | likely " + e.Tool + " | first " + e.FirstAt.ToString("HH:mm:ss") + ", last " + e.LastAt.ToString("HH:mm:ss"));
                }
                File.WriteAllText(path, sb.ToString());
                return path;
            }
            catch (Exception ex)
            {
                // Any IO failure is logged and reported to the caller as null instead of being
                // thrown.
                DebugLog.Error("History export", ex);
                return null;
            }
        }

        /// <summary>
        /// Returns a fresh copy, so callers can iterate it while entries change. Entries are sorted
        /// by the numeric order of HistoryState, then newest LastAt first within each state.
        /// </summary>
        internal static List<HistoryEntry> List()
        {
            List<HistoryEntry> l = new List<HistoryEntry>(_entries.Values);
            l.Sort(delegate (HistoryEntry a, HistoryEntry b)
            {
                int c = a.State.CompareTo(b.State);
                return c != 0 ? c : b.LastAt.CompareTo(a.LastAt);
            });
            return l;
        }

        internal static void Clear()
        {
            _entries.Clear();
            // Marks the menu for rebuild so the history page empties.
            GhostState.Dirty = true;
        }

        /// <summary>
        /// Refreshes the identity fields from the record on every call, so an existing entry always
        /// carries the latest lobby, id and name.
        /// </summary>
        private static HistoryEntry GetOrCreate(GhostRecord r)
        {
            string key = KeyFor(r);
            if (!_entries.TryGetValue(key, out HistoryEntry e))
            {
                // Evicts before inserting, so the new entry cannot be the one removed.
                if (_entries.Count >= MaxEntries) TrimOldest();
                e = new HistoryEntry { Key = key, FirstAt = DateTime.Now };
                _entries[key] = e;
            }
            e.GhostId = r.GhostId;
            e.PlatformId = r.PlatformId;
            e.Lobby = r.Lobby;
            e.Name = r.Name;
            if (!e.Names.Contains(r.Name)) e.Names.Add(r.Name);
            return e;
        }

        private static void OnVanished(GhostRecord r)
        {
            if (r.IsTest) return;
            HistoryEntry e = GetOrCreate(r);
            // Every vanish counts, including one after a rename, since GhostState has already set
            // EverHidden.
            e.Times += 1;
            e.State = HistoryState.Invisible;
            // Uses the real-time clock, which is not affected by the game's time scale.
            e.Since = Time.realtimeSinceStartup;
            e.Tool = r.Tool();
            e.LastAt = DateTime.Now;
        }

        private static void OnReappeared(GhostRecord r)
        {
            if (r.IsTest) return;
            // Only existing entries are updated; a reappear with no recorded vanish is ignored.
            if (!_entries.TryGetValue(KeyFor(r), out HistoryEntry e)) return;
            // The running spell must be added before the state leaves Invisible. SecondsInvisible
            // only counts time since Since while Invisible, so skipping this step would lose that
            // time.
            if (e.State == HistoryState.Invisible)
                e.TotalSeconds += Mathf.Max(0f, Time.realtimeSinceStartup - e.Since);
            e.State = HistoryState.Visible;
            e.LastAt = DateTime.Now;
            e.Name = r.Name;
        }

        private static void OnLeft(GhostRecord r)
        {
            if (r.IsTest) return;
            // The entry stays in history as Left; OnSeen can make it Visible again.
            if (!_entries.TryGetValue(KeyFor(r), out HistoryEntry e)) return;
            if (e.State == HistoryState.Invisible)
                e.TotalSeconds += Mathf.Max(0f, Time.realtimeSinceStartup - e.Since);
            e.State = HistoryState.Left;
            e.LastAt = DateTime.Now;
        }

        // New name on an existing record keeps the platform ID link.
        internal static void OnSeen(GhostRecord r)
        {
            // Only touches players already in history; it never creates an entry.
            if (!_entries.TryGetValue(KeyFor(r), out HistoryEntry e)) return;
            e.GhostId = r.GhostId;
            if (!e.Names.Contains(r.Name))
            {
                e.Names.Add(r.Name);
                e.Name = r.Name;
                // Dirty is set only on an actual change, so repeated sightings do not trigger menu
                // rebuilds.
                GhostState.Dirty = true;
            }
            // A player who left and came back visible becomes present again.
            if (e.State == HistoryState.Left && !r.Hidden)
            {
                e.State = HistoryState.Visible;
                GhostState.Dirty = true;
            }
        }
    }
}
