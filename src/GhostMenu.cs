/*
 * Builds the mod's BoneMenu page tree and keeps its three live lists (invisible now, history,
 * saved ghosts) in step with GhostState, GhostHistory and GhostBook. TryBuild creates the fixed
 * pages once and can be retried until BoneMenu is ready. After it succeeds, Tick calls Rebuild at
 * most once a second while GhostState.Dirty is set. Rebuild compares a signature string of
 * everything the lists display with the previous one and only rebuilds the pages when it differs.
 * Each settings toggle writes straight to its preference entry and saves at once.
 */
using System.Text;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using UnityEngine;
namespace GhostBuster
{
    // The BoneMenu page. Created once; the three lists are rebuilt when the
    // live state changes, but not while the user is inside one of them.
    internal static class GhostMenu
    {
        /// <summary>
        /// The three list pages are kept so Rebuild can empty and refill them and UserIsInsideLists
        /// can recognise them.
        /// </summary>
        private static Page _root, _now, _hist, _saved;
        internal static bool Built;
        /// <summary>
        /// Signature of the lists as last built; empty until the first rebuild.
        /// </summary>
        private static string _sig = "";
        /// <summary>
        /// Real time of the last actual rebuild, used by Tick to space rebuilds more than one
        /// second apart.
        /// </summary>
        private static float _lastRebuild;

        internal static bool TryBuild()
        {
            // Returns at once once built, so callers can keep calling it until it returns true.
            if (Built) return true;
            try
            {
                _root = Page.Root.CreatePage("GhostBuster", Teal, 6, true);

                _root.CreateBool("Detection", Green, Settings.Enabled.Value, v => { Settings.Enabled.Value = v; Settings.Save(); });
                _root.CreateFunction("Status", White, ShowStatus);
                _root.CreateFunction("Scan now", White, () => GhostBusterMod.RequestScan());
                _root.CreateFunction("Radar ping", Amber, Alerts.RadarPing);

                _now = _root.CreatePage("Invisible now", Red, 6, true);
                _hist = _root.CreatePage("Invisible history", Amber, 6, true);
                _saved = _root.CreatePage("Saved ghosts", Green, 6, true);

                BuildRigPage();
                BuildAlertsPage();
                BuildTuningPage();
                BuildToolsPage();

                // Built is set before Rebuild because Rebuild does nothing while Built is false.
                Built = true;
                // Forced so the lists are filled on the first build even though nothing has
                // changed yet.
                Rebuild(true);
                GhostBusterMod.Log.Msg("BoneMenu page created.");
                DebugLog.Info("BoneMenu page created.");
                return true;
            }
            catch (System.Exception e)
            {
                // A failure leaves Built false, so the next call tries again.
                GhostBusterMod.Log.Warning("BoneMenu not ready yet: " + e.GetType().Name + ": " + e.Message);
                DebugLog.Error("Menu build", e);
                return false;
            }
        }

        private static void BuildRigPage()
        {
            Page p = _root.CreatePage("Rig outline", Blue, 6, true);
            p.CreateBool("Rig outline (stick figure)", Green, Settings.RigEnabled.Value, v =>
            { Settings.RigEnabled.Value = v; Settings.Save(); if (!v) Rigs.RemoveAll(); });
            p.CreateBool("Rig through walls", White, Settings.RigThroughWalls.Value, v =>
            { Settings.RigThroughWalls.Value = v; Settings.Save(); Rigs.ResetMaterial(); });
            p.CreateFunction("How many shown?", White, () =>
                Alerts.Toast("Rig outline", Rigs.Count + " outline(s) shown right now.", NotificationType.Information, 3f));
        }

        private static void BuildAlertsPage()
        {
            Page p = _root.CreatePage("Alerts & beacons", Amber, 6, true);
            p.CreateBool("Pop-up alerts", White, Settings.AlertToast.Value, v => { Settings.AlertToast.Value = v; Settings.Save(); });
            p.CreateBool("Known-ghost join alert", White, Settings.KnownAlert.Value, v => { Settings.KnownAlert.Value = v; Settings.Save(); });
            p.CreateBool("Red name tags (went invisible before)", Red, Settings.RedNameTags.Value, v => { Settings.RedNameTags.Value = v; Settings.Save(); });
            p.CreateBool("Join summary", White, Settings.JoinSummary.Value, v => { Settings.JoinSummary.Value = v; Settings.Save(); });
            p.CreateBool("Beep sound", White, Settings.BeepSound.Value, v => { Settings.BeepSound.Value = v; Settings.Save(); });
            // Steps of 0.1 between 0 and 1.
            p.CreateFloat("Beep volume", White, 0.1f, Settings.BeepVolume.Value, 0f, 1f, v => { Settings.BeepVolume.Value = v; Settings.Save(); });
            p.CreateFunction("Play test beep", White, () => Sounds.Play(false));
            p.CreateBool("Log to file", White, Settings.AlertLog.Value, v => { Settings.AlertLog.Value = v; Settings.Save(); });
            p.CreateBool("World beacons", White, Settings.Beacons.Value, v => { Settings.Beacons.Value = v; Settings.Save(); });
            p.CreateBool("Estimate from owned props", White, Settings.EntityEstimate.Value, v => { Settings.EntityEstimate.Value = v; Settings.Save(); });
            // Steps of 5 s from 0 to 60; the label gives 0 as off.
            p.CreateFloat("Auto radar (s, 0=off)", White, 5f, Settings.RadarSeconds.Value, 0f, 60f, v => { Settings.RadarSeconds.Value = v; Settings.Save(); });
        }

