/*
 * Stand-in for BoneLib's player access, hooks and crate spawning: the host sets the player's hands
 * and chest, and raises the level-unload hook; hands raise the grip hooks.
 */
using System;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace BoneLib;

public static class Player
{
    public static Hand LeftHand { get; set; }
    public static Hand RightHand { get; set; }
    public static Transform Chest { get; set; }
    public static bool HandsExist => LeftHand && RightHand;
}

public static class Hooking
{
    public static Action OnLevelUnloaded;
    public static Action<Grip, Hand> OnGripAttached, OnGripDetached;
}

public static class HelperMethods
{
    public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale, bool ignorePolicy, Action<GameObject> spawnAction, Action<GameObject> despawnAction)
        => AssetSpawner.SpawnAsync(new Spawnable { crateRef = new SpawnableCrateReference(barcode) }, position, rotation, new Il2CppSystem.Nullable<Vector3>(scale), null, ignorePolicy, null, spawnAction, despawnAction, null);
}
