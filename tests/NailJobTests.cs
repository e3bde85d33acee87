/*
 * Jobs J4 to J8 through the example host: hand nailing with the hammer (guide, ghost, four
 * strikes, assembly, floor joint, supports), the claw pull, a held crate driving a nail, the nail
 * gun's modes and limit, and the cutters trimming both ends. Two planks cross at the origin with
 * their top face at y 1.07; nails and tools point down.
 */
using System.Linq;
using Xunit;

namespace BoneBuilder.Tests;

/// <summary>
/// Uses the same shared host and serial collection as every job test.
/// </summary>
[Collection("host")]
public sealed class NailJobTests
{
    /// <summary>
    /// The first plank's top is 1.0175 + 0.0175 = 1.035. The second, turned 90° about y, rests
    /// there with its centre at 1.0525 and its top at 1.07.
    /// </summary>
    private const string Crossed = "spawn Plank 0 1.0175 0\nspawn Plank 0 1.0525 0 0 90 0\n";
    /// <summary>
    /// A test that turns one of these options on turns it back off at its end, since settings
    /// outlive Play.
    /// </summary>
    private const string Option = "menu BoneBuilder/Construction/";
    private readonly HostFixture host;
    public NailJobTests(HostFixture host) => this.host = host;

    /// <summary>Swings a held hammer pointing down through a head below it, n times, 0.15 s apart.</summary>
    private static string Strikes(int n) => string.Concat(Enumerable.Repeat("move left 0 -0.15 0 1\nmove left 0 0.15 0 1\nwait 8\n", n));

    /// <summary>Seats nail N, spawned pointing down at "x y" with its tip on a top face 0.061 below.</summary>
    private static string Seat(int n, string at) => $"spawn Nail {at} 0 90 0 0\ngrab right {n}\nwait 1\nrelease right\nwait 1\n";

    /// <summary>
    /// Each part after the first starts with one scene dump; part 0 holds what was printed before
    /// the first.
    /// </summary>
    private static string[] Scenes(string text) => text.Split("level Workshop, frame");

    [Fact]
    public void J4_HammeredNailJoinsCrossedPlanksAndPinsAPlankToTheFloor()
    {
        // Nail #3 at 1.131 sits 0.061 above the 1.07 top, as Seat expects. The move 2 -1.036 takes
        // the hammer from 1.836 to 0.8. That is 0.704 above the floor nail at 0.096, nearly the
        // 0.705 it had over the first nail.
        string[] s = Scenes(host.Play(Option + "Transparent nail until first hit = 1\n" + Option + "Seated nail collision = 1\n" + Crossed
            + "spawn Nail 0 1.131 0 90 0 0\ngrab right 3\nwait 1\nshow 3\nrelease right\nwait 1\nscene\n"
            + "spawn Hammer 0 1.836 0 0 0 -90\ngrab left 4\nwait 1\n" + Strikes(4) + "scene\n"
            + "spawn Plank 2 0.0175 0\n" + Seat(6, "2 0.096") + "move left 2 -1.036 0 1\n" + Strikes(4) + "scene\n"
            + Option + "Seated nail collision = 0\nscene\n" + Option + "Transparent nail until first hit = 0\n"));
        // Before release, the held nail shows its guide colour and a depth line ending at the 1.07
        // top face.
        Assert.Contains("Visual local (0, 0, 0) (0, 0, 0, 1) scale (1, 1, 1) rgba(0.13, 1, 0.22, 1)", s[0]);
        Assert.Contains("Nail depth guide local (0, 0, 0) (0, 0, 0, 1) scale (1, 1, 1) line (0, 1.07, 0)", s[0]);
        // With the transparent option on, the seated nail is drawn see-through until it is first
        // struck.
        Assert.Contains("Visual(Clone): rgba(0.65, 0.85, 1, 0.48)", s[1]);
        // Two planks of 3.78 each give the assembly's 7.56.
        Assert.Contains("mass 7.56 kinematic False parent -", s[2]);
        Assert.Contains("#1 Workshop.BoneBuilder.Spawnable.Plank pos (0, 1.018, 0) rot (0, 0, 0, 1) size (1.2, 0.035, 0.18) mass 3.78 kinematic True parent #2", s[2]);
        Assert.Contains("Assembly collision: box (1.2, 0.035, 0.18)", s[2]);
        // The trailing NewLine pins the box list at exactly three entries.
        Assert.Contains("Visual(Clone): rgba(1, 1, 1, 1); box (0.008, 0.008, 0.004) at (0, 0, -0.056); box (0.028, 0.028, 0.006) at (0, 0, -0.055); box (0.008, 0.008, 0.045) at (0, 0, 0.039)" + System.Environment.NewLine, s[2]);
        Assert.Contains("ConfigurableJoint to world", s[3]);
        // Once seated nail collision is turned off, two of the three boxes are reported off.
        Assert.Contains("box (0.008, 0.008, 0.004) at (0, 0, -0.056) off; box (0.028, 0.028, 0.006) at (0, 0, -0.055) off", s[4]);
    }

