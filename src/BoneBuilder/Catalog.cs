/*
 * Names every spawnable tool and material and gives the stock its dimensions. Group tests such as
 * IsWood and IsBeam sort the kinds, and Length, Height and Width pick a size by group, so a new
 * kind gets plank sizes unless it is added to a group or a switch.
 */
namespace BoneBuilder;

/// <summary>
/// Every tool and material, and what it is called and how big it is.
/// </summary>
public enum Kind
{
    Plank,      // 1m2 long, 180mm wide, 35mm thick
    ShortPlank, // 650mm long
    Beam,       // 1m6x100x100
    Saw,
    Hammer,
    Nail,
    LongNail,
    PlywoodSmall,
    PlywoodMedium,
    PlywoodLarge,
    NailCutters,
    Beam240, Beam320, Beam480,                 // 2.4m, 3.2m and 4.8m beams
    SmallAngle, LargeAngle, FlatPlate, ReinforcedAngle,
    Roller, DetailBrush, PaintTray, FoamGun, NailGun,
}

public static class Catalog
{
    public const string Author = "Workshop";
    public const string Pallet = "BoneBuilder";
    /// <summary>
    /// The prefix joins to "Workshop.BoneBuilder.Spawnable.".
    /// </summary>
    public const string Prefix = Author + "." + Pallet + ".Spawnable.";

    public static bool IsNail(Kind kind) => kind == Kind.Nail || kind == Kind.LongNail;
    public static bool IsPlywood(Kind kind) => kind == Kind.PlywoodSmall || kind == Kind.PlywoodMedium || kind == Kind.PlywoodLarge;
    public static bool IsBeam(Kind k) => k == Kind.Beam || k == Kind.Beam240 || k == Kind.Beam320 || k == Kind.Beam480;
    public static bool IsMetal(Kind k) => k == Kind.SmallAngle || k == Kind.LargeAngle || k == Kind.FlatPlate || k == Kind.ReinforcedAngle;
    public static bool IsFinish(Kind k) => k == Kind.Roller || k == Kind.DetailBrush || k == Kind.PaintTray || k == Kind.FoamGun || k == Kind.NailGun;

    public static bool IsWood(Kind kind) => kind == Kind.Plank || kind == Kind.ShortPlank || IsBeam(kind) || IsPlywood(kind);

    /// <summary>
    /// Along its own length.
    /// </summary>
    public static float Length(Kind kind) => IsPlywood(kind) ? PlyLength(kind) : BaseLength(kind);

    /// <summary>
    /// Every kind not listed, including the plank, the tools and the fittings, gets 1.2.
    /// </summary>
    static float BaseLength(Kind kind) => kind switch
    {
        Kind.Beam => 1.6f,
        Kind.Beam240 => 2.4f,
        Kind.Beam320 => 3.2f,
        Kind.Beam480 => 4.8f,
        Kind.ShortPlank => 0.65f,
        _ => 1.2f,
    };

    /// <summary>
    /// PlywoodLarge, and any kind that is not plywood, gets 2.4.
    /// </summary>
    static float PlyLength(Kind kind) => kind switch
    {
        Kind.PlywoodSmall => 0.6f,
        Kind.PlywoodMedium => 1.2f,
        _ => 2.4f,
    };

    public static float Height(Kind kind) => IsPlywood(kind) ? 0.018f : IsBeam(kind) ? 0.1f : 0.035f;

    /// <summary>
    /// Across. A sheet of ply is half as wide as it is long.
    /// </summary>
    public static float Width(Kind kind) => IsPlywood(kind) ? Length(kind) * 0.5f : IsBeam(kind) ? 0.1f : 0.18f;
}
