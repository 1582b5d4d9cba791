/*
 * Builds and maintains the mod's BoneMenu page. TryBuild creates the root page once, with its
 * settings toggles, action buttons and sub-pages, and leaves Built false on failure so that a
 * later call starts over. The three list pages (_now, _hist, _saved) are emptied and refilled by
 * Rebuild. Tick calls Rebuild at most about once per second while GhostState.Dirty is set. Unless
 * forced, Rebuild does nothing while the user is browsing those lists or when Signature is
 * unchanged. Each settings toggle writes its value and saves straight away.
 */
using System;
using System.Text;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using UnityEngine;

namespace GhostBuster;

/// <summary>The BoneMenu page (Main Menu > GhostBuster).</summary>
internal static class GhostMenu
{
    // Colour conventions, used both for buttons and their sub-pages:
    //   red   = something you (currently) see as invisible
    //   amber = was invisible earlier, visible now
    //   green = saved, or a positive action
    //   grey  = has left, allowed, or otherwise inactive
    private static readonly Color Teal = new(0.25f, 0.9f, 0.85f, 1f);
    private static readonly Color Green = new(0.35f, 1f, 0.55f, 1f);
    private static readonly Color Red = new(1f, 0.35f, 0.35f, 1f);
    private static readonly Color Amber = new(1f, 0.75f, 0.2f, 1f);
    private static readonly Color Grey = new(0.7f, 0.7f, 0.7f, 1f);
    private static readonly Color Blue = new(0.45f, 0.7f, 1f, 1f);
    private static readonly Color White = Color.white;

    /// <summary>
    /// Caps how many entries the history and saved pages list. The invisible-now page has no cap.
    /// </summary>
    private const int MaxHistoryShown = 60;
    private const int MaxSavedShown = 80;

    /// <summary>
    /// Kept so that Rebuild can empty and refill these pages; they stay null until TryBuild gets
    /// that far.
    /// </summary>
    private static Page _root;
    private static Page _now;
    private static Page _hist;
    private static Page _saved;

    internal static bool Built;
    /// <summary>
    /// The last signature that was built, which Rebuild compares against to skip unchanged content.
    /// </summary>
    private static string _sig = "";
    /// <summary>
    /// Time of the last rebuild, which Tick uses for throttling.
    /// </summary>
    private static float _lastRebuild;

    internal static bool TryBuild()
    {
        // Repeat calls after success do nothing.
        if (Built) return true;
        try
        {
            _root = Page.Root.CreatePage("GhostBuster", Teal, 6, true);
            // Each toggle is created with the current setting, then writes the new value and saves
            // it immediately.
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

            // Built must be true before Rebuild, because Rebuild returns at once when it is not.
            Built = true;
            Rebuild(force: true);
            GhostBusterMod.Log.Msg("BoneMenu page created.");
            DebugLog.Info("BoneMenu page created.");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception during building, including BoneMenu not being available, is only
            // logged; the method returns false.
            GhostBusterMod.Log.Warning("BoneMenu not ready yet: " + ex.GetType().Name + ": " + ex.Message);
            DebugLog.Error("Menu build", ex);
            return false;
        }
    }

    private static void BuildRigPage()
    {
        Page rig = _root.CreatePage("Rig outline", Blue, 6, true);
        // Switching the outline off also removes any outlines already drawn.
        rig.CreateBool("Rig outline (stick figure)", Green, Settings.RigEnabled.Value, v => { Settings.RigEnabled.Value = v; Settings.Save(); if (!v) Rigs.RemoveAll(); });
        rig.CreateBool("Rig through walls", White, Settings.RigThroughWalls.Value, v => { Settings.RigThroughWalls.Value = v; Settings.Save(); Rigs.ResetMaterial(); });
        rig.CreateFunction("How many shown?", White, () => Alerts.Toast("Rig outline", Rigs.Count + " outline(s) shown right now.", NotificationType.Information, 3f));
    }

