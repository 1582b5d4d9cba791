/*
 * Each test builds its own HostRun and disposes it at the end. Play feeds a scripted list of text
 * commands (lobby, join, tag, wait, menu opens and presses) and returns the output text. The tests
 * then search that text for menu lines and notifications, or read the files the run wrote under
 * Data. Later Play calls on the same HostRun carry on from the state that earlier calls left
 * behind.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GhostBuster.Tests;

/// <summary>The rules of what the mod keeps and reports: saved_ghosts.tsv, history keys, durations,
/// the join summary's counts, the radar's bearing words and the bodyless stretches.</summary>
public class RecordRuleTests
{
    [Fact]
    public void Saved_ghosts_file_keeps_names_a_backup_and_is_restored_from_it()
    {
        using var h = new HostRun();
        h.Play("lobby open", "join 4 Bob 222", "tag 4 v1:1", "wait 1", "open GhostBuster", "open Invisible now", "open GB-9B8715", "press Save this ghost");
        // Robert joins with the same account as the saved Bob. The main file is expected to carry
        // both names, while the .bak still ends with Bob alone.
        h.Play("lobby open", "join 9 Robert 222", "wait 1");
        Assert.EndsWith("\tBob|Robert\n", h.File("saved_ghosts.tsv"));
        Assert.EndsWith("\tBob\n", h.File("saved_ghosts.tsv.bak"));

        // With only the backup left, the next Play is expected to log the restore and list one
        // saved ghost before Eve is auto-saved.
        File.Delete(Path.Combine(h.Data, "saved_ghosts.tsv"));
        var o = h.Play("open GhostBuster", "open Saved ghosts", "back", "open Tools", "flip Auto-save every ghost",
            "lobby open", "join 5 Eve 555", "tag 5 v1:1", "wait 1");
        Assert.Contains("saved_ghosts.tsv was missing - restored it from saved_ghosts.tsv.bak", h.File("debug.log"));
        Assert.Contains("Saved ghosts: 1", o);
        Assert.Contains("[menu] 2. > GB-9B8715 Bob", o);
        Assert.Contains("\t555\t", h.File("saved_ghosts.tsv"));
    }

    [Fact]
    public void History_keys_by_account_or_by_lobby_and_id_and_lists_invisible_then_visible_then_left()
    {
        using var h = new HostRun();
        // Both Eves have id 5 and no account, so each lobby session gives them a different key (T1
        // or T2). Bob and Bobby share account 222, so they collapse into one entry.
        var o = h.Play("lobby open", "join 5 Eve", "join 4 Bob 222", "tag 5 v1:1", "tag 4 v1:1", "wait 1", "tag 5", "wait 2",
            "lobby close", "wait 1", "lobby open", "join 5 Eve2", "join 8 Bobby 222", "tag 5 v1:1", "wait 1",
            "open GhostBuster", "open Invisible history");
        var page = HostRun.After(o, "open Invisible history");
        Assert.Contains("[menu] 2. > GB-T2-5 Eve2 - INVISIBLE <1m\n[menu] 3. > GB-9B8715 Bobby - visible (1x, <1m)\n[menu] 4. > GB-T1-5 Eve - left (1x, <1m)", page);
    }

    [Fact]
    public void Durations_read_under_a_minute_minutes_and_hours()
    {
        using var h = new HostRun();
        // Labels are read at about 1, 50, 125 and 3725 seconds after the tag. That gives <1m, <1m,
        // 2m (125 s) and 1h 2m (3725 s).
        var o = h.Play("lobby open", "join 4 Bob 222", "tag 4 v1:1", "wait 1", "open GhostBuster", "open Invisible now",
            "wait 49", "press Refresh list", "menu", "wait 75", "press Refresh list", "menu", "wait 3600", "press Refresh list", "menu");
        var labels = h.Lines(o, "[menu] 2. > GB-9B8715 Bob - ");
        Assert.Equal(new[] { "<1m", "<1m", "2m", "1h 2m" }, labels.Select(l => l.Substring(l.LastIndexOf(" - ") + 3)).ToArray());
    }

    [Fact]
    public void Join_summary_counts_invisible_saved_and_before_but_not_allowed()
    {
        using var h = new HostRun();
        Directory.CreateDirectory(Path.GetDirectoryName(h.Prefs)!);
        // Al's id is on the Friends list, so his tag is expected to stay out of the invisible
        // count. Sam counts as saved only through the pre-written saved_ghosts.tsv line for
        // account 333.
        File.WriteAllText(h.Prefs, "[GhostBuster]\nFriends = \"id:444=Al\"\n");
        File.WriteAllText(Path.Combine(h.Data, "saved_ghosts.tsv"), "GB-000333\t333\t2026-01-01T00:00:00\t2026-01-01T00:00:00\tSam\n");
        var o = h.Play("lobby open", "join 1 Sam 333", "join 2 Al 444", "join 3 Ivy 555", "join 4 Ben 666",
            "tag 2 v1:1", "tag 3 v1:1", "tag 4 v1:1", "wait 1", "tag 4", "wait 6");
        Assert.Contains("[notification Warning] Lobby: 4 other players here, 1 invisible now, 1 saved ghost, 2 went invisible before", o);
    }

    [Fact]
    public void Radar_words_bearing_height_and_lists_four_at_most()
    {
        using var h = new HostRun();
        // Each entry is a name and x y z. With no turn, +z reads ahead and -x reads left. Five
        // ghosts are placed, but the first ping lists only A to D.
        string[] at = { "A 0 1 20", "B 0 1 -20", "C -10 1.6 0", "D 5 10 5", "E 0 -5 5" };
        var script = at.Select((a, i) => a.Split(' ')).SelectMany((a, i) => new[] {
            "join " + (i + 1) + " " + a[0] + " " + (i + 1), $"pelvis {i + 1} {a[1]} {a[2]} {a[3]}", "tag " + (i + 1) + " v1:1" });
        var o = h.Play(new[] { "lobby open" }.Concat(script).Concat(new[] { "wait 1", "open GhostBuster", "press Radar ping", "turn 90", "press Radar ping" }).ToArray());
        var pings = h.Lines(o, "[notification Warning] Ghost radar: ");
        Assert.Equal("[notification Warning] Ghost radar: A: 20 m ahead (leaked) | B: 20 m behind (leaked) | C: 10 m 90° left (leaked) | D: 11 m 45° right, above (leaked)", pings[0]);
        // After a 90° turn the same positions rotate: ahead becomes left and behind becomes right.
        Assert.StartsWith("[notification Warning] Ghost radar: A: 20 m 90° left (leaked) | B: 20 m 90° right (leaked) | C: 10 m behind", pings[1]);
    }

    [Fact]
    public void Bodyless_alerts_again_for_a_new_stretch_and_never_for_a_player_with_a_body()
    {
        using var h = new HostRun();
        // Id 7 gets one alert per bodyless stretch. Greg joining under that id ends the first
        // stretch, so the second nobody starts a new one.
        var o = h.Play("lobby open", "join 3 Alice 111", "nobody 7 777", "wait 31", "join 7 Greg 777", "wait 1", "nobody 7 777", "wait 31");
        Assert.Equal(2, h.Lines(o, "[notification Warning] Player with no body: Player id 7").Length);
        Assert.DoesNotContain("Player id 3", o);
    }
}
