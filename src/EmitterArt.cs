using System;
using UnityEngine;

namespace Safehouse {
// The flame and wick glow drawn on placed lamps.
internal sealed class EmitterArt : IDisposable {
  private Mesh glowMesh;
  internal void FindFlame() {
    // Borrow the game's own candle flame mesh and material when they are loaded.
    if (nativeFlame) return;
    foreach (var g in Resources.FindObjectsOfTypeAll<MeshFilter>()) {
      var m = g.sharedMesh;
      // Zero-height meshes are skipped because Make divides by the flame's largest side.
      if (m == null || m.name != "FX_Candle_Flame" || m.bounds.size.y <= 0.0001f) continue;
      var r = g.GetComponent<MeshRenderer>();
      if (r == null) continue;
      var mats = r.sharedMaterials;
      if (Array.Exists(mats, x => x != null && x.name.StartsWith("FX_Candle_Flame", StringComparison.OrdinalIgnoreCase))) { nativeFlame = m; flameMaterials = mats; return; }
    }
    // Fallback for a flame mesh that no loaded renderer uses; it takes the material found by exact
    // name.
    var flame = Array.Find(Resources.FindObjectsOfTypeAll<Mesh>(),
      m => m.name == "FX_Candle_Flame" && m.bounds.size.y > 0.0001f);
    if (flame == null) return;
    var material = Array.Find(Resources.FindObjectsOfTypeAll<Material>(), m => m.name == "FX_Candle_Flame");
    if (material != null) { nativeFlame = flame; flameMaterials = new[] { material }; }
  }
  private Mesh nativeFlame;
  private Material hot, amber;
  private Material[] flameMaterials;

  // Unity's constant-colour shader, falling back to Sprites/Default when it is missing
  // or unsupported.
  private static Material Glow(Color color) {
    Shader shader = Shader.Find("Unlit/Color");
    if (shader == null || !shader.isSupported) shader = Shader.Find("Sprites/Default");
    return new Material(shader) { color = color };
  }

  // A small diamond-shaped glow mesh, one unit tall, shared by every flame part.
  private Mesh GlowMesh() {
    if (glowMesh != null) return glowMesh;
    // The base is at the origin, four points at height .37 form a square of half-width .4, and the
    // tip is at 1, giving eight triangles.
    glowMesh = new Mesh {
      name = "Safehouse bulb glow",
      vertices = new[] {
        Vector3.zero, new Vector3(-.4f, .37f, 0), new Vector3(0, .37f, .4f),
        new Vector3(.4f, .37f, 0), new Vector3(0, .37f, -.4f), Vector3.up },
      triangles = new[] {
        0,2,1, 0,3,2, 0,4,3, 0,1,4, 1,2,5, 2,3,5, 3,4,5, 4,1,5 }
    };
    glowMesh.RecalculateNormals();
    glowMesh.RecalculateBounds();
    return glowMesh;
  }

  private static Transform Part(Transform parent, Mesh mesh,
                                Material[] mats, Vector3 scale, Vector3 pos) {
    var n = new GameObject(mesh.name);
    n.transform.SetParent(parent, false);
    n.transform.localPosition = pos;
    n.transform.localScale = scale;
    n.AddComponent<MeshFilter>().sharedMesh = mesh;
    var r = n.AddComponent<MeshRenderer>();
    r.sharedMaterials = mats;
    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    r.receiveShadows = false;
    return n.transform;
  }

  // The flame and wick tip of one placed lamp, scaled to the lamp's height.
  internal Transform Make(Transform anchor, Decor def) {
    if (hot == null) hot = Glow(new Color(1f, .93f, .66f));
    var root = new GameObject("Wick flame").transform;
    root.SetParent(anchor, false);
    // Sized from the lamp's height, not its widest side.
    float size = Mathf.Clamp(def.bounds.size.y * .24f, .022f, .075f);
    if (nativeFlame) {
      var fb = nativeFlame.bounds;
      // Fits the borrowed flame's largest side to size.
      float scale = size / Mathf.Max(fb.size.y, Mathf.Max(fb.size.x, fb.size.z));
      // Keep the borrowed flame's base on the wick rather than centring it.
      Part(root, nativeFlame, flameMaterials, Vector3.one * scale,
        -new Vector3(fb.center.x, fb.min.y, fb.center.z) * scale);
    } else {
      if (amber == null) amber = Glow(new Color(1f, .44f, .08f));
      Part(root, GlowMesh(), new[] { amber }, new Vector3(size * .65f, size, size * .65f), Vector3.zero);
    }
    // The hot core is about half the flame's width and height, drawn over the outer flame.
    Part(root, GlowMesh(), new[] { hot }, new Vector3(.49f, .5f, .49f) * size, Vector3.up * .015f * size);
    return root;
  }

  /// <summary>
  /// Only the glow mesh and the materials made here are destroyed; the borrowed flame mesh and
  /// materials are left to the game.
  /// </summary>
  public void Dispose() {
    if (glowMesh) UnityEngine.Object.Destroy(glowMesh);
    if (hot != null) UnityEngine.Object.Destroy(hot);
    if (amber != null) UnityEngine.Object.Destroy(amber);
  }
}
}