    private static void BuildAlertsPage()
    {
        Page alerts = _root.CreatePage("Alerts & beacons", Amber, 6, true);
        alerts.CreateBool("Pop-up alerts", White, Settings.AlertToast.Value, v => { Settings.AlertToast.Value = v; Settings.Save(); });
        alerts.CreateBool("Known-ghost join alert", White, Settings.KnownAlert.Value, v => { Settings.KnownAlert.Value = v; Settings.Save(); });
        alerts.CreateBool("Red name tags (went invisible before)", Red, Settings.RedNameTags.Value, v => { Settings.RedNameTags.Value = v; Settings.Save(); });
        alerts.CreateBool("Join summary", White, Settings.JoinSummary.Value, v => { Settings.JoinSummary.Value = v; Settings.Save(); });
        alerts.CreateBool("Beep sound", White, Settings.BeepSound.Value, v => { Settings.BeepSound.Value = v; Settings.Save(); });
        // BoneLib float element: step 0.1, current value, then a range of 0 to 1.
        alerts.CreateFloat("Beep volume", White, 0.1f, Settings.BeepVolume.Value, 0f, 1f, v => { Settings.BeepVolume.Value = v; Settings.Save(); });
        alerts.CreateFunction("Play test beep", White, () => Sounds.Play(known: false));
        alerts.CreateBool("Log to file", White, Settings.AlertLog.Value, v => { Settings.AlertLog.Value = v; Settings.Save(); });
        alerts.CreateBool("World beacons", White, Settings.Beacons.Value, v => { Settings.Beacons.Value = v; Settings.Save(); });
        alerts.CreateBool("Estimate from owned props", White, Settings.EntityEstimate.Value, v => { Settings.EntityEstimate.Value = v; Settings.Save(); });
        // Steps of 5 s between 0 and 60; per the label, 0 turns the automatic radar off.
        alerts.CreateFloat("Auto radar (s, 0=off)", White, 5f, Settings.RadarSeconds.Value, 0f, 60f, v => { Settings.RadarSeconds.Value = v; Settings.Save(); });
    }

    private static void BuildTuningPage()
    {
        Page tuning = _root.CreatePage("Detection tuning", Grey, 6, true);
        tuning.CreateFloat("Pose tolerance (m)", White, 0.25f, Settings.PoseTolerance.Value, 0.25f, 5f, v => { Settings.PoseTolerance.Value = v; Settings.Save(); });
        tuning.CreateFloat("Pose hold (s)", White, 0.05f, Settings.PoseHoldSeconds.Value, 0f, 2f, v => { Settings.PoseHoldSeconds.Value = v; Settings.Save(); });
        tuning.CreateBool("Generic under-world check", White, Settings.UnderworldHeuristic.Value, v => { Settings.UnderworldHeuristic.Value = v; Settings.Save(); });
        // Moves in steps of 100 within -4000 to -300.
        tuning.CreateFloat("Under-world Y", White, 100f, Settings.UnderworldY.Value, -4000f, -300f, v => { Settings.UnderworldY.Value = v; Settings.Save(); });
    }

    private static void BuildToolsPage()
    {
        Page tools = _root.CreatePage("Tools", Grey, 6, true);
        tools.CreateBool("Auto-save every ghost", Green, Settings.AutoSave.Value, v => { Settings.AutoSave.Value = v; Settings.Save(); });
        tools.CreateFunction("Start test ghost", White, () => GhostBusterMod.SpawnTestGhost());
        tools.CreateFunction("STOP test ghost", Red, () => GhostBusterMod.StopTestGhost());
        tools.CreateBool("Debug log", White, Settings.DebugLogging.Value, v => { Settings.DebugLogging.Value = v; Settings.Save(); });
        tools.CreateFunction("Write debug snapshot", Teal, () => GhostBusterMod.WriteSnapshot());
        tools.CreateFunction("Where are my files?", White, () => GhostBusterMod.ShowDataFolder());
        tools.CreateFunction("Export history to file", Green, Alerts.ExportHistory);
        // Clears only GhostHistory; the GhostBook of saved ghosts is untouched.
        tools.CreateFunction("Clear history", White, () => { GhostHistory.Clear(); Alerts.Toast("GhostBuster", "History cleared (saved ghosts are kept).", NotificationType.Information, 2.5f); });
        tools.CreateFunction("Clear allowed list", White, () => { Settings.ClearFriends(); Alerts.Toast("GhostBuster", "Allowed list cleared.", NotificationType.Information, 2f); });
        tools.CreateFunction("Remove all beacons", White, Beacons.HideAll);
    }

