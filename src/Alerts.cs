/*
 * Turns ghost-tracking events into output for the user: toasts through BoneLib notifications,
 * warnings in the mod log, beeps and timestamped lines in detections.log under the MelonLoader
 * user-data folder. Init prepares the log path and subscribes three handlers to the GhostState
 * events Vanished, Reappeared and KnownJoined. Each Init call adds those handlers again, so it
 * should run only once. The other internal methods are called directly to report impersonation,
 * players with no body, lobby summaries, player details and radar bearings. They also save or
 * forget ghosts in GhostBook, keeping the Known flag on live GhostRecords in step with the book.
 */
using System;
using System.IO;
using BoneLib.Notifications;
using MelonLoader.Utils;
using UnityEngine;

namespace GhostBuster
{
    internal static class Alerts
    {
        /// <summary>
        /// Full path of detections.log, or null when the folder could not be prepared; a null path
        /// turns WriteLog into a no-op.
        /// </summary>
        private static string _logPath;

        internal static void Init()
        {
            try
            {
                string dir = Path.Combine(MelonEnvironment.UserDataDirectory, "GhostBuster");
                Directory.CreateDirectory(dir);
                _logPath = Path.Combine(dir, "detections.log");
                // Size check at startup: a log over 1024 * 1024 = 1,048,576 bytes is moved to
                // detections.old.log, replacing any older copy.
                DebugLog.RotateIfBig(_logPath, "detections.old.log", 1024 * 1024);
            }
            catch (Exception e)
            {
                // The subscriptions below still happen, so toasts and warnings keep working
                // without a log file.
                _logPath = null;
                DebugLog.Error("Alerts.Init", e);
            }

            GhostState.Vanished += OnVanished;
            GhostState.Reappeared += OnReappeared;
            GhostState.KnownJoined += OnKnownJoined;
        }

