/*
 * Checks, one host session per test, the rules that decide when a player is reported as invisible:
 * which tags count, the out-of-bounds checks and the delay before them, the parked-pose hold with
 * its release and toast spacing, and how names are cleaned before logging. Each test reads the
 * host's printed output, cut at echoed commands, or the detections.log the session writes.
 */
using System.Linq;
using Xunit;

namespace GhostBuster.Tests;

/// <summary>The rules that detection rests on: tag forms, out-of-bounds checks, warm-up, hold and release, names.</summary>
public class DetectionRuleTests
{
    [Fact]
    public void WristHub_tag_needs_v1_or_v2_a_flags_byte_and_no_reserved_bits()
    {
        using var h = new HostRun();
        // Of these ten only the first three count as tags: a flags value of 2, 5 or 256, a third
        // version, a non-number, a capital V and an empty flags field are each rejected.
        string[] tags = { "v1:1", "v2:3:abc", "v2:1", "v1:2", "v1:5", "v3:1", "v1:x", "v1:256", "V1:1", "v1:" };
        var script = tags.SelectMany((t, i) => new[] { "join " + (10 + i) + " P" + i + " " + (100 + i), "tag " + (10 + i) + " " + t });
        h.Play(new[] { "lobby open" }.Concat(script).Append("wait 1").ToArray());
        var vanished = h.File("detections.log").Split('\n').Where(l => l.Contains("went invisible"))
            .Select(l => l.Split(' ')[3]).OrderBy(n => n).ToArray();
        Assert.Equal(new[] { "P0", "P1", "P2" }, vanished);
    }

    [Fact]
    public void Out_of_bounds_checks_in_order_after_three_seconds_with_limits_from_settings()
    {
        using var h = new HostRun();
        var o = h.Play("lobby open", "join 1 Deep 1", "join 2 High 2", "join 3 Far 3", "join 4 Broken 4", "join 5 Edge 5",
            "join 6 Both 6", "wait 9",
            "pelvis 1 0 -1500 0", "pelvis 2 0 2000 0", "pelvis 3 1600 1 0", "pelvis 4 NaN 1 0", "pelvis 5 0 -999 0",
            "pelvis 6 2000 -1500 0", "wait 2.5", "menu", "wait 1");
        // 2.5 s after the positions are set no check has fired yet; the extra second after menu
        // passes the three-second mark.
        Assert.DoesNotContain("went invisible", o.Split("> menu")[0]);
        var log = h.File("detections.log");
        Assert.Contains("Deep went invisible [out-of-bounds(far below the map); likely unknown variant]", log);
        Assert.Contains("High went invisible [out-of-bounds(far above the map)", log);
        Assert.Contains("Far went invisible [out-of-bounds(unreachably far from you)", log);
        Assert.Contains("Broken went invisible [out-of-bounds(invalid position (NaN/Infinity))", log);
        // Both is far out in two ways but is reported with one reason, far below the map, which is
        // checked before distance.
        Assert.Contains("Both went invisible [out-of-bounds(far below the map)", log);
        // y = -999 is not below the lower limit, while -1500 is.
        Assert.DoesNotContain("Edge", log);
    }

    [Fact]
    public void No_out_of_bounds_check_for_eight_seconds_after_a_level_load_or_a_join()
    {
        using var h = new HostRun();
        // The level load right after ten seconds restarts Old's warm-up, and New joins just after
        // it, so both are still in warm-up when the 7 s wait ends and both are reported by 12 s.
        var o = h.Play("lobby open", "join 1 Old 1", "wait 10", "level Arena", "pelvis 1 0 -2000 0",
            "join 2 New 2", "pelvis 2 0 -2000 0", "wait 7", "menu", "wait 5");
        Assert.DoesNotContain("went invisible", o.Split("> menu")[0]);
        var later = HostRun.After(o, "wait 5");
        Assert.Contains("Old went invisible", later);
        Assert.Contains("New went invisible", later);
    }

    [Fact]
    public void Parked_pose_needs_the_hold_and_is_released_after_one_clean_second_with_one_toast_per_four_seconds()
    {
        using var h = new HostRun();
        var seg = h.Play("lobby open", "join 4 Bob 222", "wait 1",
            "pelvis 4 0 -4096 0", "pelvis 4 2 1 2", "wait 2", "menu",     // parked one frame: shorter than the hold
            "pelvis 4 0.5 -4096.5 0", "wait 1", "menu",                  // within the tolerance
            "pelvis 4 2 1 2", "wait 0.6", "menu", "wait 0.8", "menu",
            "pelvis 4 0 -4096 0", "wait 1", "menu",                      // again, 2.5 s after the first
            "pelvis 4 2 1 2", "wait 5", "pelvis 4 0 -4096 0", "wait 1").Split("> menu");
        // seg[i] is what was printed before the (i+1)th echo of menu.
        Assert.DoesNotContain("went invisible", seg[0]);
        Assert.Contains("Ghost detected: Bob", seg[1]);
        Assert.DoesNotContain("visible again", seg[2]);
        // Released only when the body has been off the parked spot for 1.4 s in total; the first
        // 0.6 s was not enough.
        Assert.Contains("Ghost gone: Bob is visible again", seg[3]);
        Assert.Contains("[Warning] GB-9B8715 Bob went invisible", seg[4]);
        Assert.DoesNotContain("Ghost detected", seg[4]);
        Assert.Contains("Ghost detected: Bob", seg[5]);
    }

    [Fact]
    public void Names_are_cleaned_of_brackets_and_invisible_characters_and_capped()
    {
        using var h = new HostRun();
        h.Play("lobby open", "join 1 <b>Evil</b> 1", "join 2 Zero\u200Bwidth 2", "join 3 <> 3",
            "join 4 " + new string('x', 40) + " 4", "tag 1 v1:1", "tag 2 v1:1", "tag 3 v1:1", "tag 4 v1:1", "wait 1");
        var log = h.File("detections.log");
        Assert.Contains(" bEvil/b went invisible", log);
        Assert.Contains(" Zerowidth went invisible", log);
        Assert.Contains(" Player#3 went invisible", log);
        Assert.Contains(" " + new string('x', 32) + " went invisible", log);
    }
}