    private static void ShowStatus()
    {
        string status;
        // The history and saved counts are appended whatever the lobby state is.
        if (!GhostState.FusionPresent) status = "LabFusion not found.";
        else if (!GhostState.InServer) status = "Not in a Fusion lobby.";
        else status = GhostState.Scanned + " players scanned, " + GhostState.HiddenCount() + " invisible now. ";
        status += GhostHistory.Count + " in history, " + GhostBook.Count + " saved.";
        Alerts.Toast("GhostBuster", status, NotificationType.Information, 4f);
    }

    /// <summary>
    /// A cheap string that changes whenever the page contents would change.
    /// Used so the scan loop does not rebuild (and free/recreate) the menu when nothing changed.
    /// </summary>
    private static string Signature()
    {
        float now = Time.realtimeSinceStartup;
        StringBuilder sb = new();
        // Three sections separated by '#': hidden players, shown history entries and saved ghosts.
        foreach (GhostRecord r in GhostState.HiddenList())
            sb.Append(r.Id).Append('|').Append(r.GhostId).Append('|').Append(r.Name).Append('|')
                .Append(r.Friend).Append('|').Append(r.Known).Append('|')
                .Append((int)((now - r.HiddenSince) / 60f)).Append(';'); // minute changes are enough to show
        sb.Append('#');
        int shown = 0;
        foreach (HistoryEntry e in GhostHistory.List())
        {
            // The post-increment lets exactly the first 60 entries through, matching what
            // BuildHistory shows.
            if (shown++ >= MaxHistoryShown) break;
            sb.Append(e.Key).Append('|').Append((int)e.State).Append('|').Append(e.Name).Append('|')
              .Append(e.Times).Append('|').Append(GhostBook.Has(e.PlatformId)).Append('|')
              .Append(Settings.IsFriend(e.Name)).Append('|')
              .Append(e.State == HistoryState.Invisible ? (int)(GhostHistory.SecondsInvisible(e) / 60f) : -1).Append(';');
        }
        sb.Append('#');
        foreach (SavedGhost s in GhostBook.All())
            sb.Append(s.PlatformId).Append('|').Append(s.CurrentName).Append(';');
        return sb.ToString();
    }

    /// <summary>True if the player is currently inside one of our list pages.</summary>
    private static bool UserIsInsideLists()
    {
        try
        {
            // Walks up to 8 parent pages from the current one. Any exception is treated as not
            // inside.
            Page p = Menu.CurrentPage;
            for (int i = 0; p != null && i < 8; i++, p = p.Parent)
                if (p == _now || p == _hist || p == _saved) return true;
        }
        catch (Exception) { /* ignore */ }
        return false;
    }

    /// <summary>
    /// Rebuild the lists. Unless forced, nothing happens while the user is browsing them
    /// or when the list did not change.
    /// </summary>
    internal static void Rebuild(bool force)
    {
        if (!Built || _now == null) return;
        // Avoids removing pages from under the user while they browse them.
        if (!force && UserIsInsideLists()) return;
        string sig = Signature();
        // An unchanged signature still clears Dirty, so Tick stops asking until something new
        // happens.
        if (!force && sig == _sig) { GhostState.Dirty = false; return; }
        // Recorded before building, so a rebuild that throws is not retried until the content
        // changes again.
        _sig = sig;
        _lastRebuild = Time.realtimeSinceStartup;
        GhostState.Dirty = false;

        try
        {
            BuildNow();
            BuildHistory();
            BuildSaved();
        }
        catch (Exception ex)
        {
            GhostBusterMod.Log.Warning("Menu rebuild failed: " + ex.GetType().Name + ": " + ex.Message);
            DebugLog.Error("Menu rebuild", ex);
        }
    }

