/*
 * Keeps a permanent, file-backed list of players confirmed as hidden, keyed by PlatformId, each
 * with a short display id, first-saved and last-seen times, and up to 12 recent names. Init must
 * run first: it sets the file path, restores the file from its backup if needed, and loads it into
 * the in-memory dictionary. Save, Touch and Remove change that dictionary, and every change to an
 * entry or its names rewrites the whole file through Write and sets GhostState.Dirty. A
 * timestamp-only change from Touch stays in memory until the next rewrite.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GhostBuster;

/// <summary>
/// Permanent archive of confirmed-hidden players, keyed by their stable PlatformId.
///
/// Each entry's id is "GB-" + the first 3 bytes of SHA-256(PlatformId) as hex. It identifies
/// the PERSON, not the Fusion player id, which is reassigned every lobby. It is
/// convenience-grade identification, not security: the full PlatformId is what the entry
/// actually keys on.
///
/// File format (UserData/GhostBuster/saved_ghosts.tsv), tab separated, "|" inside the name
/// list, "#" comment lines ignored:
///   GhostId <TAB> PlatformId <TAB> SavedAt(o) <TAB> LastSeen(o) <TAB> Names(old|new|last)
/// </summary>
internal static class GhostBook
{
    /// <summary>
    /// The single store shared by every method here; Write serializes all of it, so an entry that
    /// is not in this dictionary is dropped from the file at the next rewrite.
    /// </summary>
    private static readonly Dictionary<string, SavedGhost> _byPlatform = new Dictionary<string, SavedGhost>(StringComparer.Ordinal);
    /// <summary>
    /// Null means persistence is off: Load reads nothing and Write returns early, while the
    /// in-memory dictionary still works.
    /// </summary>
    private static string _path;

    /// <summary>Confirmed hidden players on file.</summary>
    internal static int Count => _byPlatform.Count;

    internal static void Init()
    {
        try
        {
            string dir = Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "GhostBuster");
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "saved_ghosts.tsv");

            // Every rewrite keeps "<path>.bak"; if the file itself went missing,
            // recover the previous copy instead of starting empty.
            if (!File.Exists(_path) && File.Exists(_path + ".bak"))
            {
                File.Copy(_path + ".bak", _path);
                DebugLog.Warn("saved_ghosts.tsv was missing - restored it from saved_ghosts.tsv.bak");
            }

            Load();
            DebugLog.Info("Saved ghosts loaded: " + _byPlatform.Count);
        }
        catch (Exception ex)
        {
            // Anything Load had already read stays in memory, but with a null path it is never
            // written back.
            _path = null;
            DebugLog.Error("GhostBook.Init", ex);
        }
    }

    /// <summary>
    /// Example: the first three hash bytes give six uppercase hex digits, so the id is "GB-" plus
    /// six characters. Only 24 bits are kept, so two people can share an id, which is harmless
    /// because lookups use the full PlatformId.
    /// </summary>
    internal static string MakeId(string platformId)
    {
        try
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(platformId));
                return "GB-" + h[0].ToString("X2") + h[1].ToString("X2") + h[2].ToString("X2");
            }
        }
        catch (Exception)
        {
            // The fallback masks the hash to 24 bits and pads it to six digits, so the id keeps
            // the same shape as the hashed form.
            return "GB-" + (platformId.GetHashCode() & 0xFFFFFF).ToString("X6");
        }
    }

    internal static bool TryGet(string platformId, out SavedGhost g)
    {
        g = null;
        // The empty check comes first because Dictionary lookups throw on a null key.
        return !string.IsNullOrEmpty(platformId) && _byPlatform.TryGetValue(platformId, out g);
    }

    internal static bool Has(string platformId)
    {
        return !string.IsNullOrEmpty(platformId) && _byPlatform.ContainsKey(platformId);
    }

    /// <summary>Most recently seen first.</summary>
    internal static List<SavedGhost> All()
    {
        // Sorting a copy leaves the dictionary untouched, and comparing b to a puts the latest
        // LastSeen first.
        var list = new List<SavedGhost>(_byPlatform.Values);
        list.Sort((a, b) => b.LastSeen.CompareTo(a.LastSeen));
        return list;
    }

    /// <summary>The saved ghost that has used this name on another account than this one, or null.</summary>
    internal static SavedGhost FindByNameOtherAccount(string name, string platformId)
    {
        // Names are stored cleaned, so the query has to be cleaned the same way to match. The scan
        // is linear and returns the first hit in dictionary order.
        name = Clean(name);
        foreach (var g in _byPlatform.Values)
            if (g.PlatformId != platformId && g.Names.Contains(name)) return g;
        return null;
    }

    /// <summary>
    /// Creates the entry on first save, so SavedAt is set only once. Later saves only add the name
    /// and move LastSeen. Returns false only for an empty id.
    /// </summary>
    internal static bool Save(string platformId, string name)
    {
        if (string.IsNullOrEmpty(platformId)) return false;
        if (!_byPlatform.TryGetValue(platformId, out var g))
        {
            g = new SavedGhost { Id = MakeId(platformId), PlatformId = platformId, SavedAt = DateTime.Now };
            _byPlatform[platformId] = g;
        }
        AddName(g, name);
        g.LastSeen = DateTime.Now;
        Write();
        GhostState.Dirty = true;
        return true;
    }

    /// <summary>Record that a saved player was seen again. Rewrites the file only when the
    /// name list changes.</summary>
    internal static void Touch(string platformId, string name)
    {
        // Unknown ids are ignored, so Touch never creates an entry.
        if (!TryGet(platformId, out var g)) return;
        bool names = AddName(g, name);
        g.LastSeen = DateTime.Now;
        if (names)
        {
            Write();
            GhostState.Dirty = true;
        }
        // (no periodic rewrite on a timer: next save/remove persists LastSeen,
        // and we do not want a disk write just for a timestamp)
    }

    internal static bool Remove(string platformId)
    {
        if (string.IsNullOrEmpty(platformId) || !_byPlatform.Remove(platformId)) return false;
        Write();
        GhostState.Dirty = true;
        return true;
    }

    /// <summary>
    /// Keeps the names in order from oldest to newest, without duplicates. Example: [A,B,C] plus A
    /// becomes [B,C,A] and returns true, while adding A again returns false. A thirteenth distinct
    /// name drops the oldest one at index 0.
    /// </summary>
    private static bool AddName(SavedGhost g, string name)
    {
        name = Clean(name);
        if (name.Length == 0) return false;
        int n = g.Names.Count;
        // Nothing to do when the name IS the most recently seen one.
        if (n > 0 && g.Names[n - 1] == name) return false;
        g.Names.Remove(name);
        g.Names.Add(name);
        if (g.Names.Count > 12) g.Names.RemoveAt(0);
        return true;
    }

    private static string Clean(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Tabs and line breaks would split fields or rows in the file, and '|' is the name
        // separator, so each is replaced before the name is stored.
        return s.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ').Replace('|', '/').Trim();
    }

    private static void Load()
    {
        _byPlatform.Clear();
        if (_path == null || !File.Exists(_path)) return;
        foreach (string line in File.ReadAllLines(_path))
        {
            // This also skips the '#' header line that Write puts first.
            if (string.IsNullOrWhiteSpace(line) || line[0] == '#') continue;
            string[] f = line.Split('\t');
            if (f.Length < 5) continue;
            var g = new SavedGhost { Id = f[0], PlatformId = f[1] };
            // RoundtripKind keeps the DateTimeKind written by the "o" format. An unreadable
            // SavedAt becomes the load time, and an unreadable LastSeen falls back to SavedAt.
            g.SavedAt = DateTime.TryParse(f[2], null, DateTimeStyles.RoundtripKind, out var t) ? t : DateTime.Now;
            g.LastSeen = DateTime.TryParse(f[3], null, DateTimeStyles.RoundtripKind, out var u) ? u : g.SavedAt;
            foreach (string n in f[4].Split('|'))
                if (n.Length > 0) g.Names.Add(n);
            // Rows with an empty PlatformId are dropped. For a repeated PlatformId, the later row
            // wins.
            if (g.PlatformId.Length > 0)
                _byPlatform[g.PlatformId] = g;
        }
    }

    private static void Write()
    {
        // Writes the complete dictionary every time, not just the changed entry.
        if (_path == null) return;
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("# GhostBuster saved ghosts: id <TAB> platformId <TAB> saved <TAB> lastSeen <TAB> names(|separated, newest last)");
            foreach (var g in _byPlatform.Values)
                sb.Append(g.Id).Append('\t').Append(g.PlatformId).Append('\t')
                  .Append(g.SavedAt.ToString("o")).Append('\t')
                  .Append(g.LastSeen.ToString("o")).Append('\t')
                  .Append(string.Join("|", g.Names)).AppendLine();
            // Write-then-replace, keeping a .bak of the previous save.
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, sb.ToString());
            if (File.Exists(_path))
            {
                try
                {
                    // Swaps in the new file and keeps the previous one as ".bak" in the same step.
                    // It only runs when the target exists, because a replace needs an existing
                    // file.
                    File.Replace(tmp, _path, _path + ".bak");
                }
                catch (Exception)
                {
                    // The replace was refused: keep a .bak and swap the new file in by copy.
                    File.Copy(_path, _path + ".bak", true);
                    File.Delete(_path);
                    File.Move(tmp, _path);
                }
            }
            else
            {
                File.Move(tmp, _path);
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged: the in-memory entries remain and are written out again by
            // the next successful rewrite.
            DebugLog.Error("GhostBook.Write", ex);
        }
    }

}
