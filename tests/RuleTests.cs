/*
 * Tests for the scene-free rules the workshop jobs rest on.
 * - Catalog: which kinds are wood, metal, nails, finishing or hand tools, and sizes per group.
 * - Cuts: CenterSnap's tolerance and TrySplit's halves, minimum length and refusals.
 * - Connections: no self-links, no links that close a cycle or repeat one.
 * - NailContact, BuildSlotFormat (names, header, footer, paint size), FinishGeometry,
 *   AssemblyTopology.
 * - StockSolid: Box, ProjectExtent, Build's volume, Clip (kept side, cap, null on a miss),
 *   MarkSegment.
 * Expected values come from the doc comments and the callers in Workshop*.cs. Stock means wood
 * or metal (Item.MaterialStock); every other kind counts as a tool (Workshop.IsTool).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoneBuilder;
using UnityEngine;
using Xunit;

namespace BoneBuilder.Tests;

public class CatalogAndCutRuleTests
{
    [Fact]
    public void EveryKindFallsInExactlyOneGroup()
    {
        Kind[] planks = { Kind.Plank, Kind.ShortPlank };
        Kind[] beams = { Kind.Beam, Kind.Beam240, Kind.Beam320, Kind.Beam480 };
        Kind[] ply = { Kind.PlywoodSmall, Kind.PlywoodMedium, Kind.PlywoodLarge };
        Kind[] metal = { Kind.SmallAngle, Kind.LargeAngle, Kind.FlatPlate, Kind.ReinforcedAngle };
        Kind[] nails = { Kind.Nail, Kind.LongNail };
        Kind[] finish = { Kind.Roller, Kind.DetailBrush, Kind.PaintTray, Kind.FoamGun, Kind.NailGun };
        Kind[] handTools = { Kind.Saw, Kind.Hammer, Kind.NailCutters };
        foreach (Kind k in Enum.GetValues<Kind>())
        {
            // A kind added to the enum without a group would silently get plank sizes.
            int groups = new[] { planks, beams, ply, metal, nails, finish, handTools }.Count(g => g.Contains(k));
            Assert.True(groups == 1, $"{k} is in {groups} groups");
            Assert.Equal(beams.Contains(k), Catalog.IsBeam(k));
            Assert.Equal(ply.Contains(k), Catalog.IsPlywood(k));
            Assert.Equal(metal.Contains(k), Catalog.IsMetal(k));
            Assert.Equal(nails.Contains(k), Catalog.IsNail(k));
            Assert.Equal(finish.Contains(k), Catalog.IsFinish(k));
            // Wood is the only group test callers combine; with metal it makes up the stock.
            Assert.Equal(planks.Contains(k) || beams.Contains(k) || ply.Contains(k), Catalog.IsWood(k));
        }
    }

    // Sizes from the enum comments: plank 1.2 x 0.18 x 0.035, beams 0.1 square, ply 18 mm thick and
    // half as wide as long; a kind outside wood falls back to plank sizes.
    [Theory]
    [InlineData(Kind.Plank, 1.2f, 0.035f, 0.18f)]
    [InlineData(Kind.ShortPlank, 0.65f, 0.035f, 0.18f)]
    [InlineData(Kind.Beam, 1.6f, 0.1f, 0.1f)]
    [InlineData(Kind.Beam240, 2.4f, 0.1f, 0.1f)]
    [InlineData(Kind.Beam320, 3.2f, 0.1f, 0.1f)]
    [InlineData(Kind.Beam480, 4.8f, 0.1f, 0.1f)]
    [InlineData(Kind.PlywoodSmall, 0.6f, 0.018f, 0.3f)]
    [InlineData(Kind.PlywoodMedium, 1.2f, 0.018f, 0.6f)]
    [InlineData(Kind.PlywoodLarge, 2.4f, 0.018f, 1.2f)]
    [InlineData(Kind.SmallAngle, 1.2f, 0.035f, 0.18f)]
    public void StockSizesFollowTheGroup(Kind kind, float length, float height, float width)
    {
        Assert.Equal(length, Catalog.Length(kind), 5);
        Assert.Equal(height, Catalog.Height(kind), 5);
        Assert.Equal(width, Catalog.Width(kind), 5);
    }

    // Tolerance is about a third of the span, capped at 0.075, symmetric, never for a span <= 0.
    [Theory]
    [InlineData(0.03f, 0.1f, true)]
    [InlineData(-0.03f, 0.1f, true)]
    [InlineData(0.04f, 0.1f, false)]
    [InlineData(0.07f, 1f, true)]
    [InlineData(-0.08f, 1f, false)] // a third of 1 would allow it; the cap does not
    [InlineData(0f, 0f, false)]
    [InlineData(0f, -1f, false)]
    public void CenterSnapTolerance(float offset, float span, bool snaps)
        => Assert.Equal(snaps, Cuts.CenterSnap(offset, span));

    // Left runs from the piece's start to x; each centre is the middle of its half.
    [Theory]
    [InlineData(0f, 1f, 0.2f, 0.7f, 0.3f, -0.15f, 0.35f)]  // the documented example
    [InlineData(2f, 1.2f, 1.5f, 0.1f, 1.1f, 1.45f, 2.05f)] // piece spans 1.4..2.6
    public void TrySplitGivesBothHalves(float center, float length, float x,
        float left, float right, float leftCenter, float rightCenter)
    {
        Assert.True(Cuts.TrySplit(center, length, x, out Slice cut));
        Assert.Equal(new[] { left, right, leftCenter, rightCenter },
            new[] { cut.Left, cut.Right, cut.LeftCenter, cut.RightCenter }, (a, b) => MathF.Abs(a - b) < 1e-5f);
    }

    [Theory]
    [InlineData(0f, 1f, 0.44f)]   // right half 0.06 < 6.5 cm
    [InlineData(0f, 1f, -0.44f)]  // left half 0.06
    [InlineData(0f, 1f, 0.7f)]    // x beyond the end: negative right half
    [InlineData(0f, 0.12f, 0f)]   // too short to give two 6.5 cm halves anywhere
    [InlineData(float.NaN, 1f, 0f)]
    [InlineData(0f, float.PositiveInfinity, 0f)]
    [InlineData(0f, 1f, float.NegativeInfinity)]
    [InlineData(-3e38f, 3e38f, 3e38f)] // finite inputs whose halves overflow
    public void TrySplitRefuses(float center, float length, float x)
        => Assert.False(Cuts.TrySplit(center, length, x, out _));

    [Fact]
    public void ConnectionsStayAForest()
    {
        var graph = new Connections();
        Assert.False(graph.Link(1, 1));   // self-link
        Assert.True(graph.Link(1, 2));
        Assert.True(graph.Link(2, 3));
        Assert.False(graph.Link(2, 1));   // repeat, either direction
        Assert.False(graph.CanLink(3, 1)); // 3-2-1 already joins them: would close a cycle
        Assert.False(graph.Link(3, 1));
        Assert.True(graph.Link(4, 5));
        Assert.True(graph.Link(3, 4));    // joining two separate trees is fine
        Assert.False(graph.Link(5, 1));
        graph.Unlink(4, 3);               // direction of the unlink does not matter
        Assert.True(graph.Link(5, 1));    // the old path 5-4-3-2-1 is gone
        Assert.False(graph.CanLink(3, 4)); // ...but 3-2-1-5-4 now exists
        graph.Clear();
        Assert.True(graph.Link(3, 1));
    }
}

public class BoundaryRuleTests
{
    [Fact]
    public void LongNailReachesTwiceAsFar()
    {
        Assert.Equal(0.115f, NailContact.Reach(false), 5);
        Assert.Equal(0.23f, NailContact.Reach(true), 5);
    }

    // Within 0.004 either side of the tip, and facing -0.15 or lower; both bounds inclusive.
    [Theory]
    [InlineData(0f, -1f, true)]
    [InlineData(0.004f, -0.15f, true)]
    [InlineData(-0.004f, -0.5f, true)]
    [InlineData(0.0045f, -1f, false)]
    [InlineData(0f, -0.14f, false)]
    public void NailTouchesAtTip(float distance, float facing, bool touches)
        => Assert.Equal(touches, NailContact.AtTip(distance, facing));

    [Theory]
    [InlineData("shed.v2", true)]
    [InlineData("console", true)]
    [InlineData("COMX", true)]   // not COM + digit
    [InlineData("COM12", true)]  // only one digit is reserved
    [InlineData("CON", false)]
    [InlineData("con.txt", false)]  // the part before the first dot decides
    [InlineData("CON .txt", false)] // trailing spaces before the dot are ignored, as on Windows
    [InlineData("Nul", false)]
    [InlineData("aux.tar.gz", false)]
    [InlineData("com3", false)]
    [InlineData("LPT1.save", false)]
    [InlineData("a/b", false)]
    [InlineData("a\0b", false)]
    [InlineData("shed.", false)]
    [InlineData("", false)]
    [InlineData("   ", false)]
    [InlineData(null, false)]
    public void ValidNameRules(string name, bool valid)
        => Assert.Equal(valid, BuildSlotFormat.ValidName(name));

    [Fact]
    public void ValidNameCapsLengthAt120()
    {
        Assert.True(BuildSlotFormat.ValidName(new string('a', 120)));
        Assert.False(BuildSlotFormat.ValidName(new string('a', 121)));
    }

    static BinaryReader Reader(Action<BinaryWriter> write)
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, System.Text.Encoding.UTF8, true)) write(w);
        ms.Position = 0;
        return new BinaryReader(ms);
    }

    [Fact]
    public void HeaderWritesVersionTwoAndReadsBoth()
    {
        var written = Reader(w => BuildSlotFormat.Header(w, "Level.Barn"));
        Assert.Equal(2, BuildSlotFormat.CheckHeader(written, "Level.Barn"));
        var old = Reader(w => { w.Write(BuildSlotFormat.VersionOne); w.Write("Level.Barn"); });
        Assert.Equal(1, BuildSlotFormat.CheckHeader(old, "Level.Barn"));
    }

    [Theory]
    [InlineData("BoneBuilder-3", "Level.Barn")] // unknown version
    [InlineData("BoneBuilder-2", "Level.Mine")] // saved in another level
    public void HeaderRefusesOtherVersionOrLevel(string tag, string scene)
    {
        var r = Reader(w => { w.Write(tag); w.Write(scene); });
        Assert.Throws<InvalidDataException>(() => BuildSlotFormat.CheckHeader(r, "Level.Barn"));
    }

    [Fact]
    public void EndNeedsFooterThenEndOfStream()
    {
        BuildSlotFormat.CheckEnd(Reader(BuildSlotFormat.Finish)); // exact end passes
        Assert.Throws<InvalidDataException>(() => BuildSlotFormat.CheckEnd(
            Reader(w => { BuildSlotFormat.Finish(w); w.Write((byte)0); }))); // trailing byte
        Assert.Throws<InvalidDataException>(() => BuildSlotFormat.CheckEnd(
            Reader(w => w.Write(BuildSlotFormat.Footer + 1)))); // wrong footer
        // Truncated inside the footer: the reader runs out of bytes.
        Assert.Throws<EndOfStreamException>(() => BuildSlotFormat.CheckEnd(
            Reader(w => w.Write((short)0x454E))));
    }

    [Theory]
    [InlineData(0, 1)]
    [InlineData(1, 0)]
    [InlineData(-1, 4)]
    [InlineData(1025, 1)]
    [InlineData(1, 1025)]
    public void PaintRefusesCanvasOutside1To1024(int width, int height)
    {
        var r = Reader(w => w.Write(new byte[64]));
        Assert.Throws<InvalidDataException>(() => BuildSlotFormat.ReadPaint(r, width, height));
    }

    [Fact]
    public void PaintReadsExactlyFourBytesPerPixel()
    {
        var r = Reader(w => { w.Write(Enumerable.Range(0, 24).Select(i => (byte)i).ToArray()); w.Write((byte)99); });
        Assert.Equal(Enumerable.Range(0, 24).Select(i => (byte)i), BuildSlotFormat.ReadPaint(r, 2, 3));
        Assert.Equal(99, r.ReadByte()); // nothing past the pixels was consumed
        // The 1024 cap is inclusive.
        Assert.Equal(4 << 20, BuildSlotFormat.ReadPaint(Reader(w => w.Write(new byte[4 << 20])), 1024, 1024).Length);
        // A short read throws rather than returning partial pixels.
        Assert.Throws<EndOfStreamException>(() => BuildSlotFormat.ReadPaint(Reader(w => w.Write(new byte[15])), 2, 2));
    }

    // Stroke from the origin to (dx, dy): a capsule with rounded ends; zero length is a circle.
    [Theory]
    [InlineData(0.5f, 0.09f, 1f, 0f, 0.1f, true)]
    [InlineData(0.5f, -0.11f, 1f, 0f, 0.1f, false)]
    [InlineData(1.05f, 0.05f, 1f, 0f, 0.1f, true)]   // round end
    [InlineData(1.08f, 0.08f, 1f, 0f, 0.1f, false)]  // a square end would include this corner
    [InlineData(-0.06f, -0.06f, 1f, 0f, 0.1f, true)] // round start
    [InlineData(-0.11f, 0f, 1f, 0f, 0.1f, false)]
    [InlineData(0.2f, 0.25f, 0.3f, 0.3f, 0.05f, true)] // 0.035 off a diagonal stroke
    [InlineData(0.3f, 0.1f, 0.3f, 0.3f, 0.05f, false)]
    [InlineData(0.06f, 0.06f, 0f, 0f, 0.1f, true)]   // zero-length stroke
    [InlineData(0.08f, 0.08f, 0f, 0f, 0.1f, false)]
    public void StrokeIsACapsule(float x, float y, float dx, float dy, float radius, bool inside)
        => Assert.Equal(inside, FinishGeometry.InStroke(x, y, dx, dy, radius));

    [Theory]
    [InlineData(0.237f, 5, 0.25f)] // the documented example
    [InlineData(0.237f, 1, 0.24f)]
    [InlineData(-0.237f, 5, -0.25f)]
    [InlineData(0.02f, 5, 0f)]
    [InlineData(0.237f, 0, 0.237f)] // no grid
    [InlineData(0.237f, -5, 0.237f)]
    public void GridRoundsToNearestStep(float metres, int stepCm, float expected)
        => Assert.Equal(expected, FinishGeometry.Grid(metres, stepCm), 5);

    [Fact]
    public void ComponentsAreBreadthFirstInInsertionOrder()
    {
        // 2-3 arrives last but still merges {1,2} and {3,4}; a repeated or reversed edge adds nothing.
        var edges = new[] { (1, 2), (3, 4), (5, 6), (2, 3), (2, 1), (6, 5) };
        var parts = AssemblyTopology.Components(edges);
        Assert.Equal(new[] { new List<int> { 1, 2, 3, 4 }, new List<int> { 5, 6 } }, parts);
        Assert.Empty(AssemblyTopology.Components(Array.Empty<(int, int)>()));
    }
}

public class StockSolidRuleTests
{
    static readonly Vector3 PlankSize = new(1.2f, 0.035f, 0.18f);

    static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-5f)
        => Assert.True((expected - actual).magnitude < tolerance, $"expected {expected:R}, got {actual}");

    static float Volume(StockSolid solid) { solid.Build(out float v); return v; }

    static (float min, float max) Extent(StockSolid solid, Vector3 direction)
    {
        solid.ProjectExtent(direction, out float min, out float max);
        return (min, max);
    }

    [Fact]
    public void BoxIsCenteredWithOutwardFaces()
    {
        var box = StockSolid.Box(PlankSize);
        Assert.Equal(6, box.Count);
        Assert.All(box, face => Assert.Equal(4, face.Length));
        Assert.Equal(8, box.Corners.Length);
        Assert.All(box.Corners, c => Near(Vector3.Scale(PlankSize, new(Math.Sign(c.x), Math.Sign(c.y), Math.Sign(c.z))) * 0.5f, c));
        // Each face's normal is one of the six axes and its centre sits half the size out along it
        // (the right face at x = 0.6).
        var normals = box.Geometry.Select(g => g.normal).ToList();
        foreach (var axis in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
            Assert.Single(normals, n => n == axis);
        Assert.All(box.Geometry, g => Near(Vector3.Scale(g.normal, PlankSize) * 0.5f, g.center));
    }

    [Fact]
    public void ProjectExtentSpansTheCorners()
    {
        var box = StockSolid.Box(PlankSize);
        Assert.Equal((-0.6f, 0.6f), Extent(box, Vector3.right));
        Assert.Equal((-0.0175f, 0.0175f), Extent(box, Vector3.up));
        float diagonal = (0.6f + 0.0175f) / MathF.Sqrt(2);
        var (min, max) = Extent(box, new Vector3(1, 1, 0).normalized);
        Assert.Equal(-diagonal, min, 5);
        Assert.Equal(diagonal, max, 5);
    }

    [Fact]
    public void BuildGivesVolumeAndFlatFaces()
    {
        var mesh = StockSolid.Box(PlankSize).Build(out float volume);
        Assert.Equal(1.2f * 0.035f * 0.18f, volume, 6);
        // Every face keeps its own four corners (flat shading) and is fanned into two triangles.
        Assert.Equal(24, mesh.vertexCount);
        int[] triangles = mesh.triangles.ToArray();
        Assert.Equal(36, triangles.Length);
        for (int t = 0; t < triangles.Length; t += 3)
            Assert.Single(triangles.Skip(t).Take(3).Select(i => i / 4).Distinct());
        Assert.Equal(1f, Volume(StockSolid.Box(Vector3.one)), 5);
    }

    [Fact]
    public void ClipKeepsThePartBehindAndCapsIt()
    {
        var box = StockSolid.Box(Vector3.one);
        var plane = new Plane(Vector3.right, new Vector3(0.2f, 0, 0));
        var kept = box.Clip(plane);
        // The +x face lies wholly in front and is dropped; four side faces are trimmed; one cap.
        Assert.Equal(6, kept.Count);
        var (min, max) = Extent(kept, Vector3.right);
        Assert.Equal(-0.5f, min, 5);
        Assert.Equal(0.2f, max, 5);
        Assert.Equal(0.7f, Volume(kept), 5);
        Near(Vector3.right, new StockSolid.FaceGeometry(kept[^1]).normal); // cap faces out of the kept part
        // The flipped plane (as Split builds it) keeps the rest.
        var other = box.Clip(new Plane(-plane.normal, -plane.distance));
        Assert.Equal(0.3f, Volume(other), 5);
        Assert.Equal(0.2f, Extent(other, Vector3.right).min, 5);
        // The source solid is left unchanged.
        Assert.Equal(6, box.Count);
        Assert.Equal((-0.5f, 0.5f), Extent(box, Vector3.right));
        Assert.Equal(1f, Volume(box), 5);
        // Cutting one corner off removes a tetrahedron of legs 0.6: 1 - 0.6³/6.
        var corner = box.Clip(new Plane(Vector3.one, new Vector3(0.3f, 0.3f, 0.3f)));
        Assert.Equal(1f - 0.036f, Volume(corner), 4);
    }

    // Any plane through the centre halves a box, whatever its tilt; the cap takes the seam's shape.
    [Theory]
    [InlineData(1f, 0f, 0f, 4)]
    // Fails today: the seam holds each crossing twice (see report, StockSolid.cs:468).
    [InlineData(1f, 0f, 0.3f, 4)]
    [InlineData(1f, 1f, 0f, 4)]
    [InlineData(1f, 1f, 1f, 6)] // the hexagonal section
    public void ClipThroughCentreHalves(float nx, float ny, float nz, int capCorners)
    {
        var box = StockSolid.Box(Vector3.one);
        var plane = new Plane(new Vector3(nx, ny, nz), Vector3.zero);
        foreach (var side in new[] { plane, new Plane(-plane.normal, 0f) })
        {
            var half = box.Clip(side);
            Assert.Equal(0.5f, Volume(half), 5);
            Assert.Equal(capCorners, half[^1].Length);
            Near(side.normal, new StockSolid.FaceGeometry(half[^1]).normal);
        }
    }

    [Theory]
    [InlineData(0.7f)]  // solid wholly behind: nothing is cut
    [InlineData(-0.7f)] // solid wholly in front
    public void ClipMissIsNull(float x)
        => Assert.Null(StockSolid.Box(Vector3.one).Clip(new Plane(Vector3.right, new Vector3(x, 0, 0))));

    [Fact]
    public void MarkSegmentPicksTheFaceNearestTheContact()
    {
        var plank = StockSolid.Box(PlankSize);
        var cut = new Plane(Vector3.right, new Vector3(0.2f, 0, 0));
        // Contact above the top face: the mark runs across the top at x = 0.2.
        Assert.True(plank.MarkSegment(cut, new Vector3(0.2f, 0.03f, 0.02f), out var start, out var end, out var normal));
        Near(Vector3.up, normal);
        AssertEnds(new Vector3(0.2f, 0.0175f, -0.09f), new Vector3(0.2f, 0.0175f, 0.09f), start, end);
        // Contact off the front edge: the mark runs down the front face.
        Assert.True(plank.MarkSegment(cut, new Vector3(0.2f, 0f, 0.2f), out start, out end, out normal));
        Near(Vector3.forward, normal);
        AssertEnds(new Vector3(0.2f, -0.0175f, 0.09f), new Vector3(0.2f, 0.0175f, 0.09f), start, end);
        // A plane beyond the end crosses no face.
        Assert.False(plank.MarkSegment(new Plane(Vector3.right, new Vector3(0.7f, 0, 0)), Vector3.zero, out _, out _, out _));
    }

    static void AssertEnds(Vector3 a, Vector3 b, Vector3 start, Vector3 end)
    {
        // The order of the ends is not part of the rule.
        if ((a - start).magnitude > (b - start).magnitude) (a, b) = (b, a);
        Near(a, start);
        Near(b, end);
    }
}
