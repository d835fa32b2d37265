using MIBENIX.Core;
using UnityEngine;

namespace MIBENIX.Vehicle
{
    /// <summary>
    /// Per-surface handling tuning. Values are multipliers on the car's stats
    /// (top speed, grip limits, control) unless quoted in absolute physics units (drag).
    /// An unknown surface resolves to the first, baseline entry so it never stops the car.
    /// </summary>
    public readonly struct SurfaceProfile
    {
        /// <summary>Scales both the longitudinal and lateral grip limits.</summary>
        public readonly float grip;
        /// <summary>Scales the lateral grip limit on top of grip.</summary>
        public readonly float lateralCap;
        /// <summary>Scales yaw-rate convergence.</summary>
        public readonly float yawResponse;
        /// <summary>Scales forward drive force at a given speed.</summary>
        public readonly float traction;
        /// <summary>Extra longitudinal resistance, m/s^2.</summary>
        public readonly float drag;
        /// <summary>Fraction of the level top-speed target the surface allows.</summary>
        public readonly float topSpeed;
        /// <summary>True on loose surfaces.</summary>
        public readonly bool loose;

        public SurfaceProfile(float grip, float lateralCap, float yawResponse, float traction,
            float drag, float topSpeed, bool loose)
        {
            this.grip = grip;
            this.lateralCap = lateralCap;
            this.yawResponse = yawResponse;
            this.traction = traction;
            this.drag = drag;
            this.topSpeed = topSpeed;
            this.loose = loose;
        }
    }

    public static class SurfaceProfiles
    {
        // Indexed by SurfaceType. Entry 0 is the 1.0 baseline.
        static readonly SurfaceProfile[] Table =
        {
            new SurfaceProfile(1f, 1f, 1f, 1f, 0f, 1f, false),
            new SurfaceProfile(0.85f, 0.88f, 0.95f, 0.95f, 0f, 1f, false),
            new SurfaceProfile(0.97f, 0.97f, 1f, 1f, 0f, 1f, false),
            new SurfaceProfile(0.72f, 0.8f, 0.92f, 0.85f, 3f, 0.9f, true),
            new SurfaceProfile(0.18f, 0.45f, 0.78f, 0.55f, 0f, 1.04f, false),
            new SurfaceProfile(0.92f, 0.92f, 1f, 1f, 0.6f, 1f, false),
            new SurfaceProfile(0.64f, 0.74f, 0.9f, 0.78f, 5.5f, 0.82f, true),
            new SurfaceProfile(0.55f, 0.66f, 0.86f, 0.74f, 4f, 0.86f, true),
            new SurfaceProfile(0.95f, 0.95f, 1f, 1f, 0.4f, 1f, false),
            new SurfaceProfile(0.88f, 0.9f, 1f, 1f, 0f, 1f, false),
            new SurfaceProfile(0.6f, 0.7f, 0.9f, 0.8f, 6f, 0.8f, true),
            new SurfaceProfile(0.78f, 0.84f, 0.95f, 0.9f, 1f, 0.96f, true),
        };

        public static SurfaceProfile Get(SurfaceType s)
        {
            // Casting lets an out-of-range enum value fall back to entry 0 instead of throwing.
            int i = (int)s;
            if (i < 0 || i >= Table.Length) return Table[0];
            return Table[i];
        }
    }
}
