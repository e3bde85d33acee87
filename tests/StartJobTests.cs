/*
 * Jobs J1 and J2 through the example host: settings saved at once and read back by a new start of
 * the built example, and spawn tracking (configured grips, ignored barcodes, the object limit,
 * destroying, clearing and the level unload).
 */
using System.Diagnostics;
using System.IO;
using BoneBuilder.Example;
using Xunit;

namespace BoneBuilder.Tests;

/// <summary>
/// The tests share xUnit's "host" collection, so they never run in parallel and all use the same
/// HostFixture; J1 instead starts its own process so that a fresh start has to read the saved
/// settings back.
/// </summary>
[Collection("host")]
public sealed class StartJobTests
{
    private readonly HostFixture host;
    public StartJobTests(HostFixture host) => this.host = host;

    /// <summary>
    /// Runs the built example as a new dotnet process on the given data folder and feeds it the
    /// whole script on standard input.
    /// </summary>
    private static string Start(string data, string script)
    {
        ProcessStartInfo start = new("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(typeof(Host).Assembly.Location);
        start.ArgumentList.Add("--data"); start.ArgumentList.Add(data);
        using Process process = Process.Start(start);
        process.StandardInput.Write(script);
        // Closing standard input marks the end of the script for the example.
        process.StandardInput.Close();
        // Reading all output before WaitForExit keeps the child from blocking on a full output
        // pipe.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void J1_MenuChangesAreSavedAndReadBackOnTheNextStart()
    {
        // A separate data folder keeps these settings apart from the shared host's folder.
        string data = Path.Combine(HostFixture.Data, "j1");
        Start(data, "menu BoneBuilder/Advanced/Object limit = 40\nmenu BoneBuilder/Tools/Tool sounds = 0\nquit\n");
        Assert.Contains("ObjectLimit = 40", File.ReadAllText(Path.Combine(data, "MelonPreferences.cfg")));
        // This second start on the same folder can only show 40 and False if it read them from the
        // file written by the first start.
        string again = Start(data, "menus BoneBuilder/Advanced\nmenus BoneBuilder/Tools\nmenus BoneBuilder/Hand grips/Saw/Fingers/Index\nquit\n");
        Assert.Contains("Object limit = 40", again);
        Assert.Contains("Tool sounds = False", again);
        Assert.Contains("Tip curl = 0", again);
    }

    [Fact]
    public void J2_WorkshopCratesAreTrackedUpToTheLimitAndClearedOrReset()
    {
        string shown = host.Play("spawn Nail 0 1 0\nspawn Workshop.BoneBuilder.Spawnable.Nail7 1 1 0\nspawn Other.Crate 2 1 0\nshow 1\nshow 2\nshow 3\n");
        Assert.Contains("HandTarget", shown.Substring(0, shown.IndexOf("Nail7 local")));
        Assert.Contains("pose PinchGrip", shown);
        Assert.Equal(2, shown.Split("pull on").Length - 1);
        // Twenty-one planks are spawned against a limit of 20, so #21 must never appear in the
        // scene.
        string limited = host.Play("menu BoneBuilder/Advanced/Object limit = 20\n" + string.Concat(System.Linq.Enumerable.Repeat("spawn Plank 0 1 0\n", 21)) + "wait 1\nscene\n");
        // A destroyed plank leaves its nailed partner alone at once and stops counting to the limit.
        string[] destroyed = host.Play("menu BoneBuilder/Advanced/Object limit = 20\nspawn Plank 0 1.0175 0\nspawn Plank 0 1.0525 0 0 90 0\n"
            + "spawn NailGun 0 1.67 0 0 0 -90\ngrab right 3\nwait 1\ntrigger right 1\nwait 1\nrelease right\ndestroy 1\nwait 1\nscene\n"
            + string.Concat(System.Linq.Enumerable.Repeat("spawn Plank 5 1 0\n", 17)) + "destroy 4\nwait 1\nspawn Plank 5 1 0\nwait 1\nscene\n").Split("level Workshop, frame");
        // The limit goes back to 90 before the assertions run, so a failure cannot leave later
        // tests in the shared host capped at 20.
        host.Play("menu BoneBuilder/Advanced/Object limit = 90\n");
        Assert.Contains("#20 Workshop", limited);
        Assert.DoesNotContain("#21 Workshop", limited);
        Assert.Contains("#2 Workshop.BoneBuilder.Spawnable.Plank pos (0, 1.053, 0) rot (0, 0.707, 0, 0.707) size (0.18, 0.035, 1.2) mass 3.78", destroyed[1]);
        Assert.DoesNotContain("Assembly collision", destroyed[1]);
        // Numbers keep rising after destruction, so the 17 planks take #4 to #20 and the plank
        // spawned after destroying #4 becomes #21.
        Assert.Contains("#21 Workshop", destroyed[2]);
        // Clearing removes only tracked BoneBuilder objects, so the Other.Crate stays in the
        // scene.
        string cleared = host.Play("spawn Plank 0 1 0\nspawn Saw 0 2 0\nspawn Other.Crate 2 1 0\nmenu BoneBuilder/Advanced/Clear BoneBuilder objects\nwait 1\nscene\n");
        Assert.DoesNotContain("Spawnable.Plank pos", cleared);
        Assert.Contains("Other.Crate pos", cleared);
    }
}