    private static void BuildNow()
    {
        // All elements are dropped and recreated, including the refresh button.
        _now.RemoveAll();
        _now.CreateFunction("Refresh list", Teal, () => Rebuild(force: true));
        int shown = 0;
        foreach (GhostRecord r in GhostState.HiddenList())
        {
            // The values are copied into locals so the button callbacks use the values from when
            // the page was built.
            byte id = r.Id;
            string name = r.Name;
            string plat = r.PlatformId;
            bool saved = plat != null && GhostBook.Has(plat);
            // For example, GhostId "G3", name Bob and 130 s hidden give "G3 Bob - 2m [saved]".
            string label = r.GhostId + " " + name
                           + " - " + GhostHistory.Duration(Time.realtimeSinceStartup - r.HiddenSince)
                           + (saved ? " [saved]" : "") + (r.Friend ? " (allowed)" : "");
            Page p = _now.CreatePage(label, r.Friend ? Grey : Red, 6, true);
            p.CreateFunction("Info", White, () => Alerts.Info(id));
            p.CreateFunction("Go to marker", Amber, () => GhostBusterMod.GoToMarker(id));
            // The save/forget choice is fixed when the page is built and only flips after the next
            // rebuild.
            if (saved) p.CreateFunction("Forget this ghost", Red, () => Alerts.ForgetGhost(plat, name));
            else p.CreateFunction("Save this ghost", Green, () => Alerts.SaveGhost(plat, name));
            // The allowed list is keyed by player name, not by platform ID.
            p.CreateBool("Allow (never alert)", Green, r.Friend, v => Settings.SetFriend(name, v));
            shown++;
        }
        // A no-op placeholder so the page is never empty apart from the refresh button.
        if (shown == 0) _now.CreateFunction("Nobody is invisible right now", Grey, () => { });
    }

    private static void BuildHistory()
    {
        _hist.RemoveAll();
        _hist.CreateFunction("Refresh list", Teal, () => Rebuild(force: true));
        int shown = 0;
        foreach (HistoryEntry e in GhostHistory.List())
        {
            if (shown >= MaxHistoryShown) break;
            string key = e.Key;
            string name = e.Name;
            string plat = e.PlatformId;
            bool saved = plat != null && GhostBook.Has(plat);
            float sec = GhostHistory.SecondsInvisible(e);
            // Invisible entries show only their running time, such as "INVISIBLE 5m". Others show
            // state, count and total time, such as "visible (2x, 3m)".
            string state = e.State == HistoryState.Invisible ? "INVISIBLE " + GhostHistory.Duration(sec)
                         : (e.State == HistoryState.Visible ? "visible" : "left")
                           + " (" + e.Times + "x, " + GhostHistory.Duration(sec) + ")";
            // Red for invisible, amber for visible again, grey for left.
            Color c = e.State == HistoryState.Invisible ? Red : (e.State == HistoryState.Visible ? Amber : Grey);
            Page p = _hist.CreatePage(e.GhostId + " " + name + " - " + state, c, 6, true);
            p.CreateFunction("Info", White, () => Alerts.InfoHistory(key));
            if (saved) p.CreateFunction("Forget this ghost", Red, () => Alerts.ForgetGhost(plat, name));
            else p.CreateFunction("Save this ghost", Green, () => Alerts.SaveGhost(plat, name));
            // The toggle's starting value is read from the allowed list by name at build time.
            p.CreateBool("Allow (never alert)", Green, Settings.IsFriend(name), v => Settings.SetFriend(name, v));
            shown++;
        }
        if (shown == 0) _hist.CreateFunction("Nobody has been invisible yet", Grey, () => { });
    }

    private static void BuildSaved()
    {
        _saved.RemoveAll();
        _saved.CreateFunction("Refresh list", Teal, () => Rebuild(force: true));
        int shown = 0;
        foreach (SavedGhost s in GhostBook.All())
        {
            // Stops after MaxSavedShown entries.
            if (shown >= MaxSavedShown) break;
            string plat = s.PlatformId;
            string name = s.CurrentName;
            Page p = _saved.CreatePage(s.Id + " " + name, Green, 6, true);
            p.CreateFunction("Info (names + platform ID)", White, () => Alerts.InfoSaved(plat));
            p.CreateFunction("Forget this ghost", Red, () => Alerts.ForgetGhost(plat, name));
            shown++;
        }
        if (shown == 0) _saved.CreateFunction("No saved ghosts yet", Grey, () => { });
    }

    /// <summary>Called from the mod's main loop; rebuilds the menu at most about once per second.</summary>
    internal static void Tick(float now)
    {
        if (!Built || !GhostState.Dirty) return;
        // A 1 s throttle: with the last rebuild at 10.0, a tick at 10.8 waits and one at 11.2
        // rebuilds. If Rebuild then skips because the lists are open, Dirty stays set and later
        // ticks try again.
        if (now - _lastRebuild <= 1f) return;
        Rebuild(force: false);
    }
}
