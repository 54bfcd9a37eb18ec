using System;
using UnityEngine;
using UnityEngine.UI;

namespace Safehouse {
// A placeable decor item as it appears in the catalog.
internal sealed class Decor {
  internal readonly string id, ru, en;
  internal readonly Mount mount;
  internal readonly Shelf group;
  internal readonly string prefab;              // game item prefab to duplicate
  internal readonly string sceneMesh;            // scene mesh name for no-spawn placement
  internal readonly string sceneObject;         // whole scene object for rooms with its meshes split over a rig
  internal readonly bool supportTop;
  internal readonly bool pot;          // a potted plant
  internal readonly float previousExtent;  // largest side of the item's earlier model; 0 when none
  internal readonly bool flat;
  internal GameObject template;
  internal string visualSource;
  internal PosterCrop defaultCrop;
  internal Texture2D posterImage;
  internal Bounds bounds;
  internal Vector3 lampAnchor;
  internal Vector3[] wicks;
  internal int giftPalette;
  internal Sprite badge;
  internal bool savedBadge;
  internal bool nativeTrinket;
  internal Item_Object trinketSource;
  internal float previewRetry;
  internal bool previewFailed;
  // Last search query and whether it matched.
  internal string lastQuery;
  internal bool lastMatch;
  internal Mesh mesh;                     // fallback geometry
  internal Texture2D icon;
  internal Material[] materials;

  /// <summary>
  /// Potted plants sit in the Plants group but are not foliage.
  /// </summary>
  internal bool Foliage { get { return group == Shelf.Plants && !pot; } }

  /// <summary>
  /// Items with no poster preset and no prefab or scene source have only the fallback mesh. They
  /// can still be Available but are never Placeable or shelved.
  /// </summary>
  internal bool LegacyOnly { get { return posterPreset < 0 && prefab == null && sceneMesh == null && sceneObject == null; } }
  internal bool Available { get { return template != null || (LegacyOnly && mesh != null); } }
  internal float InitialScale(Piece p) {
    if (p == null) return 1f;
    float source = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
    // Brings a saved size over to the new model. For example, size 1, previousExtent 0.5 and a
    // largest side of 0.25 give a scale of 2.
    if (!p.nativeSize && !LegacyOnly && previousExtent > 0f && source > 0f)
      return p.size * previousExtent / source;
    return p.size;
  }
  internal bool Placeable { get { return template != null && !savedBadge && !LegacyOnly; } }
  /// <summary>
  /// LegacyOnly tests this for &lt; 0, so any preset of 0 or more marks a poster.
  /// </summary>
  internal int posterPreset = -1;             // -1: not a poster

  internal Decor(string id, string ru, string en, Mount mount,
                 Shelf group = Shelf.Winter, string prefab = null,
                 string sceneMesh = null, bool flat = false,
                 string sceneObject = null, bool supportTop = false,
                 float previousExtent = 0f, bool pot = false) {
    this.id = id; this.ru = ru; this.en = en; this.mount = mount;
    this.group = group; this.prefab = prefab; this.sceneMesh = sceneMesh;
    this.flat = flat; this.sceneObject = sceneObject; this.supportTop = supportTop;
    this.pot = pot; this.previousExtent = previousExtent;
  }

  // True when this decoration's group is this shelf, or the item is also listed there.
  internal bool OnShelf(Shelf shelf) {
    if (LegacyOnly) return false;
    // Some items are listed on a second shelf as well as their own group's shelf.
    return group == shelf ||
      (shelf == Shelf.Weapons && id == "candy_cane") ||
      (shelf == Shelf.Trinkets && (id == "moonrock" || nativeTrinket)) ||
      (shelf == Shelf.Plants && pot) ||
      (shelf == Shelf.Storage && (id == "crate" || id == "metal_crate")) ||
      (shelf == Shelf.Electronics && (id.StartsWith("tv_", StringComparison.Ordinal) || id == "wide_monitor" || id == "desktop"));
  }

  internal string Name(bool russian) { return russian ? ru : en; }
}
}
