/*
 * Builds display templates for catalog entries by copying renderers from objects already loaded in
 * the game into an inactive holder that survives scene loads, and builds a few models in code.
 * Bind scans every loaded transform, mesh filter and skinned renderer. It registers scene props
 * and trinket meshes with the catalog, then tries a fixed chain of sources for each Decor until
 * Capture sets d.template. Capture mirrors the source hierarchy, swaps in cleaned materials,
 * measures the result, rejects implausible sizes and shifts the model so its mount point sits at
 * the origin. Meshes, materials and textures created along the way go into owned lists that
 * Dispose destroys. Posters become double-sided paper meshes, and tram seats are cut out of a
 * larger seating mesh by grouping connected vertices.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Safehouse
{
    /// <summary>Real item models and materials extracted from the running game.</summary>
    internal sealed class GameVisuals : IDisposable
    {
        /// <summary>
        /// Parent of every template and of every temporary build object. It is made inactive so
        /// nothing under it renders or runs in the world, and it is kept across scene loads.
        /// EditorObject treats all of its descendants as this tool's own objects rather than game
        /// sources.
        /// </summary>
        private readonly GameObject assets;
        /// <summary>
        /// Maps each original game material to a single copy with outline and shimmer switched off,
        /// so repeated captures reuse one clean copy; the copies are destroyed in Dispose.
        /// </summary>
        private readonly Dictionary<Material, Material> cleanMaterials = new Dictionary<Material, Material>();
        /// <summary>
        /// Meshes created for accepted templates (baked skinned meshes, paper meshes, seat
        /// cut-outs, print quads); Capture moves its baked meshes here only on success, and Dispose
        /// destroys them.
        /// </summary>
        private readonly List<Mesh> ownedMeshes = new List<Mesh>();
        /// <summary>
        /// Textures, materials and meshes made for procedural displays, gift dyes and posters; each
        /// is destroyed in Dispose.
        /// </summary>
        private readonly List<UnityEngine.Object> displayAssets = new List<UnityEngine.Object>();
        /// <summary>
        /// Clear material created on first need and placed in submesh slots whose source material
        /// is an overlay, so those submeshes draw nothing.
        /// </summary>
        private Material invisible;
        /// <summary>
        /// Shader that poster paper prefers; Paper falls back to Standard and then to Legacy
        /// Diffuse when this one cannot be found or is unsupported.
        /// </summary>
        private const string WorldPaperShader = "Dark Machine/SHDR_Base";
        /// <summary>
        /// Poster materials that were built on a fallback shader; RefreshPaperShader moves them
        /// onto the preferred shader once it becomes available.
        /// </summary>
        private readonly List<Material> pendingWorldPaper = new List<Material>();
        /// <summary>
        /// Runs at the start of each Bind. While the preferred shader is still missing or
        /// unsupported, the list is kept untouched for the next try. Once it resolves, each
        /// surviving material switches shader and is then set up again with the texture, tiling and
        /// offset read just before the switch, so it ends up configured like a fresh print.
        /// Destroyed materials are skipped, and the list is cleared either way.
        /// </summary>
        private void RefreshPaperShader()
        {
            if (pendingWorldPaper.Count == 0)
                return;
            var lit = Shader.Find(WorldPaperShader);
            if (lit == null || !lit.isSupported)
                return;
            foreach (var m in pendingWorldPaper)
            {
                if (!m)
                    continue;
                var tex = m.mainTexture;
                var scale = m.mainTextureScale;
                var offset = m.mainTextureOffset;
                m.shader = lit;
                SetPaperSurface(m, tex, scale, offset);
            }
            pendingWorldPaper.Clear();
        }
        /// <summary>
        /// Horizontal span of the wall garland cord: CordPoint maps t from 0 to 1 onto x from -1.2
        /// to 1.2.
        /// </summary>
        private const float StrandWidth = 2.4f;

        internal GameVisuals()
        {
            assets = new GameObject("Safehouse Studio visual templates");
            // Deactivated before any template is parented here, so captured copies stay hidden
            // while they are reused as templates.
            assets.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(assets);
        }

        /// <summary>
        /// Returns true for anything under the template holder, or for anything with any ancestor
        /// carrying one of this tool's object names. The check walks the whole parent chain, not
        /// just the immediate parent. This keeps Bind from registering or copying previews, probes,
        /// portraits and templates as if they were game content.
        /// </summary>
        private bool EditorObject(Transform t)
        {
            if (t.IsChildOf(assets.transform))
                return true;
            for (var p = t; p; p = p.parent)
            {
                switch (p.name)
                {
                    case "Safehouse Studio":
                    case "Placement preview":
                    case "Surface probes":
                    case "Safehouse catalog portrait":
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when at least one Decor got a template in this pass. Entries that already
        /// have a template are skipped, except a saved badge plaque: it is lifted off, a real model
        /// is sought, and the plaque is restored in the finally block if nothing replaces it. An
        /// exception for one entry is logged and the loop moves on to the next. Items are handled
        /// in catalog order, so entries built from another entry's template (the tram seats) need
        /// that entry bound earlier in the pass or in a previous Bind.
        /// </summary>
        internal bool Bind(Catalog catalog, Item_Object[] loadedItems, Action<string> log)
        {
            // Done first so poster materials from earlier passes get the preferred shader before
            // new captures run.
            RefreshPaperShader();
            // FindObjectsOfTypeAll also returns inactive objects and loaded assets that are in no
            // scene, such as prefab contents. That is why later steps compare scene.IsValid to
            // choose between a prefab copy and a level instance.
            var roots = Resources.FindObjectsOfTypeAll<Transform>();
            var meshObjects = Resources.FindObjectsOfTypeAll<MeshFilter>();
            var extra = new List<Decor>();
            var parts = new Dictionary<Decor, List<Renderer>>();
            // Registers props by object name. A prop nested under another prop-named parent is
            // skipped, so only the outer one of a nested pair is added.
            foreach (var root in roots)
            {
                if (!root || !Catalog.PropAsset(root.name) || EditorObject(root))
                    continue;
                if (root.parent && Catalog.PropAsset(root.parent.name))
                    continue;
                catalog.AddSceneProp(root.name, extra);
            }
            // Meshes whose name starts with "Item_Tri" are indexed as trinket parts. Prop meshes
            // are registered by mesh name, except for a filter under a prop-named parent whose
            // object name differs from its mesh name, since that parent was already registered.
            foreach (var mf in meshObjects)
            {
                var mesh = mf.sharedMesh;
                if (mesh && mesh.name.StartsWith("Item_Tri", StringComparison.OrdinalIgnoreCase) && !EditorObject(mf.transform))
                    IndexTrinketMesh(catalog, extra, parts, mesh, mf.GetComponent<MeshRenderer>());
                if (!mesh || !Catalog.PropAsset(mesh.name) || EditorObject(mf.transform))
                    continue;
                if (mf.transform.parent && Catalog.PropAsset(mf.transform.parent.name) &&
                    !string.Equals(mf.name, mesh.name, StringComparison.OrdinalIgnoreCase))
                    continue;
                catalog.AddSceneProp(mesh.name, extra);
            }
            // Skinned renderers are checked only for trinket meshes, not for props.
            foreach (var smr in Resources.FindObjectsOfTypeAll<SkinnedMeshRenderer>())
            {
                if (smr.sharedMesh && smr.sharedMesh.name.StartsWith("Item_Tri", StringComparison.OrdinalIgnoreCase) && !EditorObject(smr.transform))
                    IndexTrinketMesh(catalog, extra, parts, smr.sharedMesh, smr);
            }
            // Decor entries created during the scans are appended together only after all three
            // scans finish.
            catalog.Append(extra);

            var items = catalog.items;
            // wanted gathers every name a bindable entry may need, case-insensitively, with null
            // values that later hold the chosen transform. donors does the same for mesh names
            // that take a single MeshRenderer.
            var wanted = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
            var donors = new Dictionary<string, MeshRenderer>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in items)
            {
                // Same skip rules as the main loop below, so only entries that will be bound
                // contribute names.
                if (d.LegacyOnly)
                    continue;
                if (d.template && !d.savedBadge)
                    continue;
                if (d.sceneObject != null)
                    wanted[d.sceneObject] = null;
                if (d.prefab != null)
                    wanted[d.prefab] = null;
                if (d.sceneMesh != null)
                {
                    wanted[d.sceneMesh] = null;
                    donors[d.sceneMesh] = null;
                }
            }
            // Nothing to bind: returns false before the heavier scans.
            if (wanted.Count == 0)
                return false;
            var wantedMeshes = new Dictionary<string, Mesh>(StringComparer.OrdinalIgnoreCase);
            // Any loaded mesh with a wanted name and at least one vertex; when several share a
            // name, the last one found is used. These drive the loose rebuild step.
            foreach (var m in Resources.FindObjectsOfTypeAll<Mesh>())
            {
                if (!m || !wanted.ContainsKey(m.name) || m.vertexCount <= 0)
                    continue;
                wantedMeshes[m.name] = m;
            }
            // Item prefabs are keyed by ItemKey and by object name. The asset database comes
            // first, loaded by resource path when the base database is not set, and then
            // loadedItems. Index keeps the first entry per key, so database prefabs win over
            // loaded items with the same key.
            var itemPrefabs = new Dictionary<string, Item_Object>(StringComparer.OrdinalIgnoreCase);
            var database = CL_AssetManager.baseDatabase;
            if (!database)
                database = Resources.Load<WKAssetDatabase>("WK_AssetDatabase");
            if (database && database.itemPrefabs != null)
            {
                foreach (var prefab in database.itemPrefabs)
                {
                    if (prefab)
                        Index(itemPrefabs, prefab.GetComponent<Item_Object>());
                }
            }
            foreach (var item in loadedItems)
                Index(itemPrefabs, item);
            var sceneByName = new Dictionary<string, List<Transform>>(StringComparer.OrdinalIgnoreCase);
            // sceneByName keeps every non-tool transform with a wanted name. wanted[name] keeps
            // the first one found, unless that one is in a valid scene and a later one is not; an
            // object outside any scene then replaces it. For example, a level instance found first
            // and then a prefab copy leads to the prefab copy being chosen.
            foreach (var t in roots)
            {
                if (wanted.TryGetValue(t.name, out var live) && !EditorObject(t))
                {
                    if (!sceneByName.TryGetValue(t.name, out var instances))
                        sceneByName[t.name] = instances = new List<Transform>();
                    instances.Add(t);
                    if (live)
                    {
                        if (!live.gameObject.scene.IsValid())
                            continue;
                        if (t.gameObject.scene.IsValid())
                            continue;
                    }
                    wanted[t.name] = t;
                }
            }
            var candleRenderers = new List<MeshRenderer>();
            MeshRenderer candleSetDonor = null;
            // One pass over mesh filters picks three things: the candle set renderer, the single
            // candle renderers, and the donor renderer for each wanted mesh name. The first two
            // are gathered only when the single candle mesh is wanted.
            foreach (var mf in meshObjects)
            {
                var sharedMesh = mf.sharedMesh;
                if (sharedMesh && sharedMesh.name == "Rho_Candles" && !candleSetDonor &&
                    donors.ContainsKey("Rho_Candle_Beige_03"))
                    candleSetDonor = mf.GetComponent<MeshRenderer>();
                // Single candle renderers must be enabled, have a material and not be
                // static-batched; they are sorted by CandlePriority later, when the candles entry
                // is bound.
                if (sharedMesh && donors.ContainsKey("Rho_Candle_Beige_03") && IsSingleCandleMesh(sharedMesh.name) &&
                    !EditorObject(mf.transform))
                {
                    var renderer = mf.GetComponent<MeshRenderer>();
                    if (renderer && renderer.enabled && !renderer.isPartOfStaticBatch && renderer.sharedMaterial)
                        candleRenderers.Add(renderer);
                }
                if (!sharedMesh || !donors.TryGetValue(sharedMesh.name, out var live) || EditorObject(mf.transform))
                    continue;
                var candidate = mf.GetComponent<MeshRenderer>();
                if (!candidate || !candidate.sharedMaterial || candidate.isPartOfStaticBatch)
                    continue;
                // Donor replacement rule: a disabled current donor is always replaced by an
                // enabled candidate. Otherwise the current donor is kept, unless it is in a valid
                // scene and the candidate is not. So enabled renderers come first, then renderers
                // outside any scene, then the first one found.
                if (live)
                {
                    if (live.enabled || !candidate.enabled)
                    {
                        if (!live.gameObject.scene.IsValid())
                            continue;
                        if (candidate.gameObject.scene.IsValid())
                            continue;
                    }
                }
                donors[sharedMesh.name] = candidate;
            }
            var captured = false;
            foreach (var d in items)
            {
                if (d.LegacyOnly)
                    continue;
                if (d.template && !d.savedBadge)
                    continue;
                // A saved plaque is cleared here so the chain of !d.template checks below runs;
                // the finally block puts it back if no real model was found.
                var saved = d.savedBadge ? d.template : null;
                if (saved)
                    d.template = null;
                try
                {
                    // The tram seats are cut from the seating entry's template. A failure leaves
                    // the entry through continue, which skips every fallback below, but the
                    // finally block still runs.
                    if (d.id == "tram_seat_narrow" || d.id == "tram_seat_wide")
                    {
                        if (!CaptureSeat(d, catalog.Get("asset_tram_seating"), d.id == "tram_seat_wide"))
                            continue;
                    }
                    else if (d.id == "wall_garland")
                    {
                        BindWallLights(d);
                    }
                    else if (d.pot)
                    {
                        // Pots try their donor renderer first, hidden or not, and then every level
                        // instance in turn through CapturePotRoot until one succeeds.
                        if (d.sceneMesh != null && donors.TryGetValue(d.sceneMesh, out var potDonor) && potDonor)
                            Capture(d, potDonor.transform, new Renderer[] { potDonor }, Orientation(potDonor.transform), potDonor.transform.lossyScale, true);
                        var potName = d.sceneObject ?? d.sceneMesh;
                        if (!d.template && potName != null && sceneByName.TryGetValue(potName, out var potInstances))
                        {
                            foreach (var root in potInstances)
                            {
                                if (CapturePotRoot(d, root))
                                    break;
                            }
                        }
                    }
                    else if (d.id == "candles")
                    {
                        // Candle sorting by priority: the exact "Rho_Candle_Beige_03" mesh first,
                        // then "Rho_Candle_Beige_03.005", then the rest.
                        candleRenderers.Sort((a, b) => CandlePriority(a.GetComponent<MeshFilter>().sharedMesh.name).CompareTo(CandlePriority(b.GetComponent<MeshFilter>().sharedMesh.name)));
                        foreach (var donor in candleRenderers)
                        {
                            if (Capture(d, donor.transform, new Renderer[] { donor }, Orientation(donor.transform), donor.transform.lossyScale, false))
                                break;
                        }
                        // If no candle renderer passes the size check, a loose candle mesh is
                        // dressed in the candle set's materials.
                        if (!d.template && candleSetDonor)
                            CaptureLooseCandle(d, candleSetDonor);
                    }
                    else
                    {
                        // General order: trinket source item, scene object root, prefab item,
                        // prefab root as a world item, scene mesh root, and finally the mesh donor
                        // renderer alone. Each step is gated on !d.template, so the first success
                        // ends the chain.
                        if (d.trinketSource)
                            CaptureItem(d, d.trinketSource);
                        if (!d.template && d.sceneObject != null && wanted.TryGetValue(d.sceneObject, out var objectRoot) && objectRoot)
                            CaptureRoot(d, objectRoot, false);
                        if (!d.template && d.prefab != null && itemPrefabs.TryGetValue(d.prefab, out var item))
                            CaptureItem(d, item);
                        if (!d.template && d.prefab != null && wanted.TryGetValue(d.prefab, out var root) && root)
                            CaptureRoot(d, root, true);
                        if (!d.template && d.sceneMesh != null && wanted.TryGetValue(d.sceneMesh, out var sceneRoot) && sceneRoot)
                            CaptureRoot(d, sceneRoot, false);
                        if (!d.template && d.sceneMesh != null && donors.TryGetValue(d.sceneMesh, out var meshDonor) && meshDonor)
                            Capture(d, meshDonor.transform, new Renderer[] { meshDonor }, Orientation(meshDonor.transform), meshDonor.transform.lossyScale, true);
                    }

                    // Every other manufactured item that still has its level instances.
                    if (!d.template && !d.pot && d.id != "candles")
                    {
                        // Tries the other level instances of each key, skipping the one already
                        // chosen in wanted. A root counts as a world item when the entry names a
                        // prefab.
                        foreach (var key in new[] { d.sceneObject, d.prefab, d.sceneMesh })
                        {
                            if (key != null && sceneByName.TryGetValue(key, out var instances))
                            {
                                foreach (var root in instances)
                                {
                                    if (!root || root == wanted[key])
                                        continue;
                                    CaptureRoot(d, root, d.prefab != null);
                                    if (d.template)
                                        break;
                                }
                                if (d.template)
                                    break;
                            }
                        }
                    }

                    // Rebuild a loose copy of the named mesh, dressed in a live instance's materials.
                    if (!d.template && d.id != "candles" && d.id != "wall_garland")
                    {
                        // Checks the keys in the order scene mesh, prefab, scene object. An
                        // instance counts only if its own transform carries a MeshRenderer with a
                        // material; the named mesh is rebuilt with that renderer's materials and
                        // pose.
                        foreach (var key in new[] { d.sceneMesh, d.prefab, d.sceneObject })
                        {
                            if (key == null || !wantedMeshes.TryGetValue(key, out var expected) ||
                                !sceneByName.TryGetValue(key, out var instances))
                            {
                                continue;
                            }
                            foreach (var instance in instances)
                            {
                                var live = instance.GetComponent<MeshRenderer>();
                                if (live && live.sharedMaterial && CaptureLoose(d, expected, live))
                                    break;
                            }
                            if (d.template)
                                break;
                        }
                    }

                    // Last real-model fallback: the trinket renderers gathered by
                    // IndexTrinketMesh, including hidden ones, tried in the order found.
                    if (!d.template && parts.TryGetValue(d, out var trinketParts))
                    {
                        foreach (var part in trinketParts)
                        {
                            if (Capture(d, part.transform, new[] { part }, Orientation(part.transform), part.transform.lossyScale, true))
                                break;
                        }
                    }

                    // A real model has replaced the saved plaque, so the plaque and its icon are
                    // destroyed and the preview retry state is reset.
                    if (d.template && saved)
                    {
                        d.savedBadge = false;
                        Destroy(saved);
                        if (d.icon)
                            Destroy(d.icon);
                        d.icon = null;
                        d.previewRetry = 0;
                        d.previewFailed = false;
                    }

                    // The badge plaque is built only when no saved plaque existed in this pass.
                    // savedBadge becomes true exactly when a plaque was built, so later Binds keep
                    // looking for a real model.
                    if (!d.template && !saved && d.badge)
                    {
                        BindTrinketBadge(d);
                        d.savedBadge = d.template;
                    }

                    // The bauble falls back to a procedural model only when no game model was
                    // found.
                    if (!d.template && d.id == "bauble")
                        BindBauble(d);

                    if (d.template)
                    {
                        captured = true;
                        // Logs the entry id, the source object name and the template size in
                        // metres, for example "bauble | Hanging bauble | native size (m) (0.142,
                        // 0.190, 0.142)".
                        log(d.id + " | " + d.visualSource + " | native size (m) " + d.bounds.size.ToString("F3"));
                    }
                    continue;
                }
                catch (Exception error)
                {
                    // The entry stays without a template and is retried on the next Bind; other
                    // entries go on.
                    log(d.id + " | native model pending | " + error.Message);
                    continue;
                }
                finally
                {
                    // Runs on every path, including continue and exceptions, so a saved plaque is
                    // never lost when nothing replaced it.
                    if (!d.template && saved)
                        d.template = saved;
                }
            }
            return captured;
        }

        private static void Destroy(UnityEngine.Object target) => UnityEngine.Object.Destroy(target);

        /// <summary>
        /// Adds a renderer to the parts list of the trinket entry that the catalog returns for this
        /// mesh name; the catalog may add new entries to extra. Static-batched renderers, renderers
        /// without a material and placeable trinkets are ignored.
        /// </summary>
        private static void IndexTrinketMesh(Catalog catalog, List<Decor> extra,
                                             Dictionary<Decor, List<Renderer>> parts, Mesh mesh, Renderer body)
        {
            if (!body || body.isPartOfStaticBatch || !body.sharedMaterial)
                return;
            var trinket = catalog.TrinketMesh(mesh.name, extra);
            if (trinket == null || trinket.Placeable)
                return;
            if (!parts.TryGetValue(trinket, out var rendererParts))
                parts[trinket] = rendererParts = new List<Renderer>();
            rendererParts.Add(body);
        }

        /// <summary>
        /// Four bulb colours; BindWallLights builds one combined mesh of four bulbs for each of
        /// them.
        /// </summary>
        internal static readonly Color32[] BulbColors =
        {
            new Color32(255, 22, 24, 255),
            new Color32(1, 141, 255, 255),
            new Color32(1, 255, 63, 255),
            new Color32(255, 222, 24, 255)
        };

        /// <summary>
        /// Builds a throwaway object for each single candle mesh whose own bounds pass
        /// UsableExtent, and gives it the candle set's materials. It stops at the first object
        /// Capture accepts. Capture makes its own copy, so the throwaway object is always
        /// destroyed; it lives under the inactive holder until the deferred destroy runs.
        /// </summary>
        private void CaptureLooseCandle(Decor d, MeshRenderer materialSource)
        {
            foreach (var mesh in Resources.FindObjectsOfTypeAll<Mesh>())
            {
                if (!IsSingleCandleMesh(mesh.name))
                    continue;
                if (!UsableExtent(d.id, Max(mesh.bounds.size)))
                    continue;
                var root = Child(assets.transform, mesh.name);
                try
                {
                    root.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = root.gameObject.AddComponent<MeshRenderer>();
                    renderer.sharedMaterials = materialSource.sharedMaterials;
                    if (Capture(d, root, new Renderer[] { renderer }, Quaternion.identity, Vector3.one, false))
                        break;
                }
                finally
                {
                    UnityEngine.Object.Destroy(root.gameObject);
                }
            }
        }

        /// <summary>
        /// Lower values sort first: 0 for the exact "_03" mesh, 1 for the ".005" copy, 2 for all
        /// others.
        /// </summary>
        private static int CandlePriority(string name) => name == "Rho_Candle_Beige_03" ? 0 :
            name == "Rho_Candle_Beige_03.005" ? 1 : 2;

        internal static bool IsSingleCandleMesh(string name) =>
            name == "Rho_Candle_Beige_03" || name == "Rho_Candle_Beige_02" ||
            name == "Rho_Candle_Beige_03.005";

        /// <summary>
        /// The extent is the largest side of the measured model. Any model must be above 0.00001
        /// and below 10000; baubles must also be under 0.8 and candles at most 0.9. For example, a
        /// candle model 0.95 tall is rejected and the next donor is tried.
        /// </summary>
        internal static bool UsableExtent(string id, float extent)
        {
            return extent > 0.00001f && extent < 10000 &&
                (id != "bauble" || extent < 0.8f) && (id != "candles" || extent <= 0.9f);
        }

        /// <summary>Rotation relative to the enclosing level, or the world rotation outside one.</summary>
        private static Quaternion Orientation(Transform t)
        {
            // Dividing out the level's rotation makes a piece placed in a rotated level come out
            // in that level's frame, so copies from different levels face the same way.
            var level = t.GetComponentInParent<M_Level>();
            return level ? Quaternion.Inverse(level.transform.rotation) * t.rotation
                         : t.rotation;
        }

        /// <summary>
        /// World items are captured upright when they are a level instance, or with their root's
        /// local rotation when they are a prefab copy, always at unit scale. Other roots use the
        /// level-relative rotation and their world scale. When only enabled, active renderers are
        /// used and the capture fails, world items get a second try that includes hidden renderers.
        /// </summary>
        private void CaptureRoot(Decor d, Transform root, bool worldItem)
        {
            var renderers = root.GetComponentsInChildren<Renderer>(true);
            // World items placed in a scene are captured upright; assets keep their local rotation.
            var orientation = worldItem
                ? (root.gameObject.scene.IsValid() ? Quaternion.identity : root.localRotation)
                : Orientation(root);
            var nativeScale = worldItem ? Vector3.one : root.lossyScale;
            if (!Capture(d, root, renderers, orientation, nativeScale, false) && worldItem)
                Capture(d, root, renderers, orientation, nativeScale, true);
        }

        /// <summary>
        /// Tries the item's own root, then its item asset when that is a different object and
        /// counts as pickable. For trinket-shelf entries it then tries the held version, using only
        /// renderers whose mesh name matches the entry's scene mesh or prefab name, hidden ones
        /// included.
        /// </summary>
        private void CaptureItem(Decor d, Item_Object item)
        {
            CaptureRoot(d, item.transform, true);
            var itemAsset = item.itemData?.itemAsset;
            if (!d.template && itemAsset && itemAsset != item &&
                Catalog.PickableAsset(Catalog.ItemKey(itemAsset.itemData?.prefabName, itemAsset.name)))
            {
                CaptureRoot(d, itemAsset.transform, true);
            }
            if (d.template || !d.OnShelf(Shelf.Trinkets))
                return;
            var held = item.itemData?.handItemAsset;
            if (!held)
                return;
            var bodies = new List<Renderer>();
            foreach (var renderer in held.GetComponentsInChildren<Renderer>(true))
            {
                var mesh = renderer is SkinnedMeshRenderer skinned
                    ? skinned.sharedMesh
                    : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh && (string.Equals(mesh.name, d.sceneMesh, StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(mesh.name, d.prefab, StringComparison.OrdinalIgnoreCase)))
                    bodies.Add(renderer);
            }
            if (bodies.Count > 0)
                Capture(d, held.transform, bodies.ToArray(), Quaternion.identity, Vector3.one, true);
        }

        /// <summary>
        /// Returns true only when Capture accepts the gathered renderers. Renderers without a mesh
        /// or material, and static-batched ones, are dropped. The root's own renderer is always
        /// kept, and so is a lone renderer. For example, a root with children "Pot_A" and "Soil"
        /// keeps only Pot_A.
        /// </summary>
        private bool CapturePotRoot(Decor d, Transform root)
        {
            var bodies = new List<Renderer>();
            var renderers = root.GetComponentsInChildren<MeshRenderer>(true);
            foreach (var renderer in renderers)
            {
                var mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (!mesh || renderer.isPartOfStaticBatch || !renderer.sharedMaterial)
                    continue;
                // Only the pot mesh itself is kept; soil and plant renderers are left out.
                if (renderers.Length > 1 && renderer.transform != root &&
                    mesh.name.IndexOf("pot", StringComparison.OrdinalIgnoreCase) < 0 &&
                    mesh.name.IndexOf("planter", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                bodies.Add(renderer);
            }
            return bodies.Count > 0 && Capture(d, root, bodies.ToArray(), Orientation(root), root.lossyScale, true);
        }

        /// <summary>
        /// Puts the mesh on a throwaway object with the donor's materials and captures it using the
        /// donor's orientation and world scale. The throwaway object is destroyed whether or not
        /// Capture succeeds.
        /// </summary>
        private bool CaptureLoose(Decor d, Mesh mesh, MeshRenderer donor)
        {
            var root = Child(assets.transform, mesh.name);
            try
            {
                root.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                var renderer = root.gameObject.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = donor.sharedMaterials;
                return Capture(d, root, new Renderer[] { renderer }, Orientation(donor.transform), donor.transform.lossyScale, false);
            }
            finally
            {
                UnityEngine.Object.Destroy(root.gameObject);
            }
        }

        /// <summary>
        /// Each item is stored under its ItemKey and under its object name. An existing entry is
        /// never overwritten, and items without item data are skipped.
        /// </summary>
        private static void Index(Dictionary<string, Item_Object> index, Item_Object item)
        {
            if (!item || item.itemData == null)
                return;
            var key = Catalog.ItemKey(item.itemData.prefabName, item.name);
            if (!string.IsNullOrEmpty(key) && !index.ContainsKey(key))
                index.Add(key, item);
            if (!index.ContainsKey(item.name))
                index.Add(item.name, item);
        }

        /// <summary>
        /// Creates an empty object under the parent with identity local position, rotation and
        /// scale, because worldPositionStays is false.
        /// </summary>
        private static Transform Child(Transform parent, string name)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            return t;
        }

        /// <summary>
        /// Mirrors a renderer's ancestors under the capture model, copying each local position,
        /// rotation and scale and caching the copies so siblings share parents. Capture seeds the
        /// cache with source mapped to the model, so the recursion stops there. Every caller passes
        /// renderers at or below source.
        /// </summary>
        private static Transform Node(Transform src, Dictionary<Transform, Transform> copied)
        {
            if (copied.TryGetValue(src, out var found)) return found;
            var copy = Child(Node(src.parent, copied), src.name);
            copy.localPosition = src.localPosition;
            copy.localRotation = src.localRotation;
            copy.localScale = src.localScale;
            copied.Add(src, copy);
            return copy;
        }

        /// <summary>
        /// Checks only activeSelf, from the node up to but not including root, so an inactive root
        /// or an inactive holder does not hide its parts. For example, a renderer under an inactive
        /// "Lid" child of root is treated as hidden.
        /// </summary>
        private static bool VisiblePart(Transform node, Transform root)
        {
            for (var t = node; t && t != root; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the given renderers into a new template named after the entry and returns true
        /// only if the result is accepted. On success it sets d.template, d.bounds and
        /// d.visualSource, and takes ownership of the baked meshes. Without includeHidden, disabled
        /// renderers and parts under an inactive object are skipped. Any rejection or exception
        /// destroys the partial copy and its baked meshes in the finally block.
        /// </summary>
        private bool Capture(Decor d, Transform source, Renderer[] renderers, Quaternion orientation,
                             Vector3 nativeScale, bool includeHidden = false)
        {
            if (renderers.Length == 0)
                return false;
            var captured = Child(assets.transform, d.en);
            var keep = false;
            var bakedMeshes = new List<Mesh>();
            try
            {
                var model = Child(captured, "Model");
                model.localRotation = orientation;
                model.localScale = nativeScale;

                var copied = new Dictionary<Transform, Transform> { { source, model } };
                var parts = new List<MeshFilter>();
                foreach (var renderer in renderers)
                {
                    // Static-batched renderers and renderers without a material are always
                    // skipped; the enabled and active checks apply only when hidden parts are not
                    // requested.
                    if (renderer.isPartOfStaticBatch || (!includeHidden && !renderer.enabled))
                        continue;
                    if (!includeHidden && !VisiblePart(renderer.transform, source))
                        continue;
                    if (!renderer.sharedMaterial)
                        continue;
                    Mesh mesh;
                    // A skinned mesh is baked into a new mesh in its current pose, so the copy
                    // needs no bones.
                    if (renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh)
                    {
                        mesh = new Mesh();
                        bakedMeshes.Add(mesh);
                        skinned.BakeMesh(mesh);
                    }
                    else if (renderer is SpriteRenderer poster && poster.sprite && IsPoster(d))
                    {
                        mesh = PosterMesh(poster.sprite, poster.flipX, poster.flipY);
                        bakedMeshes.Add(mesh);
                    }
                    else if (renderer is MeshRenderer)
                    {
                        var sourceFilter = renderer.GetComponent<MeshFilter>();
                        if (!sourceFilter || !sourceFilter.sharedMesh)
                            continue;
                        mesh = sourceFilter.sharedMesh;
                        // Poster meshes are turned into double-sided paper when a readable copy
                        // can be had; otherwise the original mesh is used as it is.
                        if (IsPoster(d))
                        {
                            var paper = PrintedMesh(mesh);
                            if (paper)
                            {
                                mesh = paper;
                                bakedMeshes.Add(paper);
                            }
                        }
                    }
                    else
                    {
                        continue;
                    }
                    // Meshes with fewer than three vertices or no submeshes are skipped.
                    if (mesh.vertexCount < 3 || mesh.subMeshCount < 1)
                        continue;
                    var materials = IsPoster(d)
                        ? PrintMaterials(renderer, mesh.subMeshCount)
                        : Materials(renderer.sharedMaterials, mesh.subMeshCount);
                    // A null material set (all overlays, or a poster without a texture) drops this
                    // renderer but not the whole capture.
                    if (materials == null)
                        continue;
                    var node = Node(renderer.transform, copied).gameObject;
                    // A node that already holds a mesh gets a child for each further one.
                    if (node.GetComponent<MeshFilter>())
                        node = Child(node.transform, mesh.name).gameObject;
                    var filter = node.AddComponent<MeshFilter>();
                    filter.sharedMesh = mesh;
                    node.AddComponent<MeshRenderer>().sharedMaterials = materials;
                    parts.Add(filter);
                }
                if (parts.Count == 0)
                    return false;

                // Bounds are measured in the template root's space, so the model's rotation and
                // scale are included.
                var volume = Measure(captured, parts);
                if (IsPoster(d))
                {
                    // Turn the poster's thinnest axis to face forward, then measure again.
                    var paper = volume.size;
                    var thin = paper.x < paper.z && paper.x <= paper.y ? Vector3.right :
                               paper.y < paper.z ? Vector3.up : Vector3.forward;
                    model.localRotation = Quaternion.FromToRotation(thin, Vector3.forward) * model.localRotation;
                    volume = Measure(captured, parts);
                }
                // Flat entries have their thinnest axis turned to point up. For example, a size of
                // (0.02, 1, 0.6) has x thinnest, so right is rotated onto up and the item lies
                // flat.
                if (d.flat)
                {
                    var size = volume.size;
                    var thin = size.x < size.y && size.x < size.z ? Vector3.right :
                               size.z < size.y ? Vector3.forward : Vector3.up;
                    model.localRotation = Quaternion.FromToRotation(thin, Vector3.up) * model.localRotation;
                    volume = Measure(captured, parts);
                }
                // Two more size limits follow the general one. A wk_prop_ or asset_ donor with
                // several parts and a side over 24 is rejected. Pots and storage, electronics,
                // furniture, plant, TV and wide-monitor entries over 8 are rejected unless their
                // id starts with "asset_".
                var extent = Max(volume.size);
                if (!UsableExtent(d.id, extent))
                    return false;
                // A prop donor with several parts and a huge extent is a whole set, not the asked-for object.
                if ((d.id.StartsWith("wk_prop_", StringComparison.Ordinal) || d.id.StartsWith("asset_", StringComparison.Ordinal)) &&
                    parts.Count > 1 && extent > 24)
                    return false;
                if ((d.pot || d.group == Shelf.Storage || d.group == Shelf.Electronics || d.group == Shelf.Furniture ||
                     d.group == Shelf.Plants || d.id.StartsWith("tv_", StringComparison.Ordinal) || d.id == "wide_monitor") &&
                    extent > 8f && !d.id.StartsWith("asset_", StringComparison.Ordinal))
                    return false;
                // The anchor is the bottom centre for floor items, the top centre for ceiling
                // items and the back centre (lowest z) for wall items. For example, a model whose
                // box spans y from 0.3 to 1.1 is shifted down 0.3 so it rests on the origin.
                var anchor = new Vector3(volume.center.x, volume.min.y, volume.center.z);
                if (d.mount == Mount.Ceiling)
                    anchor.y = volume.max.y;
                if (d.mount == Mount.Wall)
                    anchor = new Vector3(volume.center.x, volume.center.y, volume.min.z);
                model.localPosition = -anchor;
                // Measured again after the shift so the stored bounds match the final placement.
                // Candles use the centre of these bounds as their lamp anchor.
                d.bounds = Measure(captured, parts);
                if (d.id == "candles")
                    d.lampAnchor = d.bounds.center;
                // Gift entries with a palette number are recoloured on the final copy only, so the
                // source objects keep their colours.
                if (d.giftPalette != 0)
                    DyeGift(captured, d.giftPalette);
                d.visualSource = source.name;
                d.template = captured.gameObject;
                ownedMeshes.AddRange(bakedMeshes);
                keep = true;
                return true;
            }
            finally
            {
                // Runs when Capture returns false or throws: the partial template and any meshes
                // it baked are destroyed, and ownedMeshes is left unchanged.
                if (!keep)
                {
                    foreach (var mesh in bakedMeshes)
                        UnityEngine.Object.Destroy(mesh);
                    UnityEngine.Object.Destroy(captured.gameObject);
                }
            }
        }
        /// <summary>
        /// Counts as an overlay a null material, one without a shader, outline materials by name or
        /// shader, and anything with "Shimmer" in its name.
        /// </summary>
        private static bool Overlay(Material m)
        {
            return !m || !m.shader ||
                m.name.StartsWith("MAT_Outline", StringComparison.OrdinalIgnoreCase) ||
                m.shader.name == "Dark Machine/SHDR_Outline" ||
                m.name.IndexOf("Shimmer", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// <summary>
        /// Trailing overlay materials are dropped and returns null when every material is an
        /// overlay. Overlay materials in earlier slots become the invisible material. The count
        /// never exceeds the input length, so indexing stays in range.
        /// </summary>
        private Material[] Materials(Material[] input, int submeshes)
        {
            var kept = input.Length;
            while (kept > 0 && Overlay(input[kept - 1]))
                kept--;
            if (kept == 0)
                return null;
            // For example, three materials with an outline last and three submeshes gives kept 2
            // and count 3, and the third slot turns transparent. Two materials with an outline
            // last and one submesh gives count 1.
            var count = Math.Max(kept, Math.Min(input.Length, submeshes));
            var materials = new Material[count];
            for (var i = 0; i < count; i++)
            {
                if (Overlay(input[i]))
                {
                    if (!invisible)
                    {
                        invisible = new Material(Shader.Find("Sprites/Default"))
                        {
                            name = "Safehouse Studio hidden submesh",
                            color = Color.clear
                        };
                    }
                    materials[i] = invisible;
                    continue;
                }
                materials[i] = Surface(input[i]);
            }
            return materials;
        }
        /// <summary>
        /// Creates at most one cleaned copy per original material: shimmer and outline values set
        /// to zero or clear where the shader has them, the outline keyword turned off and the
        /// OUTLINE pass disabled.
        /// </summary>
        private Material Surface(Material original)
        {
            if (cleanMaterials.TryGetValue(original, out var clean))
                return clean;
            clean = new Material(original);
            cleanMaterials.Add(original, clean);
            foreach (var name in new[] { "_Shimmer", "_ShimmerOver", "_OutlineWidth" })
            {
                if (clean.HasProperty(name))
                    clean.SetFloat(name, 0);
            }
            foreach (var name in new[] { "_OutlineColor", "_OutlineMaskColor", "_ShimmerColor" })
            {
                if (clean.HasProperty(name))
                    clean.SetColor(name, Color.clear);
            }
            clean.DisableKeyword("_OUTLINEBRIGHT");
            clean.SetShaderPassEnabled("OUTLINE", false);
            return clean;
        }
        private static float Max(Vector3 s) => Mathf.Max(s.x, Mathf.Max(s.y, s.z));

        /// <summary>
        /// Transforms the eight corners of each part mesh's local bounds into root space and
        /// returns the axis-aligned box around them. An empty list gives a zero box at the origin,
        /// which Capture avoids by checking the part count first.
        /// </summary>
        private static Bounds Measure(Transform root, List<MeshFilter> parts)
        {
            var result = new Bounds();
            var first = true;
            foreach (var filter in parts)
            {
                var local = root.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                var bounds = filter.sharedMesh.bounds;
                for (var i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x,
                                             (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                                             (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                    var point = local.MultiplyPoint3x4(corner);
                    if (first)
                    {
                        result = new Bounds(point, Vector3.zero);
                        first = false;
                    }
                    else
                        result.Encapsulate(point);
                }
            }
            return result;
        }

        /// <summary>
        /// Destroys the holder with all templates, calls ReadableModel.Clear, and destroys every
        /// cleaned material, the invisible material, display assets and owned meshes.
        /// </summary>
        public void Dispose()
        {
            if (assets)
                UnityEngine.Object.Destroy(assets);
            ReadableModel.Clear();
            foreach (var material in cleanMaterials.Values)
                UnityEngine.Object.Destroy(material);
            if (invisible)
                UnityEngine.Object.Destroy(invisible);
            foreach (var display in displayAssets)
                UnityEngine.Object.Destroy(display);
            foreach (var mesh in ownedMeshes)
                UnityEngine.Object.Destroy(mesh);
        }

        /// <summary>
        /// A pixel counts as red when r exceeds g by 18% and b by 12%, and as green when g exceeds
        /// r by 12% and b by 8%; other pixels are returned unchanged. Variant 1 and 2 pick their
        /// own pair of colours, and any other variant uses the third pair. The target is scaled by
        /// the original dominant channel and alpha is kept. For example, (200, 50, 40) with variant
        /// 1 is red and gives (25, 73, 167). Colour properties reach this through the implicit
        /// conversion between Color and Color32.
        /// </summary>
        internal static Color32 GiftPixel(Color32 p, int variant)
        {
            var red = p.r > p.g * 1.18f && p.r > p.b * 1.12f;
            var green = p.g > p.r * 1.12f && p.g > p.b * 1.08f;
            if (!red && !green)
                return p;
            Color32 target = variant == 1
                ? (red ? new Color32(32, 94, 214, 255) : new Color32(224, 236, 255, 255))
                : variant == 2
                ? (red ? new Color32(134, 44, 165, 255) : new Color32(255, 196, 36, 255))
                : (red ? new Color32(22, 115, 80, 255) : new Color32(255, 232, 185, 255));
            var original = (red ? p.r : p.g) / 255f;
            return new Color32((byte)(target.r * original), (byte)(target.g * original),
                               (byte)(target.b * original), p.a);
        }

        /// <summary>
        /// Copies the texture through a temporary sRGB render texture and ReadPixels, so it works
        /// even when the source is not readable on the CPU. The previously active render texture is
        /// always restored. The copy is dyed per pixel, and Apply with makeNoLongerReadable set
        /// frees its CPU copy. On failure the copy is destroyed and the exception reaches Bind's
        /// catch.
        /// </summary>
        private Texture2D GiftTexture(Texture texture, int variant)
        {
            var copy = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, true, false);
            try
            {
                var old = RenderTexture.active;
                var temp = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.sRGB);
                try
                {
                    Graphics.Blit(texture, temp);
                    RenderTexture.active = temp;
                    copy.ReadPixels(new Rect(0, 0, temp.width, temp.height), 0, 0, false);
                }
                finally
                {
                    RenderTexture.active = old;
                    RenderTexture.ReleaseTemporary(temp);
                }
                var pixels = copy.GetPixels32();
                for (var i = 0; i < pixels.Length; i++)
                    pixels[i] = GiftPixel(pixels[i], variant);
                copy.SetPixels32(pixels);
                copy.filterMode = texture.filterMode;
                copy.wrapMode = texture.wrapMode;
                copy.name = texture.name + " gift " + variant;
                copy.Apply(true, true);
                displayAssets.Add(copy);
                return copy;
            }
            catch
            {
                UnityEngine.Object.Destroy(copy);
                throw;
            }
        }

        /// <summary>
        /// For readable meshes, vertex colours are dyed, and the mesh is copied only when at least
        /// one colour changed. Each material is copied once per call and each albedo texture is
        /// dyed once per call, and the emission map is replaced when it is the same texture. _Color
        /// and _BaseColor are dyed too. The invisible material is left alone.
        /// </summary>
        private void DyeGift(Transform template, int variant)
        {
            var copies = new Dictionary<Texture, Texture2D>();
            var materials = new Dictionary<Material, Material>();
            foreach (var r in template.GetComponentsInChildren<MeshRenderer>(true))
            {
                var f = r.GetComponent<MeshFilter>();
                var mesh = f.sharedMesh;
                if (mesh && mesh.isReadable)
                {
                    var colours = mesh.colors32;
                    var changed = false;
                    for (var i = 0; i < colours.Length; i++)
                    {
                        var dyed = GiftPixel(colours[i], variant);
                        changed |= !dyed.Equals(colours[i]);
                        colours[i] = dyed;
                    }
                    if (changed)
                    {
                        var copy = UnityEngine.Object.Instantiate(mesh);
                        copy.colors32 = colours;
                        displayAssets.Add(copy);
                        f.sharedMesh = copy;
                    }
                }
                var shared = r.sharedMaterials;
                for (var i = 0; i < shared.Length; i++)
                {
                    var original = shared[i];
                    if (!original || original == invisible)
                        continue;
                    if (!materials.TryGetValue(original, out var material))
                    {
                        material = new Material(original);
                        displayAssets.Add(material);
                        materials.Add(original, material);
                        var key = PortraitMaterials.Albedo(original);
                        if (key != null)
                        {
                            var source = original.GetTexture(key);
                            if (!copies.TryGetValue(source, out var tint))
                                copies.Add(source, tint = GiftTexture(source, variant));
                            material.SetTexture(key, tint);
                            if (material.HasProperty("_EmissionMap") && material.GetTexture("_EmissionMap") == source)
                                material.SetTexture("_EmissionMap", tint);
                        }
                        foreach (var name in new[] { "_Color", "_BaseColor" })
                        {
                            if (material.HasProperty(name))
                                material.SetColor(name, GiftPixel(material.GetColor(name), variant));
                        }
                    }
                    shared[i] = material;
                }
                r.sharedMaterials = shared;
            }
        }

        /// <summary>
        /// Builds a w by h quad centred on the origin in the XY plane, with the corners mapped onto
        /// the given UV rectangle, and made double-sided by PrintedSurface.
        /// </summary>
        internal static Mesh PrintQuad(float w, float h, Rect uv)
        {
            var v = new[] { new Vector3(w / 2, -h / 2, 0), new Vector3(-w / 2, -h / 2, 0),
                            new Vector3(-w / 2, h / 2, 0), new Vector3(w / 2, h / 2, 0) };
            var u = new[] { new Vector2(uv.xMin, uv.yMin), new Vector2(uv.xMax, uv.yMin),
                            new Vector2(uv.xMax, uv.yMax), new Vector2(uv.xMin, uv.yMax) };
            return PrintedSurface("Poster paper", v, u, new[] { new[] { 0, 2, 1, 0, 3, 2 } });
        }

        /// <summary>
        /// Picks the preferred paper shader, then Standard, then Legacy Diffuse, and throws when
        /// none is supported; Bind catches that and logs it. A material on a fallback shader is
        /// queued so RefreshPaperShader can move it later. Returns null for a missing texture.
        /// </summary>
        private Material Paper(Texture tex, Vector2 scale, Vector2 offset)
        {
            if (!tex)
                return null;
            var shader = Shader.Find(WorldPaperShader);
            var preferred = shader != null && shader.isSupported;
            if (!preferred)
                shader = Shader.Find("Standard");
            if (shader == null || !shader.isSupported)
                shader = Shader.Find("Legacy Shaders/Diffuse");
            if (shader == null || !shader.isSupported)
                throw new InvalidOperationException("No lit poster shader is available");
            var m = new Material(shader) { name = "Safehouse poster print" };
            SetPaperSurface(m, tex, scale, offset);
            if (!preferred)
                pendingWorldPaper.Add(m);
            displayAssets.Add(m);
            return m;
        }
        /// <summary>
        /// Shared by Paper and RefreshPaperShader. It sets plain white paper with the given
        /// texture, tiling and offset. Brightness, fog exemption, shimmer, gloss and emission are
        /// zeroed, shading is set to 1 and _TexSize to the texture's larger side, where the shader
        /// has these properties. The outline pass is disabled.
        /// </summary>
        private static void SetPaperSurface(Material m, Texture tex, Vector2 scale, Vector2 offset)
        {
            m.mainTexture = tex;
            m.color = Color.white;
            m.mainTextureScale = scale;
            m.mainTextureOffset = offset;
            foreach (var name in new[] { "_Bright", "_IgnoreFog", "_Shimmer", "_ShimmerOver", "_EmissionMultiplier",
                                         "_Glossiness" })
            {
                if (m.HasProperty(name))
                    m.SetFloat(name, 0);
            }
            if (m.HasProperty("_Emission"))
                m.SetTexture("_Emission", Texture2D.blackTexture);
            if (m.HasProperty("_EmissionColor"))
                m.SetColor("_EmissionColor", Color.black);
            if (m.HasProperty("_Shading"))
                m.SetFloat("_Shading", 1);
            if (m.HasProperty("_TexSize"))
                m.SetFloat("_TexSize", Mathf.Max(tex.width, tex.height));
            m.DisableKeyword("_EMISSION");
            m.SetShaderPassEnabled("OUTLINE", false);
        }

        /// <summary>
        /// A sprite gives a single paper material. Otherwise there is one material per submesh,
        /// with the material index clamped to the last one: for example, three submeshes and one
        /// material all use material 0. The texture comes from the renderer's property block
        /// (_MainTex, then _BaseMap) before the material's albedo. Any missing material or texture
        /// returns null, which drops the renderer.
        /// </summary>
        private Material[] PrintMaterials(Renderer renderer, int count)
        {
            if (renderer is SpriteRenderer sprite && sprite.sprite)
                return new[] { Paper(sprite.sprite.texture, Vector2.one, Vector2.zero) };
            var original = renderer.sharedMaterials;
            if (original.Length == 0)
                return null;
            var result = new Material[count];
            var block = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(block);
            for (var i = 0; i < count; i++)
            {
                var source = original[Math.Min(i, original.Length - 1)];
                if (!source)
                    return null;
                var key = PortraitMaterials.Albedo(source);
                var tex = block.GetTexture("_MainTex") ?? block.GetTexture("_BaseMap") ??
                          (key == null ? null : source.GetTexture(key));
                if (!tex)
                    return null;
                result[i] = Paper(tex, key == null ? Vector2.one : source.GetTextureScale(key),
                                  key == null ? Vector2.zero : source.GetTextureOffset(key));
            }
            return result;
        }

        /// <summary>
        /// Makes a poster template from an image with its longer side 1.25. For example, a 2048 by
        /// 1024 image gives a 1.25 by 0.625 quad, and a 1024 by 2048 image gives 0.625 by 1.25. It
        /// bypasses Capture, so no anchor shift or size check applies. The texture is destroyed in
        /// Dispose.
        /// </summary>
        internal void CreatePrint(Decor d, Texture2D tex)
        {
            var captured = Child(assets.transform, d.en);
            var model = Child(captured, "Model").gameObject;
            var aspect = (float)tex.width / tex.height;
            var h = 1.25f / Mathf.Max(1, aspect);
            var mesh = PrintQuad(h * aspect, h, new Rect(0, 0, 1, 1));
            ownedMeshes.Add(mesh);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            model.AddComponent<MeshRenderer>().sharedMaterial = Paper(tex, Vector2.one, Vector2.zero);
            d.bounds = mesh.bounds;
            d.template = captured.gameObject;
            displayAssets.Add(tex);
        }

        /// <summary>
        /// Posters are recognised only by a scene object or scene mesh name that starts with
        /// "poster-", compared case-insensitively.
        /// </summary>
        private static bool IsPoster(Decor d) => (d.sceneObject ?? d.sceneMesh ?? "")
            .StartsWith("poster-", StringComparison.OrdinalIgnoreCase);

        // Doubles an array so a reversed-winding back surface can follow the front one,
        // keeping printed artwork legible from both sides.
        private static T[] BothSides<T>(T[] source)
        {
            var result = new T[source.Length * 2];
            Array.Copy(source, result, source.Length);
            Array.Copy(source, 0, result, source.Length, source.Length);
            return result;
        }

        /// <summary>
        /// Appends a second copy of the vertices and gives each triangle a reversed copy on it. For
        /// example, with four vertices the front triangle (0, 2, 1) gets the back triangle (5, 6,
        /// 4). Because the copies are separate vertices, the recalculated normals point opposite
        /// ways on each side. 32-bit indices are used once the doubled count exceeds 65535, and all
        /// vertex colours are white.
        /// </summary>
        private static Mesh PrintedSurface(string name, Vector3[] vertices, Vector2[] uv, int[][] submeshes)
        {
            var mesh = new Mesh { name = name };
            if (vertices.Length * 2 > 65535)
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = BothSides(vertices);
            mesh.uv = BothSides(uv);
            mesh.colors32 = Array.ConvertAll(mesh.vertices, p => (Color32)Color.white);
            mesh.subMeshCount = submeshes.Length;
            for (var sub = 0; sub < submeshes.Length; sub++)
            {
                var front = submeshes[sub];
                var triangles = BothSides(front);
                for (var i = 0; i < front.Length; i += 3)
                {
                    triangles[front.Length + i] = vertices.Length + front[i + 2];
                    triangles[front.Length + i + 1] = vertices.Length + front[i + 1];
                    triangles[front.Length + i + 2] = vertices.Length + front[i];
                }
                mesh.SetTriangles(triangles, sub);
            }
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Returns null when ReadableModel gives no mesh, and Capture then keeps the original mesh.
        /// Otherwise every submesh's triangles are carried over into a double-sided paper mesh.
        /// </summary>
        private static Mesh PrintedMesh(Mesh source)
        {
            var mesh = ReadableModel.Get(source);
            if (!mesh)
                return null;
            var submeshes = new int[mesh.subMeshCount][];
            for (var i = 0; i < submeshes.Length; i++)
                submeshes[i] = mesh.GetTriangles(i);
            return PrintedSurface(source.name + " paper", mesh.vertices, mesh.uv, submeshes);
        }

        /// <summary>
        /// Flattens the sprite outline into the XY plane. A flip negates an axis and so reverses
        /// the winding, but PrintedSurface emits both windings, so the art shows either way.
        /// </summary>
        private static Mesh PosterMesh(Sprite sprite, bool flipX, bool flipY)
        {
            var source = sprite.vertices;
            var vertices = new Vector3[source.Length];
            for (var i = 0; i < source.Length; i++)
            {
                vertices[i] = new Vector3(flipX ? -source[i].x : source[i].x, flipY ? -source[i].y : source[i].y, 0);
            }
            return PrintedSurface(sprite.name, vertices, sprite.uv, new[] { Array.ConvertAll(sprite.triangles, t => (int)t) });
        }

        // Builds a double-sided standing plaque from the item's badge sprite, 12.2 cm on its
        // longer side, on a small turned base.
        private void BindTrinketBadge(Decor d)
        {
            var sprite = d.badge;
            var source = sprite.vertices;
            var triangles = sprite.triangles;
            if (source.Length < 3 || triangles.Length < 3 || !sprite.texture)
                return;
            var bounds = sprite.bounds;
            // Scale maps the sprite's longer side to 0.122: a sprite 0.5 by 1.0 gets scale 0.122.
            // Vertices are centred on x, and the bottom edge is raised to 0.011, just below the
            // base's 0.014 top, so the plaque stands into the base.
            var scale = 0.122f / Mathf.Max(bounds.size.x, bounds.size.y);
            var vertices = new Vector3[source.Length];
            for (var i = 0; i < source.Length; i++)
            {
                vertices[i] = new Vector3((source[i].x - bounds.center.x) * scale,
                    (source[i].y - bounds.min.y) * scale + 0.011f, 0);
            }
            // Front and reversed triangles share the same vertices. No normals are computed
            // because the plaque uses an unlit shader.
            var visible = new int[triangles.Length * 2];
            for (var i = 0; i < triangles.Length; i += 3)
            {
                visible[i] = triangles[i];
                visible[i + 1] = triangles[i + 1];
                visible[i + 2] = triangles[i + 2];
                visible[triangles.Length + i] = triangles[i + 2];
                visible[triangles.Length + i + 1] = triangles[i + 1];
                visible[triangles.Length + i + 2] = triangles[i];
            }
            var mesh = new Mesh { name = sprite.name, vertices = vertices, uv = sprite.uv, triangles = visible };
            mesh.RecalculateBounds();
            // Falls back from the cutout unlit shader to the sprite shader.
            var shader = Shader.Find("Unlit/Transparent Cutout");
            if (shader == null || !shader.isSupported)
                shader = Shader.Find("Sprites/Default");
            var material = new Material(shader) { mainTexture = sprite.texture, color = Color.white };
            // Eight-sided turned base: radius 0.047 at floor level rising to 0.031 at height
            // 0.014. It is later squashed to 65% in z, which gives it an oval footprint.
            var baseMesh = TurnedMesh("Display base", 8, new[] { 0, .047f, .047f, .031f, 0 },
                                   new[] { 0, 0, .006f, .014f, .014f });
            displayAssets.Add(mesh);
            displayAssets.Add(material);
            displayAssets.Add(baseMesh);
            var captured = Child(assets.transform, d.en + " display");
            try
            {
                Geometry(captured, "Game artwork", mesh, material, Vector3.zero, Vector3.one);
                Geometry(captured, "Base", baseMesh, Solid(new Color32(75, 72, 66, 255), true), Vector3.zero,
                         new Vector3(1, 1, .65f));
                // Capture copies the built parts, and the build object is then destroyed in the
                // finally block.
                Capture(d, captured, captured.GetComponentsInChildren<MeshRenderer>(true),
                        Quaternion.identity, Vector3.one);
            }
            finally
            {
                UnityEngine.Object.Destroy(captured.gameObject);
            }
        }

        // Union-find over mesh vertices, with the overall size used to drop long low rails
        // and small scraps when splitting the tram seating into seats.
        private sealed class VertexGroups
        {
            /// <summary>
            /// parents[i] leads toward the group root; a vertex is a root when it points to itself.
            /// </summary>
            public int[] parents;
            /// <summary>
            /// length is the larger horizontal side of all parts together, and all is their
            /// combined bounds; both are set by Components before the rail and scrap filters run.
            /// </summary>
            public float length;
            public Bounds all;

            /// <summary>
            /// Finds the root with path halving: each visited entry is pointed at its grandparent,
            /// which keeps the chains short.
            /// </summary>
            internal int Root(int i)
            {
                while (parents[i] != i)
                {
                    parents[i] = parents[parents[i]];
                    i = parents[i];
                }
                return i;
            }

            /// <summary>
            /// A rail is a part that runs more than 78% of the overall horizontal length and is
            /// less than a quarter of the overall height. For example, with length 3 and height 1,
            /// a part 2.5 long and 0.2 tall is a rail.
            /// </summary>
            internal bool IsRail(SeatPart p) => Mathf.Max(p.bounds.size.x, p.bounds.size.z) > 0.78f * length &&
                p.bounds.size.y < 0.25f * all.size.y;

            /// <summary>
            /// A scrap is a part under 38% of the overall height or under 0.2 in its thinner
            /// horizontal side.
            /// </summary>
            internal bool IsScrap(SeatPart p) => p.bounds.size.y < all.size.y * .38f || Mathf.Min(p.bounds.size.x, p.bounds.size.z) < 0.2f;
        }

        private sealed class SeatPart
        {
            /// <summary>
            /// Box around all vertices of the part, in the seating template's space.
            /// </summary>
            internal Bounds bounds;
            /// <summary>
            /// Triangle numbers (vertex index divided by three), not vertex indices.
            /// </summary>
            internal readonly List<int> triangles = new List<int>();
        }

        /// <summary>
        /// Tries whole connected parts first. If they do not have distinct widths, only the
        /// triangles lying fully above 35% of the height are grouped, then those above 55%. The
        /// first band whose parts have distinct widths is grown back down: each part's box is
        /// widened by 0.22 in x and z, and it takes every triangle whose three corners fall in that
        /// column, so neighbouring columns may share triangles. When no band works, the whole-part
        /// groups are returned.
        /// </summary>
        private static List<SeatPart> Seats(Vector3[] positions, int[] triangles)
        {
            var groups = Components(positions, triangles);
            if (DistinctWidths(groups) || triangles.Length == 0)
                return groups;

            // When whole components don't separate into seats of different widths, split an upper
            // band of the mesh instead and grow each band part back over the full height.
            var all = new Bounds(positions[triangles[0]], Vector3.zero);
            foreach (var i in triangles)
                all.Encapsulate(positions[i]);
            foreach (var fraction in new[] { .35f, .55f })
            {
                var cutY = all.min.y + fraction * all.size.y;
                var indices = new List<int>();
                for (var t = 0; t < triangles.Length; t += 3)
                {
                    if (positions[triangles[t]].y >= cutY && positions[triangles[t + 1]].y >= cutY &&
                        positions[triangles[t + 2]].y >= cutY)
                    {
                        for (var k = 0; k < 3; k++)
                            indices.Add(triangles[t + k]);
                    }
                }
                if (indices.Count == 0)
                    continue;
                var band = Components(positions, indices.ToArray());
                if (!DistinctWidths(band))
                    continue;
                foreach (var part in band)
                {
                    var b = part.bounds;
                    b.Expand(new Vector3(0.22f, 0, 0.22f));
                    part.triangles.Clear();
                    for (var t = 0; t < triangles.Length; t += 3)
                    {
                        var include = true;
                        for (var k = 0; k < 3; k++)
                        {
                            var v = positions[triangles[t + k]];
                            if (v.x < b.min.x || v.x > b.max.x || v.z < b.min.z || v.z > b.max.z)
                                include = false;
                        }
                        if (!include)
                            continue;
                        part.triangles.Add(t / 3);
                        for (var k = 0; k < 3; k++)
                            part.bounds.Encapsulate(positions[triangles[t + k]]);
                    }
                }
                return band;
            }
            return groups;
        }

        /// <summary>
        /// Expects groups sorted narrow to wide, as Components returns them, and needs at least
        /// two. For example, 0.5 against 0.56 passes, because 0.56 is 12% more than 0.5.
        /// </summary>
        private static bool DistinctWidths(List<SeatPart> groups)
        {
            if (groups.Count < 2)
                return false;
            var small = groups[0].bounds.size;
            var large = groups[groups.Count - 1].bounds.size;
            return Mathf.Max(large.x, large.z) >= Mathf.Max(small.x, small.z) * 1.12f;
        }

        /// <summary>
        /// Welds vertices that round to the same 0.1 mm position and joins the corners of each
        /// triangle, so parts split only where the geometry really separates. With fewer than two
        /// parts the result is returned without filtering. Otherwise rails are dropped, parts whose
        /// footprints touch or come within 2.5 cm are merged, scraps are dropped, and the rest are
        /// sorted by their larger horizontal side.
        /// </summary>
        private static List<SeatPart> Components(Vector3[] positions, int[] triangles)
        {
            var forest = new VertexGroups { parents = new int[positions.Length] };
            var shared = new Dictionary<Vector3Int, int>();
            for (var i = 0; i < positions.Length; i++)
            {
                // For example, x values of 0.1 and 0.100004 both round to 1000 and so share one
                // parent.
                var key = Vector3Int.RoundToInt(positions[i] * 10000);
                if (!shared.TryGetValue(key, out var parent))
                    shared[key] = parent = i;
                forest.parents[i] = parent;
            }
            for (var t = 0; t < triangles.Length; t += 3)
            {
                // Both other corners' roots are pointed at the first corner's root, which joins
                // all three groups.
                var a = forest.Root(triangles[t]);
                forest.parents[forest.Root(triangles[t + 1])] = a;
                forest.parents[forest.Root(triangles[t + 2])] = a;
            }
            var parts = new Dictionary<int, SeatPart>();
            for (var t = 0; t < triangles.Length; t += 3)
            {
                var p = forest.Root(triangles[t]);
                if (!parts.TryGetValue(p, out var part))
                    parts[p] = part = new SeatPart { bounds = new Bounds(positions[triangles[t]], Vector3.zero) };
                for (var i = 0; i < 3; i++)
                    part.bounds.Encapsulate(positions[triangles[t + i]]);
                part.triangles.Add(t / 3);
            }
            var groups = new List<SeatPart>(parts.Values);
            if (groups.Count < 2)
                return groups;
            forest.all = groups[0].bounds;
            foreach (var p in groups)
                forest.all.Encapsulate(p.bounds);
            forest.length = Mathf.Max(forest.all.size.x, forest.all.size.z);
            groups.RemoveAll(forest.IsRail);
            for (var a = 0; a < groups.Count; a++)
            {
                for (var c = a + 1; c < groups.Count; c++)
                {
                    var one = groups[a].bounds;
                    var two = groups[c].bounds;
                    const float split = 0.025f;
                    if (one.min.x > two.max.x + split || two.min.x > one.max.x + split ||
                        one.min.z > two.max.z + split || two.min.z > one.max.z + split)
                        continue;
                    groups[a].bounds.Encapsulate(two);
                    groups[a].triangles.AddRange(groups[c].triangles);
                    groups.RemoveAt(c);
                    // After a merge the larger box may now touch parts already checked, so the
                    // scan starts over from the first part.
                    a = -1;
                    break;
                }
            }
            groups.RemoveAll(forest.IsScrap);
            groups.Sort((a, b) => Mathf.Max(a.bounds.size.x, a.bounds.size.z)
                .CompareTo(Mathf.Max(b.bounds.size.x, b.bounds.size.z)));
            return groups;
        }

        /// <summary>Cuts the narrowest or widest seat out of the captured tram seating model.</summary>
        private bool CaptureSeat(Decor d, Decor assembly, bool wide)
        {
            if (assembly == null || !assembly.template)
                return false;
            foreach (var filter in assembly.template.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.sharedMesh || filter.sharedMesh.name != "Tram_Seating")
                    continue;
                var readable = ReadableModel.Get(filter.sharedMesh);
                if (!readable)
                    continue;
                var vertices = readable.vertices;
                // Vertex positions are taken into the seating template's space, so the cut seat
                // matches that template's placement and scale.
                var matrix = assembly.template.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                var positions = Array.ConvertAll(vertices, v => matrix.MultiplyPoint3x4(v));
                var triangles = new List<int>();
                var submeshByTriangle = new List<int>();
                // Only triangle-topology submeshes are used; submeshByTriangle remembers each
                // triangle's submesh so the cut mesh keeps its material slots.
                for (var i = 0; i < readable.subMeshCount; i++)
                {
                    if (readable.GetTopology(i) != MeshTopology.Triangles)
                        continue;
                    var values = readable.GetTriangles(i);
                    triangles.AddRange(values);
                    for (var t = 0; t < values.Length; t += 3)
                        submeshByTriangle.Add(i);
                }
                if (triangles.Count == 0)
                    continue;
                var groups = Seats(positions, triangles.ToArray());
                if (!DistinctWidths(groups))
                    continue;
                // Groups are sorted narrow to wide, so the first is the single seat and the last
                // is the wide one.
                var selected = groups[wide ? groups.Count - 1 : 0];
                var submeshes = new List<int>[readable.subMeshCount];
                for (var i = 0; i < submeshes.Length; i++)
                    submeshes[i] = new List<int>();
                // Renumbers the used vertices in first-use order, so the new mesh holds only the
                // selected seat's vertices.
                var remap = new Dictionary<int, int>();
                var selectedVertices = new List<int>();
                foreach (var triangle in selected.triangles)
                {
                    for (var k = 0; k < 3; k++)
                    {
                        var original = triangles[triangle * 3 + k];
                        if (!remap.TryGetValue(original, out var replacement))
                        {
                            remap[original] = replacement = selectedVertices.Count;
                            selectedVertices.Add(original);
                        }
                        submeshes[submeshByTriangle[triangle]].Add(replacement);
                    }
                }
                var mesh = new Mesh
                {
                    name = wide ? "Tram wide seat" : "Tram single seat",
                    indexFormat = readable.indexFormat
                };
                Transform captured = null;
                try
                {
                    mesh.vertices = selectedVertices.ConvertAll(i => positions[i]).ToArray();
                    var uv = readable.uv;
                    var colors = readable.colors32;
                    var normals = readable.normals;
                    // UVs, colours and normals are copied only when they have one entry per
                    // vertex; otherwise they are left out, and normals are recalculated.
                    if (uv.Length == vertices.Length)
                        mesh.uv = selectedVertices.ConvertAll(i => uv[i]).ToArray();
                    if (colors.Length == vertices.Length)
                        mesh.colors32 = selectedVertices.ConvertAll(i => colors[i]).ToArray();
                    mesh.subMeshCount = submeshes.Length;
                    for (var i = 0; i < submeshes.Length; i++)
                        mesh.SetTriangles(submeshes[i], i);
                    if (normals.Length == vertices.Length)
                    {
                        // Normals use the inverse transpose of the position matrix, so they stay
                        // perpendicular under non-uniform scale.
                        var normalMatrix = matrix.inverse.transpose;
                        mesh.normals = selectedVertices.ConvertAll(i => normalMatrix.MultiplyVector(normals[i]).normalized).ToArray();
                    }
                    else
                        mesh.RecalculateNormals();
                    mesh.RecalculateBounds();
                    captured = Child(assets.transform, mesh.name);
                    captured.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                    var renderer = captured.gameObject.AddComponent<MeshRenderer>();
                    renderer.sharedMaterials = filter.GetComponent<MeshRenderer>().sharedMaterials;
                    // On success the mesh is handed to ownedMeshes and the local reference
                    // cleared, so the finally block destroys only a rejected mesh; the build
                    // object is destroyed either way.
                    if (Capture(d, captured, new Renderer[] { renderer }, Quaternion.identity, Vector3.one, true))
                    {
                        ownedMeshes.Add(mesh);
                        mesh = null;
                        return true;
                    }
                }
                finally
                {
                    if (mesh)
                        UnityEngine.Object.Destroy(mesh);
                    if (captured)
                        UnityEngine.Object.Destroy(captured.gameObject);
                }
            }
            return false;
        }

        /// <summary>
        /// Lit materials try Standard first. All of them fall back to Unlit/Color and then to the
        /// sprite shader. Each call makes a new material that is destroyed in Dispose.
        /// </summary>
        private Material Solid(Color c, bool lit = false)
        {
            var shader = lit ? Shader.Find("Standard") : null;
            if (shader == null || !shader.isSupported)
                shader = Shader.Find("Unlit/Color");
            if (shader == null || !shader.isSupported)
                shader = Shader.Find("Sprites/Default");
            var m = new Material(shader) { color = c };
            displayAssets.Add(m);
            return m;
        }
        /// <summary>
        /// Adds a child at the given local position and scale that draws the mesh with one
        /// material.
        /// </summary>
        private void Geometry(Transform parent, string name, Mesh mesh, Material mat, Vector3 at, Vector3 scale)
        {
            var t = Child(parent, name);
            t.localPosition = at;
            t.localScale = scale;
            t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        /// <summary>
        /// Builds the garland from a cord tube and sixteen bulbs split over four colour meshes,
        /// then captures it. For example, with the second colour and the third bulb the node is 9,
        /// placed at t = 9.5/16 along the cord. Its tilt is (9 % 3 - 1) times 17, that is -17
        /// degrees; tilts cycle through -17, 0 and 17.
        /// </summary>
        private void BindWallLights(Decor d)
        {
            var captured = Child(assets.transform, "Wall strand");
            try
            {
                var cord = StrandCord();
                var bulb = TurnedMesh("Holiday bulb", 5, new[] { 0, .024f, .032f, .023f, 0 },
                                      new[] { -.105f, -.087f, -.03f, -.012f, 0 });
                displayAssets.Add(cord);
                displayAssets.Add(bulb);
                Geometry(captured, "Insulated cord", cord, Solid(new Color32(15, 89, 80, 255)), Vector3.zero,
                         Vector3.one);
                for (var color = 0; color < BulbColors.Length; color++)
                {
                    var material = Solid(BulbColors[color]);
                    var combined = new CombineInstance[4];
                    for (var i = 0; i < combined.Length; i++)
                    {
                        var node = i * BulbColors.Length + color;
                        combined[i] = new CombineInstance
                        {
                            mesh = bulb,
                            transform = Matrix4x4.TRS(CordPoint((node + .5f) / 16), Quaternion.Euler(0, 0, ((node % 3) - 1) * 17), Vector3.one)
                        };
                    }
                    var mesh = new Mesh { name = "Holiday bulbs " + color };
                    displayAssets.Add(mesh);
                    mesh.CombineMeshes(combined);
                    Geometry(captured, mesh.name, mesh, material, Vector3.zero, Vector3.one);
                }
                Capture(d, captured, captured.GetComponentsInChildren<MeshRenderer>(true), Quaternion.identity, Vector3.one);
            }
            finally
            {
                UnityEngine.Object.Destroy(captured.gameObject);
            }
        }

        /// <summary>
        /// The cord sags in a parabola: y is 0 at both ends and -0.38 at the middle, and the whole
        /// cord sits 0.035 in front of the wall.
        /// </summary>
        internal static Vector3 CordPoint(float t)
        {
            return new Vector3((t - .5f) * StrandWidth, -1.52f * t * (1 - t), .035f);
        }

        /// <summary>
        /// Builds 25 rings of six vertices, each with radius 0.019 in the YZ plane around a cord
        /// point. Each ring is joined to the next by two triangles per side, and the last ring adds
        /// no faces, so the 864 face entries are filled exactly.
        /// </summary>
        private static Mesh StrandCord()
        {
            const int samples = 24, sides = 6;
            var vertices = new Vector3[(samples + 1) * sides];
            var faces = new int[samples * sides * 6];
            for (var sample = 0; sample <= samples; sample++)
            {
                for (var side = 0; side < sides; side++)
                {
                    var angle = Mathf.PI * 2 * side / sides;
                    var i = sample * sides + side;
                    vertices[i] = CordPoint((float)sample / samples) +
                                  new Vector3(0, .019f * Mathf.Cos(angle), .019f * Mathf.Sin(angle));
                    if (sample == samples)
                        continue;
                    var j = sample * sides + (side + 1) % sides;
                    faces[i * 6] = i;
                    faces[i * 6 + 1] = j;
                    faces[i * 6 + 2] = i + sides;
                    faces[i * 6 + 3] = j;
                    faces[i * 6 + 4] = j + sides;
                    faces[i * 6 + 5] = i + sides;
                }
            }
            var mesh = new Mesh { name = "Holiday cord", vertices = vertices, triangles = faces };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Lathe: each profile row is a ring of the given radius at the given height around the Y
        /// axis. A radius of 0 collapses a row to a point, and the triangle that would be
        /// degenerate there is skipped. Rows must be given bottom to top, with radii and heights of
        /// equal length.
        /// </summary>
        private static Mesh TurnedMesh(string name, int sides, float[] radii, float[] heights)
        {
            var vertices = new Vector3[sides * radii.Length];
            var faces = new List<int>();
            for (var row = 0; row < radii.Length; row++)
            {
                for (var side = 0; side < sides; side++)
                {
                    var angle = Mathf.PI * 2 * side / sides;
                    var next = (side + 1) % sides;
                    var index = row * sides + side;
                    var nextIndex = row * sides + next;
                    vertices[index] = new Vector3(radii[row] * Mathf.Cos(angle), heights[row],
                                                  radii[row] * Mathf.Sin(angle));
                    if (row + 1 == radii.Length)
                        continue;
                    if (radii[row] > 0)
                        faces.AddRange(new[] { index, index + sides, nextIndex });
                    if (radii[row + 1] > 0)
                        faces.AddRange(new[] { nextIndex, index + sides, nextIndex + sides });
                }
            }
            var mesh = new Mesh { name = name, vertices = vertices, triangles = faces.ToArray() };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Builds a red glass ball hanging from y -0.052 down to -0.19 and a gold cap and cord
        /// rising to the origin, so the bauble hangs below its attachment point. It is then
        /// captured, and the build object is destroyed.
        /// </summary>
        private void BindBauble(Decor d)
        {
            var captured = Child(assets.transform, "Hanging bauble");
            try
            {
                var glass = TurnedMesh("Faceted glass", 10,
                    new[] { 0, .052f, .071f, .067f, .042f, 0 },
                    new[] { -.19f, -.168f, -.127f, -.095f, -.065f, -.052f });
                var cap = TurnedMesh("Bauble cap and cord", 8,
                    new[] { 0, .022f, .022f, .004f, .004f, 0 },
                    new[] { -.069f, -.068f, -.047f, -.045f, -.002f, 0 });
                displayAssets.Add(glass);
                displayAssets.Add(cap);
                Geometry(captured, glass.name, glass, Solid(new Color32(194, 42, 49, 255), true), Vector3.zero, Vector3.one);
                Geometry(captured, cap.name, cap, Solid(new Color32(206, 163, 71, 255), true), Vector3.zero, Vector3.one);
                Capture(d, captured, captured.GetComponentsInChildren<MeshRenderer>(true), Quaternion.identity, Vector3.one);
            }
            finally
            {
                UnityEngine.Object.Destroy(captured.gameObject);
            }
        }
    }
}
