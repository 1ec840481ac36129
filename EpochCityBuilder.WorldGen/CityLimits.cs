using System;
using System.Collections.Generic;

namespace EpochCityBuilder.WorldGen
{
    /// <summary>
    /// Soft borders, measured from the plateau centre: the city stays within
    /// the radius the buildings have reached plus a generous margin; out
    /// there is wilderness. The camera may look a little past the wall, and
    /// further only along the road to a neighbouring town or around the town
    /// itself.
    /// </summary>
    public static class CityLimits
    {
        /// <summary>
        /// With no buildings yet, the city may still build out to this radius from the plateau
        /// centre.
        /// </summary>
        public const double BaseBuildRadius = 400;
        public const double GrowthMargin = 150;
        public const double CameraMargin = 100;

        // --- wilderness & neighbouring towns ---

        /// <summary>
        /// Half-width of the corridor along the road from the start to each
        /// neighbouring town, in which the camera may range past the radial
        /// allowance.
        /// </summary>
        public const double CorridorHalfWidth = 60;

        /// <summary>
        /// Radius of the ground around a neighbouring town.
        /// </summary>
        public const double TownRadius = 140;

        /// <summary>
        /// How far the city may build from the plateau centre: the farthest
        /// built building plus the margin, never less than the base allowance.
        /// </summary>
        public static double BuildRadius(double farthestBuilt)
        {
            // Example: farthest building at 300 gives max(400, 450) = 450; at 100 it gives
            // max(400, 250) = 400.
            return Math.Max(BaseBuildRadius, farthestBuilt + GrowthMargin);
        }

        /// <summary>
        /// Small neighbouring settlements, fixed for the whole town: two or
        /// three of them, about 1.3–2.2 km out from the plateau and moved
        /// further out where water is in the way. The same seed always gives
        /// the same ones.
        /// </summary>
        public static IReadOnlyList<(double x, double z)> NeighbourTowns(
            int seed, double startX, double startZ)
        {
            // A separate generator derived from the seed, so the towns depend on the seed alone
            // and not on other draws; unchecked lets the multiply wrap for large seeds.
            var rng = new System.Random(unchecked(seed * 31 + 24301));
            int count = 2 + rng.Next(2); // 2–3 settlements

            // A random starting bearing, so the evenly spread towns are not always aligned to the
            // same axis.
            double bearing = rng.NextDouble() * 2 * Math.PI;
            var list = new List<(double x, double z)>();
            for (int i = 0; i < count; i++)
            {
                // Spread around the compass with jitter...
                double angle = bearing + i * 2 * Math.PI / count + (rng.NextDouble() - 0.5) * 0.8;
                // Initial distance is 1300 to 2200 units; each water step below adds 60 more.
                double dist = 1300 + rng.NextDouble() * 900;
                // Starts at the plateau centre so the variables are assigned even though the loop
                // always runs at least once.
                double x = startX, z = startZ;
                // ...pushing outward until the town stands well clear of the water.
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    x = startX + Math.Cos(angle) * dist;
                    z = startZ + Math.Sin(angle) * dist;
                    // Stops once the town is more than 84 units from any water; after 30 tries (up
                    // to 1740 units further out) the last position is kept even if it is wet.
                    if (InfiniteWater.SignedDistance(seed, x, z, startX, startZ) > 84) break;
                    dist += 60;
                }
                list.Add((x, z));
            }
            return list;
        }

        /// <summary>
        /// Keeps the camera focus within its allowance: the build radius plus
        /// the camera margin, the road corridor to a neighbouring town, or the
        /// ground around a town. Elsewhere the focus is pulled back to the
        /// nearest allowed point.
        /// </summary>
        public static (double x, double z) ClampFocus(
            double x, double z,
            double startX, double startZ,
            double buildRadius,
            IReadOnlyList<(double x, double z)> towns)
        {
            double allowed = buildRadius + CameraMargin;
            // Points at exactly the allowance count as inside, so a focus already on the wall is
            // returned unchanged.
            if (Distance(x, z, startX, startZ) <= allowed) return (x, z); // inside the built allowance

            // Protected surroundings stay reachable exactly where they are.
            if (towns != null)
            {
                // The town ring used here is 240, wider than TownRadius, so the camera may look
                // past the town's own ground.
                foreach (var (tx, tz) in towns)
                {
                    // Either the road corridor or the town ring is enough; the focus is then kept
                    // exactly as given.
                    if (DistanceToSegment(x, z, startX, startZ, tx, tz, out _, out _) <= CorridorHalfWidth ||
                        Distance(x, z, tx, tz) <= 240)
                        return (x, z);
                }
            }

            // The radial wall is the default fallback; a corridor or town edge replaces it only if
            // strictly nearer.
            var onWall = OnCircle(x, z, startX, startZ, allowed);
            double best = Distance(x, z, onWall.x, onWall.z);

            if (towns != null)
            {
                foreach (var (tx, tz) in towns)
                {
                    // Only the closest point on the road is needed here; the distance itself was
                    // already tested above.
                    DistanceToSegment(x, z, startX, startZ, tx, tz, out double sx, out double sz);
                    // Along the road to the neighbouring town: out to the
                    // corridor's edge...
                    var alongRoad = OnCircle(x, z, sx, sz, CorridorHalfWidth);
                    // ...or to the edge of the ground around the town.
                    var circlingTown = OnCircle(x, z, tx, tz, 240);

                    // Take the nearest of the allowed edges.
                    foreach (var (rx, rz) in new[] { alongRoad, circlingTown })
                    {
                        double d = Distance(x, z, rx, rz);
                        if (d < best) { best = d; onWall = (rx, rz); }
                    }
                }
            }

            // The returned point lies on one of the allowed edges, so clamping it again leaves it
            // unchanged.
            return onWall;
        }

        /// <summary>The point on the circle's edge towards (x, z).</summary>
        private static (double x, double z) OnCircle(
            double x, double z, double cx, double cz, double radius)
        {
            double d = Distance(x, z, cx, cz);
            // Points already inside the circle come back as they are; the 1e-9 guard avoids
            // dividing by zero at the centre.
            if (d <= radius || d < 1e-9) return (x, z);
            return (cx + (x - cx) / d * radius, cz + (z - cz) / d * radius);
        }

        private static double Distance(double ax, double az, double bx, double bz)
        {
            double dx = ax - bx, dz = az - bz;
            return Math.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>Distance from (x,z) to the closest point on the segment, and
        /// that point's position.</summary>
        private static double DistanceToSegment(
            double x, double z, double ax, double az, double bx, double bz,
            out double px, out double pz)
        {
            double dx = bx - ax, dz = bz - az;
            double len2 = dx * dx + dz * dz;
            // A zero-length road (town at the start) degrades to the distance to its start point.
            double t = len2 < 1e-9
                ? 0
                : Math.Max(0, Math.Min(1, ((x - ax) * dx + (z - az) * dz) / len2));
            px = ax + dx * t;
            pz = az + dz * t;
            return Distance(x, z, px, pz);
        }
    }
}
