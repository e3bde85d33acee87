/*
 * Job J16 through the example host: a construction (nailed planks, a sawn piece, paint, a layout
 * line, a frozen piece, cured foam, a nail gun in LONG mode, a holstered hammer) saved to a gzip slot
 * and restored over another scene, with the slot menu's names; and the three load errors (another
 * level, a truncated slot, trailing bytes), each leaving the scene as it was.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace BoneBuilder.Tests;

[Collection("host")]
public sealed class SaveJobTests
{
    private const string Saves = "menu BoneBuilder/Building saves/", Status = "menus BoneBuilder/Building saves\n";
    private const string Build = @"spawn Plank 0 0.0175 0
spawn Plank 0 0.0525 0 0 90 0
spawn NailGun 0 0.67 0 0 0 -90
grab right 3
b right 1
wait 2
b right 0
trigger right 1
wait 2
trigger right 0
release right
spawn Plank 0 0.0175 2
spawn Saw 0.2 0.6175 2 0 0 -90
grab right 5
move right 0 0.05 0 5
move right 0 -0.05 0 5
move right 0 0.05 0 5
move right 0 -0.05 0 5
move right 0 0.05 0 5
release right
spawn Plank 3 0.0175 0
spawn Roller 2.4 0.045 0
menu BoneBuilder/Finishing/Roller paints whole object = 1
grab left 8
trigger left 1
wait 2
trigger left 0
release left
menu BoneBuilder/Finishing/Roller paints whole object = 0
grab left 7
menu BoneBuilder/Construction/Marking/Bisect length
b left 1
wait 2
b left 0
release left
spawn Plank 0 0.0175 4
spawn Plank 0 0.0175 4.2
spawn FoamGun 0 0.65 4.08 0 0 -90
grab right 11
trigger right 1
wait 3
trigger right 0
release right
wait 150
spawn Hammer 1 1 0
holster 12 SideArm
";
    private readonly HostFixture host;
    public SaveJobTests(HostFixture host) => this.host = host;

    private static string SlotPath(string slot) => Path.Combine(HostFixture.Data, "BoneBuilder", "Saves", slot + ".bbgz");

    /// <summary>The scene's objects without numbers, frame, sounds played, foam shading (saved in bytes) and the nail visuals (the gun's own mesh, the crate's on load).</summary>
    private static string[] Objects(string text) => text.Substring(text.LastIndexOf("level Workshop", StringComparison.Ordinal)).Split('\n')
        .Where(l => !Regex.IsMatch(l, @"^level|Installed nail|Visual\(Clone\)|Nail depth guide")).Select(l => Regex.Replace(l, @"#\d+|; sound x\d+| colours [^;]*", m => m.Value[0] == '#' ? "#" : "")).OrderBy(l => l, StringComparer.Ordinal).ToArray();

    [Fact]
    public void J16_ConstructionIsSavedToASlotAndRestoredInPlaceOfTheScene()
    {
        string built = host.Play(Build + $"{Saves}New slot\n{Saves}Save current construction\n{Saves}Save current construction\n{Status}scene\n");
        Assert.Contains("Saved 12 parts to slot slot-1", built);
        Assert.Equal(new byte[] { 0x1f, 0x8b }, File.ReadAllBytes(SlotPath("slot-1")).Take(2));
        Assert.True(File.Exists(SlotPath("slot-1") + ".previous"));
        string names = host.Play($"{Saves}Name / rename = CON\n{Status}{Saves}Name / rename = a/b\n{Status}{Saves}New slot\n{Saves}Name / rename = slot-1\n{Status}"
            + $"spawn Plank 0 1 0\n{Saves}Save current construction\nmenus BoneBuilder/Building saves/Choose saved build\n{Saves}Choose saved build/slot-1\n");
        Assert.Equal(2, Regex.Matches(names, "  Choose a valid file name").Count);
        Assert.Contains("Name / rename = slot-2", names);
        Assert.Contains("  Name already in use", names);
        Assert.True(names.IndexOf("  slot-2", StringComparison.Ordinal) < names.IndexOf("  slot-1", StringComparison.Ordinal));
        string restored = host.Play($"spawn Beam 5 0.1 5\n{Saves}Restore slot (replace construction)\nwait 30\n{Status}scene\n");
        Assert.Contains("  Loaded 12 objects: slot-1", restored);
        Assert.Contains("Visual(Clone)", restored);
        Assert.Equal(Objects(built), Objects(restored));
    }

    /// <summary>Saves a small construction to the slot, rewrites its content, and restores it in LEVEL over a beam.</summary>
    private string Restore(string slot, string level, Func<byte[], byte[]> change)
    {
        host.Play($"spawn Plank 0 0.0175 0\nspawn Hammer 1 1 0\nholster 2 SideArm\n{Saves}New slot\n{Saves}Name / rename = {slot}\n{Saves}Save current construction\n");
        using MemoryStream content = new();
        using (GZipStream read = new(File.OpenRead(SlotPath(slot)), CompressionMode.Decompress)) read.CopyTo(content);
        using (GZipStream write = new(File.Create(SlotPath(slot)), CompressionLevel.Fastest)) write.Write(change(content.ToArray()));
        string text = host.Play($"unload {level}\nspawn Beam 5 0.1 5\n{Saves}Restore slot (replace construction)\nwait 10\n{Status}scene\n");
        Assert.Contains("Spawnable.Beam pos", text);
        Assert.DoesNotContain("Spawnable.Plank pos", text);
        Assert.DoesNotContain("Loaded", text);
        return text;
    }

    [Fact]
    public void J16_SlotFromAnotherLevelIsRefused() => Assert.Contains("  Open the original level", Restore("j16-level", "Shed", c => c));

    [Fact]
    public void J16_TruncatedSlotIsRefused() => Assert.Contains("  Unable to read beyond the end of the stream.", Restore("j16-cut", "Workshop", c => c[..(c.Length / 2)]));

    [Fact]
    public void J16_SlotWithTrailingBytesIsRefused() => Assert.Contains("  Incomplete slot", Restore("j16-trail", "Workshop", c => c.Append((byte)0).ToArray()));
}