    [Fact]
    public void J5_ClawPullsTheNailAndTheAssemblyComesApart()
    {
        // Both hammers are lifted 0.02 after grabbing. The second is placed at the first's
        // position offset by (2, -1.035, 0), matching the floor plank's top at 0.035 against the
        // crossing's 1.07.
        string[] s = Scenes(host.Play(Crossed + "spawn NailGun 0 1.67 0 0 0 -90\ngrab right 3\nwait 1\ntrigger right 1\nwait 1\nrelease right\n"
            + "spawn Hammer -0.106 1.071 0.085 0 0 -90\ngrab left 4\nwait 1\nscene\nmove left 0 0.02 0 1\nwait 2\nscene\n"
            + "release left\nspawn Plank 2 0.0175 0\nspawn NailGun 2 0.635 0 0 0 -90\ngrab right 7\nwait 1\ntrigger right 1\nwait 1\nrelease right\nscene\n"
            + "spawn Hammer 1.894 0.036 0.085 0 0 -90\ngrab left 8\nwait 1\nmove left 0 0.02 0 1\nwait 2\nshow 6\n"));
        Assert.Contains("kinematic True parent #2", s[1]);
        Assert.DoesNotContain("Installed nail", s[2]);
        Assert.Contains("mass 3.78 kinematic False parent -", s[2].Split('\n')[1]);
        Assert.Contains("#5 Workshop.BoneBuilder.Spawnable.Nail pos (0, 1.15, 0)", s[2]);
        // The floor nail's pull frees the plank: no world joint, distant grab back on.
        string[] floor = s[3].Split("spawned 8");
        // "spawned 8" marks the second hammer's spawn, so floor[0] holds output from before the
        // pull and floor[1] from after it.
        Assert.Contains("ConfigurableJoint to world", floor[0]);
        Assert.DoesNotContain("ConfigurableJoint", floor[1]);
        Assert.Contains("pull on", floor[1]);
        Assert.DoesNotContain("pull off", floor[1]);
    }

    [Fact]
    public void J6_HeldCrateSwungOntoTheHeadDrivesTheNail()
    {
        // Four 3 cm drops, 8 waits apart, lower the crate 0.12 from 1.306, which starts 0.175
        // above the nail head at 1.131.
        string moves = string.Concat(Enumerable.Repeat("move left 0 -0.03 0 1\nwait 8\n", 4));
        string[] s = Scenes(host.Play(Crossed + Seat(3, "0 1.131") + "spawn Other.Crate 0 1.306 0\ngrab left 4\nwait 1\n" + moves + "scene\n"));
        Assert.Contains("kinematic True parent #2", s[1]);
    }

