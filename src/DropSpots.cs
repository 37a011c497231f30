using System;
using System.Collections.Generic;
using UnityEngine;

namespace CraftTodo
{
    /// <summary>
    /// Spots for drops one keypress scatters, each kept at least a cell's footprint from the ones already
    /// handed out, so identical drops don't land on top of each other.
    /// <para>
    /// Candidates fan outward from the player's aim on a series of rings, alternating both ways round.
    /// A spot is kept when it has reachable ground, a free footprint and a clear line of sight from the player.
    /// </para>
    /// </summary>
    internal sealed class DropSpots
    {
        private const int WaterLayer = 8;
        private const int GroundLayer = 11;
        private const int CropGroundLayer = 12;

        /// <summary>
        /// Water is in the mask so GroundAt can refuse a spot when water is hit first. Layer 10
        /// hits are skipped there and don't end the search.
        /// </summary>
        private const int GroundMask = (1 << WaterLayer) | (1 << 10) | (1 << GroundLayer) | (1 << CropGroundLayer);
        /// <summary>
        /// Water also counts as an obstacle for the footprint.
        /// </summary>
        private const int ObstacleMask = (1 << WaterLayer) | (1 << 16) | (1 << 24);
        /// <summary>
        /// Ground layers block sight, so a spot behind a rise counts as hidden.
        /// </summary>
        private const int SightMask = (1 << WaterLayer) | (1 << 10) | (1 << GroundLayer) | (1 << CropGroundLayer);
        private const float Margin = 0.15f;
        /// <summary>
        /// 360 / 15 gives 24 candidates per ring, so 6 rings give 144 in total.
        /// </summary>
        private const float AngleStep = 15f;

        private readonly Vector3 origin;
        private readonly List<Vector3> candidates = new List<Vector3>();
        private readonly List<Vector3> taken = new List<Vector3>();
        /// <summary>
        /// Only ever moves forward. A rejected candidate isn't tried again, so one instance serves
        /// one scatter.
        /// </summary>
        private int next;

        /// <summary>
        /// True once <see cref="TryTake"/> has returned false because no candidate was left.
        /// </summary>
        public bool RanOut { get; private set; }

        // Ring radii, tried from the innermost outward.
        private static readonly float[] Rings = { 0.9f, 1.2f, 1.5f, 1.8f, 2.1f, 2.4f };

        // Minimum X/Z distance between two handed-out spots.
        private static readonly Vector2 Spacing = new Vector2(0.9f, 0.5f);

        /// <param name="facing">Unit-ish X/Z aim; the zero vector falls back to "behind".</param>
        public DropSpots(Vector3 playerPos, Vector2 facing)
        {
            origin = playerPos;
            Vector3 forward = new Vector3(facing.x, 0f, facing.y);
            // A squared length under 0.0001 is a length under 0.01.
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.back;
            forward.Normalize();

            foreach (float radius in Rings)
            for (int i = 0; i < Mathf.RoundToInt(360f / AngleStep); i++)
            {
                // The aimed spot, then both ways round until the circle is closed.
                int step = i == 0 ? 0 : (i % 2 == 1 ? (i + 1) / 2 : -(i / 2));
                // Candidates sit at the player's height. GroundAt finds the real surface later.
                candidates.Add(playerPos + Quaternion.Euler(0f, step * AngleStep, 0f) * forward * radius);
            }
        }

        /// <summary>
        /// The next usable spot, kept at least a cell's footprint from the ones handed out. False once the
        /// candidates run out, which also sets <see cref="RanOut"/>.
        /// </summary>
        public bool TryTake(out Vector3 spot)
        {
            while (next < candidates.Count)
            {
                Vector3 candidate = candidates[next++];
                // The cheap spacing test runs before any physics query.
                if (TooCloseToTaken(candidate)) continue;
                if (!Usable(candidate, out spot)) continue;
                taken.Add(spot);
                return true;
            }
            // Every call after this one also returns false.
            RanOut = true;
            spot = default;
            return false;
        }

        private bool TooCloseToTaken(Vector3 c)
        {
            foreach (Vector3 t in taken)
                if (Mathf.Abs(t.x - c.x) < Spacing.x && Mathf.Abs(t.z - c.z) < Spacing.y) return true;
            return false;
        }

        private bool Usable(Vector3 c, out Vector3 spot)
        {
            spot = default;
            if (!GroundAt(c, out Vector3 ground)) return false;

            // Footprint free: the half extents of the game's big drop collider.
            Vector3 halfExtents = LazyConsts.BIG_DROP_COLLIDER_SIZE / 2f
                                + new Vector3(Margin, 0f, Margin);
            if (Physics.OverlapBox(ground, halfExtents, Quaternion.identity, ObstacleMask).Length > 0)
                return false;

            // Visible from the player.
            Vector3 eye = origin + Vector3.up * 0.6f;
            Vector3 target = ground + Vector3.up * 0.6f;
            Vector3 toTarget = target - eye;
            float distance = toTarget.magnitude;
            // The guard avoids dividing by zero when the spot sits right under the eye.
            if (distance > 0.001f &&
                Physics.Raycast(eye, toTarget / distance, distance, SightMask, QueryTriggerInteraction.Ignore))
                return false;

            // The unsnapped ground is kept when snapping finds nothing.
            spot = ground;
            Vector3 snapped = default;
            if (SpecialPhysicsCastUtils.TrySnapDropPosToTopmostGround(ground, ref snapped))
            {
                // The snapped spot must still be at a height reachable from the player.
                if (!SpecialPhysicsCastUtils.IsReachableDropElevation(origin.y, snapped.y)) return false;
                spot = snapped;
            }
            return true;
        }

        /// <summary>
        /// The nearest reachable ground under the spot, or false when water is hit first.
        /// </summary>
        private bool GroundAt(Vector3 c, out Vector3 ground)
        {
            ground = default;
            // The box starts 2 above the player's height and travels 5 down, so it reaches ground
            // about 3 below the player.
            RaycastHit[] hits = Physics.BoxCastAll(
                new Vector3(c.x, origin.y + 2f, c.z), LazyConsts.BIG_DROP_COLLIDER_SIZE / 2f,
                Vector3.down, Quaternion.identity, 5f, GroundMask, QueryTriggerInteraction.Ignore);
            // BoxCastAll returns hits in no particular order, and the first ground found is the answer.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit h in hits)
            {
                Collider col = h.collider;
                if (col == null) continue;

                // Water stops the search whether it is tagged by component or by layer.
                if (col.TryGetComponent(out WaterComponentTag _)) return false;
                int layer = col.gameObject.layer;
                if (layer == WaterLayer) return false;
                if (layer != GroundLayer && layer != CropGroundLayer) continue;

                // Ground at an unreachable height is passed over, and a farther hit may still
                // qualify.
                if (!SpecialPhysicsCastUtils.IsReachableDropElevation(origin.y, h.point.y)) continue;
                // The candidate's X/Z is used because a box cast's hit point can lie anywhere
                // under the footprint.
                ground = new Vector3(c.x, h.point.y, c.z);
                return true;
            }
            return false;
        }
    }
}