        private static void BuildTuningPage()
        {
            Page p = _root.CreatePage("Detection tuning", Grey, 6, true);
            // Each slider passes step, current value, minimum and maximum in that order. The
            // under-world range is all negative and the sky range all positive, so the two heights
            // cannot cross.
            p.CreateFloat("Pose tolerance (m)", White, 0.25f, Settings.PoseTolerance.Value, 0.25f, 5f, v => { Settings.PoseTolerance.Value = v; Settings.Save(); });
            p.CreateFloat("Pose hold (s)", White, 0.05f, Settings.PoseHoldSeconds.Value, 0f, 2f, v => { Settings.PoseHoldSeconds.Value = v; Settings.Save(); });
            p.CreateBool("Generic out-of-bounds check", White, Settings.UnderworldHeuristic.Value, v => { Settings.UnderworldHeuristic.Value = v; Settings.Save(); });
            p.CreateFloat("Under-world Y", White, 100f, Settings.UnderworldY.Value, -4000f, -300f, v => { Settings.UnderworldY.Value = v; Settings.Save(); });
            p.CreateFloat("Sky Y", White, 100f, Settings.SkyY.Value, 300f, 4000f, v => { Settings.SkyY.Value = v; Settings.Save(); });
            p.CreateFloat("Far-away check (m, 0=off)", White, 100f, Settings.FarMeters.Value, 0f, 4000f, v => { Settings.FarMeters.Value = v; Settings.Save(); });
        }

        /// <summary>
        /// Shared by the invisible-now and history pages. The warning is shown only when allowing;
        /// removing a name-only entry needs no notice.
        /// </summary>
        private static void AllowChanged(string name, string platformId, bool allowed)
        {
            Settings.SetFriend(name, platformId, allowed);
            if (allowed && string.IsNullOrEmpty(platformId))
                Alerts.Toast("Allowed by name only", "No account ID could be read for " + name + ", so anyone using that name will also be allowed.", NotificationType.Warning, 5f);
        }

        private static void BuildToolsPage()
        {
            Page p = _root.CreatePage("Tools", Grey, 6, true);
            p.CreateBool("Auto-save every ghost", Green, Settings.AutoSave.Value, v => { Settings.AutoSave.Value = v; Settings.Save(); });
            p.CreateFunction("Start test ghost", White, () => GhostBusterMod.SpawnTestGhost());
            p.CreateFunction("STOP test ghost", Red, () => GhostBusterMod.StopTestGhost());
            p.CreateBool("Debug log", White, Settings.DebugLogging.Value, v => { Settings.DebugLogging.Value = v; Settings.Save(); });
            p.CreateFunction("Write debug snapshot", Teal, () => GhostBusterMod.WriteSnapshot());
            p.CreateFunction("Where are my files?", White, () => GhostBusterMod.ShowDataFolder());
            p.CreateFunction("Export history to file", Green, Alerts.ExportHistory);
            // Only the history is cleared; GhostBook is untouched.
            p.CreateFunction("Clear history", White, () => { GhostHistory.Clear(); Alerts.Toast("GhostBuster", "History cleared (saved ghosts are kept).", NotificationType.Information, 2.5f); });
            p.CreateFunction("Clear allowed list", White, () => { Settings.ClearFriends(); Alerts.Toast("GhostBuster", "Allowed list cleared.", NotificationType.Information, 2f); });
            p.CreateFunction("Remove all beacons", White, Beacons.HideAll);
        }

        private static void ShowStatus()
        {
            string text;
            // Player counts are shown only inside a Fusion lobby, while the history and saved
            // totals are always appended.
            if (!GhostState.FusionPresent) text = "LabFusion not found. ";
            else if (!GhostState.InServer) text = "Not in a Fusion lobby. ";
            else text = GhostState.Scanned + " players scanned, " + GhostState.HiddenCount() + " invisible now. ";
            text += GhostHistory.Count + " in history, " + GhostBook.Count + " saved.";
            Alerts.Toast("GhostBuster", text, NotificationType.Information, 4f);
        }

