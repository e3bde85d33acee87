/*
 * Sets up the mod and links its parts to the one shared Workshop. On initialization it creates a
 * saved preference category, with one entry per setting plus per-Kind grip and finger offsets, and
 * subscribes grip and level-unload hooks. After late initialization it builds the menu pages,
 * whose callbacks store the new value, save the file at once, and sometimes ask the Workshop to
 * refresh. Every frame it syncs poses and checks freeze buttons, and every physics step it ticks
 * the Workshop. Harmony patches register and forget pooled objects and suppress player and puppet
 * collision handling for tool rigidbodies.
 */
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using MelonLoader;
using System.Collections.Generic;
using System;
using UnityEngine;
using BoneLib.BoneMenu;

namespace BoneBuilder;

public sealed class Mod : MelonMod
{
    /// <summary>
    /// Static, so the Harmony patch classes below reach the same Workshop through Mod.World.
    /// </summary>
    internal static readonly Workshop World = new();
    internal static MelonPreferences_Entry<int> Limit, Dust; internal static MelonPreferences_Entry<bool> InstantPaint, TrimFoam, GhostNail;
    internal static MelonPreferences_Entry<int> Red, Green, Blue, BrushMm;
    internal static MelonPreferences_Entry<bool> Snapping, Eraser; internal static MelonPreferences_Entry<int> GridCm;
    internal static MelonPreferences_Entry<bool> Outline; internal static MelonPreferences_Entry<float> OutlineIntensity;
    internal static MelonPreferences_Entry<float> SnapDistance, SnapAngle, Gauge; internal static MelonPreferences_Entry<bool> UseGauge, CenterAssist, NailCollision, Sound, Diagnostics, HighQuality;
    /// <summary>
    /// For each Kind, 25 floats in five groups of five (one group per digit), read as
    /// FingerSettings[kind][finger * 5 + joint].
    /// </summary>
    internal static readonly Dictionary<Kind, MelonPreferences_Entry<float>[]> FingerSettings = new();
    /// <summary>
    /// For each Kind, six floats in the order of the axes array: three positions in centimetres,
    /// then three rotations in degrees.
    /// </summary>
    internal static readonly Dictionary<Kind, MelonPreferences_Entry<float>[]> GripSettings = new();
    static readonly string[] axes = { "X cm", "Y cm", "Z cm", "X degrees", "Y degrees", "Z degrees" };
    /// <summary>
    /// Assigned in OnInitializeMelon; Set saves through it, so every menu callback depends on
    /// initialization having run first.
    /// </summary>
    private static MelonPreferences_Category category;

    public override void OnInitializeMelon()
    {
        category = MelonPreferences.CreateCategory("BoneBuilder");
        Limit = category.CreateEntry("ObjectLimit", 90);
        Dust = category.CreateEntry("SawdustPerStroke", 2);
        InstantPaint = category.CreateEntry("InstantRoller", false);
        Red = category.CreateEntry("PaintRed", 255); Green = category.CreateEntry("PaintGreen", 255); Blue = category.CreateEntry("PaintBlue", 255);
        GhostNail = category.CreateEntry("GhostSeatedNail", false);
        TrimFoam = category.CreateEntry("TrimFoam", false); BrushMm = category.CreateEntry("BrushWidthMm", 8);
        Snapping = category.CreateEntry("BuildingSnap", true);
        SnapDistance = category.CreateEntry("SnapMetres", 0.065f);
        SnapAngle = category.CreateEntry("SnapDegrees", 22f);
        Outline = category.CreateEntry("FrozenOutline", true);
        OutlineIntensity = category.CreateEntry("FrozenOutlineIntensity", 0.7f);
        Eraser = category.CreateEntry("DetailBrushEraser", false);
        GridCm = category.CreateEntry("GridCentimetres", 0);
        Gauge = category.CreateEntry("GaugeMetres", 0.4f);
        UseGauge = category.CreateEntry("UseLengthGauge", false);
        NailCollision = category.CreateEntry("SeatedNailCollision", false);
        CenterAssist = category.CreateEntry("CenterAssist", true);
        // Keys are built from the Kind name plus an index, for example kind + "Grip" + 3, so
        // stored values are found by the enum member's name.
        foreach (Kind kind in Enum.GetValues(typeof(Kind)))
        {
            MelonPreferences_Entry<float>[] saved = new MelonPreferences_Entry<float>[6];
            for (int i = 0; i < 6; i++)
                saved[i] = category.CreateEntry(kind + "Grip" + i, 0f);
            // Dictionary.Add throws if the same kind is added again, so this loop must run only
            // once per load.
            GripSettings.Add(kind, saved);
            MelonPreferences_Entry<float>[] fingers = new MelonPreferences_Entry<float>[25];
            for (int i = 0; i < fingers.Length; i++)
                fingers[i] = category.CreateEntry(kind + "FingerOffset" + i, 0f);
            FingerSettings.Add(kind, fingers);
        }
        Sound = category.CreateEntry("Sound", true);
        Diagnostics = category.CreateEntry("Diagnostics", false); HighQuality = category.CreateEntry("HighSolverQuality", false);
        // The same three handlers are removed in OnDeinitializeMelon; a level unload resets the
        // Workshop.
        Hooking.OnGripAttached += Grab; Hooking.OnGripDetached += Release; Hooking.OnLevelUnloaded += World.Reset;
    }

