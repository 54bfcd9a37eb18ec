/*
 * Gives a placed decoration grippable collision surfaces built from its own meshes, and holds them
 * off while the player's character controller overlaps them. Apply adds the component only for
 * solid pieces or reuses one already present. Configure rebuilds the surfaces when scale, poster
 * format or art margins change, then arms them when they are rebuilt, moved or inactive. Arming is
 * retried every FixedUpdate until a player controller exists, is enabled and lies clear of the
 * surfaces' bounds. Collision meshes made here are owned by the component and destroyed with the
 * surfaces on rebuild or destroy.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Safehouse {

internal sealed class DecorationPhysics : MonoBehaviour {
  private GameObject contacts;
  private Bounds localBounds;
  private bool wanted;
  private bool waiting;
  private Vector3 bakedScale;
  private Vector3 previousPosition;
  private Quaternion previousRotation;
  private int previousFormat;
  private bool previousMargins;
  private readonly List<Mesh> meshes = new List<Mesh>();

  /// <summary>
  /// True only for a solid piece whose scene object carries this component, wants surfaces and is
  /// still holding them off.
  /// </summary>
  internal static bool Pending(RoomView view, Piece piece) {
    GameObject node;
    DecorationPhysics physics;
    return piece != null && piece.solid && view.objects.TryGetValue(piece.id, out node) &&
      node != null && node.TryGetComponent(out physics) && physics.wanted && physics.waiting;
  }

  internal static void Apply(GameObject placed, Piece piece, Decor def) {
    DecorationPhysics physics = placed.GetComponent<DecorationPhysics>();
    // A piece that was never solid gets no component; an existing one is still configured, so
    // switching solid off can hide its surfaces.
    if (physics == null && !piece.solid) return;
    if (physics == null) physics = placed.AddComponent<DecorationPhysics>();
    physics.Configure(piece, def);
  }

  private void Configure(Piece piece, Decor def) {
    // Tracked with scale and poster format; a change in any of the three rebuilds the surfaces
    // from the current meshes.
    bool artMargins = piece.cropZoom == 0f
      && piece.posterFormat != 0 && PosterFrame.IsCustom(def);
    bool rebuild = contacts == null || bakedScale != transform.localScale ||
      previousFormat != piece.posterFormat || previousMargins != artMargins;
    bool moved = previousPosition != transform.localPosition ||
      previousRotation != transform.localRotation;
    // Stored before the solid check, so a later re-enable compares against the latest transform.
    previousPosition = transform.localPosition;
    previousRotation = transform.localRotation;
    wanted = piece.solid;
    // Surfaces are hidden but kept; turning solid back on reuses them unless a rebuild is needed.
    if (!wanted) {
      if (contacts != null) contacts.SetActive(false);
      waiting = false;
      return;
    }
    if (rebuild) {
      ResetContacts();
      bakedScale = transform.localScale;
      previousFormat = piece.posterFormat;
      previousMargins = artMargins;
      Build(def);
    }
    // The inactive case also re-arms surfaces that are still held off.
    if (rebuild || moved || !contacts.activeSelf) ArmWhenClear();
  }

  private void ArmWhenClear() {
    if (contacts == null || !wanted) return;
    ENT_Player player = ENT_Player.playerObject;
    CharacterController cc = player == null ? null : player.cCon;
    // A missing player or a disabled controller counts as blocked, so the surfaces stay off and
    // FixedUpdate tries again.
    waiting = cc == null || !cc.enabled || PlayerInside(cc);
    if (!waiting && !contacts.activeSelf) {
      // The layer is chosen again at arming, because the player's masks may have changed since
      // Build.
      int layer = SurfaceLayer(player);
      foreach (Transform child in contacts.transform) child.gameObject.layer = layer;
    }
    contacts.SetActive(!waiting);
  }

  private bool PlayerInside(CharacterController cc) {
    Transform contactTransform = contacts.transform;
    Bounds player = cc.bounds;
    // The player box is mapped into the surfaces' local space and tested against their union
    // there. Rotation can only enlarge the mapped box, which errs toward waiting.
    Bounds local = TransformBounds(contactTransform.worldToLocalMatrix, player);
    return localBounds.Intersects(local);
  }

  /// <summary>
  /// Maps all eight corners and encapsulates them. Bit 0 picks x, bit 1 picks y and bit 2 picks z,
  /// so i = 5 (binary 101) gives (max.x, min.y, max.z).
  /// </summary>
  internal static Bounds TransformBounds(Matrix4x4 map, Bounds world) {
    Bounds result = new Bounds(map.MultiplyPoint3x4(world.center), Vector3.zero);
    for (int i = 0; i < 8; i++) {
      Vector3 corner = new Vector3(
        (i & 1) == 0 ? world.min.x : world.max.x,
        (i & 2) == 0 ? world.min.y : world.max.y,
        (i & 4) == 0 ? world.min.z : world.max.z);
      result.Encapsulate(map.MultiplyPoint3x4(corner));
    }
    return result;
  }

  private void FixedUpdate() {
    if (waiting) ArmWhenClear();
  }

  private void OnDisable() {
    if (contacts != null) contacts.SetActive(false);
  }

  /// <summary>
  /// Re-enabling checks the player's clearance again, since OnDisable switched the surfaces off.
  /// </summary>
  private void OnEnable() {
    if (wanted && contacts != null) ArmWhenClear();
  }

  /// <summary>
  /// The first pass takes the lowest layer that is in the interact mask and in the step or jump
  /// mask. The second pass drops the step/jump requirement. Both passes skip layer 2 (Unity's
  /// Ignore Raycast) and any layer that ignores collisions with the player's layer. With no player,
  /// every mask bit is set, and the result falls back to 0.
  /// </summary>
  private static int SurfaceLayer(ENT_Player p) {
    int playerMask = p == null ? unchecked((int)0xffffffff) : p.interactMask.value;
    int colliderMask = p == null ? unchecked((int)0xffffffff) : p.stepMask.value | p.jumpMask.value;
    int playerLayer = p != null && p.cCon != null ? p.cCon.gameObject.layer : 0;
    for (int pass = 0; pass < 2; pass++)
      for (int i = 0; i < 32; i++)
        if ((playerMask & (1 << i)) != 0 && (pass == 1 || (colliderMask & (1 << i)) != 0) &&
            i != 2 && !Physics.GetIgnoreLayerCollision(playerLayer, i)) return i;
    return 0;
  }

  private void Build(Decor def) {
    contacts = new GameObject("Decoration surfaces");
    contacts.SetActive(false);
    Transform parent = contacts.transform;
    parent.SetParent(transform, false);
    // The inverse scale makes the vertices mapped below carry the decoration's own scale, which is
    // why a scale change forces a rebuild.
    parent.localScale = new Vector3(1f / bakedScale.x, 1f / bakedScale.y, 1f / bakedScale.z);
    int layer = SurfaceLayer(ENT_Player.playerObject);
    bool first = true;
    foreach (MeshFilter source in GetComponentsInChildren<MeshFilter>(true)) {
      // Skips inactive meshes and those belonging to candle flames, touch waves or switch art.
      if (!source.gameObject.activeSelf || source.GetComponentInParent<CandleLight>() != null ||
          source.GetComponent<TouchWave>() != null ||
          source.name == "Switch outline" || source.GetComponentInParent<SwitchArt>() != null) continue;
      Mesh sharedMesh = source.sharedMesh;
      if (sharedMesh == null || sharedMesh.vertexCount < 3) continue;
      Matrix4x4 map = parent.worldToLocalMatrix * source.transform.localToWorldMatrix;
      GameObject node = new GameObject("Grippable surface");
      node.transform.SetParent(parent, false);
      node.layer = layer;
      Bounds bounds = Shape(node, sharedMesh, map, def.id == "milk" || def.id == "cookie");
      // The union starts from the first surface rather than an empty box, so the origin is not
      // swept in.
      if (first) { localBounds = bounds; first = false; }
      else localBounds.Encapsulate(bounds);
      var tag = node.AddComponent<ObjectTagger>();
      tag.AddTag("Handhold");
      tag.AddTag("GrabInFocus");
      var hold = node.AddComponent<CL_Handhold>();
      hold.secure = true;
      hold.useSharedHandholdMaterial = false;
      hold.modules = new List<HandholdModule>();
      hold.activeEvent = new UnityEngine.Events.UnityEvent();
      hold.stopEvent = new UnityEngine.Events.UnityEvent();
      hold.hammerEvent = new UnityEngine.Events.UnityEvent();
      node.AddComponent<ReleaseGrip>();
    }
  }

  private Bounds Shape(GameObject node, Mesh source, Matrix4x4 map, bool convex) {
    Mesh readable = ReadableModel.Get(source);
    if (readable != null && readable.vertexCount >= 3) {
      Vector3[] vertices = readable.vertices;
      for (int i = 0; i < vertices.Length; i++) vertices[i] = map.MultiplyPoint3x4(vertices[i]);
      int[] indices = readable.triangles;
      // A mirroring map flips the faces inside out; swapping two indices per triangle restores
      // outward winding.
      if (map.determinant < 0f) {
        for (int i = 0; i < indices.Length; i += 3) {
          int swap = indices[i]; indices[i] = indices[i + 2]; indices[i + 2] = swap;
        }
      }
      if (indices.Length >= 3) {
        var mesh = new Mesh {
          name = "Decoration collision",
          indexFormat = readable.indexFormat,
          vertices = vertices,
          triangles = indices
        };
        mesh.RecalculateBounds();
        meshes.Add(mesh);
        MeshCollider collider = node.AddComponent<MeshCollider>();
        // Convex only for milk and cookie meshes of at most 255 triangles (Unity's convex collider
        // limit) that are not flat.
        if (convex && indices.Length <= 765 && mesh.bounds.size.y > 0.002f) collider.convex = true;
        collider.sharedMesh = mesh;
        return mesh.bounds;
      }
    }
    // Without readable geometry, a box around the mapped bounds is used, with each side at least
    // 0.002.
    Bounds loose = TransformBounds(map, source.bounds);
    var box = node.AddComponent<BoxCollider>();
    box.center = loose.center;
    box.size = Vector3.Max(loose.size, Vector3.one * 0.002f);
    return loose;
  }

  private void ResetContacts() {
    if (contacts != null) {
      contacts.SetActive(false);
      UnityEngine.Object.Destroy(contacts);
    }
    // These are the collision meshes created in Shape; the source meshes are left alone.
    foreach (Mesh mesh in meshes) if (mesh != null) UnityEngine.Object.Destroy(mesh);
    meshes.Clear();
  }

  private void OnDestroy() { ResetContacts(); }
}

// Drops any hands holding this surface when it is disabled.
internal sealed class ReleaseGrip : MonoBehaviour {
  /// <summary>
  /// Keeps the player from holding a surface that has just been hidden.
  /// </summary>
  private void OnDisable() {
    CL_Handhold hold = GetComponent<CL_Handhold>();
    if (hold != null) hold.ForceDropHands();
  }
}
}
