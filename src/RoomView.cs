/*
 * Keeps the decoration objects spawned for one room, keyed by piece id, together with a root
 * object parented to the level. Apply brings the objects in line with a layout. Pieces whose
 * catalog entry is missing or unavailable are skipped. An object is rebuilt only when it is gone
 * or its template changed. Each remaining object then gets its transform and its poster, physics,
 * switch and candle setup. hasLamp records whether any switch or candle piece was applied, and
 * Dispose destroys the root object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Safehouse
{
    internal sealed class RoomView
    {
        internal readonly Catalog catalog;
        internal readonly M_Level room;
        internal readonly string key;
        private readonly GameObject root;
        internal readonly Dictionary<string, GameObject> objects = new Dictionary<string, GameObject>();
        /// <summary>
        /// The template each piece's object was built from, compared by reference to detect a
        /// template change.
        /// </summary>
        private readonly Dictionary<string, GameObject> sourceTemplates = new Dictionary<string, GameObject>();
        internal Layout layout;
        internal bool hasLamp;

        internal RoomView(M_Level level, string id, Layout layout, Catalog catalog)
        {
            this.catalog = catalog;
            room = level;
            key = id;
            root = new GameObject("Safehouse Studio");
            root.transform.SetParent(room.transform, false);
            Apply(layout, catalog);
        }

        internal void Apply(Layout next, Catalog catalog)
        {
            hasLamp = false;
            // Every current id starts out stale. Only ids matched by an available piece are kept,
            // so pieces that become unavailable are destroyed at the end too.
            var stale = new HashSet<string>(objects.Keys);
            foreach (var piece in next.pieces)
            {
                Decor def = catalog.Get(piece.item);
                if (def == null || !def.Available) continue;
                stale.Remove(piece.id);

                GameObject current;
                // Rebuilds when there is no object, it was destroyed, no template was recorded, or
                // the catalog template is a different instance.
                bool changedSource = !objects.TryGetValue(piece.id, out current) || !current ||
                                     !sourceTemplates.TryGetValue(piece.id, out GameObject source) || !ReferenceEquals(source, def.template);
                if (changedSource)
                {
                    // The replacement is made before the old object is destroyed, and it takes the
                    // same dictionary slot.
                    var replacement = catalog.Make(def, root.transform, false);
                    if (current) UnityEngine.Object.Destroy(current);
                    objects[piece.id] = current = replacement;
                    sourceTemplates[piece.id] = def.template;
                }
                var transform = current.transform;
                transform.localPosition = new Vector3(piece.x, piece.y, piece.z);
                transform.localRotation = new Quaternion(piece.qx, piece.qy, piece.qz, piece.qw);
                // The scale is uniform on all three axes and comes from the definition for this
                // piece.
                transform.localScale = Vector3.one * def.InitialScale(piece);
                if (PosterFrame.IsPoster(def)) PosterFrame.Apply(current, def, PosterCrop.From(piece));
                DecorationPhysics.Apply(current, piece, def);
                if (SwitchArt.IsButton(def))
                {
                    hasLamp = true;
                    SwitchArt.Button(current, def, this, piece.lightOn);
                }
                if (CandleLight.Supports(piece.item))
                {
                    hasLamp = true;
                    // Wick anchors are computed once per definition and stored on it, only for lit
                    // "candles". A UnityException from the surface lookup falls back to anchors
                    // derived from the bounds.
                    if (piece.lightOn && piece.item == "candles" && def.wicks == null)
                        try { def.wicks = catalog.surfaces.WickAnchors(def); }
                        catch (UnityException) { def.wicks = CandleWicks.Fallback(def.bounds); }
                    CandleLight.Apply(current, def, piece.lightOn, catalog.lightArt);
                }
            }
            foreach (string removed in stale) { UnityEngine.Object.Destroy(objects[removed]); objects.Remove(removed); sourceTemplates.Remove(removed); }
            // The layout is stored only after every piece has been applied and stale objects
            // removed.
            this.layout = next;
        }

        internal void Dispose()
        {
            if (root) UnityEngine.Object.Destroy(root);
        }
    }
}
