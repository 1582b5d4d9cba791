/*
 * Drives the host to check the Friends preference: which entries allow which players, how allowing
 * from the menu writes entries that still match after a restart, and when a matching name counts
 * as impersonation. HideAll makes every joined player show a v1:1 tag, and Allowed checks the
 * allowed mark on one player's detection line.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace GhostBuster.Tests;

/// <summary>The allowed list in the Friends preference: how it is read, written and matched.</summary>
public class AllowedListTests
{
    private static string[] HideAll(params string[] joins) =>
        new[] { "lobby open" }.Concat(joins).Concat(joins.Select(j => "tag " + j.Split(' ')[1] + " v1:1")).Append("wait 1").ToArray();

    /// <summary>
    /// Single throws when the name is on no detection line or on more than one, so each named
    /// player must go invisible exactly once in the log.
    /// </summary>
    private static bool Allowed(string log, string who) =>
        log.Split('\n').Single(l => l.Contains(who + " went invisible")).EndsWith("(allowed)");

    [Fact]
    public void Plain_names_match_only_players_without_an_account_id_entries_match_the_account()
    {
        using var h = new HostRun();
        Directory.CreateDirectory(Path.GetDirectoryName(h.Prefs)!);
        File.WriteAllText(h.Prefs, "[GhostBuster]\nFriends = \"Alice, id:123=Bob, id:456, id:=x\"\n");
        var o = h.Play(HideAll("join 1 Alice", "join 2 Alice 789", "join 3 Zed 456", "join 4 Bob 123", "join 6 x"));
        var log = h.File("detections.log");
        Assert.Contains("GB-T1-1 Alice went invisible [WristHub-tag; likely WristHub] (allowed)\n", log);
        Assert.Contains("Alice went invisible [WristHub-tag; likely WristHub] platform=789\n", log);
        Assert.True(Allowed(log, "Zed"));
        Assert.True(Allowed(log, "Bob"));
        // The entry "id:=x" has no account number after the colon and does not allow the player
        // named x.
        Assert.False(Allowed(log, "x"));
        Assert.DoesNotContain("Impersonation", o);
    }

    [Fact]
    public void Allowing_writes_escaped_names_and_account_entries_that_read_back_after_a_restart()
    {
        using var h = new HostRun();
        h.Play(HideAll("join 1 X", "join 2 id:42", "join 3 Ann 333").Concat(new[] { "rename 1 Bob=Smith, Jr", "wait 1",
            "open GhostBuster", "open Invisible now", "open 2", "flip Allow", "back", "open 3", "flip Allow", "back", "open 4", "flip Allow" }).ToArray());
        // Escaping in the written list: '=' becomes '-', a comma becomes a space, a name that
        // begins with id: gets a leading underscore, and a player with an account is written as
        // id:333=Ann.
        Assert.Contains("Friends = \"Bob-Smith  Jr,_id:42,id:333=Ann\"", File.ReadAllText(h.Prefs));

        File.Delete(Path.Combine(h.Data, "detections.log"));
        h.Play(HideAll("join 1 X", "join 2 id:42", "join 3 Ann 333", "join 5 Someone 42").Concat(new[] { "rename 1 Bob=Smith, Jr", "wait 1" }).ToArray());
        var log = h.File("detections.log");
        Assert.True(Allowed(log, "id:42"));
        Assert.True(Allowed(log, "Ann"));
        // Someone is on account 42, but the written "_id:42" entry only allows a player with that
        // name.
        Assert.False(Allowed(log, "Someone"));
    }

    [Fact]
    public void Impersonation_needs_another_account_and_for_saved_ghosts_a_real_name_of_four_or_more()
    {
        using var h = new HostRun();
        File.WriteAllText(Path.Combine(h.Data, "saved_ghosts.tsv"),
            "# comment\nGB-000333\t333\t2026-01-01T00:00:00\t2026-01-01T00:00:00\tAl|Player#5|Mallory\nbroken line\n");
        var o = h.Play("lobby open", "join 1 Mallory 333", "join 2 Al 444", "join 5 <> 555", "wait 1",
            "open GhostBuster", "open Saved ghosts");
        // Mallory is on the saved account, Al is shorter than four characters and "<>" cleans to a
        // placeholder name, so none counts; the comment and broken lines are skipped and the
        // record still loads.
        Assert.DoesNotContain("Impersonation", o);
        Assert.Contains("[menu] 2. > GB-000333 Mallory", o);
    }
}
