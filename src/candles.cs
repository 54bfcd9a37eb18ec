/*
 * Lights placed candle decor. CandleLight.Apply adds a hidden child to each placed object once,
 * holding a CL_Lamp and one animated flame per wick point. It then sizes the light to the object's
 * vertical scale and shows or hides the child. Each frame, LateUpdate hands the lamp to the
 * current FXManager and wobbles the flames. CandleWicks turns a square grid of sampled surface
 * heights into exactly three wick positions on the widest level areas, filling any gaps from fixed
 * points relative to the bounds.
 */
using UnityEngine;

namespace Safehouse {
  internal sealed class CandleLight : MonoBehaviour {
    private CL_Lamp source;
    private FXManager registered;
    private Transform[] flames;
    private float phase;

    internal static bool Supports(string item) {
      return item == "candles";
    }

    /// <summary>
    /// Turning off only deactivates the child, so the lamp and flames are reused when the candle is
    /// turned back on.
    /// </summary>
    internal static void Apply(GameObject placed, Decor def, bool on, EmitterArt art) {
      CandleLight existing;
      if (!Supports(def.id)) return;
      existing = placed.GetComponentInChildren<CandleLight>(true);
      if (!on) {
        if (existing && existing.gameObject.activeSelf) existing.gameObject.SetActive(false);
        return;
      }
      if (!existing) {
        Vector3[] wicks = def.wicks ?? CandleWicks.Fallback(def.bounds);
        GameObject go = new GameObject("Safehouse candle wick");
        // The object is created inactive, so the lamp's enable logic first runs when Apply
        // activates it at the end, after every property is set.
        go.SetActive(false);
        go.transform.SetParent(placed.transform, false);
        go.transform.localPosition = def.lampAnchor;
        existing = go.AddComponent<CandleLight>();
        existing.source = go.AddComponent<CL_Lamp>();
        existing.source.angle = 0f;
        existing.source.isEffector = false;
        existing.source.corruptionIntensity = 0f;
        existing.source.bypassLightmap = 0.55f;
        existing.source.emissiveMult = 0.45f;
        existing.source.prioritizeOnEnable = true;
        existing.source.lampActive = true;
        existing.source.anim = CL_Lamp.Animations.HardFlicker;
        existing.source.animSpeed = 9f;
        existing.source.animAmplitude = 0.16f;
        existing.source.flickerLerpSpeed = 12f;
        existing.source.SetColor(new Color(1f, 0.57f, 0.23f));
        existing.source.InstantFade(1f);
        existing.flames = new Transform[wicks.Length];
        for (int i = 0; i < wicks.Length; i++) {
          Transform f = art.Make(go.transform, def);
          // Wick points are in the placed object's space, but flames are children of the wick
          // object, which sits at lampAnchor.
          f.localPosition = wicks[i] - def.lampAnchor;
          existing.flames[i] = f;
        }
        // Gives each object its own flicker offset, from 0 to 99.45.
        existing.phase = (placed.GetInstanceID() & 255) * 0.39f;
      }
      float scale = Mathf.Abs(placed.transform.lossyScale.y);
      // Recomputed on every call, so a rescaled object gets a matching light. Scale 1 gives range
      // 1.1 and intensity 0.64. Scale 2 gives 1.85 and 0.91, which are clamped to 1.55 and 0.8.
      existing.source.range = existing.source.curRange = Mathf.Clamp(1.1f * Mathf.Pow(scale, 0.75f), 0.15f, 1.55f);
      existing.source.intensity = Mathf.Clamp(0.64f * Mathf.Sqrt(scale), 0.035f, 0.8f);
      if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
    }

    private void OnDisable() {
      // Cleared so the lamp is added to FXManager again after the next enable.
      registered = null;
    }

    private void LateUpdate() {
      FXManager live = FXManager.fxMan;
      if (live && registered != live) {
        live.AddLamp(source);
        registered = live;
      }
      if (flames == null) return;
      for (int i = 0; i < flames.Length; i++) {
        Transform flame = flames[i];
        float cycle = Time.time * 10f + phase + i * 2.4f;
        flame.localScale = new Vector3(1f + 0.035f * Mathf.Sin(cycle), 1f + 0.1f * Mathf.Sin(cycle * 1.31f), 1f);
        flame.localRotation = Quaternion.Euler(0f, 0f, 3.2f * Mathf.Sin(0.83f * cycle));
      }
    }
  }

