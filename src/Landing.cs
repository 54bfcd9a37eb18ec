/*
 * Finds a standing spot for the player's character controller inside one room. Find tries a fixed
 * sequence of anchors, and for each one Around samples rings of points around it. Column casts
 * down at each point and keeps a floor hit that Floor and Supported accept and where an upright
 * capsule would not overlap anything but the player. The constructor precomputes the capsule size,
 * slope threshold, skin gap, collision mask and root-to-center offset that all of these queries
 * share. The result is the player's root position, not the capsule center.
 */
using System;
using UnityEngine;

namespace Safehouse;

internal sealed class Landing
{
    /// <summary>
    /// Sample radii in world units; ring 0 tests the anchor once, the others test 8 points at 45°
    /// steps.
    /// </summary>
    private static readonly float[] Rings = { 0f, 1.6f, 3.5f, 6f };
    /// <summary>
    /// Four horizontal probe directions used by Supported to test the floor beneath the capsule's
    /// rim.
    /// </summary>
    private static readonly Vector3[] Axes = { Vector3.right, Vector3.left, Vector3.forward, Vector3.back };
    private readonly M_Level room;
    private readonly ENT_Player player;
    private readonly int mask;
    private readonly float radius, halfHeight, minUp, gap;
    private readonly Vector3 rootToCenter;
    private readonly Quaternion facing;

    /// <summary>
    /// Returns a heading in degrees about Y, with Atan2(x, z) giving (0,0,1) → 0 and (1,0,0) → 90.
    /// A vector whose horizontal squared length is under .001 is treated as vertical; if both
    /// inputs are, the heading is 0.
    /// </summary>
    internal static float Yaw(Vector3 preferred, Vector3 fallback)
    {
        var flat = preferred;
        if (flat.x * flat.x + flat.z * flat.z < .001f) flat = fallback;
        return flat.x * flat.x + flat.z * flat.z < .001f
            ? 0f
            : (float)(Math.Atan2(flat.x, flat.z) * 180 / Math.PI);
    }

    /// <summary>
    /// Scales the controller by lossyScale, using the larger of |x| and |z| for the radius.
    /// halfHeight is kept at least the radius so the capsule's sphere offset is never negative. The
    /// slope limit is clamped to 0..45 before taking its cosine, so a limit of 60 still needs
    /// normal.y ≥ cos 45° ≈ .707.
    /// </summary>
    internal Landing(M_Level room, ENT_Player player, float yaw)
    {
        this.room = room; this.player = player;
        var control = player.cCon;
        var scale = control.transform.lossyScale;
        radius = control.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        halfHeight = Mathf.Max(radius, control.height * Mathf.Abs(scale.y) * .5f);
        minUp = Mathf.Cos(Mathf.Clamp(control.slopeLimit, 0, 45) * Mathf.Deg2Rad);
        gap = Mathf.Clamp(control.skinWidth, .035f, .12f);
        facing = Quaternion.Euler(0, yaw, 0);
        var centerOffset = control.transform.TransformPoint(control.center) - player.transform.position;
        // Stored in the player's local frame so Column can reapply it with the requested facing
        // instead of the current rotation.
        rootToCenter = Quaternion.Inverse(player.transform.rotation) * centerOffset;
        // Includes every layer the controller's layer is set to collide with.
        for (var layer = 0; layer < 32; layer++)
            if (!Physics.GetIgnoreLayerCollision(control.gameObject.layer, layer))
                mask |= 1 << layer;
    }

    /// <summary>
    /// The first anchor that yields any valid spot wins. The order is spawn point, vending
    /// machines, ration vendors, level entrance, then the center of the room's local bounds. A
    /// degenerate capsule fails at once.
    /// </summary>
    internal bool Find(out Vector3 position)
    {
        position = default;
        if (radius <= 0 || halfHeight <= 0) return false;
        if (room.spawnPosition && Around(room.spawnPosition.position, out position)) return true;
        foreach (var machine in room.GetComponentsInChildren<ENV_VendingMachine>())
            if (Around(machine.spawnSpot ? machine.spawnSpot.position : machine.transform.position,
                out position)) return true;
        foreach (var vendor in room.GetComponentsInChildren<ENV_RationVendor>())
            if (Around(vendor.transform.position, out position)) return true;
        var entrance = room.GetLevelEntrance();
        if (entrance && Around(entrance.position, out position)) return true;
        var local = room.GetLocalBounds();
        return Around(room.transform.TransformPoint(local.center), out position);
    }