    [Fact]
    public void J7_NailGunFiresShortAndLongNailsUpToTheLimit()
    {
        // Fifteen planks stacked at x 5 raise the object count toward the limit of 20 set just
        // before.
        string planks = string.Concat(Enumerable.Range(1, 15).Select(i => $"spawn Plank 5 {i} 0\n"));
        // The first plank's top is at 0.9175, below a gap under the crossing plank. The gun moves
        // from z -0.05 to 0.05 for the long shot, then to 0 for the third.
        string text = host.Play("spawn Plank 0 0.9 0\nspawn Plank 0 1.0525 0 0 90 0\nspawn NailGun 0 1.67 -0.05 0 0 -90\ngrab right 3\nwait 1\n"
            + "trigger right 1\nwait 1\nshow 3\ntrigger right 0\nscene\nb right 1\nwait 1\nb right 0\nmove right 0 0 0.1 1\ntrigger right 1\nwait 1\ntrigger right 0\nshow 3\nscene\n"
            + "menu BoneBuilder/Advanced/Object limit = 20\n" + planks + "move right 0 0 -0.05 1\ntrigger right 1\nwait 1\nscene\nmenu BoneBuilder/Advanced/Object limit = 90\n");
        string[] s = Scenes(text);
        // Only the last NailGun block in part 0, the one printed by show 3, is checked.
        string firstShow = s[0].Substring(s[0].LastIndexOf("Workshop.BoneBuilder.Spawnable.NailGun local"));
        Assert.Contains("sound x1", firstShow);
        Assert.Contains("Plunger local (0, 0.016, 0.116)", firstShow);
        Assert.Contains("label \"SHORT\"", firstShow);
        // The short line runs from 1.07 to 0.955, 0.115 long, and stops above 0.9175, so s[1]
        // still lists the lower plank alone.
        Assert.Contains("line (0, 1.07, -0.05) (0, 0.955, -0.05)", firstShow);
        Assert.Contains("mass 3.78 kinematic False parent -", s[1].Split('\n')[1]);
        Assert.Contains("Installed nail: mesh (0.03, 0.029, 0.119)", s[1]);
        Assert.Contains("label \"LONG\"", s[1]);
        Assert.Contains("ContactTip local (0.5, 0, 0) (0, 0, 0, 1) scale (0.1, 0.1, 0.1) rgba(0, 1, 1, 1)", s[1]);
        // The long line reaches 0.84, 0.23 below the top face and past 0.9175, so the planks join
        // in s[2].
        Assert.Contains("line (0, 1.07, 0.05) (0, 0.84, 0.05)", s[1]);
        Assert.Contains("kinematic True parent #2", s[2]);
        // Split count minus one counts the installed nails: two, so the shot at the limit added
        // none.
        Assert.Equal(2, s[3].Split("Installed nail:").Length - 1);
    }

    [Fact]
    public void J8_CuttersTrimTheTipThenTheHead()
    {
        string squeeze = "trigger left 1\nwait 1\ntrigger left 0\nwait 1\nscene\n";
        // The first squeeze cuts at the tip; the 0.072 lift brings the cutters to the head for the
        // second.
        string[] s = Scenes(host.Play(Option + "Seated nail collision = 1\nspawn Plank 0 1.0525 0\nspawn NailGun 0 1.67 0 0 0 -90\ngrab right 2\nwait 1\ntrigger right 1\nwait 1\nrelease right\n"
            + "spawn NailCutters -0.595 1.0 0\ngrab left 3\nwait 1\nscene\n" + squeeze + "move left 0 0.072 0 1\n" + squeeze + Option + "Seated nail collision = 0\n"));
        // Across scenes 1 to 3 the nail mesh shortens from 0.119 to 0.039 to 0.035 and loses 40
        // vertices per cut, while each cut turns more boxes off.
        Assert.Contains("Installed nail: mesh (0.03, 0.029, 0.119) 180 vertices; rgba(1, 1, 1, 1); box (0.008, 0.008, 0.004) at (0, 0, -0.056); box (0.008, 0.008, 0.08) at (0, 0, 0.021);", s[1]);
        Assert.Contains("Installed nail: mesh (0.03, 0.029, 0.039) 140 vertices; rgba(1, 1, 1, 1); box (0.008, 0.008, 0.004) at (0, 0, -0.056); box (0.008, 0.008, 0.08) at (0, 0, 0.021) off;", s[2]);
        Assert.Contains("Installed nail: mesh (0.03, 0.029, 0.035) 100 vertices; rgba(1, 1, 1, 1); box (0.008, 0.008, 0.004) at (0, 0, -0.056) off; box (0.008, 0.008, 0.08) at (0, 0, 0.021) off; box (0.028, 0.028, 0.006) at (0, 0, -0.055) off", s[3]);
    }
}