  internal static class CandleWicks {
    /// <summary>
    /// heights is a row-major side-by-side grid in which NaN marks a cell with no surface. pitch is
    /// one cell's world size along the larger horizontal extent.
    /// </summary>
    internal static Vector3[] Locate(Bounds b, float[] heights, int side) {
      float pitch = Mathf.Max(b.size.x, b.size.z) / side;
      float tolerance = Mathf.Max(b.size.y * 0.075f, 0.0005f);
      float[] scores = new float[heights.Length];
      for (int y = 0; y < side; y++) {
        for (int x = 0; x < side; x++) {
          int i = y * side + x;
          if (float.IsNaN(heights[i])) continue;
          // The distance to the nearest edge, counting the cell itself, caps both the search and
          // the score, so indexing stays in the grid. A corner cell scores 1.
          int margin = System.Math.Min(System.Math.Min(x + 1, side - x), System.Math.Min(y + 1, side - y));
          float radius = margin;
          // Searches rings outward. Any neighbour inside the current radius that is missing or
          // differs by more than tolerance shrinks the radius to that neighbour's distance.
          for (int ring = 1; ring <= System.Math.Ceiling(radius) && ring < margin; ring++)
            for (int dy = -ring; dy <= ring; dy++)
              for (int dx = -ring; dx <= ring; dx++) {
                if (System.Math.Abs(dx) != ring && System.Math.Abs(dy) != ring) continue;
                float distance = dx * dx + dy * dy;
                if (distance >= radius * radius) continue;
                float other = heights[(y + dy) * side + x + dx];
                if (float.IsNaN(other) || System.Math.Abs(other - heights[i]) > tolerance)
                  radius = (float)System.Math.Sqrt(distance);
              }
          scores[i] = radius;
        }
      }
      System.Collections.Generic.List<Vector3> locations = new System.Collections.Generic.List<Vector3>(3);
      for (int placed = 0; placed < 3; placed++) {
        int best = 0;
        for (int i = 1; i < scores.Length; i++) if (scores[i] > scores[best]) best = i;
        if (scores[best] < 2) break;
        int bx = best % side;
        int by = best / side;
        float score = scores[best];
        float surface = heights[best];
        // Lifts the wick to the highest height within 42% of the disc radius that is less than 18%
        // of the bounds height above the cell.
        int plateau = (int)(score * 0.42f);
        for (int dy = -plateau; dy <= plateau; dy++)
          for (int dx = -plateau; dx <= plateau; dx++) {
            if (dx * dx + dy * dy > plateau * plateau) continue;
            float other = heights[(by + dy) * side + bx + dx];
            if (other > surface && other - heights[best] < b.size.y * 0.18f) surface = other;
          }
        // Places the wick at the cell centre. With side 8, column 0 lies 3.5 pitches left of the
        // bounds centre.
        locations.Add(new Vector3(b.center.x + (bx + 0.5f - side * 0.5f) * pitch, surface,
                                  b.center.z + (by + 0.5f - side * 0.5f) * pitch));
        for (int i = 0; i < scores.Length; i++) {
          int dx = i % side - bx;
          int dy = i / side - by;
          // Zeroes every cell whose disc, taken at 80% of its radius, would overlap the chosen
          // one, which spreads later wicks apart.
          float exclusion = score + 0.80f * scores[i];
          if (dx * dx + dy * dy <= exclusion * exclusion) scores[i] = 0f;
        }
      }
      Vector3[] extra = Fallback(b);
      // Adds the fallback point farthest, horizontally, from those already chosen. When none have
      // been chosen, the first fallback point is taken.
      while (locations.Count < 3) {
        int best = 0;
        float bestDistance = -1f;
        for (int candidate = 0; candidate < extra.Length; candidate++) {
          float nearest = float.MaxValue;
          foreach (Vector3 found in locations) {
            float dx = found.x - extra[candidate].x;
            float dz = found.z - extra[candidate].z;
            nearest = System.Math.Min(nearest, dx * dx + dz * dz);
          }
          if (nearest > bestDistance) {
            bestDistance = nearest;
            best = candidate;
          }
        }
        locations.Add(extra[best]);
      }
      return locations.ToArray();
    }

    internal static Vector3[] Fallback(Bounds b) {
      return new[] {
        new Vector3(b.center.x - b.size.x * 0.24f, b.max.y, b.center.z - b.size.z * 0.16f),
        new Vector3(b.center.x + b.size.x * 0.24f, b.min.y + b.size.y * 0.79f, b.center.z - b.size.z * 0.16f),
        new Vector3(b.center.x, b.min.y + b.size.y * 0.64f, b.center.z + b.size.z * 0.25f),
      };
    }
  }
}
