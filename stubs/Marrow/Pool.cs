/*
 * Stand-in for the game's crate warehouse and spawn pool (Il2CppSLZ.Marrow.Warehouse, .Data, .Pool,
 * .SceneStreaming). The host registers a prefab under a barcode; a spawn asked for during one frame
 * is built on the next (Step), copying the prefab with its Poolee and calling Poolee.OnSpawn, and
 * its task completes then. Despawn raises OnDespawnEvent and deactivates the object; destroying it
 * raises OnDestroy. Those three are the methods Harmony patches, so they are never inlined.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppCysharp.Threading.Tasks;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Warehouse;
using MelonLoader;
using UnityEngine;

namespace Il2CppSLZ.Marrow.Warehouse
{
    public sealed class Barcode : Il2CppSystem.Object { public string ID; }
    public class Scannable : ScriptableObject { public Barcode Barcode; }
    public class Crate : Scannable { }
    public sealed class SpawnableCrate : Crate { public GameObject Prefab; }
    public sealed class LevelCrate : Crate { }
    public sealed class SpawnableCrateReference : Il2CppSystem.Object
    {
        public SpawnableCrateReference(string barcode) => Barcode = new Barcode { ID = barcode };
        public Barcode Barcode { get; }
    }
}

namespace Il2CppSLZ.Marrow.Data
{
    public sealed class Spawnable : Il2CppSystem.Object { public SpawnableCrateReference crateRef; }
}

namespace Il2CppSLZ.Marrow.SceneStreaming
{
    public sealed class StreamSession { public LevelCrate Level; }
    public static class SceneStreamer { public static StreamSession Session { get; set; } }
}

namespace Il2CppSLZ.Marrow.Pool
{
    public sealed class Poolee : MonoBehaviour
    {
        public SpawnableCrate SpawnableCrate;
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnSpawn() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDespawnEvent() { }
        [MethodImpl(MethodImplOptions.NoInlining)] public void OnDestroy() { }
        public void Despawn() { if (!gameObject.activeSelf) return; OnDespawnEvent(); gameObject.SetActive(false); }
        protected override void OnDestroyed() => OnDestroy();
    }

    public static class AssetSpawner
    {
        private static readonly Dictionary<string, SpawnableCrate> crates = new();
        private static readonly List<(Spawnable what, Vector3 position, Quaternion rotation, Vector3 scale, int frame, UniTaskSource<Poolee> done)> pending = new();

        /// <summary>Host handle: the crate that a barcode spawns.</summary>
        public static SpawnableCrate RegisterCrate(string barcode, GameObject prefab)
        {
            prefab.SetActive(false);
            return crates[barcode] = new SpawnableCrate { name = barcode, Barcode = new Barcode { ID = barcode }, Prefab = prefab };
        }
        // Crates are known by their barcode from RegisterCrate, so a spawnable needs no registering.
        public static void Register(Spawnable spawnable) { }

        public static UniTask<Poolee> SpawnAsync(Spawnable spawnable, Vector3 position, Quaternion rotation, Il2CppSystem.Nullable<Vector3> scale,
            object group, bool ignorePolicy, Il2CppSystem.Nullable<int> layer, object spawnAction, object despawnAction, object other)
        {
            UniTaskSource<Poolee> done = new();
            pending.Add((spawnable, position, rotation, scale != null && scale.HasValue ? scale.Value : Vector3.one, Time.frameCount, done));
            return new UniTask<Poolee>(done);
        }

        /// <summary>Host handle: builds the spawns asked for before this frame.</summary>
        public static void Step()
        {
            foreach (var spawn in pending.FindAll(p => p.frame < Time.frameCount))
            {
                pending.Remove(spawn);
                string barcode = spawn.what.crateRef.Barcode.ID;
                if (!crates.TryGetValue(barcode, out SpawnableCrate crate)) { MelonLogger.Warning("No crate " + barcode); spawn.done.SetResult(null); continue; }
                GameObject made = Object.Instantiate(crate.Prefab);
                made.name = barcode;
                made.transform.SetPositionAndRotation(spawn.position, spawn.rotation);
                made.transform.localScale = Vector3.Scale(made.transform.localScale, spawn.scale);
                made.SetActive(true);
                Poolee poolee = made.GetComponent<Poolee>() ?? made.AddComponent<Poolee>();
                poolee.SpawnableCrate = crate;
                poolee.OnSpawn();
                spawn.done.SetResult(poolee);
            }
        }
    }
}
