/*
 * Plays a short scripted session on the example host and checks that startup doesn't fail and that
 * the control listing shows the ammo item.
 */
using Xunit;

namespace ForgeOrdnance.Tests;

public class StartTests
{
    [Fact]
    public void AllThreePartsStartAndTheFramesRun()
    {
        string output = HostRun.Play("level A1 3\nwait 1\ncontrol List\n", HostRun.Example);
        Assert.DoesNotContain("initialization failed", output);
        Assert.Contains("[control] example.ammo payload=Item name=Ammo Drop", output);
    }
}