        private static readonly Color Teal = new Color(0.25f, 0.9f, 0.85f, 1f);
        private static readonly Color Green = new Color(0.35f, 1f, 0.55f, 1f);
        private static readonly Color Red = new Color(1f, 0.35f, 0.35f, 1f);
        private static readonly Color Amber = new Color(1f, 0.75f, 0.2f, 1f);
        private static readonly Color Grey = new Color(0.7f, 0.7f, 0.7f, 1f);
        private static readonly Color Blue = new Color(0.45f, 0.7f, 1f, 1f);
        private static readonly Color White = Color.white;

        /// <summary>
        /// Both caps limit how many pages a rebuild creates. MaxHistoryShown is also applied in
        /// Signature, so changes past the shown entries do not trigger a rebuild.
        /// </summary>
        private const int MaxHistoryShown = 60;
        private const int MaxSavedShown = 80;

        /// <summary>
        /// Concatenates every value the three lists display, with '#' between the lists. Durations
        /// enter as whole minutes, so a running timer changes the signature only once a minute. A
        /// ghost hidden for 59 s gives 0 and at 61 s gives 1, forcing one rebuild that turns
        /// "&lt;1m" into "1m". History entries that are not invisible use -1, because their shown
        /// total no longer changes.
        /// </summary>
        private static string Signature()
        {
            float now = Time.realtimeSinceStartup;
            StringBuilder sb = new StringBuilder();
            foreach (GhostRecord r in GhostState.HiddenList())
                sb.Append(r.Id).Append('|').Append(r.GhostId).Append('|').Append(r.Name).Append('|')
                  .Append(r.Friend).Append('|').Append(r.Known).Append('|')
                  .Append((int)((now - r.HiddenSince) / 60f)).Append(';');
            sb.Append('#');
            int shown = 0;
            foreach (HistoryEntry e in GhostHistory.List())
            {
                // The post-increment counts before the check, so exactly the first MaxHistoryShown
                // entries are included, matching BuildHistory.
                if (shown++ >= MaxHistoryShown) break;
                sb.Append(e.Key).Append('|').Append((int)e.State).Append('|').Append(e.Name).Append('|')
                  .Append(e.Times).Append('|').Append(GhostBook.Has(e.PlatformId)).Append('|')
                  .Append(Settings.IsFriend(e.Name, e.PlatformId)).Append('|')
                  .Append(e.State == HistoryState.Invisible ? (int)(GhostHistory.SecondsInvisible(e) / 60f) : -1).Append(';');
            }
            sb.Append('#');
            foreach (SavedGhost g in GhostBook.All()) sb.Append(g.PlatformId).Append('|').Append(g.CurrentName).Append(';');
            return sb.ToString();
        }

        /// <summary>
        /// Walks up from the current page through at most 8 parents and returns true if any of them
        /// is one of the list pages. Any exception from the menu API is swallowed and treated as
        /// not inside.
        /// </summary>
        private static bool UserIsInsideLists()
        {
            try
            {
                Page p = Menu.CurrentPage;
                for (int i = 0; p != null && i < 8; i++, p = p.Parent)
                    if (p == _now || p == _hist || p == _saved) return true;
            }
            catch (System.Exception) { }
            return false;
        }

        internal static void Rebuild(bool force)
        {
            // Ignored until TryBuild has succeeded.
            if (!Built || _now == null) return;
            // Returning here leaves Dirty set, so Tick keeps retrying every second until the user
            // leaves the lists.
            if (!force && UserIsInsideLists()) return;
            string sig = Signature();
            // Content is unchanged, so only Dirty is cleared, which stops Tick from asking again.
            if (!force && sig == _sig) { GhostState.Dirty = false; return; }
            // The signature and time are stored before building, so a build that throws is not
            // retried until the content changes again or a forced refresh runs.
            _sig = sig;
            _lastRebuild = Time.realtimeSinceStartup;
            GhostState.Dirty = false;
            try
            {
                BuildNow();
                BuildHistory();
                BuildSaved();
            }
            catch (System.Exception e)
            {
                GhostBusterMod.Log.Warning("Menu rebuild failed: " + e.GetType().Name + ": " + e.Message);
                DebugLog.Error("Menu rebuild", e);
            }
        }

