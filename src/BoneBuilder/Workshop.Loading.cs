/*
 * Loads a saved build from a gzip-compressed slot file and swaps it into the scene as one unit.
 * LoadBuild drives LoadJob.Run one step per frame. Run reads items, nails and seam beads in that
 * order. Each piece is spawned through StageItems into the shared staged list, frozen in place
 * with physics off. Nothing already in the scene is touched until the whole file has been read and
 * its end verified. If anything throws before the commit, JobCleanup destroys all staged pieces
 * and nail visuals, so the old build stays as it was.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BoneBuilder;

internal sealed partial class Workshop
{
	private sealed partial class LoadJob
	{
		internal IEnumerator Run()
		{
			// The header read sets context.version, which decides below both which fields exist
			// and which existing pieces count as replaced.
			LoadContext context = new LoadContext();
			using FileStream file = File.OpenRead(workshop.SlotPath);
			using GZipStream gzip = new GZipStream(file, CompressionMode.Decompress);
			using BinaryReader reader = new BinaryReader(gzip);
			context.version = BuildSlotFormat.CheckHeader(reader, SceneKey);
			Dictionary<Item, string> slotKeys = new Dictionary<Item, string>();
			int itemCount = Count(reader, 500);
			// Version 2 and later replace every existing item; version 1 replaces only material
			// stock (see LoadContext.Replaces).
			Item[] replaced = workshop.items.Values.Where(context.Replaces).ToArray();
			Fastener[] oldNails = workshop.nails.ToArray();
			// Checks the net count after replacement. With a limit of 100, 30 items present and 10
			// of them replaced, an 81-item slot gives 81 + 30 - 10 = 101 and is refused.
			if (itemCount + workshop.items.Count - replaced.Length > Mod.Limit.Value)
			{
				throw new InvalidDataException("Increase object limit to load this slot");
			}
			List<(Vector3 position, Quaternion rotation, bool frozen)> poses = new List<(Vector3 position, Quaternion rotation, bool frozen)>();
			for (int i = 0; i < itemCount; i++)
			{
				Kind kind = (Kind)reader.ReadInt32();
				if (!Enum.IsDefined(typeof(Kind), kind) || context.version == 1 && !Catalog.IsWood(kind) && !Catalog.IsMetal(kind))
				{
					throw new InvalidDataException("Invalid material");
				}
				Vector3 position = Vec(reader);
				Quaternion rotation = Rot(reader);
				bool frozen = reader.ReadBoolean();
				// Items are spawned one at a time, and the coroutine yields while each spawn is
				// pending.
				IEnumerator stage = StageItems(kind, position, rotation);
				while (stage.MoveNext())
				{
					yield return null;
				}
				// Item i is always at staged[i], because nails below are taken off the end of
				// staged again. Surface and bead indices in the file rely on this.
				Item item = staged[i];
				// The pose is only recorded here. Items stay kinematic with collisions off until
				// the commit applies it.
				poses.Add((position, rotation, frozen));
				// Colour, variant flag, holster slot key and layout marking exist only in version
				// 2 and later files.
				if (context.version >= 2)
				{
					Color32 color = GetColor(reader);
					item.alternate = reader.ReadBoolean();
					if (kind == Kind.DetailBrush || kind == Kind.Roller)
					{
						Tint(item, color);
					}
					if (kind == Kind.FoamGun || kind == Kind.NailGun)
					{
						ModeTint(item);
					}
					string slotKey = reader.ReadString();
					if (slotKey.Length > 0)
					{
						slotKeys[item] = slotKey;
					}
					if (reader.ReadBoolean())
					{
						// A layout marking is accepted only on wood. Any other item with one
						// rejects the whole load.
						if (!item.Wood)
						{
							throw new InvalidDataException("Invalid marking");
						}
						item.LayoutPlane = new Plane(Vec(reader), Number(reader));
						item.LayoutLine = Object.Instantiate(item.Mark.gameObject, item.Root).transform;
						item.LayoutLine.localPosition = Vec(reader);
						item.LayoutLine.localRotation = Rot(reader);
						item.LayoutLine.localScale = Vec(reader);
						StyleMark(item.LayoutLine);
					}
				}
				StockSolid solid = GetSolid(reader);
				if (solid != null)
				{
					Mesh mesh = solid.Build(out float volume);
					item.Shape(solid, mesh, volume);
				}
				// Material stock without a saved solid gets a box of its original size, so paint
				// face indices still have a solid to refer to.
				if (item.MaterialStock && item.Solid == null)
				{
					item.Solid = StockSolid.Box(item.OriginalSize);
				}
				int paintCount = Count(reader, item.Solid?.Count ?? 0);
				for (int p = 0; p < paintCount; p++)
				{
					// The paint record names a face of the item's solid by index. Count is given
					// the face count, which is zero when the item has no solid.
					Vector3[] face = item.Solid[reader.ReadInt32()];
					Vector3 right = Vec(reader);
					Vector3 up = Vec(reader);
					Vector2 offset = new Vector2(Number(reader), Number(reader));
					Vector2 size = new Vector2(Number(reader), Number(reader));
					int width = Count(reader, 1024);
					int height = Count(reader, 1024);
					if (width == 0 || height == 0 || size.x <= 0f || size.y <= 0f)
					{
						throw new InvalidDataException("Invalid paint size");
					}
					item.Canvas(face).RestorePixels(reader, right, up, offset, size, width, height, item.Solid);
				}
				workshop.saveStatus.ElementName = $"Loading {i + 1}/{itemCount}";
			}

			int nailCount = Count(reader, 500);
			// Only version 1 loads keep the non-stock items already in the scene, so only they add
			// to this second limit check.
			int kept = context.version != 1 ? 0 : workshop.items.Values.Count(p => !p.MaterialStock);
			if (itemCount + nailCount + kept > Mod.Limit.Value)
			{
				throw new InvalidDataException("Increase object limit to load this slot");
			}
			for (int i = 0; i < nailCount; i++)
			{
				Kind kind = (Kind)reader.ReadInt32();
				if (!Catalog.IsNail(kind))
				{
					throw new InvalidDataException("Invalid fastener");
				}
				// The surface is resolved against staged, which at this point holds exactly the
				// loaded items.
				NailSurface surface = workshop.ReadSurface(reader, staged, out Vector3 anchor);
				Vector3 axis = Vec(reader);
				Quaternion rotation = Rot(reader);
				// A temporary nail item is spawned at the anchor converted to world space. Only a
				// copy of its Visual is kept, parented to the surface.
				IEnumerator stage = StageItems(kind, surface.Root.TransformPoint(anchor), rotation);
				while (stage.MoveNext())
				{
					yield return null;
				}
				Item nail = staged[staged.Count - 1];
				Transform face = Object.Instantiate(nail.Visual.gameObject).transform;
				face.SetParent(surface.Root, false);
				face.rotation = rotation;
				face.gameObject.layer = surface.Physical.gameObject.layer;
				Fastener pin = new Fastener();
				pin.Kind = kind;
				pin.A = surface;
				pin.Face = face;
				pin.SurfaceLocal = anchor;
				pin.AxisLocal = axis;
				// The pin is listed before its remaining fields are read, so cleanup can destroy
				// its Face if a later read throws.
				pins.Add(pin);
				pin.Depth = Number(reader);
				// A depth of 1 or more means the nail is fully driven.
				pin.Complete = pin.Depth >= 1f;
				pin.HeadCut = reader.ReadBoolean();
				pin.TipCut = reader.ReadBoolean();
				if (reader.ReadBoolean())
				{
					workshop.ApplyGhost(pin);
				}
				pin.TrimmedSolid = GetSolid(reader);
				if (pin.TrimmedSolid != null)
				{
					pin.TrimmedMesh = pin.TrimmedSolid.Build(out _);
					face.GetComponentInChildren<MeshFilter>().sharedMesh = pin.TrimmedMesh;
				}
				pin.Position();
				// The temporary nail leaves staged and gets its physics flags back before
				// returning to its pool.
				staged.RemoveAt(staged.Count - 1);
				nail.Body.detectCollisions = true;
				nail.Body.isKinematic = false;
				nail.Pool.Despawn();
				int edgeCount = Count(reader, 500);
				for (int e = 0; e < edgeCount; e++)
				{
					NailSurface other = workshop.ReadSurface(reader, staged, out Vector3 otherAnchor);
					Edge edge = new Edge();
					edge.Owner = pin;
					edge.B = other;
					edge.AnchorB = otherAnchor;
					// Edges are only collected here. They join workshop.edges at the commit.
					pendingEdges.Add(edge);
				}
			}

			// The number of beads that may be passed to Count grows with the item count, 384 per
			// item.
			int beadCount = Count(reader, 384 * itemCount);
			for (int i = 0; i < beadCount; i++)
			{
				Item owner = staged[reader.ReadInt32()];
				int peerIndex = reader.ReadInt32();
				bool glue = context.version >= 2 && reader.ReadBoolean();
				// A peer index of -1 is accepted only for glue and gives a bead with no peer. Any
				// other out-of-range index throws and aborts the load.
				Item peer = peerIndex == -1 && glue ? null : staged[peerIndex];
				if (!newSeams.TryGetValue(owner, out Seam seam))
				{
					seam = new Seam();
					seam.owner = owner;
					// All beads of one owner share one seam, created on its first bead.
					seam.updateUntil = Time.time + 2f;
					newSeams[owner] = seam;
				}
				Bead bead = new Bead();
				bead.peer = peer;
				bead.glue = glue;
				bead.point = Vec(reader);
				bead.normal = Vec(reader);
				bead.peerPoint = Vec(reader);
				bead.ownerPoint = Vec(reader);
				bead.halfGap = Number(reader);
				bead.radius = Number(reader);
				bead.flatten = Number(reader);
				bead.color = GetColor(reader);
				float age = Number(reader);
				// The saved age is turned back into a birth time, so a bead saved 0.5 s old starts
				// 0.5 s old.
				bead.born = Time.time - age;
				// Glue with a peer is cured at once, a weld only after 1.4 s of age, and a bead
				// without a peer never. A weld saved at 1.0 s is uncured, one saved at 1.5 s is
				// cured.
				bead.cured = peer != null && (glue || age >= 1.4f);
				seam.beads.Add(bead);
			}
			// Past this point the file is fully validated, and the old scene is changed.
			BuildSlotFormat.CheckEnd(reader);

			foreach (Fastener old in oldNails)
			{
				// The index is looked up again for every nail because each removal shifts the
				// list. Nails already gone give -1 and are skipped.
				int index = workshop.nails.IndexOf(old);
				if (index >= 0)
				{
					workshop.RemoveNail(index);
				}
			}
			var receivers = Object.FindObjectsOfType<InventorySlotReceiver>();
			HashSet<int> replacedIds = new HashSet<int>(replaced.Select(p => p.Host.GetInstanceID()));
			// Replaced items sitting in holster slots are dropped before they are despawned.
			foreach (InventorySlotReceiver receiver in receivers)
			{
				if (receiver._slottedWeapon && receiver._slottedWeapon.interactableHost && replacedIds.Contains(receiver._slottedWeapon.interactableHost.GetInstanceID()))
				{
					receiver.DropWeapon();
				}
			}
			foreach (Item old in replaced)
			{
				if (old.Pool)
				{
					old.Unhold();
					old.Pool.Despawn();
				}
			}
			for (int i = 0; i < itemCount; i++)
			{
				Item item = staged[i];
				var pose = poses[i];
				item.Root.SetPositionAndRotation(pose.position, pose.rotation);
				item.Body.position = pose.position;
				item.Body.rotation = pose.rotation;
				item.Body.detectCollisions = true;
				item.Frozen = pose.frozen;
				item.Body.isKinematic = pose.frozen;
				item.SetDistantGrab(!pose.frozen);
				workshop.RefreshOutline(item);
			}
			// Syncs transforms so the restored poses are visible to physics before edges, bonds
			// and supports are rebuilt.
			Physics.SyncTransforms();
			workshop.nails.AddRange(pins);
			workshop.edges.AddRange(pendingEdges);
			foreach (KeyValuePair<Item, Seam> pair in newSeams)
			{
				workshop.seams.Add(pair.Key, pair.Value);
			}
			workshop.RestoreEdges();
			workshop.SyncFoamBonds();
			workshop.assemblyChanged = true;
			workshop.StabilizeAssemblies();
			workshop.RefreshSupports();

			int unavailable = 0;
			// Receivers are queried again after the drops above. Each saved slot key goes into the
			// first matching empty receiver, and failed inserts are counted.
			receivers = Object.FindObjectsOfType<InventorySlotReceiver>();
			foreach (KeyValuePair<Item, string> pair in slotKeys)
			{
				bool inserted = false;
				foreach (InventorySlotReceiver receiver in receivers)
				{
					if (SlotKey(receiver) == pair.Value && !receiver._slottedWeapon)
					{
						inserted = receiver.InsertInSlot(pair.Key.Host);
						break;
					}
				}
				if (!inserted)
				{
					unavailable++;
				}
			}
			// Set only after every step succeeded, which tells JobCleanup to keep what was
			// spawned.
			committed = true;
			workshop.saveStatus.ElementName = unavailable != 0
				? $"Loaded {itemCount} objects | {unavailable} unavailable slots"
				: $"Loaded {itemCount} objects: {workshop.saveSlot}";
		}

		/// <summary>
		/// Spawns one piece of the given kind from its crate reference and waits for it across
		/// frames. It then registers the piece, takes it out of workshop.excess, and appends it frozen
		/// and without collisions to staged.
		/// </summary>
		internal IEnumerator StageItems(Kind kind, Vector3 position, Quaternion rotation)
		{
			Spawnable spawnable = new Spawnable();

			spawnable.crateRef = new SpawnableCrateReference(Catalog.Prefix + kind);
			AssetSpawner.Register(spawnable);

			var awaiter = AssetSpawner.SpawnAsync(spawnable, position, rotation, new Il2CppSystem.Nullable<Vector3>(Vector3.one), null, true, new Il2CppSystem.Nullable<int>(), null, null, null).GetAwaiter();
			Poolee result;
			while (!awaiter.IsCompleted)
			{
				yield return null;
			}
			result = awaiter.GetResult();
			// A changed supplyGeneration or a missing result aborts the load, and any piece that
			// did spawn is despawned first.
			if (generation != workshop.supplyGeneration || !result)
			{
				if (result)
				{
					result.Despawn();
				}
				throw new InvalidOperationException("Load interrupted");
			}
			Item item = workshop.Register(result);
			if (item == null)
			{
				result.Despawn();
				throw new InvalidDataException($"Missing crate {kind}");
			}
			workshop.excess.Remove(item);
			item.Body.isKinematic = true;
			item.Body.detectCollisions = false;
			staged.Add(item);
		}
	}

	/// <summary>
	/// Holds the slot format version for one load, and with it the rule for which existing items
	/// the load replaces.
	/// </summary>
	private sealed class LoadContext
	{
		public int version;

		internal bool Replaces(Item item)
		{
			return version >= 2 || item.MaterialStock;
		}
	}

	/// <summary>
	/// Runs a load if the slot file exists, and otherwise only shows the slot. The job is stepped
	/// by hand because C# does not allow yield return inside a try that has a catch. Errors go to
	/// SaveError, and the finally block runs cleanup even if this coroutine is stopped early.
	/// </summary>
	private IEnumerator LoadBuild()
	{
		LoadJob job = new LoadJob();
		job.workshop = this;
		if (!File.Exists(SlotPath))
		{
			ShowSlot();
			yield break;
		}

		loading = true;
		job.staged = new List<Item>();
		job.pins = new List<Fastener>();
		job.pendingEdges = new List<Edge>();
		job.newSeams = new Dictionary<Item, Seam>();
		job.generation = supplyGeneration;
		job.committed = false;
		IEnumerator jobRoutine = job.Run();
		try
		{
			while (true)
			{
				bool more;
				try
				{
					more = jobRoutine.MoveNext();
				}
				catch (Exception ex)
				{
					SaveError(ex);
					break;
				}
				if (!more)
				{
					break;
				}
				yield return null;
			}
		}
		finally
		{
			JobCleanup(job, jobRoutine);
		}
	}

	/// <summary>
	/// Disposes the job routine so its using blocks close the file. Unless the job committed or
	/// supplyGeneration has changed, it destroys nail visuals and trimmed meshes and despawns
	/// staged items with their physics flags restored. It always clears loading.
	/// </summary>
	private void JobCleanup(LoadJob job, IEnumerator routine)
	{
		(routine as IDisposable)?.Dispose();
		if (!job.committed && job.generation == supplyGeneration)
		{
			foreach (Fastener pin in job.pins)
			{
				if (pin.Face)
				{
					Object.Destroy(pin.Face.gameObject);
				}
				if (pin.TrimmedMesh)
				{
					Object.Destroy(pin.TrimmedMesh);
				}
			}
			foreach (Item item in job.staged)
			{
				if (item.Pool)
				{
					item.Body.detectCollisions = true;
					item.Body.isKinematic = false;
					item.Pool.Despawn();
				}
			}
		}
		loading = false;
	}

	private enum Alignment
	{
		Floor,
		Wall,
		Post
	}
}