    /// <summary>
    /// Scores each spot by squared ring radius plus squared vertical distance. Rings grow, so once
    /// ring² ≥ best no later ring can win. For example, a hit at ring 1.6 that is .5 off vertically
    /// scores 2.56 + .25 = 2.81, and ring 3.5 (12.25) is skipped. On a tie the earlier sample is
    /// kept.
    /// </summary>
    private bool Around(Vector3 anchor, out Vector3 position)
    {
        position = default;
        float best = float.PositiveInfinity;
        foreach (var ring in Rings)
        {
            var horizontal = ring * ring;
            if (horizontal >= best) break;
            var samples = ring == 0 ? 1 : 8;
            for (var i = 0; i < samples; i++)
            {
                var angle = i * (Mathf.PI * 2 / 8);
                var point = anchor + new Vector3(
                    Mathf.Cos(angle) * ring, 0, Mathf.Sin(angle) * ring);
                if (!Column(point, out var spot, out var vertical)) continue;
                var total = horizontal + vertical * vertical;
                if (total >= best) continue;
                best = total;
                position = spot;
            }
        }
        return best < float.PositiveInfinity;
    }

    /// <summary>
    /// Walkable means the slope is within minUp, the collider has no rigidbody, and its nearest
    /// M_Level parent is this room. Colliders under a GameEntity, a vending machine or a ration
    /// vendor are rejected.
    /// </summary>
    private bool Floor(RaycastHit hit)
    {
        var collider = hit.collider;
        return hit.normal.y >= minUp &&
            collider && !collider.attachedRigidbody &&
            collider.GetComponentInParent<M_Level>() == room &&
            !collider.GetComponentInParent<GameEntity>() &&
            !collider.GetComponentInParent<ENV_VendingMachine>() &&
            !collider.GetComponentInParent<ENV_RationVendor>();
    }

    /// <summary>
    /// The ray starts 1.25 above the point and runs 12 down, covering from 1.25 above to 10.75
    /// below. Every hit is compared, and the one vertically closest to the point that also passes
    /// the floor, support and overlap tests is kept.
    /// </summary>
    private bool Column(Vector3 anchor, out Vector3 position, out float best)
    {
        position = default;
        var contacts = Physics.RaycastAll(anchor + Vector3.up * 1.25f,
            Vector3.down, 12, mask, QueryTriggerInteraction.Ignore);
        best = float.PositiveInfinity;
        foreach (var contact in contacts)
        {
            var vertical = Mathf.Abs(contact.point.y - anchor.y);
            if (vertical >= best || !Floor(contact) || !Supported(contact.point)) continue;
            // Raises the capsule so its bottom sphere clears a sloped floor, plus the skin gap.
            var lift = CapsuleLift(radius, contact.normal.y, gap);
            var center = contact.point + Vector3.up * (halfHeight + lift);
            // Distance from the capsule center to each end-sphere center.
            var offset = Vector3.up * (halfHeight - radius);
            var blockers = Physics.OverlapCapsule(center - offset, center + offset, radius,
                mask, QueryTriggerInteraction.Ignore);
            var occupied = false;
            // The player's own colliders do not count as blockers.
            foreach (var blocker in blockers)
                if (!blocker.transform.IsChildOf(player.transform) &&
                    blocker != player.cCon && blocker != player.capsuleCollider)
                { occupied = true; break; }
            if (occupied) continue;
            best = vertical;
            // Converts the capsule center back to a root position under the requested facing.
            position = center - facing * rootToCenter;
        }
        return best < float.PositiveInfinity;
    }

    /// <summary>
    /// A sphere resting on a slope sits radius/normalY above the hit point rather than radius. With
    /// radius .5 and normalY .707 this gives .5 × .414 ≈ .207 plus the gap; on flat ground it is
    /// just the gap.
    /// </summary>
    internal static float CapsuleLift(float radius, float normalY, float gap) =>
        radius * (1 / normalY - 1) + gap;

    /// <summary>
    /// Rejects ledges: all four points 0.7 × radius out from the hit must have walkable floor
    /// nearby. With radius .5, each ray starts .47 above and runs .94 down, so floor within .47
    /// below the hit is accepted.
    /// </summary>
    private bool Supported(Vector3 point)
    {
        var inset = radius * .7f;
        var height = inset + .12f;
        foreach (var axis in Axes)
        {
            var origin = point + axis * inset + Vector3.up * height;
            var found = false;
            foreach (var hit in Physics.RaycastAll(origin, Vector3.down, height * 2,
                mask, QueryTriggerInteraction.Ignore))
                if (Floor(hit)) { found = true; break; }
            if (!found) return false;
        }
        return true;
    }
}
