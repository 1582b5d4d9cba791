using Xunit;
namespace GhostBuster.Tests;
public class SmokeTests
{
    [Fact]
    public void Loads()
    {
        using var h = new HostRun();
        var o = h.Play("menu");
        Assert.Contains("> GhostBuster", o);
    }
}
