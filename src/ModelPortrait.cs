/*
 * Renders a decoration's template into a 224×128 catalog thumbnail. It builds an inactive rig
 * holding a copy of the model scaled to unit size, an orthographic camera and a directional light,
 * all on layer 31, renders into a temporary render texture and reads the pixels back. Two passes
 * with different PortraitMaterials settings are tried, and the first image PortraitPixels.Readable
 * accepts is returned. The finally block restores fog and the active render texture and frees
 * every temporary object, so only the returned texture outlives the call.
 */
using System;
using UnityEngine;

namespace Safehouse;

internal static class ModelPortrait
{
    private const int Layer = 31, Width = 224, Height = 128;

    internal static Texture2D Render(Decor d)
    {
        var root = new GameObject("Safehouse catalog portrait");
        root.SetActive(false);
        var saved = RenderTexture.active;
        RenderTexture target = null;
        Texture2D image = null;
        PortraitMaterials materials = null;
        Camera camera = null;
        var fog = RenderSettings.fog;
        try
        {
            root.transform.position = new Vector3(1234, -2147, 987);
            var model = UnityEngine.Object.Instantiate(d.template, root.transform, false);
            var bounds = d.bounds;
            // Scales the largest dimension to 1 and centers the bounds on the rig origin; a 2×.5×1
            // model gets scale .5.
            var size = Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
            model.transform.localScale = Vector3.one / size;
            model.transform.localPosition = -bounds.center / size;
            foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;

            var cameraObject = new GameObject("Catalog camera");
            cameraObject.transform.SetParent(root.transform, false);
            camera = cameraObject.AddComponent<Camera>();
            camera.enabled = false;
            camera.renderingPath = RenderingPath.Forward;
            camera.allowDynamicResolution = false;
            // Wall items are viewed almost head-on and others from above and to one side, each 3
            // units from the origin.
            var front = d.mount == Mount.Wall ? new Vector3(.22f, .18f, 1) : new Vector3(.9f, .67f, 1.15f);
            cameraObject.transform.localPosition = front.normalized * 3;
            cameraObject.transform.localRotation = Quaternion.LookRotation(-front, Vector3.up);
            camera.orthographic = true;
            camera.aspect = (float)Width / Height;
            var extents = bounds.extents / size;
            // Half-extent of the normalized bounds box along a camera axis.
            float Project(Vector3 axis) =>
                Mathf.Abs(axis.x) * extents.x + Mathf.Abs(axis.y) * extents.y + Mathf.Abs(axis.z) * extents.z;
            var right = cameraObject.transform.right;
            var up = cameraObject.transform.up;
            // orthographicSize is the half-height of the view, so horizontal extent is divided by
            // the aspect ratio. A 14% margin is added and a floor of .025 applied.
            camera.orthographicSize = Mathf.Max(.025f, Mathf.Max(Project(up), Project(right) / camera.aspect)) * 1.14f;
            camera.nearClipPlane = .1f;
            camera.farClipPlane = 5;
            camera.allowHDR = false;
            camera.allowMSAA = false;
            camera.useOcclusionCulling = false;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(.078f, .118f, .125f, 1f);
            camera.cullingMask = 1 << Layer;

            var lightObject = new GameObject("Portrait key");
            lightObject.transform.SetParent(root.transform, false);
            lightObject.transform.localRotation = Quaternion.LookRotation(new Vector3(-.45f, -.8f, -1));
            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Directional;
            light.cullingMask = camera.cullingMask;
            light.shadows = LightShadows.None;
            light.renderMode = LightRenderMode.ForcePixel;
            light.intensity = 1.15f;

            target = RenderTexture.GetTemporary(Width, Height, 24, RenderTextureFormat.ARGB32);
            camera.targetTexture = target;
            materials = new PortraitMaterials(model);
            root.SetActive(true);
            RenderSettings.fog = false;
            image = new Texture2D(Width, Height, TextureFormat.RGB24, false);
            // An exception in the first pass is swallowed so the second pass runs; one in the
            // second pass propagates. A rejected image simply moves on to the next pass.
            for (var pass = 0; pass < 2; pass++) try
                {
                    materials.Apply(pass == 1);
                    camera.Render();
                    RenderTexture.active = target;
                    image.ReadPixels(new Rect(0, 0, Width, Height), 0, 0, false);
                    if (!PortraitPixels.Readable(image.GetPixels32())) continue;
                    // Uploads the pixels and drops the CPU-side copy, leaving the texture no
                    // longer readable.
                    image.Apply(false, true);
                    return image;
                }
                catch (Exception) when (pass == 0) { }
            throw new InvalidOperationException("Both catalog passes returned blank, dark or invalid pixels");
        }
        catch { if (image) UnityEngine.Object.Destroy(image); throw; }
        finally
        {
            root.SetActive(false);
            if (camera) camera.targetTexture = null;
            RenderSettings.fog = fog; RenderTexture.active = saved;
            materials?.Dispose();
            if (target) RenderTexture.ReleaseTemporary(target);
            UnityEngine.Object.Destroy(root);
        }
    }
}
