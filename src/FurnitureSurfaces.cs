using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Safehouse {
/// <summary>
/// The actual meshes as Unity colliders, for the casts that need them — the stick-on wick and the
/// pointer. Bounds answer "was this in the box", this answers "did the ray touch the object".
///
/// Each probe is a copy of the decoration's template, kept in its own scene with its own 3D physics,
/// with every mesh renderer turned off. A mesh that ReadableModel can't give back becomes a box
/// collider of its bounds, so "no wick here" is still an answer.
/// </summary>
internal sealed class FurnitureSurfaces : System.IDisposable {
	const int GRID = 42;
	readonly Dictionary<Decor, Collider[]> probes = new Dictionary<Decor, Collider[]>();
	Scene scene;

	/// <summary>
	/// The probe colliders for a decoration, ready to be struck by a ray. Built once per decor and
	/// cached until the query scene is gone.
	/// </summary>
	Collider[] For(Decor d) {
		if (!scene.IsValid() || !scene.isLoaded) {
			// Cached colliders lived in the lost scene, so they are dropped with it.
			probes.Clear();
			scene = SceneManager.CreateScene("Safehouse Studio furniture queries",
				new CreateSceneParameters(LocalPhysicsMode.Physics3D));
		}
		Collider[] cached;
		if (probes.TryGetValue(d, out cached)) return cached;
		var host = new GameObject("Surface probes");
		host.SetActive(false);
		SceneManager.MoveGameObjectToScene(host, scene);
		// Every renderer off before anything can draw.
		try {
			var probe = Object.Instantiate(d.template, host.transform, false);
			foreach (var mr in probe.GetComponentsInChildren<MeshRenderer>(true)) mr.enabled = false;
			var cols = new List<Collider>();
			foreach (var mf in probe.GetComponentsInChildren<MeshFilter>(true)) {
				if (!mf.sharedMesh) continue;
				var readable = ReadableModel.Get(mf.sharedMesh);
				// Null: a box, so "no wick here" is an answer.
				if (!readable) {
					var bc = mf.gameObject.AddComponent<BoxCollider>();
					bc.center = mf.sharedMesh.bounds.center;
					bc.size = mf.sharedMesh.bounds.size;
					cols.Add(bc);
				} else {
					var mc = mf.gameObject.AddComponent<MeshCollider>();
					mc.sharedMesh = readable;
					cols.Add(mc);
				}
			}
			host.SetActive(true); // new colliders enter the physics world on this
			Physics.SyncTransforms();
			probes[d] = cols.ToArray();
			return probes[d];
		} catch {
			// A half-built probe must not stay behind in the query scene.
			host.SetActive(false); Object.Destroy(host); throw;
		}
	}

	/// <summary>
	/// Every wick seat d presents, from one downward ray per grid cell.
	/// </summary>
	internal Vector3[] WickAnchors(Decor d) {
		var b = d.bounds;
		var heights = new float[GRID * GRID];
		// The grid is square, spanning the larger of the XZ extents around the centre of the bounds.
		float pitch = Mathf.Max(b.size.x, b.size.z) / GRID;
		var colliders = For(d); // once, not once per ray
		for (int j = 0; j < GRID; j++)
			for (int i = 0; i < GRID; i++) {
				var origin = new Vector3(b.center.x + (i + .5f - GRID / 2f) * pitch,
					b.max.y + .01f, b.center.z + (j + .5f - GRID / 2f) * pitch);
				var ray = new Ray(origin, Vector3.down);
				// Rays start 0.01 above the bounds and reach 0.01 below them.
				float dist = b.size.y + .02f, seat = float.NaN;
				foreach (var c in colliders) {
					RaycastHit h;
					// A seat is a face that points back up; the nearest such hit wins.
					if (c.Raycast(ray, out h, dist) && h.normal.y > 0.45f) { dist = h.distance; seat = h.point.y; }
				}
				// Row-major: cell (i, j) sits at j * GRID + i.
				heights[j * GRID + i] = seat; // NaN: nothing to sit on
			}
		return CandleWicks.Locate(b, heights, GRID);
	}

	/// <summary>
	/// Which part of a decoration a ray through it arrives at, given the placement's transform: the
	/// nearest hit on the real meshes within reach, as a world point and world normal.
	/// </summary>
	internal bool Trace(Decor d, Transform placement, Ray world, float reach,
			out Vector3 point, out Vector3 normal) {
		point = normal = default;
		// Direction into local space undoes translation AND any scale on it; cast at unit length either
		// way so the reach is scaled along with it.
		var dir = placement.InverseTransformVector(world.direction);
		// Written as !(n > 0) so a NaN magnitude is rejected along with zero.
		float n = dir.magnitude; if (!(n > 0f)) return false;
		var probe = new Ray(placement.InverseTransformPoint(world.origin), dir / n);
		// Local distances scale by n. With uniform scale 2, n is 0.5, so a world reach of 10
		// becomes 5 local units, and hit distances stay comparable with it.
		float best = reach * n;
		// A ray that misses the bounds, or enters them beyond reach, cannot touch any probe, so
		// this rejects it cheaply.
		if (!d.bounds.IntersectRay(probe, out float inside) || inside > best) return false;
		bool hit = false;
		var colliders = For(d); // once, not once per ray
		foreach (var c in colliders) {
			RaycastHit h;
			// Each later collider is limited to the nearest distance so far, so the loop ends on
			// the closest hit.
			if (!c.Raycast(probe, out h, best)) continue;
			best = h.distance; point = placement.TransformPoint(h.point);
			// Normals go through the inverse transpose so they stay perpendicular to the surface
			// under non-uniform scale.
			normal = placement.worldToLocalMatrix.transpose.MultiplyVector(h.normal).normalized;
			hit = true;
		}
		return hit;
	}

	/// <summary>
	/// Drops the cached probes and unloads the query scene.
	/// </summary>
	public void Dispose() {
		probes.Clear();
		if (scene.IsValid() && scene.isLoaded) SceneManager.UnloadSceneAsync(scene);
		scene = default;
	}
}}
