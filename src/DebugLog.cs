/*
 * Owns debug.log in the mod's user-data folder, plus the size-based rotation helper that Alerts
 * reuses. Init moves the previous session's log to debug.old.log, writes a README once, logs a
 * header, and subscribes to GhostState events to trace vanishing, reappearing, leaving and
 * saved-ghost joins. Every write goes through Raw, which does nothing until Init has set a path
 * and ignores IO errors. Info and Warn also need the DebugLogging setting, while Error always
 * writes, subject to repeat suppression. Snapshot dumps the whole mod state as one block.
 */
using System;
using System.IO;
using System.Text;
using MelonLoader.Utils;
using UnityEngine;

namespace GhostBuster
{
    // Diagnostics for tracking down mod bugs. Writes UserData\GhostBuster\debug.log,
    // rotated, never blocks the game. Info and warnings can be switched off in Settings.
    internal static class DebugLog
    {
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes.
        /// </summary>
        private const long MaxBytes = 2 * 1024 * 1024;

        private static string _dir;
        private static string _path;
        /// <summary>
        /// The size check runs only on every 100th write, so the file can exceed MaxBytes by up to
        /// 99 lines.
        /// </summary>
        private static int _writes;

        // Identical errors repeated within 10 seconds are counted instead of written,
        // and the count is reported with the next one that gets written.
        private static readonly System.Collections.Generic.Dictionary<string, float> _lastErr =
            new System.Collections.Generic.Dictionary<string, float>();

        /// <summary>
        /// Suppressed repeats per key since the last written occurrence.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, int> _repeats =
            new System.Collections.Generic.Dictionary<string, int>();

        internal static string DataDir
        {
            get { return _dir; }
        }

        internal static string LogPath
        {
            get { return _path; }
        }

        internal static void Init()
        {
            try
            {
                _dir = Path.Combine(MelonEnvironment.UserDataDirectory, "GhostBuster");
                Directory.CreateDirectory(_dir);
                _path = Path.Combine(_dir, "debug.log");
                // Rotation at startup ignores size, so each session starts a fresh file and only
                // one earlier session is kept.
                if (File.Exists(_path))
                {
                    string old = Path.Combine(_dir, "debug.old.log");
                    try
                    {
                        if (File.Exists(old))
                        {
                            File.Delete(old);
                        }
                        File.Move(_path, old);
                    }
                    catch (Exception) { }
                }
                // An exception from WriteReadme reaches the catch below and disables logging for
                // the session.
                WriteReadme();
            }
            catch (Exception)
            {
                // A null path turns every later Raw call into a no-op.
                _path = null;
            }

            Raw("==== GhostBuster " + GhostBusterMod.Version + " started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ====");
            try
            {
                Raw("MelonLoader " + typeof(MelonLoader.MelonMod).Assembly.GetName().Version + " | "
                    + Application.productName + " " + Application.version + " | Unity " + Application.unityVersion);
            }
            catch (Exception) { }
            Raw("Data folder: " + _dir);

            GhostState.Vanished += OnVanished;
            GhostState.Reappeared += OnReappeared;
            GhostState.Left += OnLeft;
            GhostState.KnownJoined += OnKnownJoined;
        }

        internal static void Info(string message)
        {
            if (Settings.DebugLogging.Value)
            {
                Raw("INFO  " + message);
            }
        }

        internal static void Warn(string message)
        {
            if (Settings.DebugLogging.Value)
            {
                Raw("WARN  " + message);
            }
        }

