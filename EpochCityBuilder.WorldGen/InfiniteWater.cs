using System;

namespace EpochCityBuilder.WorldGen
{
    /// <summary>
    /// Water for infinite terrain: a procedural river network plus lakes,
    /// given as the signed distance to the water. Like every terrain function
    /// it is a pure function of the seed, the point and the start, so
    /// neighbouring tiles agree exactly.
    /// </summary>
    public static class InfiniteWater
    {
        /// <summary>Half-width of the river channels once they have fully
        /// opened up beyond the dry zone.</summary>
        public const double RiverHalfWidth = 7;

        /// <summary>Within this radius of the start all ground is dry; the
        /// rivers open up with a smoothstep over the next
        /// <see cref="SpringLength"/> beyond it.</summary>
        public const double DryStartRadius = 130;

        /// <summary>The width of the zone beyond the dry radius over which the
        /// rivers open up.</summary>
        public const double SpringLength = 260;

        // --- the rivers: zero set of a domain-warped noise field ---
        private const double RiverScale = 1.0 / 640;

        // --- the lake: iso-contour of a second noise field ---
        private const double LakeScale = 1.0 / 280;
        /// <summary>
        /// Lake water lies where the lake field rises above this level; the field stays in 0–1, so
        /// higher values give fewer lakes.
        /// </summary>
        private const double LakeLevel = 0.76;

        // --- half-spacing of the finite-difference probes ---
        private const double Step = 1.5;

        /// <summary>Signed distance to the nearest water: negative wherever
        /// there is water. The smaller of the river's distance (opened up
        /// beyond the dry radius) and the lake's distance to its contour.</summary>
        public static double SignedDistance(int seed, double x, double z, double startX, double startZ)
        {
            // Distance from the start decides how far the rivers have opened up and how strongly
            // lakes are held back.
            double r = Math.Sqrt(
                (x - startX) * (x - startX) + (z - startZ) * (z - startZ));
            // Opening up by a smoothstep beyond the dry radius.
            double t = Math.Max(0, Math.Min(1, (r - DryStartRadius) / SpringLength));
            // Smoothstep of t: 0 inside the dry radius, 1 from 390 units out, and 0.5 at 260 units
            // from the start.
            double open = t * t * (3 - 2 * t);

            // Field value over slope approximates distance to the centre line; subtracting the
            // opened half-width makes the channel interior negative.
            double river = DistanceToZero(x, z, seed, RiverField)
                         - RiverHalfWidth * open;
            // Nearer the start the lake's threshold is raised, keeping it away.
            double slope = Gradient(x, z, seed, LakeField);
            // Up to 0.2 is added to the lake level near the start (1 - open = 1 inside the dry
            // radius), fading to nothing once rivers are fully open.
            double levelRaise = (1.0 - open) * 0.2;
            // Positive where the field is below the level; dividing by the slope turns the field
            // gap into an approximate distance.
            double lake = (LakeLevel + levelRaise - LakeField(seed, x, z))
                        / Math.Max(slope, 1e-4);
            // Water is wherever either the river or the lake term is negative.
            double d = Math.Min(river, lake);

            // Inside the dry radius the ground is always dry, the more so
            // towards the centre.
            if (r < DryStartRadius)
                d = Math.Max(d, DryStartRadius - r);

            // Inside the dry radius the result is at least the distance left to that radius, so it
            // is always positive there.
            return d;
        }

        /// <summary>True where a ground point is under water.</summary>
        public static bool IsWater(int seed, double x, double z, double startX, double startZ)
            => SignedDistance(seed, x, z, startX, startZ) < 0;

        // --- the fields ---

        /// <summary>The river noise field, domain-warped and centred on zero;
        /// its zero set are the river centre lines.</summary>
        private static double RiverField(int seed, double x, double z)
        {
            // Domain warp: the sample point is shifted by up to ±70 units with two independent fbm
            // fields, bending the river lines.
            double wx = x + 140 * (Fbm(seed + 11, x * RiverScale * 2.3,        z * RiverScale * 2.3)        - 0.5);
            double wz = z + 140 * (Fbm(seed + 23, x * RiverScale * 2.3 + 7.1,  z * RiverScale * 2.3 + 3.7)  - 0.5);
            // Subtracting 0.5 centres the 0–1 fbm so its zero set forms the river centre lines.
            return Fbm(seed, wx * RiverScale, wz * RiverScale) - 0.5;
        }

        /// <summary>The lake's fbm.</summary>
        private static double LakeField(int seed, double x, double z)
            => Fbm(seed + 101, x * LakeScale + 31.4, z * LakeScale + 17.9);

        /// <summary>Approximate distance from (x,z) to the zero set of a
        /// centred field: the field's value over its slope.</summary>
        private static double DistanceToZero(double x, double z, int seed, Func<int, double, double, double> field)
            => Math.Abs(field(seed, x, z)) / Math.Max(Gradient(x, z, seed, field), 1e-4);

        /// <summary>The field's slope at (x,z), by central differences
        /// <see cref="Step"/> either side.</summary>
        private static double Gradient(double x, double z, int seed, Func<int, double, double, double> field)
        {
            // Central difference over 2 × Step = 3 units; both callers floor the result at 1e-4 so
            // a flat field never divides by zero.
            double h = (field(seed, x + Step, z) - field(seed, x - Step, z)) / 3;
            double v = (field(seed, x, z + Step) - field(seed, x, z - Step)) / 3;
            return Math.Sqrt(h * h + v * v); // |∇f| for the probe spacing 2 × Step = 3
        }

        /// <summary>Two octaves of value noise, weighted 0.7 and 0.3, so the
        /// result stays in 0–1.</summary>
        private static double Fbm(int seed, double x, double z)
            => Noise(seed,       x,             z)             * 0.7
             + Noise(seed + 7,   x * 2.1 + 5.3, z * 2.1 + 1.9) * 0.3;

        /// <summary>Smooth value noise in 0–1: quintic-eased bilinear
        /// interpolation of a hashed integer lattice.</summary>
        private static double Noise(int seed, double x, double z)
        {
            double fx = Math.Floor(x), fz = Math.Floor(z);
            // Floor before the cast so negative coordinates still pick the lattice cell below
            // them.
            long ix = (long)fx, iz = (long)fz;
            double tx = x - fx, tz = z - fz;
            // Quintic easing 6t⁵ - 15t⁴ + 10t³ keeps the noise smooth across cell borders.
            tx = tx * tx * tx * (tx * (tx * 6 - 15) + 10);
            tz = tz * tz * tz * (tz * (tz * 6 - 15) + 10);
            double a = Lattice(seed, ix,     iz);
            double b = Lattice(seed, ix + 1, iz);
            double c = Lattice(seed, ix,     iz + 1);
            double d = Lattice(seed, ix + 1, iz + 1);
            return a + (b - a) * tx + (c - a) * tz + (a - b - c + d) * tx * tz;
        }

        /// <summary>Hashed lattice value in 0–1, for noise's corners.</summary>
        private static double Lattice(int seed, long x, long z)
        {
            // The mix wraps in unsigned arithmetic; the long coordinates reach it without
            // narrowing.
            uint h = unchecked((uint)(x * 374761393 + z * 668265263 + seed * 2246822519u));
            h = (h ^ (h >> 13)) * 1274126177u;
            // Dividing by 2³² - 1 maps the hash to 0–1 with both ends possible.
            return (h ^ (h >> 16)) / 4294967295.0;
        }
    }
}
