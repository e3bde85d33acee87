/*
 * Jobs J17 to J20 through the example host: per-Kind hand grips and finger tuning, the belt nail
 * supply, tools touching the player, and the plain settings (sawdust, sounds, diagnostics, solver
 * iterations, centre snap, help).
 */
using System;
using System.IO;
using System.Linq;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace BoneBuilder.Tests;

/// <summary>
/// Uses the same shared host and serial collection as every job test.
/// </summary>
[Collection("host")]
public sealed class PlayerJobTests
{
    private readonly HostFixture host;
    public PlayerJobTests(HostFixture host) => this.host = host;

    [Fact]
    public void J17_GripSlidersRetargetEveryGripOfTheKindAndFingersTuneACopy()
    {
        // Values under Hand grips/Saw apply to the Saw kind; the closing lines put X and tip curl
        // back to 0.
        string shown = host.Play("spawn Saw 0 1 0\nspawn Saw 1 1 0\ngrab right 1\nmenu BoneBuilder/Hand grips/Saw/X cm = 5\n"
            + "menu BoneBuilder/Hand grips/Saw/Fingers/Index/Tip curl = 30\nshow 2\nscene\nmenu BoneBuilder/Hand grips/Saw/Fingers/Index/Tip curl = 0\nshow 2\n"
            + "menu BoneBuilder/Hand grips/Saw/X cm = 0\n");
        // tuned is the output up to the command that resets tip curl; the rest is what followed
        // it.
        string tuned = shown.Substring(0, shown.IndexOf("Tip curl = 0"));
        // X cm = 5 becomes 0.05 m. Two matches mean both saws' grips moved, not only the held one,
        // and both use a (Clone) pose.
        Assert.Equal(2, tuned.Split("grip target (0.05, 0, 0) (0, 0, 0, 1) pose CylinderGripSmall(Clone)").Length - 1);
        Assert.Contains("RightHand: holds #1 by GripLeft at (-0.262, 1, 0)", tuned);
        // With curl back at 0, the grips show the pose without (Clone).
        Assert.Contains("pose CylinderGripSmall;", shown.Substring(tuned.Length));
        // Every loaded CylinderGripSmall pose keeps index3 at 0, so the finger tuning went only to
        // the copy.
        Assert.All(Resources.FindObjectsOfTypeAll<HandPose>().Where(p => p.name == "CylinderGripSmall"), p => Assert.Equal(0f, p.poseData[0].poseArray[0].index3));
    }

    [Fact]
    public void J18_GrippingByTheBeltPutsANailOrALongNailIntoAnEmptyHand()
    {
        // When both hands grip at the belt, the left already holds the plank, so only the right
        // receives a nail. After release, the left's fresh grip receives one too.
        string shown = host.Play("spawn Plank 0 1 0\ngrab left 1\nplace left -0.18 1.03 0.12\nplace right 0.2 1.03 0.1\ngrip left 1\ngrip right 1\nwait 3\nscene\n"
            + "release left\ngrip left 0\nwait 1\ngrip left 1\nwait 3\nscene\n");
        Assert.Contains("#2 Workshop.BoneBuilder.Spawnable.LongNail", shown);
        Assert.Contains("LeftHand: holds #1", shown);
        // The left hand's belt spot gives a Nail, the right's a LongNail.
        Assert.Contains("#3 Workshop.BoneBuilder.Spawnable.Nail pos", shown);
        Assert.Contains("LeftHand: holds #3", shown);
        Assert.Contains("RightHand: holds #2", shown);
    }

    [Fact]
    public void J19_AToolTouchingThePlayerRunsNoCollisionHandling()
    {
        // The counter is static and the host is shared across tests, so the test reads it first
        // and checks differences.
        int before = PlayerDamageReceiver.Hits;
        string shown = host.Play("spawn Saw 0 1 0\nspawn Plank 1 1 0\nspawn Other.Crate 2 1 0\nhit 1\nhit 2\nhit 3\n");
        // Hitting the saw leaves the count unchanged, while the plank and the crate each add 2.
        Assert.Contains($"player hits: {before}\nplayer hits: {before + 2}\nplayer hits: {before + 4}\n", shown);
    }

    [Fact]
    public void J20_PlainSettingsChangeWhatTheirReadersDo()
    {
        // The saw sits 0.05 from the plank's centre. The tolerance, about a third of 1.2 capped at
        // 0.075, lets the centre snap take it, giving a cyan mark until the snap is turned off.
        string shown = host.Play("menu BoneBuilder/Advanced/Diagnostics = 1\nmenu BoneBuilder/Tools/Sawdust per stroke = 5\nmenu BoneBuilder/Tools/Tool sounds = 0\n"
            + "menu BoneBuilder/Advanced/More solver iterations = 1\nspawn Plank 0 0.0175 0\nspawn Saw 0.05 0.6 0 0 0 -90\ngrab right 2\nmove right 0 0.03 0 3\nshow 2\n"
            + "trigger right 1\nmove right 0 0.01 0 2\nscene\nmenu BoneBuilder/Tools/Center snap (blue) = 0\nmove right 0 0.01 0 2\nscene\n"
            + "release right\ntrigger right 0\nmenu BoneBuilder/Tools/Tool sounds = 1\nspawn NailGun 0.3 0.636 0 0 0 -90\ngrab right 3\ntrigger right 1\nwait 2\nscene\nmenus BoneBuilder/Help & controls\n"
            + "menu BoneBuilder/Advanced/Diagnostics = 0\nmenu BoneBuilder/Tools/Sawdust per stroke = 2\n"
            + "menu BoneBuilder/Advanced/More solver iterations = 0\nmenu BoneBuilder/Tools/Center snap (blue) = 1\n");
        Assert.Contains("Spawn Workshop.BoneBuilder.Spawnable.Saw", shown);
        string[] scenes = shown.Split("level Workshop");
        // dust 5 follows the sawdust setting, and no sound line appears while tool sounds are off.
        Assert.Contains("dust 5", scenes[0]);
        Assert.DoesNotContain("sound x", scenes[0]);
        Assert.Contains("CutMark: rgba(0, 1, 1, 1)", scenes[1]);
        Assert.Contains("CutMark: rgba(0.15, 0.08, 0.03, 1)", scenes[2]);
        // More solver iterations shows as iterations 24 on the plank the gun nailed to the floor.
        Assert.Contains("iterations 24; box (1.2, 0.035, 0.18) at (0, 0, 0); ConfigurableJoint to world", scenes[3]);
        Assert.Contains("sound x1", scenes[3]);
        Assert.Contains("  Grip + B/Y: freeze or release", scenes[3]);
    }
}