        /// <summary>
        /// Any exception from the notifier is swallowed, so a failed popup never breaks the caller;
        /// seconds becomes the popup length and the title is always shown.
        /// </summary>
        internal static void Toast(string title, string message, NotificationType type, float seconds)
        {
            try
            {
                Notifier.Send(new Notification
                {
                    Title = title,
                    Message = message,
                    Type = type,
                    PopupLength = seconds,
                    ShowTitleOnPopup = true
                });
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Both the AlertLog setting and a prepared path are required. Size is checked before every
        /// append, so the file can pass 1 MiB by at most one line before the next write moves it
        /// aside.
        /// </summary>
        internal static void WriteLog(string line)
        {
            if (!Settings.AlertLog.Value || _logPath == null)
            {
                return;
            }
            DebugLog.RotateIfBig(_logPath, "detections.old.log", 1024 * 1024);
            try
            {
                // Local time to the second, then the message; write errors are dropped.
                File.AppendAllText(_logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The message is built before auto-save runs, so a ghost saved by this very event is not
        /// tagged SAVED GHOST in its own log line, although later alerts see Known as true. Allowed
        /// players are logged and may be auto-saved, but they get no warning, beep or toast.
        /// </summary>
        private static void OnVanished(GhostRecord r)
        {
            string msg = r.GhostId + " " + r.Name + " went invisible [" + r.MethodText() + "; likely " + r.Tool() + "]"
                + (r.PlatformId != null ? " platform=" + r.PlatformId : "")
                + (r.Known ? " (SAVED GHOST)" : "")
                + (r.Friend ? " (allowed)" : "");
            if (!r.IsTest)
            {
                WriteLog(msg);
            }
            // Auto-save needs a platform id and skips ids already in the book, so a known ghost is
            // not saved a second time.
            if (Settings.AutoSave.Value && !r.IsTest && r.PlatformId != null && !GhostBook.Has(r.PlatformId))
            {
                GhostBook.Save(r.PlatformId, r.Name);
                r.Known = true;
            }
            if (r.Friend)
            {
                return;
            }
            GhostBusterMod.Log.Warning(msg);
            Sounds.Beep(false);
            float now = Time.realtimeSinceStartup;
            // Only the toast is throttled per record; the warning and beep are not. Example:
            // LastAlertAt 10.0 and now 12.5 gives a 2.5 s gap, which is under 4 s, so no toast. At
            // 14.1 the toast shows and LastAlertAt becomes 14.1.
            if (Settings.AlertToast.Value && now - r.LastAlertAt > 4f)
            {
                r.LastAlertAt = now;
                Toast("Ghost detected", r.Name + " [" + r.GhostId + "] went invisible (" + r.MethodText() + ")", NotificationType.Warning, 3.5f);
            }
        }

        /// <summary>
        /// Same shape as OnVanished, with no sound and no throttle; allowed players are only
        /// logged.
        /// </summary>
        private static void OnReappeared(GhostRecord r)
        {
            string msg = r.GhostId + " " + r.Name + " is visible again";
            if (!r.IsTest)
            {
                WriteLog(msg);
            }
            if (r.Friend)
            {
                return;
            }
            if (Settings.AlertToast.Value)
            {
                Toast("Ghost gone", r.Name + " is visible again", NotificationType.Information, 2f);
            }
        }

        /// <summary>
        /// The log line does not depend on KnownAlert; that setting gates only the beep and toast.
        /// When renamed, the log lists every saved name, while the toast lists only names other
        /// than the current one, through OldNames.
        /// </summary>
        private static void OnKnownJoined(GhostRecord r, SavedGhost saved, bool renamed)
        {
            string msg = "Saved ghost " + saved.Id + " joined as '" + r.Name + "'"
                + (renamed ? " (previously: " + string.Join(", ", saved.Names) + ")" : "");
            WriteLog(msg);

            if (!Settings.KnownAlert.Value)
            {
                return;
            }
            Sounds.Beep(true);
            Toast("Known ghost joined", renamed
                ? saved.Id + " is now '" + r.Name + "' (was: " + OldNames(saved, r.Name) + ")"
                : saved.Id + " '" + r.Name + "' joined the lobby", NotificationType.Warning, 5f);
        }

        /// <summary>
        /// A player using the name of an allowed player or of a saved ghost on another account.
        /// The caller limits it to once per name per record.
        /// </summary>
        internal static void Impersonation(GhostRecord r, string whom)
        {
            // Neither Friend nor AlertToast is consulted here, so the warning and toast always go
            // out; the log line still depends on AlertLog.
            string msg = r.GhostId + " " + r.Name + " uses the name of " + whom + " on another account"
                + (r.PlatformId != null ? " platform=" + r.PlatformId : "");
            WriteLog(msg);
            GhostBusterMod.Log.Warning(msg);
            Toast("Impersonation", r.Name + " uses the name of " + whom + " but is on another account.", NotificationType.Warning, 5f);
        }

        /// <summary>
        /// A player id that has been in the lobby with no body for more than the given seconds.
        /// The caller limits it to once per stretch.
        /// </summary>
        internal static void NoBody(byte id, string platformId, int seconds)
        {
            // One message serves the log, the warning and the toast; the AlertToast setting is not
            // checked.
            string msg = "Player id " + id + (platformId != null ? " platform=" + platformId : "")
                + " has been in the lobby with no body for over " + seconds + " s";
            WriteLog(msg);
            GhostBusterMod.Log.Warning(msg);
            Toast("Player with no body", msg, NotificationType.Warning, 4f);
        }

        /// <summary>
        /// Joins saved names that differ from current, in list order. Example: Names [A, B, C] with
        /// current C gives "A, B". If every name equals current, the result is "?". A repeated old
        /// name appears once for each time it is stored.
        /// </summary>
        private static string OldNames(SavedGhost g, string current)
        {
            string s = "";
            foreach (string n in g.Names)
            {
                if (n != current)
                {
                    s = s + (s.Length > 0 ? ", " : "") + n;
                }
            }
            return s.Length > 0 ? s : "?";
        }

        internal static void Info(byte id)
        {
            // A null record means that player id is no longer tracked.
            GhostRecord r = GhostState.Get(id);
            if (r == null)
            {
                Toast("GhostBuster", "That player is gone.", NotificationType.Information, 2f);
                return;
            }
            Vector3 pos;
            string where;
            // Coordinates are rounded to whole metres, so a marker at (12.6, 1.2, 3.4) reads "13,
            // 1, 3".
            string location = GhostState.TryGetBestMarker(r, out pos, out where)
                ? where + " at " + pos.x.ToString("0") + ", " + pos.y.ToString("0") + ", " + pos.z.ToString("0")
                : "no position known";
            // Each optional part appears only when set: hidden duration, owned props, open mic,
            // saved flag. The platform id is always mentioned, either as a value or as absent.
            string msg = r.GhostId + " | " + r.MethodText()
                + (r.Hidden ? " | invisible for " + GhostHistory.Duration(Time.realtimeSinceStartup - r.HiddenSince) : "")
                + " | " + location
                + (r.OwnedCount > 0 ? " | " + r.OwnedCount + " owned props" : "")
                + (r.MetaVoice ? " | mic on" : "")
                + (r.PlatformId != null ? " | platform ID: " + r.PlatformId : " | no platform ID")
                + (r.Known ? " | SAVED" : "");
            Toast(r.Name, msg, NotificationType.Information, 8f);
            GhostBusterMod.Log.Msg(r.Name + ": " + msg);
        }

        /// <summary>
        /// Same layout as Info, but for a history entry looked up by key. The SAVED tag comes from
        /// a fresh GhostBook lookup, not from the entry itself.
        /// </summary>
        internal static void InfoHistory(string key)
        {
            HistoryEntry e;
            if (!GhostHistory.TryGet(key, out e))
            {
                Toast("GhostBuster", "Entry not found.", NotificationType.Information, 2f);
                return;
            }
            string msg = e.GhostId + " | " + e.State + " | invisible " + e.Times + "x, " + GhostHistory.Duration(GhostHistory.SecondsInvisible(e))
                + " in total | " + e.Tool + " | names: " + string.Join(", ", e.Names) + " | last " + e.LastAt.ToString("HH:mm:ss")
                + (e.PlatformId != null ? " | platform ID: " + e.PlatformId : " | no platform ID")
                + (GhostBook.Has(e.PlatformId) ? " | SAVED" : "");
            Toast(e.Name, msg, NotificationType.Information, 8f);
            GhostBusterMod.Log.Msg(e.Name + ": " + msg);
        }

        internal static void InfoSaved(string platformId)
        {
            SavedGhost s;
            if (!GhostBook.TryGet(platformId, out s))
            {
                Toast("GhostBuster", "Entry not found.", NotificationType.Information, 2f);
                return;
            }
            string msg = s.Id + " | names: " + string.Join(", ", s.Names) + " | platform ID: " + s.PlatformId
                + " | saved " + s.SavedAt.ToString("yyyy-MM-dd") + " | last seen " + s.LastSeen.ToString("yyyy-MM-dd HH:mm");
            // The title is CurrentName, which is the last name stored for the account.
            Toast(s.CurrentName, msg, NotificationType.Information, 8f);
            GhostBusterMod.Log.Msg(s.CurrentName + ": " + msg);
        }

        internal static void SaveGhost(string platformId, string name)
        {
            // The book is keyed by platform id, so a player without one cannot be saved.
            if (string.IsNullOrEmpty(platformId))
            {
                Toast("GhostBuster", "Can't save " + name + ": no platform ID available for this player.", NotificationType.Warning, 3f);
                return;
            }
            GhostBook.Save(platformId, name);
            SavedGhost s;
            // The entry is read back to learn the Id GhostBook assigned. If that read fails,
            // nothing further happens: no flags, toast or log line.
            if (GhostBook.TryGet(platformId, out s))
            {
                // Every live record on that account is marked, whatever name it currently uses.
                foreach (GhostRecord r in GhostState.Records.Values)
                {
                    if (r.PlatformId == platformId)
                    {
                        r.Known = true;
                    }
                }
                Toast("Ghost saved", name + " saved as " + s.Id + ". You'll be alerted if they join, even under another name.", NotificationType.Success, 4f);
                WriteLog("Saved ghost " + s.Id + " '" + name + "' platform=" + platformId);
                DebugLog.Info("SAVED ghost " + s.Id + " '" + name + "' platform " + platformId);
            }
        }

        internal static void ForgetGhost(string platformId, string name)
        {
            // Live records are reset only when Remove reports an entry was removed. Unlike
            // SaveGhost, nothing is written to detections.log.
            if (GhostBook.Remove(platformId))
            {
                foreach (GhostRecord r in GhostState.Records.Values)
                {
                    if (r.PlatformId == platformId)
                    {
                        r.Known = false;
                        r.KnownAnnounced = false;
                    }
                }
                Toast("Ghost removed", name + " removed from the saved list.", NotificationType.Information, 3f);
                DebugLog.Info("FORGOT ghost '" + name + "' platform " + platformId);
            }
        }

        internal static void JoinSummary()
        {
            // GhostState.Scanned is the headline count; with zero or fewer players no summary is
            // shown.
            int count = GhostState.Scanned;
            if (count <= 0)
            {
                return;
            }
            int hidden = 0;
            int known = 0;
            int before = 0;
            // Test records are skipped. Invisible allowed players are not counted as hidden.
            // "Before" counts players who are visible now but appear in history as invisible. One
            // record can count as both hidden and known.
            foreach (GhostRecord r in GhostState.Records.Values)
            {
                if (r.IsTest)
                {
                    continue;
                }
                if (r.Hidden && !r.Friend)
                {
                    hidden++;
                }
                if (r.Known)
                {
                    known++;
                }
                if (!r.Hidden && GhostHistory.WasInvisible(r))
                {
                    before++;
                }
            }
            // Example: Scanned 3, one invisible non-allowed player and one visible player with a
            // past disappearance gives "3 other players here, 1 invisible now, 1 went invisible
            // before" as a Warning.
            string msg = count + (count == 1 ? " other player here" : " other players here");
            if (hidden > 0)
            {
                msg += ", " + hidden + " invisible now";
            }
            if (known > 0)
            {
                msg += ", " + known + " saved ghost" + (known == 1 ? "" : "s");
            }
            if (before > 0)
            {
                msg += ", " + before + " went invisible before";
            }
            if (hidden == 0 && known == 0 && before == 0)
            {
                msg += ". Nobody invisible.";
            }
            bool attention = hidden > 0 || known > 0 || before > 0;
            Toast("Lobby", msg, attention ? NotificationType.Warning : NotificationType.Information, 6f);
            WriteLog("Joined lobby: " + msg);
        }

        internal static void ExportHistory()
        {
            if (GhostHistory.Count == 0)
            {
                Toast("GhostBuster", "Nothing to export yet. Nobody has been invisible.", NotificationType.Information, 3f);
                return;
            }
            // A null path means the export could not write its file.
            string path = GhostHistory.Export();
            if (path == null)
            {
                Toast("GhostBuster", "Could not write the file.", NotificationType.Error, 3f);
                return;
            }
            // Only the file name is shown, prefixed with the user-data folder path.
            Toast("History saved", "UserData\\GhostBuster\\" + Path.GetFileName(path), NotificationType.Success, 5f);
            GhostBusterMod.Log.Msg("History exported to " + path);
        }

        internal static void RadarPing()
        {
            // The local head is read inside a try; an exception is treated the same as a missing
            // head.
            Transform head = null;
            try
            {
                head = BoneLib.Player.Head;
            }
            catch (Exception) { }
            if (head == null)
            {
                Toast("Radar", "Player not ready.", NotificationType.Information, 2f);
                return;
            }
            string text = "";
            int done = 0;
            // At most four hidden, non-allowed players are reported. Entries with no known
            // position also count toward the four.
            foreach (GhostRecord r in GhostState.HiddenList())
            {
                if (r.Friend)
                {
                    continue;
                }
                Vector3 pos;
                string where;
                if (!GhostState.TryGetBestMarker(r, out pos, out where))
                {
                    text += (done > 0 ? " | " : "") + r.Name + ": no position";
                    done++;
                    if (done >= 4)
                    {
                        break;
                    }
                    continue;
                }
                // The bearing is taken in the horizontal plane. Both the offset and the view
                // direction are flattened, then SignedAngle around world up gives a positive value
                // to the right and a negative value to the left.
                Vector3 d = pos - head.position;
                Vector3 flatDir = new Vector3(d.x, 0f, d.z);
                Vector3 fwd = head.forward;
                fwd.y = 0f;
                // If either flattened vector has squared length 0.01 or less (0.1 m or shorter),
                // the angle falls back to 0. This happens, for example, when the ghost is straight
                // overhead or the head looks straight up, and it reads as "ahead".
                float angle = (flatDir.sqrMagnitude > 0.01f && fwd.sqrMagnitude > 0.01f)
                    ? Vector3.SignedAngle(fwd, flatDir, Vector3.up) : 0f;
                string side;
                // Under 20° reads as ahead and over 160° as behind. Anything else gives degrees
                // and a side, so -75 becomes "75° left".
                if (Mathf.Abs(angle) < 20f)
                {
                    side = "ahead";
                }
                else if (Mathf.Abs(angle) > 160f)
                {
                    side = "behind";
                }
                else
                {
                    side = Mathf.Abs(angle).ToString("0") + "° " + (angle > 0f ? "right" : "left");
                }
                // The height note uses the unflattened offset and needs more than 3 m of
                // difference.
                string vert = d.y > 3f ? ", above" : (d.y < -3f ? ", below" : "");
                // Distance is the full 3D length of the offset, rounded to whole metres.
                text += (done > 0 ? " | " : "") + r.Name + ": " + d.magnitude.ToString("0")
                    + " m " + side + vert + " (" + where + ")";
                done++;
                if (done >= 4)
                {
                    break;
                }
            }
            // done stays 0 only when no hidden non-allowed player was listed at all.
            Toast("Ghost radar", done == 0 ? "No invisible players detected." : text, NotificationType.Warning, 5f);
        }
    }
}
