using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Safehouse
{
    /* Outline shell copies of the target's meshes, with one outline
     * material slot per mesh submesh.
     */
    internal sealed class SwitchOutline : IDisposable
    {
        /// <summary>
        /// Shell objects parented under the current target's mesh objects.
        /// </summary>
        private readonly List<GameObject> shells = new List<GameObject>();
        private GameObject target;
        private Material outline;
        /// <summary>
        /// Unscaled time before which Set does not retry creating a missing outline material.
        /// </summary>
        private float retryAt;

        internal void Set(GameObject next)
        {
            // A repeat call with the same target returns early if the target is null, shells
            // exist, or the retry time has not passed. Otherwise it rebuilds.
            if (ReferenceEquals(next, target) && (!next || shells.Count > 0 || Time.unscaledTime < retryAt)) return;
            Clear();
            target = next;
            if (!target) return;
            if (!outline)
            {
                // A loaded material named "MAT_Outline" is copied first, and the outline shader is
                // the fallback.
                var stock = Array.Find(
                    Resources.FindObjectsOfTypeAll<Material>(),
                    m => m && m.name == "MAT_Outline");
                if (stock)
                    outline = new Material(stock);
                else
                {
                    var shader = Shader.Find("Dark Machine/SHDR_Outline");
                    if (shader && shader.isSupported) outline = new Material(shader);
                }
            }
            // With no material, shells are not built and a retry is allowed after 3 seconds.
            if (!outline) { retryAt = Time.unscaledTime + 3f; return; }

            foreach (var filter in target.GetComponentsInChildren<MeshFilter>())
            {
                // Skips filters without a renderer, touch ripples, switch indicators and anything
                // under a candle light.
                if (!filter.sharedMesh || !filter.GetComponent<MeshRenderer>() ||
                    filter.GetComponent<TouchWave>() || filter.GetComponent<SwitchArt>() ||
                    filter.GetComponentInParent<CandleLight>()) continue;
                var shell = new GameObject("Switch outline");
                // The shell uses the same layer, so the cameras that draw the mesh also draw its
                // outline.
                shell.layer = filter.gameObject.layer;
                shell.transform.SetParent(filter.transform, false);
                shells.Add(shell);
                shell.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                var renderer = shell.AddComponent<MeshRenderer>();
                var materials = new Material[filter.sharedMesh.subMeshCount];
                for (int i = 0; i < materials.Length; i++) materials[i] = outline;
                renderer.sharedMaterials = materials;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }

        private void Clear()
        {
            // Shells are deactivated first because Destroy only takes effect at the end of the
            // frame.
            foreach (var shell in shells) if (shell) { shell.SetActive(false); UnityEngine.Object.Destroy(shell); }
            shells.Clear();
            target = null;
        }

        public void Dispose()
        {
            Clear();
            // The outline material was created here, so it is destroyed only when the whole
            // outline is disposed.
            if (outline) UnityEngine.Object.Destroy(outline);
        }
    }
}