        /// <summary>
        /// Example: an error written at t=0 sets last to 0. Repeats at t=3 and t=7 are suppressed,
        /// leaving a count of 2, and last is not moved. At t=12 the gap is 12 ≥ 10, so Error writes
        /// "(the same error happened 2 more times)", then the full error, and sets last to 12. A
        /// run that never recurs is never reported.
        /// </summary>
        internal static void Error(string where, Exception e)
        {
            try
            {
                string key = where + "|" + e.GetType().Name + "|" + e.Message;
                float now = Time.realtimeSinceStartup;
                float last;
                if (_lastErr.TryGetValue(key, out last) && now - last < 10f)
                {
                    int n;
                    _repeats.TryGetValue(key, out n);
                    _repeats[key] = n + 1;
                    return;
                }
                // Closing a repeat run: say how often this happened.
                int prev;
                if (_repeats.TryGetValue(key, out prev) && prev > 0)
                {
                    Raw("ERROR " + where + ": (the same error happened " + prev + " more times)");
                    _repeats[key] = 0;
                }
                // Past 200 keys both maps are cleared, and any pending repeat counts are lost.
                if (_lastErr.Count > 200)
                {
                    _lastErr.Clear();
                    _repeats.Clear();
                }
                _lastErr[key] = now;
                // Always written, regardless of the debug switch.
                Raw("ERROR " + where + ": " + e);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Timestamps are local time to the millisecond. At rotation the current file replaces
        /// debug.old.log, and the next append starts a new debug.log.
        /// </summary>
        private static void Raw(string line)
        {
            if (_path == null)
            {
                return;
            }
            try
            {
                if (++_writes % 100 == 0)
                {
                    FileInfo fi = new FileInfo(_path);
                    if (fi.Exists && fi.Length > MaxBytes)
                    {
                        string old = Path.Combine(_dir, "debug.old.log");
                        if (File.Exists(old))
                        {
                            File.Delete(old);
                        }
                        File.Move(_path, old);
                    }
                }
                File.AppendAllText(_path, DateTime.Now.ToString("HH:mm:ss.fff") + " " + line + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The file is moved only when it is strictly larger than maxBytes; one of exactly maxBytes
        /// stays. A null path or any IO error leaves things as they are.
        /// </summary>
        internal static void RotateIfBig(string path, string oldName, long maxBytes)
        {
            try
            {
                if (path == null)
                {
                    return;
                }
                FileInfo fi = new FileInfo(path);
                if (!fi.Exists || fi.Length <= maxBytes)
                {
                    return;
                }
                string old = Path.Combine(Path.GetDirectoryName(path), oldName);
                if (File.Exists(old))
                {
                    File.Delete(old);
                }
                File.Move(path, old);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Written only when missing, so user edits to it persist.
        /// </summary>
        private static void WriteReadme()
        {
            string path = Path.Combine(_dir, "README.txt");
            if (File.Exists(path))
            {
                return;
            }
            File.WriteAllText(path,
                "GhostBuster data folder\r\n"
                + "=======================\r\n"
                + "debug.log          What the mod did this session, plus every error with details. Send this when something is wrong.\r\n"
                + "debug.old.log      The log of the previous session.\r\n"
                + "detections.log     One line each time someone went invisible / became visible again.\r\n"
                + "saved_ghosts.tsv   The people you saved: ID, usernames, platform ID. Keep it private, it holds other players' account IDs.\r\n"
                + "saved_ghosts.tsv.bak  The previous version of the saved list (automatic backup).\r\n"
                + "history_DATE.txt   Exports made with Tools > Export history to file.\r\n"
                + "Your settings are in MelonPreferences.cfg (category GhostBuster) in the UserData folder.\r\n");
        }

        /// <summary>
        /// One decimal per axis, for example (1.0, 2.5, -3.2).
        /// </summary>
        private static string Pos(Vector3 v)
        {
            return "(" + v.x.ToString("0.0") + ", " + v.y.ToString("0.0") + ", " + v.z.ToString("0.0") + ")";
        }

        private static string Who(GhostRecord r)
        {
            return "'" + r.Name + "' id " + r.Id + " " + r.GhostId
                + (string.IsNullOrEmpty(r.PlatformId) ? " (no platform ID)" : " platform " + r.PlatformId);
        }

        /// <summary>
        /// All four handlers log at Info level, so they write only while DebugLogging is on.
        /// </summary>
        private static void OnVanished(GhostRecord r)
        {
            Info("VANISHED " + Who(r) + " | evidence: " + r.MethodText() + " | likely " + r.Tool()
                + (r.HasLastSeen ? " | last seen " + Pos(r.LastSeen) + (r.LastSeenIsLeak ? " (leak)" : "") : " | never seen visible")
                + (r.HasEstimate ? " | prop estimate " + Pos(r.Estimate) + (r.EstimateLive ? " live" : " static") : "")
                + (r.Friend ? " | allowed" : "")
                + (r.Known ? " | SAVED GHOST" : ""));
        }

        private static void OnReappeared(GhostRecord r)
        {
            // The duration is measured from HiddenSince to the moment the event is handled.
            Info("VISIBLE AGAIN " + Who(r) + " after " + GhostHistory.Duration(Time.realtimeSinceStartup - r.HiddenSince));
        }

        private static void OnLeft(GhostRecord r)
        {
            Info("LEFT " + Who(r) + (r.Hidden ? " (was invisible)" : ""));
        }

        private static void OnKnownJoined(GhostRecord r, SavedGhost saved, bool renamed)
        {
            Info("SAVED GHOST JOINED " + Who(r) + (renamed ? " | renamed, old names: " + string.Join(", ", saved.Names) : ""));
        }

        // Everything, as one block, for a bug report.
        internal static void Snapshot(string fusionReport)
        {
            // Built in full and passed to Raw once, so the whole block shares one timestamp,
            // ignores DebugLogging and counts as a single write toward rotation.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine();
            sb.AppendLine("---- SNAPSHOT " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ----");
            sb.AppendLine("LabFusion loaded: " + GhostState.FusionPresent + " | in a lobby: " + GhostState.InServer
                + " | lobby #" + GhostState.LobbyIndex + " | remote players scanned: " + GhostState.Scanned);
            sb.AppendLine("Invisible now: " + GhostState.HiddenCount() + " | history entries: " + GhostHistory.Count
                + " | saved ghosts: " + GhostBook.Count + " | rig outlines shown: " + Rigs.Count);
            sb.AppendLine("Settings: " + Settings.Describe());
            if (!string.IsNullOrEmpty(fusionReport))
            {
                sb.AppendLine("LabFusion self-check:");
                sb.Append(fusionReport);
            }
            float now = Time.realtimeSinceStartup;
            sb.AppendLine("Players:");
            foreach (GhostRecord r in GhostState.Records.Values)
            {
                sb.AppendLine("  " + Who(r)
                    + " | lobby " + r.Lobby
                    + " | hidden=" + r.Hidden + (r.Hidden ? " for " + GhostHistory.Duration(now - r.HiddenSince) : "")
                    + " | evidence: " + r.MethodText()
                    + " | ever invisible=" + r.EverHidden + " saved=" + r.Known + " allowed=" + r.Friend + (r.IsTest ? " TEST" : "")
                    + " | last seen " + (r.HasLastSeen ? (Pos(r.LastSeen) + (r.LastSeenIsLeak ? " leak" : "")) : "none")
                    + " | estimate " + (r.HasEstimate ? (Pos(r.Estimate) + (r.EstimateLive ? " live" : " static") + " age " + (now - r.EstimateAt).ToString("0.0") + "s, " + r.OwnedCount + " props") : "none")
                    + " | rig " + (r.HasRig ? "yes" : "no"));
            }
            // Makes an empty player list explicit rather than leaving the section blank.
            if (GhostState.Records.Count == 0)
            {
                sb.AppendLine("  (nobody)");
            }
            sb.AppendLine("---- END SNAPSHOT ----");
            Raw(sb.ToString());
        }
    }
}
