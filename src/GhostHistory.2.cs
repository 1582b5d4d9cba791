/*
 * Keeps a per-player record of invisibility episodes that survives the player leaving the lobby.
 * Init subscribes to GhostState's Vanished, Reappeared and Left events. OnVanished creates or
 * updates an entry and starts its timer, and OnReappeared and OnLeft add the elapsed time to
 * TotalSeconds and change the state. Every lookup goes through KeyFor, so an entry is only found
 * again when the record yields the same key. OnSeen is called from outside to refresh names and
 * revive left entries. List, Duration and SecondsInvisible format the data for the menu and for
 * Export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

namespace GhostBuster;

/// <summary>
/// Tracks every ghost over time, even after they leave.
/// Keyed by the platform ID (Steam/EOS), which never changes when a player renames.
/// </summary>
internal static class GhostHistory
{
    /// <summary>
    /// The ordinal comparer makes keys match exactly and case-sensitively.
    /// </summary>
    private static readonly Dictionary<string, HistoryEntry> _entries = new(StringComparer.Ordinal);

    internal static int Count => _entries.Count;

    /// <summary>
    /// Must run before any vanish is raised, or that episode is never recorded.
    /// </summary>
    internal static void Init()
    {
        GhostState.Vanished += OnVanished;
        GhostState.Reappeared += OnReappeared;
        GhostState.Left += OnLeft;
    }

    internal static string KeyFor(GhostRecord r)
    {
        // A record whose platform ID arrives later gets a different key, so its history starts a
        // new entry.
        if (!string.IsNullOrEmpty(r.PlatformId)) return r.PlatformId;
        // Without a platform ID we fall back to the short ID (only lasts while they are in the lobby).
        return "s" + r.Lobby + ":" + r.Id;
    }

    internal static bool TryGet(string key, out HistoryEntry e) => _entries.TryGetValue(key, out e);

    /// <summary>
    /// Values are truncated rather than rounded: 59.9 s gives "&lt;1m", and 3725 s gives m = 62 and
    /// so "1h 2m".
    /// </summary>
    internal static string Duration(float seconds)
    {
        if (seconds < 60f) return "<1m";
        int m = (int)(seconds / 60f);
        if (m < 60) return m + "m";
        return (m / 60) + "h " + (m % 60) + "m";
    }

    internal static float SecondsInvisible(HistoryEntry e)
    {
        float total = e.TotalSeconds;
        // For an ongoing episode, the running time since Since is added on top of the finished
        // episodes; Max keeps a clock oddity from subtracting.
        if (e.State == HistoryState.Invisible)
            total += Mathf.Max(0f, Time.realtimeSinceStartup - e.Since);
        return total;
    }

    /// <summary>
    /// Has this player ever been recorded as invisible? Used to colour name tags red.
    /// Test ghosts never count.
    /// </summary>
    internal static bool WasInvisible(GhostRecord r)
    {
        if (r.IsTest) return false;
        // Flags already set on the live record answer without a dictionary lookup.
        if (r.EverHidden || r.Known) return true;
        return _entries.TryGetValue(KeyFor(r), out HistoryEntry e) && e.Times > 0;
    }

    internal static string Export()
    {
        try
        {
            string dir = Path.Combine(MelonEnvironment.UserDataDirectory, "GhostBuster");
            Directory.CreateDirectory(dir);
            // The timestamped name gives each export its own file. Returns the path on success and
            // null after any failure, which is logged.
            string path = Path.Combine(dir, "history_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
            StringBuilder sb = new();
            sb.AppendLine("GhostBuster invisible history - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("(platform ID = the player's Steam / EOS account ID; it stays the same when they rename)");
            sb.AppendLine();
            foreach (HistoryEntry e in List())
                sb.AppendLine(e.GhostId + " | " + e.State + " | names: " + string.Join(", ", e.Names)
                    + " | platform ID: " + (string.IsNullOrEmpty(e.PlatformId) ? "unknown" : e.PlatformId)
                    + " | invisible " + e.Times + "x, " + Duration(SecondsInvisible(e)) + " in total"
                    + " | likely " + e.Tool + " | first " + e.FirstAt.ToString("HH:mm:ss") + ", last " + e.LastAt.ToString("HH:mm:ss"));
            File.WriteAllText(path, sb.ToString());
            return path;
        }
        catch (Exception ex)
        {
            DebugLog.Error("History export", ex);
            return null;
        }
    }

    internal static List<HistoryEntry> List()
    {
        List<HistoryEntry> list = new(_entries.Values);
        // Invisible ones first, then the most recent.
        list.Sort((a, b) =>
        {
            // Sorts by the numeric order of HistoryState first, then by LastAt with b compared to
            // a, so newer entries come first.
            int c = a.State.CompareTo(b.State);
            if (c != 0) return c;
            return b.LastAt.CompareTo(a.LastAt);
        });
        return list;
    }

    internal static void Clear()
    {
        _entries.Clear();
        // Marks the menu for a rebuild so the history page empties.
        GhostState.Dirty = true;
    }

    private static HistoryEntry GetOrCreate(GhostRecord r)
    {
        string key = KeyFor(r);
        if (!_entries.TryGetValue(key, out HistoryEntry e))
        {
            // FirstAt is set only when the entry is created and is never changed afterwards.
            e = new HistoryEntry { Key = key, FirstAt = DateTime.Now };
            _entries[key] = e;
        }
        e.GhostId = r.GhostId;
        e.PlatformId = r.PlatformId;
        e.Lobby = r.Lobby;
        e.Name = r.Name;
        // Names collects every distinct name seen under this key and only grows.
        if (!e.Names.Contains(r.Name)) e.Names.Add(r.Name);
        return e;
    }

    private static void OnVanished(GhostRecord r)
    {
        if (r.IsTest) return;
        HistoryEntry e = GetOrCreate(r);
        // Times counts each vanish event, and Since starts the clock that OnReappeared, OnLeft and
        // SecondsInvisible read.
        e.Times++;
        e.State = HistoryState.Invisible;
        e.Since = Time.realtimeSinceStartup;
        e.Tool = r.Tool();
        e.LastAt = DateTime.Now;
    }

    private static void OnReappeared(GhostRecord r)
    {
        if (r.IsTest) return;
        // Players who never vanished have no entry, and none is created here.
        if (!_entries.TryGetValue(KeyFor(r), out HistoryEntry e)) return;
        // Time is only added while the state is Invisible, so a later Reappeared or Left without a
        // new vanish adds nothing twice.
        if (e.State == HistoryState.Invisible)
            e.TotalSeconds += Mathf.Max(0f, Time.realtimeSinceStartup - e.Since);
        e.State = HistoryState.Visible;
        e.LastAt = DateTime.Now;
        e.Name = r.Name;
    }

    private static void OnLeft(GhostRecord r)
    {
        if (r.IsTest) return;
        if (!_entries.TryGetValue(KeyFor(r), out HistoryEntry e)) return;
        if (e.State == HistoryState.Invisible)
            e.TotalSeconds += Mathf.Max(0f, Time.realtimeSinceStartup - e.Since);
        e.State = HistoryState.Left;
        e.LastAt = DateTime.Now;
    }

    /// <summary>
    /// A player is still visible: keep their entry's name up to date and revive an
    /// entry that was marked as left.
    /// </summary>
    internal static void OnSeen(GhostRecord r)
    {
        // Only refreshes existing entries and never creates one.
        if (!_entries.TryGetValue(KeyFor(r), out HistoryEntry e)) return;
        e.GhostId = r.GhostId;
        if (!e.Names.Contains(r.Name))
        {
            e.Names.Add(r.Name);
            // Name changes here only when the name is new to this entry; returning to an earlier
            // name leaves Name as it was.
            e.Name = r.Name;
            GhostState.Dirty = true;
        }
        // A left entry is revived only when the player is not currently hidden.
        if (e.State == HistoryState.Left && !r.Hidden)
        {
            e.State = HistoryState.Visible;
            GhostState.Dirty = true;
        }
    }
}
