/*
 * Jobs J11, J12 and J13 through the example host: freezing held stock and a whole nailed assembly
 * (outline, intensity, thaw by a gripping hand), the building snap ghost and its commit, and the
 * framing alignments with the tilt reading.
 */
using Xunit;

namespace BoneBuilder.Tests;

[Collection("host")]
public sealed class PlacementJobTests
{
    private readonly HostFixture host;
    public PlacementJobTests(HostFixture host) => this.host = host;

    private static int Count(string text, string part) => text.Split(part).Length - 1;

    [Fact]
    public void J11_BFreezesAWholeAssemblyAndAGrippingHandThawsIt()
    {
        // Two planks nailed by the gun (J7) make one assembly; the right hand holds the lower one.
        string[] scenes = host.Play("spawn Plank 0 0.5175 0\nspawn Plank 0 0.5525 0\nspawn NailGun 0 1.171 0 0 0 -90\n"
            + "grab left 3\nwait 1\ntrigger left 1\nwait 2\nrelease left\ngrab right 2 2\nb right 1\nwait 1\nb right 0\n"
            + "menu BoneBuilder/Construction/Outline intensity = 0.3\nscene\nmenu BoneBuilder/Construction/Frozen outline = 0\nwait 1\nscene\n"
            + "menu BoneBuilder/Construction/Frozen outline = 1\nmenu BoneBuilder/Construction/Outline intensity = 0.7\n"
            + "place right 0.2 0.58 0\ngrip right 1\nb right 1\nwait 1\nscene\n").Split("level Workshop");
        Assert.Matches("#1 .* kinematic True parent #2", scenes[1]);
        Assert.Contains("kinematic True parent -", scenes[1]);
        Assert.Equal(2, Count(scenes[1], "Frozen outline: mesh (1.203, 0.038, 0.183) 96 vertices; rgba(0.14, 0.72, 1, 0.3)"));
        Assert.Contains("RightHand: empty", scenes[1]);
        Assert.DoesNotContain("Frozen outline:", scenes[2]);
        Assert.Contains("kinematic False parent -", scenes[3]);
        Assert.DoesNotContain("Frozen outline:", scenes[3]);
    }

    [Fact]
    public void J12_TriggerShowsTheSnappedGhostAndBCommitsOnlyAClearOne()
    {
        string[] scenes = host.Play("spawn Plank 0 0.0175 0\nspawn Plank 0.03 0.07 0.02 0 5 0\ngrab right 2\ntrigger right 1\nwait 1\nscene\n"
            + "b right 1\nwait 1\nb right 0\nmenu BoneBuilder/Construction/Building snap/Grid 10 cm\n"
            + "spawn Plank 2.53 0.01 0.47 0 3 0\ngrab right 3\nwait 1\nscene\nb right 1\nwait 1\nscene\n"
            + "menu BoneBuilder/Construction/Building snap/Grid off\n").Split("level Workshop");
        // Flush on top of plank 1, centred and squared: green.
        Assert.Contains("Preview mesh pos (0, 0.053, 0) rot (0, 0, 0, 1): rgba(0.15, 0.95, 0.48, 0.36)", scenes[1]);
        Assert.Contains("#2 Workshop.BoneBuilder.Spawnable.Plank pos (0, 0.053, 0) rot (0, 0, 0, 1)", scenes[2]);
        Assert.Matches("#2 .* kinematic True", scenes[2]);
        // On the 10 cm grid, half sunk into the floor: red, and B commits nothing.
        Assert.Contains("Preview mesh pos (2.5, 0, 0.5) rot (0, 0, 0, 1): rgba(1, 0.17, 0.08, 0.48)", scenes[2]);
        Assert.Matches("#3 .* pos \\(2.53, 0.01, 0.47\\) .* kinematic False", scenes[3]);
    }

    [Fact]
    public void J13_FramingAlignsTheReleasedPieceAndRefusesANailedOne()
    {
        const string page = "menu BoneBuilder/Construction/Framing/";
        string shown = host.Play("spawn Plank 0 0.5 0 8 20 5\ngrab right 1\n" + page + "Measure tilt\nmenus BoneBuilder/Construction/Framing\n" + page + "Place level floor\n"
            + "menus BoneBuilder/Construction/Framing\nrelease right\nwait 1\nmenus BoneBuilder/Construction/Framing\nscene\n"
            + "grab right 1\nturn right 0 0 60\n" + page + "Place upright post\nrelease right\nwait 1\nscene\n"
            + "spawn Plank 3 0.5175 0\nspawn Plank 3 0.5525 0\nspawn NailGun 3 1.171 0 0 0 -90\ngrab left 4\nwait 1\ntrigger left 1\nwait 2\n"
            + "release left\ngrab right 3\n" + page + "Place square wall\nrelease right\nwait 1\nmenus BoneBuilder/Construction/Framing\n");
        Assert.Contains("Floor 9.4° | Wall 80.6° | Post 85.0°", shown);
        Assert.Contains("Release to align", shown);
        Assert.Contains("Floor aligned (21.8°)", shown);
        Assert.Contains("#1 Workshop.BoneBuilder.Spawnable.Plank pos (0, 0.5, 0) rot (0, 0, 0, 1)", shown);
        // 60° about z from level: the nearest upright post stands its length along y.
        Assert.Matches("#1 .* rot \\(0, 0, 0.707, 0.707\\)", shown);
        Assert.Contains("Align before nailing", shown);
    }
}