    /// <summary>
    /// Each control starts from the value already loaded into its preference entry, so the entries
    /// must exist before this runs.
    /// </summary>
    public override void OnLateInitializeMelon()
    {
        Page root = Page.Root.CreatePage("BoneBuilder", Color.yellow), advanced = root.CreatePage("Advanced", Color.gray);
        Page tool = root.CreatePage("Tools", Color.yellow), assembly = root.CreatePage("Construction", Color.green);
        advanced.CreateBool("More solver iterations", Color.white, HighQuality.Value, v => Set(HighQuality, v));
        // The numbers are start value, step, minimum and maximum: sawdust moves by 1 from 0 to 6,
        // and the object limit moves by 10 from 20 to 500.
        tool.CreateInt("Sawdust per stroke", Color.white, Dust.Value, 1, 0, 6, v => Set(Dust, v));
        tool.CreateBool("Tool sounds", Color.white, Sound.Value, v => Set(Sound, v));
        advanced.CreateInt("Object limit", Color.white, Limit.Value, 10, 20, 500, v => Set(Limit, v));
        tool.CreateBool("Center snap (blue)", Color.cyan, CenterAssist.Value, v => Set(CenterAssist, v));
        assembly.CreateBool("Transparent nail until first hit", Color.white, GhostNail.Value, v => Set(GhostNail, v));
        // Toggles that affect objects already built also call a Workshop refresh after saving; the
        // others take effect when the Workshop next reads them.
        assembly.CreateBool("Seated nail collision", Color.white, NailCollision.Value, v => { Set(NailCollision, v); World.RefreshSupports(); });
        assembly.CreateBool("Frozen outline", Color.cyan, Outline.Value, v => { Set(Outline, v); World.UpdateOutlines(); });
        assembly.CreateFloat("Outline intensity", Color.cyan, OutlineIntensity.Value, 0.1f, 0.1f, 1f, v => { Set(OutlineIntensity, v); World.UpdateOutlines(); });
        Page snap = assembly.CreatePage("Building snap", Color.green);
        snap.CreateBool("Hold trigger to guide", Color.white, Snapping.Value, v => Set(Snapping, v));
        snap.CreateFloat("Distance (metres)", Color.white, SnapDistance.Value, 0.005f, 0.015f, 0.18f, v => Set(SnapDistance, v));
        snap.CreateFloat("Angle (degrees)", Color.white, SnapAngle.Value, 1f, 5f, 45f, v => Set(SnapAngle, v));
        // Each button captures its own cm from the loop, so "Grid 10 cm" stores 10 and "Grid off"
        // stores 0.
        foreach (int cm in new[] { 0, 1, 5, 10, 25 }) snap.CreateFunction(cm == 0 ? "Grid off" : $"Grid {cm} cm", Color.white, () => Set(GridCm, cm));
        Page finish = root.CreatePage("Finishing", Color.yellow);
        finish.CreateBool("Roller paints whole object", Color.white, InstantPaint.Value, v => Set(InstantPaint, v));
        finish.CreateInt("Brush width (mm)", Color.white, BrushMm.Value, 2, 2, 30, v => Set(BrushMm, v));
        // The label is chosen by comparing references with the three colour entries, and each
        // slider writes only the channel captured for it.
        foreach (MelonPreferences_Entry<int> channel in new[] { Red, Green, Blue }) finish.CreateInt(channel == Red ? "Red" : channel == Green ? "Green" : "Blue", Color.white, channel.Value, 1, 0, 255, v => Set(channel, v));
        finish.CreateFunction("Load RGB into held tools", Color.white, World.LoadColor);
        finish.CreateBool("Foam gun trims cured foam", Color.white, TrimFoam.Value, v => Set(TrimFoam, v));
        finish.CreateFunction("Remove paint from held wood", Color.white, World.ResetHeldPaint);
        finish.CreateBool("Detail brush eraser", Color.white, Eraser.Value, v => Set(Eraser, v));
        World.AddSaveMenu(root);
        World.AddFramingMenu(assembly);
        World.AddMarkingMenu(assembly);
        Page gauge = tool.CreatePage("Length gauge", Color.yellow);
        // The gauge value changes only when MeasureHeld reports success; otherwise the previous
        // length is kept.
        gauge.CreateFunction("Measure held wood", Color.white, () => { if (World.MeasureHeld(out float measured)) Set(Gauge, measured); });
        gauge.CreateBool("Repeat length", Color.white, UseGauge.Value, v => Set(UseGauge, v));
        Page gripRoot = root.CreatePage("Hand grips", Color.white);
        foreach (KeyValuePair<Kind, MelonPreferences_Entry<float>[]> entry in GripSettings)
        {
            Kind kind = entry.Key;
            Page part = gripRoot.CreatePage(kind.ToString(), Color.white);
            Page fingers = part.CreatePage("Fingers", Color.white);
            // The array order fixes the setting index, so Middle (2) Tip curl (4) maps to 2 * 5 +
            // 4 = 14.
            string[] digits = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
            string[] names = { "Base X", "Base Y", "Base Z", "Middle curl", "Tip curl" };
            for (int finger = 0; finger < digits.Length; finger++)
            {
                Page digit = fingers.CreatePage(digits[finger], Color.white);
                for (int joint = 0; joint < names.Length; joint++)
                {
                    // Held in a fresh local for each joint, so every slider's callback writes its
                    // own entry and refreshes only this kind.
                    var setting = FingerSettings[kind][finger * 5 + joint];
                    digit.CreateFloat(names[joint], Color.white, setting.Value, 2f, -120f, 120f, v => { Set(setting, v); World.RefreshFingers(kind); });
                }
            }
            for (int axis = 0; axis < axes.Length; axis++)
            {
                var setting = entry.Value[axis];
                // The first three axes are positions, limited to ±20 in steps of 0.5; the rest are
                // rotations, limited to ±180 in steps of 5.
                float limit = axis < 3 ? 20f : 180f;
                part.CreateFloat(axes[axis], Color.white, setting.Value, axis < 3 ? .5f : 5f, -limit, limit, v => { Set(setting, v); World.RefreshGrips(kind); });
            }
        }
        advanced.CreateBool("Diagnostics", Color.white, Diagnostics.Value, v => Set(Diagnostics, v));
        Page help = root.CreatePage("Help & controls", Color.white);
        // These entries only display text; their callbacks do nothing.
        foreach (string line in new[] { "Grip stock + trigger: preview", "Green + B/Y: place", "Red: overlap or external anchor", "Foam gun B/Y: foam or white glue",
                                         "NailGun B/Y: length; trigger on green", "Grip + B/Y: freeze or release",
                                         "Touch swatch + trigger: load paint", "Touch wood + trigger: apply finish" })
            help.CreateFunction(line, Color.white, () => { });
        advanced.CreateFunction("Clear BoneBuilder objects", Color.yellow, World.ClearObjects);
    }

