/*
 * Jobs J3, J14 and J15 through the example host: a saw stroked through a board splits it (free,
 * guided with the centre snap, at the object limit), layout lines drawn and cut along, and the
 * length gauge repeating a measured length.
 */
using System.Linq;
using Xunit;

namespace BoneBuilder.Tests;

[Collection("host")]
public sealed class SawJobTests
{
    private readonly HostFixture host;
    public SawJobTests(HostFixture host) => this.host = host;

    // 0.25 m of stroke along world z, in 1 cm steps; the saw's blade normal (its y) lies along x.
    private const string Strokes = "move right 0 0 0.05 5\nmove right 0 0 -0.05 5\nmove right 0 0 0.05 5\nmove right 0 0 -0.05 5\nmove right 0 0 0.05 5\nwait 2\n";
    private static string Saw(float x, float y, float yaw = 180) => $"spawn Saw {x} {y} -0.6 -90 {yaw} 90\n";

    [Fact]
    public void J3_SawStrokesSplitTheBoardAndTheOffcutTakesWhatLiesBeyond()
    {
        string free = host.Play("spawn Plank 0 0.0175 0\nspawn NailGun 0.4 0.637 0 0 0 -90\ngrab left 2\ntrigger left 1\nwait 2\ntrigger left 0\nrelease left\n"
            + Saw(0.3f, 0.0175f) + "grab right 3\n" + Strokes + "scene\nrelease right\nmenu BoneBuilder/Advanced/Clear BoneBuilder objects\nwait 1\nshow 4\n");
        Assert.Contains("Cut Plank: 0.00567 + 0.00189 cubic metres", free);
        Assert.Contains("#1 Workshop.BoneBuilder.Spawnable.Plank pos (0, 0.018, 0) rot (0, 0, 0, 1) size (0.9, 0.035, 0.18) mass 2.835", free);
        Assert.Contains("Installed nail", free.Substring(free.IndexOf("#4 Workshop")));
        Assert.Contains("Plank (inactive) local (0, 0.018, 0) (0, 0, 0, 1) scale (1, 1, 1) iterations 6; box (1.2, 0.035, 0.18) at (0, 0, 0)\n", free);
        // Turned 10 degrees and 3 cm off the middle, the guided cut snaps square and to the centre.
        string guided = host.Play("spawn Plank 0 0.0175 0\n" + Saw(-0.074f, 0.0175f, 190) + "grab right 2\ntrigger right 1\nmove right 0 0 0.01 2\nshow 1\n" + Strokes);
        Assert.Contains("rgba(0, 1, 1, 1)", guided);
        Assert.Contains("Cut Plank: 0.00378 + 0.00378 cubic metres", guided);
        string limited = host.Play("menu BoneBuilder/Advanced/Object limit = 20\nspawn Plank 0 0.0175 0\n" + Saw(0.3f, 0.0175f)
            + string.Concat(Enumerable.Range(1, 18).Select(i => $"spawn Nail 0 1 {i}\n")) + "grab right 2\n" + Strokes + "menu BoneBuilder/Advanced/Object limit = 90\n");
        Assert.DoesNotContain("Cut Plank", limited);
    }

    [Fact]
    public void J14_LayoutLinesAreDrawnErasedAndCutAlong()
    {
        const string marking = "menu BoneBuilder/Construction/Marking/";
        string shown = host.Play($"spawn Plank 0 0.0175 0\ngrab left 1\n{marking}Distance from edge (cm) = 30\n{marking}Square across length\nshow 1\n"
            + $"{marking}Distance from edge (cm) = 5\n{marking}Parallel along width\nshow 1\n{marking}Bisect length\nshow 1\n{marking}Bisect width\nshow 1\n"
            + $"{marking}Erase line\nwait 1\nshow 1\n{marking}Distance from edge (cm) = 30\n{marking}Square across length\n"
            + Saw(-0.25f, 0.0175f) + $"grab right 2\ntrigger right 1\n{Strokes}{marking}Distance from edge (cm) = 10\n");
        string[] lines = shown.Split('\n').Where(l => l.Contains("CutMark(Clone)")).ToArray();
        Assert.Equal(new[] { "(-0.3, 0.018, 0) (0, 1, 0, -0) scale (0.003, 0.001, 0.18)", "(0, 0.018, -0.04) (0, 0.707, 0, 0.707) scale (0.003, 0.001, 1.2)",
            "(0, 0.018, 0) (0, 1, 0, 0) scale (0.003, 0.001, 0.18)", "(0, 0.018, 0) (0, 0.707, 0, 0.707) scale (0.003, 0.001, 1.2)" },
            lines.Select(l => l.Substring(l.IndexOf("local ") + 6, l.IndexOf(" rgba") - l.IndexOf("local ") - 6)));
        Assert.All(lines, l => Assert.EndsWith("rgba(1, 0.922, 0.016, 1)", l));
        // The saw at 0.35 m from the end cuts on the line at 0.3 m.
        Assert.Contains("Cut Plank: 0.00189 + 0.00567 cubic metres", shown);
    }

    [Fact]
    public void J15_TheGaugeRepeatsAMeasuredLengthFromTheNearerEnd()
    {
        float before = Mod.Gauge.Value;
        try
        {
            string cut = host.Play("spawn ShortPlank 0 0.0175 1\ngrab left 1\nmenu BoneBuilder/Tools/Length gauge/Measure held wood\nrelease left\n"
                + "menu BoneBuilder/Tools/Length gauge/Repeat length = 1\nspawn Beam240 0 0.05 0\n" + Saw(0.58f, 0.05f) + "grab right 3\ntrigger right 1\n" + Strokes + "scene\n");
            Assert.Contains("Cut Beam240: 0.0175 + 0.0065 cubic metres", cut);
            Assert.Contains("size (0.65, 0.1, 0.1) mass 3.25", cut);
        }
        finally
        {
            host.Play("menu BoneBuilder/Tools/Length gauge/Repeat length = 0\n");
            Mod.Gauge.Value = before;
        }
    }
}
