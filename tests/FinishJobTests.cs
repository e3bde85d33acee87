/*
 * Jobs J9 and J10 through the example host: painting (tray colour, brush width, eraser, roller
 * strokes over an edge, the whole-object roller, RGB into held tools, removing paint) and foam and
 * glue (beads that cure into one assembly, recoloured by a brush, trimmed, and glue that joins a
 * piece laid on it).
 */
using System.Text.RegularExpressions;
using Xunit;

namespace BoneBuilder.Tests;

/// <summary>
/// Shares the single HostFixture with the other job tests; the "host" collection turns off parallel
/// runs, so scripts never interleave on it.
/// </summary>
[Collection("host")]
public sealed class FinishJobTests
{
    private readonly HostFixture host;
    /// <summary>
    /// xUnit passes in the collection's one HostFixture. Play releases hands, zeroes inputs and
    /// unloads the level, but leaves menu settings alone, so each script resets what it changes.
    /// </summary>
    public FinishJobTests(HostFixture host) => this.host = host;

    /// <summary>
    /// Followed by "Name = value" this sets a setting; followed by a bare name it runs that action.
    /// </summary>
    private const string Finishing = "menu BoneBuilder/Finishing/";

    [Fact]
    public void J9_BrushAndRollerPaintTheTrayColourAndTheSettingsChangeHow()
    {
        // Objects are numbered in spawn order: #1 is the plank, #3 the brush and #4 the roller.
        // The empty last element ends the script with a newline. The closing lines restore colour
        // and width because settings outlive Play. Splitting on "level Workshop" leaves what
        // printed before the first scene dump in scenes[0].
        string[] scenes = host.Play(string.Join("\n",
            "spawn Plank 0 0.0175 0", "spawn PaintTray 0 0.0175 1", "spawn DetailBrush 0.077 0.64 1 0 0 -90", "spawn Roller -0.4 0.06 0.5",
            "grab right 3", "trigger right 1", "wait 2", "trigger right 0", "show 3",
            Finishing + "Brush width (mm) = 20", "move right -0.077 0 -1 1", "trigger right 1", "wait 1", "move right 0.08 0 0 4", "trigger right 0", "scene",
            Finishing + "Detail brush eraser = 1", "trigger right 1", "wait 1", "move right -0.04 0 0 2", "trigger right 0", Finishing + "Detail brush eraser = 0", "scene",
            "trigger right 1", "wait 1", "move right 0.4 0 0 1", "move right 0.08 0 0 4", "trigger right 0", "scene",
            "grab left 4", "move left 0 0 -0.44 1", "trigger left 1", "wait 1", "move left 0.1 0 0 5", "trigger left 0", "scene",
            Finishing + "Roller paints whole object = 1", "trigger left 1", "wait 2", "trigger left 0", Finishing + "Roller paints whole object = 0", "scene",
            Finishing + "Red = 10", Finishing + "Green = 20", Finishing + "Blue = 200", Finishing + "Load RGB into held tools", "show 3", "show 4",
            "release right", "release left", "grab right 1", Finishing + "Remove paint from held wood", "wait 1", "scene",
            Finishing + "Red = 255", Finishing + "Green = 255", Finishing + "Blue = 255", Finishing + "Brush width (mm) = 8", "")).Split("level Workshop");
        // The brush, triggered where it spawned over the tray, shows its working end in green.
        Assert.Contains("WorkingEnd local (0.5, 0, 0) (0, 0, 0, 1) scale (0.1, 0.1, 0.1) rgba(0, 1, 0, 1)", scenes[0]);
        Assert.Contains("painted 308 of 34632 pixels", scenes[1]);
        // The eraser pass lowers the count from 308 to 192 on a canvas of the same size.
        Assert.Contains("painted 192 of 34632 pixels", scenes[2]);
        // The 0.4 move and another 0.08 stroke bring the count to 422, which is 230 more than
        // after the eraser.
        Assert.Contains("painted 422 of 34632 pixels", scenes[3]);
        // The roller's count is taken against a 6734-pixel canvas, not the 34632 one of the brush
        // scenes.
        Assert.Contains("painted 436 of 6734 pixels", scenes[4]);
        // The backreference \1 matches only where the painted count equals the total, so six
        // entries are wholly painted.
        Assert.Equal(6, Regex.Matches(scenes[5], @"painted (\d+) of \1 pixels").Count);
        // 10, 20 and 200 out of 255 print as 0.039, 0.078 and 0.784; the two matches come from
        // showing the brush and the roller after loading.
        Assert.Equal(2, Regex.Matches(scenes[5], @"WorkingEnd .* rgba\(0.039, 0.078, 0.784, 1\)").Count);
        Assert.DoesNotContain("Painted face", scenes[6]);
    }

    [Fact]
    public void J10_FoamCuresIntoOneAssemblyIsRecolouredAndTrimmedAndGlueJoinsATouchingPiece()
    {
        // Spawn order makes #3 the foam gun and #5 the brush. The short plank spawns at y 0.0525,
        // which is the floor plank's 0.035 top plus its own 0.0175 half height, so it rests on the
        // bead.
        string[] scenes = host.Play(string.Join("\n",
            "spawn Plank 0 0.0175 0", "spawn Plank 0 0.0175 0.19", "spawn FoamGun 0 0.67 0.095 0 0 -90", "spawn PaintTray 0 0.0175 1", "spawn DetailBrush -0.077 0.64 1 0 0 -90",
            "grab right 3", "trigger right 1", "wait 1", "move right 0.2 0 0 10", "trigger right 0", "scene", "wait 120", "scene",
            "grab left 5", "trigger left 1", "wait 2", "trigger left 0", "move left 0.277 0 -0.915 1", "trigger left 1", "wait 2", "trigger left 0",
            Finishing + "Foam gun trims cured foam = 1", "move right -0.2 0 0 1", "trigger right 1", "wait 5", "trigger right 0", Finishing + "Foam gun trims cured foam = 0", "wait 10", "scene",
            "b right 1", "wait 1", "b right 0", "move right -0.4 -0.02 -0.095 1", "trigger right 1", "wait 1", "move right 0.1 0 0 6", "trigger right 0",
            "spawn ShortPlank -0.3 0.0525 0", "wait 30", "scene", "")).Split("level Workshop");
        Assert.Contains("Cured foam: mesh", scenes[1]);
        // Positions print to three places, so the spawn height 0.0175 shows as 0.018.
        Assert.Contains("Plank pos (0, 0.018, 0.19) rot (0, 0, 0, 1) size (1.2, 0.035, 0.18) mass 3.78 kinematic False parent -", scenes[1]);
        Assert.Contains("Plank pos (0, 0.018, 0.19) rot (0, 0, 0, 1) size (1.2, 0.035, 0.18) mass 3.78 kinematic True parent #1", scenes[2]);
        Assert.Contains("144 vertices", scenes[2]);
        // Trimming drops the cured foam's mesh from 144 to 120 vertices.
        Assert.Contains("120 vertices", scenes[3]);
        Assert.Contains("rgba(1, 0, 0, 1)", scenes[3]);
        Assert.Contains("label \"GLUE\"", scenes[4]);
        Assert.Contains("painted", scenes[4]);
        Assert.Contains("ShortPlank pos (-0.3, 0.052, 0) rot (0, 0, 0, 1) size (0.65, 0.035, 0.18) mass 2.048 kinematic True parent #1", scenes[4]);
    }
}