    /// <summary>
    /// Every menu change rewrites the whole category file right away.
    /// </summary>
    private static void Set<T>(MelonPreferences_Entry<T> setting, T value) { setting.Value = value; category.SaveToFile(false); }
    private static void Grab(Grip grip, Hand hand) => World.GrabGrip(grip, hand);
    /// <summary>
    /// The grip and hand are used only to find the Poolee above the released grip, which is passed
    /// to CaptureContact.
    /// </summary>
    private static void Release(Grip grip, Hand hand) => World.CaptureContact(grip.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>());
    public override void OnUpdate() { World.SyncMemberPoses(); World.CheckFreezeButtons(); }
    public override void OnFixedUpdate() => World.Tick();
    /// <summary>
    /// Removes the same method-group handlers that were added, then clears the Workshop.
    /// </summary>
    public override void OnDeinitializeMelon() { Hooking.OnGripAttached -= Grab; Hooking.OnGripDetached -= Release; Hooking.OnLevelUnloaded -= World.Reset; World.Reset(); }
}

/// <summary>
/// Runs after a pooled object spawns, so the Workshop sees every spawned Poolee.
/// </summary>
[HarmonyPatch(typeof(Il2CppSLZ.Marrow.Pool.Poolee), "OnSpawn")]
internal static class SpawnHook
{
    private static void Postfix(Il2CppSLZ.Marrow.Pool.Poolee __instance) => Mod.World.Register(__instance);
}

[HarmonyPatch(typeof(Il2CppSLZ.Marrow.Pool.Poolee), "OnDespawnEvent")]
internal static class DespawnHook
{
    /// <summary>
    /// Despawn and destroy both forget the object before the Poolee's own handling runs.
    /// </summary>
    private static void Prefix(Il2CppSLZ.Marrow.Pool.Poolee __instance) => Mod.World.Forget(__instance);
}

[HarmonyPatch(typeof(Il2CppSLZ.Marrow.Pool.Poolee), "OnDestroy")]
internal static class DestroyHook
{
    private static void Prefix(Il2CppSLZ.Marrow.Pool.Poolee __instance) => Mod.World.Forget(__instance);
}

[HarmonyPatch(typeof(PlayerDamageReceiver), "OnCollisionEnter")]
internal static class PlayerContact
{
    /// <summary>
    /// Returning false makes Harmony skip the original collision handler, so a tool's rigidbody
    /// hitting the player triggers none of it; __0 is the first argument.
    /// </summary>
    private static bool Prefix(UnityEngine.Collision __0) => !Mod.World.IsTool(__0.rigidbody);
}

[HarmonyPatch(typeof(MuscleCollisionBroadcaster), "OnCollisionEnter")]
internal static class PuppetContact
{
    private static bool Prefix(UnityEngine.Collision __0) => !Mod.World.IsTool(__0.rigidbody);
}