        private static void BuildNow()
        {
            // The page is emptied and rebuilt from scratch. The "Refresh list" entry forces a
            // rebuild that skips both the inside-lists check and the signature check.
            _now.RemoveAll();
            _now.CreateFunction("Refresh list", Teal, () => Rebuild(true));
            int shown = 0;
            foreach (GhostRecord r in GhostState.HiddenList())
            {
                // Copied to locals so the button actions use the values from when the page was
                // built.
                byte id = r.Id;
                string name = r.Name;
                string plat = r.PlatformId;
                // A null platform ID is never looked up, so such a player always gets the Save
                // button.
                bool saved = plat != null && GhostBook.Has(plat);
                float dur = Time.realtimeSinceStartup - r.HiddenSince;
                string label = r.GhostId + " " + name + " - " + GhostHistory.Duration(dur) +
                    (saved ? " [saved]" : "") + (r.Friend ? " (allowed)" : "");
                // Allowed ghosts are still listed, but in grey instead of red.
                Page pg = _now.CreatePage(label, r.Friend ? Grey : Red, 6, true);
                pg.CreateFunction("Info", White, () => Alerts.Info(id));
                pg.CreateFunction("Go to marker", Amber, () => GhostBusterMod.GoToMarker(id));
                if (saved) pg.CreateFunction("Forget this ghost", Red, () => Alerts.ForgetGhost(plat, name));
                else pg.CreateFunction("Save this ghost", Green, () => Alerts.SaveGhost(plat, name));
                pg.CreateBool("Allow (never alert)", Green, r.Friend, v => AllowChanged(name, plat, v));
                shown++;
            }
            // A do-nothing entry so the page is never empty.
            if (shown == 0)
                _now.CreateFunction("Nobody is invisible right now", Grey, () => { });
        }

        private static void BuildHistory()
        {
            _hist.RemoveAll();
            _hist.CreateFunction("Refresh list", Teal, () => Rebuild(true));
            int shown = 0;
            foreach (HistoryEntry e in GhostHistory.List())
            {
                if (shown >= MaxHistoryShown) break;
                string key = e.Key;
                string name = e.Name;
                string plat = e.PlatformId;
                bool saved = plat != null && GhostBook.Has(plat);
                float secs = GhostHistory.SecondsInvisible(e);
                // Invisible entries show the running time; others show the vanish count and total
                // time, e.g. "left (3x, 1h 2m)".
                string state = e.State == HistoryState.Invisible
                    ? "INVISIBLE " + GhostHistory.Duration(secs)
                    : (e.State == HistoryState.Visible ? "visible" : "left") + " (" + e.Times + "x, " + GhostHistory.Duration(secs) + ")";
                Color c = e.State == HistoryState.Invisible ? Red : (e.State == HistoryState.Visible ? Amber : Grey);
                Page pg = _hist.CreatePage(e.GhostId + " " + name + " - " + state, c, 6, true);
                // The lookup is by key when clicked, so Info reflects the entry as it is at that
                // moment.
                pg.CreateFunction("Info", White, () => Alerts.InfoHistory(key));
                if (saved) pg.CreateFunction("Forget this ghost", Red, () => Alerts.ForgetGhost(plat, name));
                else pg.CreateFunction("Save this ghost", Green, () => Alerts.SaveGhost(plat, name));
                // Unlike BuildNow, the allowed state is read from Settings here, because history
                // entries carry no Friend flag.
                pg.CreateBool("Allow (never alert)", Green, Settings.IsFriend(name, plat), v => AllowChanged(name, plat, v));
                shown++;
            }
            if (shown == 0)
                _hist.CreateFunction("Nobody has been invisible yet", Grey, () => { });
        }

        private static void BuildSaved()
        {
            _saved.RemoveAll();
            _saved.CreateFunction("Refresh list", Teal, () => Rebuild(true));
            int shown = 0;
            foreach (SavedGhost g in GhostBook.All())
            {
                if (shown >= MaxSavedShown) break;
                string plat = g.PlatformId;
                string name = g.CurrentName;
                // Saved ghosts offer only Info and Forget; saving again is not offered.
                Page pg = _saved.CreatePage(g.Id + " " + name, Green, 6, true);
                pg.CreateFunction("Info (names + platform ID)", White, () => Alerts.InfoSaved(plat));
                pg.CreateFunction("Forget this ghost", Red, () => Alerts.ForgetGhost(plat, name));
                shown++;
            }
            if (shown == 0)
                _saved.CreateFunction("No saved ghosts yet", Grey, () => { });
        }

        // Runs on the game thread. The signature check means nothing is rebuilt
        // while the list is unchanged.
        internal static void Tick(float now)
        {
            // Skips when not built or not dirty, and waits until more than one second has passed
            // since the last rebuild, so bursts of changes collapse into one rebuild.
            if (Built && GhostState.Dirty && now - _lastRebuild > 1f) Rebuild(false);
        }
    }
}
