/*
 * Runs each job as a player would, through the host: lobby, join, tag and pose commands build the
 * situation, menu commands drive the mod, and the printed notifications, sounds, world dumps and
 * the files in the data folder are checked. The shared scripts open a lobby with Bob on account
 * 222, make him hide with a v1:1 tag, and walk the menu to his page by the id GB-9B8715 the mod
 * gives him. Calling Play again on the same HostRun starts a new process in the same folder, so
 * saved files and preferences carry over as after a game restart.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GhostBuster.Tests;

/// <summary>One test a job of ../shared/JOBS.md, each through the host as a person drives it.</summary>
public class JobTests
{
    private static readonly string[] Lobby = { "lobby open", "join 4 Bob 222", "wait 1" };
    private static readonly string[] BobHides = { "lobby open", "join 4 Bob 222", "wait 1", "tag 4 v1:1", "wait 1" };
    private static readonly string[] BobsPage = { "open GhostBuster", "open Invisible now", "open GB-9B8715" };

    /// <summary>
    /// Joins several command arrays end to end into one script.
    /// </summary>
    private static string[] With(params string[][] parts) => parts.SelectMany(p => p).ToArray();

    [Fact]
    public void Load_creates_data_folder_menu_page_and_preferences()
    {
        using var h = new HostRun();
        var o = h.Play("menu", "wait 1");
        Assert.Contains("[GhostBuster] GhostBuster loaded.", o);
        Assert.Contains("[menu] 1. > GhostBuster", o);
        Assert.True(File.Exists(Path.Combine(h.Data, "README.txt")));
        var log = h.File("debug.log");
        Assert.Contains("==== GhostBuster 1.4.0 started", log);
        Assert.Contains("LabFusion found. Self-check:", log);
        Assert.Contains("NetworkPlayer._nametag: found", log);
        Assert.Contains("[GhostBuster]\nEnabled = true", File.ReadAllText(h.Prefs));
    }

    [Fact]
    public void Detect_parked_pose_alerts_then_reappears()
    {
        using var h = new HostRun();
        // Bob sits on the parked spot for one second, longer than the hold, then moves away, so he
        // is both reported and released in one session.
        var o = h.Play(With(Lobby, new[] { "pelvis 4 0 -4096 0", "wait 1", "pelvis 4 2 1 2", "wait 2" }));
        Assert.Contains("[GhostBuster] [Warning] GB-9B8715 Bob went invisible [pose-spoof; likely WristHub or GhostMode] platform=222", o);
        // 0.50 is the beep volume with no setting changed.
        Assert.Contains("[sound] GhostBuster_beep (0.18 s) at volume 0.50", o);
        Assert.Contains("[notification Warning] Ghost detected: Bob [GB-9B8715] went invisible (pose-spoof)", o);
        Assert.Contains("[notification Information] Ghost gone: Bob is visible again", o);
        var log = h.File("detections.log");
        Assert.Contains("GB-9B8715 Bob went invisible", log);
        Assert.Contains("GB-9B8715 Bob is visible again", log);
    }

    [Fact]
    public void Saved_ghost_is_written_announced_when_it_joins_renamed_and_forgotten()
    {
        using var h = new HostRun();
        var o = h.Play(With(BobHides, BobsPage, new[] { "press Save this ghost" }));
        Assert.Contains("[notification Success] Ghost saved: Bob saved as GB-9B8715.", o);
        Assert.Contains("GB-9B8715\t222\t", h.File("saved_ghosts.tsv"));

        // Robert joins on Bob's saved account 222, so the saved record is matched by account
        // despite the new name.
        o = h.Play("lobby open", "join 9 Robert 222", "wait 1",
            "open GhostBuster", "open Saved ghosts", "open GB-9B8715", "press Forget this ghost");
        Assert.Contains("[notification Warning] Known ghost joined: GB-9B8715 is now 'Robert' (was: Bob)", o);
        Assert.Contains("[sound] GhostBuster_beep2", o);
        Assert.Contains("[notification Information] Ghost removed: Robert removed from the saved list.", o);
        Assert.DoesNotContain("\t222\t", h.File("saved_ghosts.tsv"));
    }

    [Fact]
    public void Allowed_players_are_logged_but_not_alerted_and_kept_in_preferences()
    {
        using var h = new HostRun();
        // Bob is allowed by account and Eve, who has no account id, only by name; both tags are
        // then cleared and set again so that the later detections happen while they are already
        // allowed.
        var o = h.Play("lobby open", "join 4 Bob 222", "join 5 Eve", "wait 1", "tag 4 v1:1", "tag 5 v1:1", "wait 1",
            "open GhostBuster", "open Invisible now", "open GB-9B8715", "flip Allow", "back", "open GB-T1-5", "flip Allow",
            "tag 4", "tag 5", "wait 2", "tag 4 v1:1", "tag 5 v1:1", "wait 5", "world");
        Assert.Contains("[notification Warning] Allowed by name only: No account ID could be read for Eve", o);
        Assert.Contains("Friends = \"Eve,id:222=Bob\"", File.ReadAllText(h.Prefs));
        // Everything after the tags come back must be free of alerts, sounds, beacons and rig
        // outlines.
        var later = HostRun.After(o, "tag 5 v1:1");
        Assert.DoesNotContain("[Warning]", later);
        Assert.DoesNotContain("Ghost detected", later);
        Assert.DoesNotContain("[sound]", later);
        Assert.DoesNotContain("GhostBuster_Beacon", later);
        Assert.DoesNotContain("GhostBuster_Rig", later);
        var log = h.File("detections.log").Split('\n');
        Assert.EndsWith("(allowed)", log.Last(l => l.Contains("Bob went invisible")));
        Assert.EndsWith("(allowed)", log.Last(l => l.Contains("Eve went invisible")));

        // A new session, so the allowed list is read back from the preferences before it is
        // cleared.
        h.Play("open GhostBuster", "open Tools", "press Clear allowed list");
        Assert.Contains("Friends = \"\"", File.ReadAllText(h.Prefs));
    }

    [Fact]
    public void Impersonation_of_allowed_player_and_saved_ghost_is_reported_once_per_name()
    {
        using var h = new HostRun();
        Directory.CreateDirectory(Path.GetDirectoryName(h.Prefs)!);
        File.WriteAllText(h.Prefs, "[GhostBuster]\nFriends = \"id:222=Bob\"\n");
        File.WriteAllText(Path.Combine(h.Data, "saved_ghosts.tsv"), "GB-000333\t333\t2026-01-01T00:00:00\t2026-01-01T00:00:00\tMallory\n");
        // Mallory on 333 is the saved ghost itself; the rename to Carl and back to Bob checks that
        // the same name is not reported a second time.
        var o = h.Play("lobby open", "join 5 Bob 999", "join 6 Mallory 444", "join 7 Mallory 333", "wait 1",
            "rename 5 Carl", "wait 1", "rename 5 Bob", "wait 1");
        // Lines with Single means each impersonation toast appears exactly once in the whole
        // session.
        Assert.Single(h.Lines(o, "[notification Warning] Impersonation: Bob uses the name of your allowed player 'Bob' but is on another account."));
        Assert.Single(h.Lines(o, "[notification Warning] Impersonation: Mallory uses the name of saved ghost GB-000333"));
        Assert.Contains("Mallory uses the name of saved ghost GB-000333 on another account platform=444", h.File("detections.log"));
    }

    [Fact]
    public void Bodyless_player_is_reported_after_30_seconds_once()
    {
        using var h = new HostRun();
        // Player 7 never has a body and Bob loses his rig after joining; 29 s is too early, 31 s
        // is past the 30 s limit, and the extra 60 s checks that no second report comes.
        var o = h.Play("lobby open", "nobody 7 777", "join 4 Bob 222", "unrig 4", "wait 29", "menu", "wait 2", "menu", "wait 60");
        Assert.DoesNotContain("no body", HostRun.After(o, "lobby open").Split("> menu")[0]);
        Assert.Single(h.Lines(o, "[notification Warning] Player with no body: Player id 7 platform=777 has been in the lobby with no body for over 30 s"));
        Assert.Single(h.Lines(o, "[notification Warning] Player with no body: Player id 4 platform=222 has been in the lobby with no body for over 30 s"));
        Assert.Contains("Player id 7 platform=777 has been in the lobby with no body", h.File("detections.log"));
    }

    [Fact]
    public void Join_summary_comes_six_seconds_after_joining()
    {
        using var h = new HostRun();
        // Five seconds is too early for the summary; seven is past the six-second mark.
        var o = h.Play("lobby open", "join 3 Alice 111", "join 4 Bob 222", "tag 4 v1:1", "wait 5", "menu", "wait 2");
        Assert.DoesNotContain("Lobby:", o.Split("> menu")[0]);
        // Bob's tag makes him count as invisible, Alice is the second of the two other players.
        Assert.Contains("[notification Warning] Lobby: 2 other players here, 1 invisible now", o);
    }

    [Fact]
    public void History_follows_renames_and_leaving_and_exports()
    {
        using var h = new HostRun();
        // Clearing Bob's tag makes him visible again, then he is renamed and leaves, so his
        // history entry keeps both names and the left state.
        var o = h.Play(With(BobHides, new[] { "tag 4", "wait 2", "rename 4 Bobby", "wait 1", "leave 4", "wait 1",
            "open GhostBuster", "open Invisible history", "open GB-9B8715", "press Info", "back", "back",
            "open Tools", "press Export history", "press Clear history", "back", "open Invisible history" }));
        Assert.Contains("[menu] 2. > GB-9B8715 Bobby - left (1x, <1m)", o);
        Assert.Contains("[notification Information] Bobby: GB-9B8715 | Left | invisible 1x, <1m in total | WristHub | names: Bob, Bobby", o);
        // Single means exactly one history export file was written.
        var export = Directory.GetFiles(h.Data, "history_*.txt").Single();
        Assert.Contains("GB-9B8715 | Left | names: Bob, Bobby | platform ID: 222 | invisible 1x", File.ReadAllText(export));
        Assert.Contains("[menu] 2. [Nobody has been invisible yet]", HostRun.After(o, "press Clear history"));
    }

    [Fact]
    public void Info_shows_id_method_duration_position_props_mic_platform_and_saved()
    {
        using var h = new HostRun();
        // Prop 1 is owned by player 4 and placed at (10, 1, 10), which the info line then reports
        // as his estimated position and one owned prop.
        var o = h.Play(With(Lobby, new[] { "tag 4 v2:3:x", "prop 1 4 10 1 10", "wait 1" }, BobsPage,
            new[] { "press Save this ghost", "press Info", "back", "back", "open Saved ghosts", "open GB-9B8715", "press Info" }));
        Assert.Contains("[notification Information] Bob: GB-9B8715 | WristHub-tag | invisible for <1m | estimated at 10, 1, 10 | 1 owned props | mic on | platform ID: 222 | SAVED", o);
        Assert.Contains("[notification Information] Bob: GB-9B8715 | names: Bob | platform ID: 222 | saved ", o);
    }

    [Fact]
    public void Where_they_are_estimate_from_moving_props_beacons_and_teleport()
    {
        using var h = new HostRun();
        // Only prop 1 moves, from x 10 to 11, and the estimate follows it to (11, 1, 10); the last
        // seen spot stays at (2, 1, 2).
        var o = h.Play(With(BobHides, new[] { "prop 1 4 10 1 10", "prop 2 4 40 1 40", "prop 3 4 41 1 40", "wait 1", "prop 1 4 11 1 10", "wait 0.4", "world" },
            BobsPage, new[] { "press Go to marker" }));
        var world = HostRun.After(o, "world");
        Assert.Contains("GhostBuster_Beacon at (2.00, 1.00, 2.00)", world);        // last seen (leaked: red)
        // Each pillar stands over its beacon: its centre is 15 above the beacon's y of 1, and its
        // colour tells the last-seen spot (red when leaked) from the estimate (cyan).
        Assert.Contains("Pillar at (2.00, 16.00, 2.00) scale (0.06, 15.00, 0.06) rgba(1.00, 0.20, 0.20, 1.00)", world);
        Assert.Contains("GhostBuster_Beacon at (11.00, 1.00, 10.00)", world);      // estimate from the moving prop
        Assert.Contains("Pillar at (11.00, 16.00, 10.00) scale (0.06, 15.00, 0.06) rgba(0.20, 0.90, 1.00, 1.00)", world);
        // The teleport lands half a metre above the marker's y of 1.
        Assert.Contains("[teleport] local player to (11.00, 1.50, 10.00)", o);

        // An ordinary last-seen spot (amber) that later leaks turns red.
        o = h.Play(With(Lobby, new[] { "pelvis 4 0 -4096 0", "wait 1", "tag 4 v1:1", "pelvis 4 5 1 5", "wait 0.5", "world" }));
        Assert.Contains("Pillar at (5.00, 16.00, 5.00) scale (0.06, 15.00, 0.06) rgba(1.00, 0.20, 0.20, 1.00)", HostRun.After(o, "world"));
    }

    [Fact]
    public void Rig_outline_is_drawn_counted_and_switched_off()
    {
        using var h = new HostRun();
        var o = h.Play(With(BobHides, new[] { "world", "open GhostBuster", "open Rig outline", "press How many shown?",
            "flip Rig through walls", "world", "flip Rig outline", "world" }));
        Assert.Contains("[world]   body at (0.00, 0.00, 0.00) scale (1.00, 1.00, 1.00) line", o);
        // Queue 4000 draws the outline through walls; after the switch is flipped the same outline
        // uses queue 2000.
        Assert.Contains("queue 4000: (1.89, 0.19, 2.00) (1.89, 1.00, 2.00) (2.00, 1.00, 2.00)", o);
        Assert.Contains("[notification Information] Rig outline: 1 outline(s) shown right now.", o);
        Assert.Contains("queue 2000:", HostRun.After(o, "flip Rig through walls"));
        Assert.DoesNotContain("GhostBuster_Rig", HostRun.After(o, "flip Rig outline"));
        // Switching the outline off removes every rig object and is saved to the preferences at
        // once.
        Assert.Contains("RigEnabled = false", File.ReadAllText(h.Prefs));
    }

    [Fact]
    public void Radar_ping_and_auto_radar_report_distance_and_bearing()
    {
        using var h = new HostRun();
        // The ping prints one radar line and auto radar at five seconds adds the rest over 5.5 s,
        // three lines in all, each with the same distance and bearing.
        var o = h.Play(With(BobHides, new[] { "open GhostBuster", "press Radar ping", "open Alerts & beacons", "set Auto radar 5", "wait 5.5" }));
        Assert.Equal(3, h.Lines(o, "[notification Warning] Ghost radar: Bob: 3 m 45° right (leaked)").Length);
    }

    [Fact]
    public void Red_name_tag_for_who_went_invisible_before_and_restored()
    {
        using var h = new HostRun();
        // Bob hid earlier and is visible again, Eve never hid, so only Bob's tag turns red until
        // Red name tags is flipped off.
        var o = h.Play(With(BobHides, new[] { "join 5 Eve", "tag 4", "wait 2", "tags",
            "open GhostBuster", "open Alerts & beacons", "flip Red name tags", "wait 1", "tags" }));
        var first = HostRun.After(o, "wait 2");
        Assert.Contains("[tag] 4 'Bob' rgba(1.00, 0.15, 0.15, 1.00)", first);
        Assert.Contains("[tag] 5 'Eve' rgba(1.00, 1.00, 1.00, 1.00)", first);
        Assert.Contains("[tag] 4 'Bob' rgba(1.00, 1.00, 1.00, 1.00)", HostRun.After(o, "wait 1"));
    }

    [Fact]
    public void Test_ghost_alerts_shows_and_stops_or_ends_after_ten_minutes()
    {
        using var h = new HostRun();
        // After the stop, the test ghost is started again and left running: it is still shown at
        // 599 s and gone by 601 s, past the ten-minute limit.
        var o = h.Play("open GhostBuster", "open Tools", "press Start test ghost", "wait 1", "world",
            "press STOP test ghost", "world", "press Start test ghost", "wait 599", "world", "wait 2", "world");
        Assert.Contains("[notification Warning] Ghost detected: TestGhost [GB-T0-250] went invisible (pose-spoof + test)", o);
        var shown = HostRun.After(o, "wait 1");
        // The test ghost's beacon is placed at (0, 0.6, 6).
        Assert.Contains("GhostBuster_Beacon at (0.00, 0.60, 6.00)", shown);
        Assert.Contains("GhostBuster_Rig_TestGhost", shown);
        Assert.Contains("[notification Information] GhostBuster: Test ghost stopped.", o);
        // Only the output up to the next press is checked, since the second start brings the
        // beacon back.
        Assert.DoesNotContain("GhostBuster_Beacon", HostRun.After(o, "press STOP test ghost").Split("> press")[0]);
        Assert.Contains("GhostBuster_Beacon", HostRun.After(o, "wait 599"));
        Assert.DoesNotContain("GhostBuster_Beacon", HostRun.After(o, "wait 2"));
    }

    [Fact]
    public void Status_scan_now_and_detection_switch()
    {
        using var h = new HostRun();
        // Status is pressed once before the lobby opens and once after Bob hides, giving the two
        // different status lines.
        var o = h.Play(With(new[] { "open GhostBuster", "press Status" }, BobHides,
            new[] { "press Status", "press Scan now", "flip Detection", "world" }));
        Assert.Contains("[notification Information] GhostBuster: Not in a Fusion lobby. 0 in history, 0 saved.", o);
        Assert.Contains("[notification Information] GhostBuster: 1 players scanned, 1 invisible now. 1 in history, 0 saved.", o);
        Assert.Contains("[notification Information] GhostBuster: Scanning...", o);
        // With detection switched off the beacon and rig outline for Bob are no longer in the
        // world dump.
        Assert.DoesNotContain("GhostBuster_Beacon", HostRun.After(o, "world"));
        Assert.DoesNotContain("GhostBuster_Rig", HostRun.After(o, "world"));
        Assert.Contains("Enabled = false", File.ReadAllText(h.Prefs));
    }

    [Fact]
    public void Settings_are_saved_at_once_read_back_after_restart_and_beep_plays_at_volume()
    {
        using var h = new HostRun();
        // No restart between changing the settings and reading the preferences file, so each
        // change is written as soon as it is made.
        var o = h.Play("open GhostBuster", "open Alerts & beacons", "set Beep volume 0.3", "flip Pop-up alerts",
            "press Play test beep", "back", "open Detection tuning", "set Pose hold 1.5");
        Assert.Contains("[sound] GhostBuster_beep (0.18 s) at volume 0.30", o);
        var prefs = File.ReadAllText(h.Prefs);
        Assert.Contains("BeepVolume = 0.3\n", prefs);
        Assert.Contains("AlertToast = false\n", prefs);
        Assert.Contains("PoseHoldSeconds = 1.5\n", prefs);

        // A second session reads the saved values back into the menu labels.
        o = h.Play("open GhostBuster", "open Alerts & beacons", "back", "open Detection tuning");
        Assert.Contains("[menu] 1. Pop-up alerts: off", o);
        Assert.Contains("[menu] 6. Beep volume: 0.3 (0 to 1, step 0.1)", o);
        Assert.Contains("[menu] 2. Pose hold (s): 1.5 (0 to 2, step 0.05)", o);
    }

    [Fact]
    public void Diagnostics_snapshot_and_data_folder()
    {
        using var h = new HostRun();
        // The snapshot goes to debug.log, the folder answer goes out as a notification.
        var o = h.Play(With(BobHides, new[] { "open GhostBuster", "open Tools", "press Write debug snapshot", "press Where are my files?" }));
        var log = h.File("debug.log");
        Assert.Contains("---- SNAPSHOT", log);
        Assert.Contains("Invisible now: 1 | history entries: 1 | saved ghosts: 0 | rig outlines shown: 1", log);
        Assert.Contains("LabFusion self-check:\n  LabFusion assembly: LabFusion", log);
        // The snapshot lists each player with name, id, ghost id, platform account, lobby and
        // hidden state.
        Assert.Contains("  'Bob' id 4 GB-9B8715 platform 222 | lobby 1 | hidden=True", log);
        Assert.Contains("[notification Information] Data folder: " + h.Data, o);
    }
}
