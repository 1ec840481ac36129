/*
 * Builds one game's world by cloning the base heightmap and running fixed stages in order: lower
 * the sea edge, carve lakes, trace and carve rivers, mark sea water, clamp heights, then scatter
 * trees. Each stage gets its own System.Random seeded by Mix(seed, stage), so how many numbers one
 * stage draws never shifts another stage's values. The stages share one heights array and one
 * water mask, both indexed [j, i] (row by z, column by x), with a cell mapped to map space as u =
 * i/(n-1), v = j/(n-1). Later stages read what earlier ones wrote: lakes sample the lowered sea
 * terrain, each river carves into ground already cut by lakes and earlier rivers, and trees skip
 * masked cells.
 */
using System;
using System.Collections.Generic;

namespace EpochCityBuilder.WorldGen
{
    /// <summary>
    /// Map sides for EdgeDistance: West is u = 0, East is u = 1, South is v = 0 and North is v = 1.
    /// </summary>
    public enum Edge { West, East, South, North }

    /// <summary>
    /// Per-game world planner: takes the shared base heightmap and returns a
    /// modified heightmap plus a feature plan (sea, lakes, carved rivers with
    /// a live water mask, tree placements). Features never touch the plateau
    /// footprint — buildings always get solid ground.
    /// </summary>
    public static class WorldGenerator
    {
        /// <summary>
        /// Builds the world plan for a seed from the base heightmap: sea,
        /// lakes, rivers and trees, together with the modified heights and a
        /// water mask. The same seed always yields the same plan.
        /// </summary>
        public static WorldPlan Generate(int seed, float[,] baseHeights, WorldGenParams p)
        {
            if (baseHeights == null) throw new System.ArgumentNullException(nameof(baseHeights));
            // A null parameter set falls back to the defaults; only a null heightmap is an error.
            if (p == null) p = new WorldGenParams();

            // Dimension 0 is the row (z) count; the grid must be n by n with n at least 16.
            int n = baseHeights.GetLength(0);
            if (n < 16 || baseHeights.GetLength(1) != n)
                throw new System.ArgumentException("Heightmap must be square and at least 16 cells.");

            // Every stage writes into this copy, so the caller's base heightmap is left as it was.
            var heights = (float[,])baseHeights.Clone();
            var mask = new bool[n, n];

            // 1. A sea on one edge, if rolled — lowered first so lakes and
            //    rivers see it; its water is marked in the mask last.
            var sea = PlanSea(new System.Random(Mix(seed, 1)), p);
            if (sea.Exists) ApplySea(heights, n, sea);

            // 2. Lakes.
            var lakes = PlanLakes(new System.Random(Mix(seed, 2)), heights, n, sea, p);
            foreach (var lake in lakes) CarveLake(heights, mask, n, lake);

            // 3. Rivers.
            var rivers = PlanRivers(new System.Random(Mix(seed, 3)), heights, mask, n, sea, lakes, p);

            // 4. The sea's water: low ground within its band.
            if (sea.Exists)
            {
                for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    // Cell (i, j) maps to map space 0–1, so the last row and column sit exactly on
                    // 1.
                    float u = (float)i / (n - 1), v = (float)j / (n - 1);
                    // Marked after the rivers, so channels carved into the band count as sea
                    // wherever they now lie low. With Level 0.2, cells in the band below 0.212
                    // become water.
                    if (EdgeDistance(u, v, sea.Edge) < sea.Band
                        && heights[j, i] < sea.Level + 0.012f)
                        mask[j, i] = true;
                }
            }

            // Carving can push cells below 0, for example a lake basin under a rim near 0;
            // clamping keeps the returned heights in 0–1, and the trees read these clamped values.
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                    heights[j, i] = Clamp01(heights[j, i]);

            // 5. Trees on what survived above water.
            var trees = PlanTrees(new System.Random(Mix(seed, 4)), seed, heights, mask, n, p);

            // The plan keeps the working arrays themselves, not copies.
            return new WorldPlan(seed, sea, lakes, rivers, trees, heights, mask);
        }

        /// <summary>
        /// Each stage constant gives a different stream for the same seed; the products may
        /// overflow int and wrap.
        /// </summary>
        private static int Mix(int seed, int stage)
            => seed * 1664525 + stage * 1013904223 + 12345;

        // --- planning ---

        private static SeaPlan PlanSea(System.Random rng, WorldGenParams p)
        {
            bool exists = rng.NextDouble() < p.SeaChance;
            // Edge and level are drawn even when there is no sea; a missing sea is returned as
            // West with level and band 0.
            var edge = (Edge)rng.Next(4);
            float level = Lerp(p.SeaLevelMin, p.SeaLevelMax, (float)rng.NextDouble());
            return exists
                ? new SeaPlan(true, edge, level, p.SeaBand)
                : new SeaPlan(false, Edge.West, 0f, 0f);
        }

        /// <summary>
        /// Distance in map space from the given side: 0 on that side, 1 on the opposite one. For
        /// example u = 0.1 with East gives 0.9.
        /// </summary>
        public static float EdgeDistance(float u, float v, Edge edge)
        {
            switch (edge)
            {
                case Edge.West: return u;
                case Edge.East: return 1f - u;
                case Edge.South: return v;
                default: return 1f - v;
            }
        }

        /// <summary>Raises all land to just above the sea level, then lowers
        /// a band at the sea's edge towards a floor below the sea level,
        /// easing out across the band.</summary>
        private static void ApplySea(float[,] h, int n, SeaPlan sea)
        {
            // With Level 0.2 the floor is 0.13 and all land is raised to at least 0.22 before the
            // band is lowered.
            float floor = sea.Level - 0.07f;
            float max = sea.Level + 0.02f;
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    float u = (float)i / (n - 1), v = (float)j / (n - 1);
                    float land = Math.Max(h[j, i], max);
                    // t runs from 0 at the sea edge to 1 at the band's inner edge; cells with t ≥
                    // 1 keep only the raise to max.
                    float t = EdgeDistance(u, v, sea.Edge) / sea.Band;
                    if (t < 1f)
                    {
                        // Full strength over the first 35% of the band,
                        // easing out towards its inner edge.
                        float k = 1f - Smooth(0.35f, 1f, t);
                        // At t = 0.675, Smooth returns 0.5, so k = 0.5 and the land ends halfway
                        // between its height and the floor.
                        land += (floor - land) * k;
                    }
                    h[j, i] = land;
                }
        }

        private static LakePlan[] PlanLakes(System.Random rng, float[,] h, int n, SeaPlan sea, WorldGenParams p)
        {
            // Between 0 and MaxLakes lakes are attempted.
            int count = rng.Next(0, p.MaxLakes + 1);
            if (!sea.Exists && count < 1) count = 1; // without a sea there is always a lake

            var lakes = new List<LakePlan>();
            for (int k = 0; k < count; k++)
            {
                float radius = Lerp(p.LakeRadiusMin, p.LakeRadiusMax, (float)rng.NextDouble());
                bool found = false;
                float bestU = 0, bestV = 0, bestLevel = float.MaxValue;
                // Of 40 random candidates, the lowest-lying valid one is chosen.
                for (int attempt = 0; attempt < 40; attempt++)
                {
                    float u = 0.1f + 0.8f * (float)rng.NextDouble();
                    float v = 0.1f + 0.8f * (float)rng.NextDouble();
                    // Each test keeps 1.3 × radius of clearance: from the keep-out ring plus 0.02,
                    // from the sea band, and from the map border plus 0.02.
                    if (Dist(u, v, 0.5f, 0.5f) - 1.3f * radius < p.KeepOutRadius + 0.02f) continue;
                    if (sea.Exists && EdgeDistance(u, v, sea.Edge) < sea.Band + 1.3f * radius) continue;
                    if (u < 1.3f * radius + 0.02f || u > 1f - 1.3f * radius - 0.02f
                     || v < 1.3f * radius + 0.02f || v > 1f - 1.3f * radius - 0.02f) continue;

                    bool clashes = false;
                    foreach (var other in lakes)
                        if (Dist(u, v, other.U, other.V) < other.Radius + radius + 0.08f)
                            clashes = true;
                    if (clashes) continue;

                    float level = Sample(h, n, u, v);
                    if (level < bestLevel)
                    {
                        bestLevel = level; bestU = u; bestV = v; found = true;
                    }
                }
                // If all 40 candidates were rejected, this lake is dropped, so fewer lakes than
                // rolled can result, even none without a sea.
                if (!found) continue;

                // The lowest point on the rim becomes the lake's level.
                float rim = float.MaxValue;
                // Sixteen samples at 22.5° steps around the rim; the water can rise no higher than
                // the lowest of them.
                for (int a = 0; a < 16; a++)
                {
                    var angle = a * Math.PI / 8;
                    float height = Sample(h, n,
                        bestU + radius * (float)Math.Cos(angle),
                        bestV + radius * (float)Math.Sin(angle));
                    if (height < rim) rim = height;
                }
                lakes.Add(new LakePlan(bestU, bestV, radius, rim));
            }
            return lakes.ToArray();
        }

        private static void CarveLake(float[,] h, bool[,] mask, int n, LakePlan lake)
        {
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                {
                    float u = (float)i / (n - 1), v = (float)j / (n - 1);
                    float d = Dist(u, v, lake.U, lake.V);
                    // Cells out to 1.05 × radius are masked as shore, but only those within the
                    // radius are dug.
                    if (d > lake.Radius * 1.05f) continue;
                    mask[j, i] = true; // the whole basin counts as water, banks included
                    if (d > lake.Radius) continue;
                    // Bowl-shaped basin, 0.03 below the lake's level at its
                    // centre; the ground is never raised.
                    float t = d / lake.Radius;
                    // At t = 0.5 the basin lies 0.03 × 0.75 = 0.0225 below the level; at the rim
                    // it meets the level.
                    float basin = lake.Level - 0.03f * (1f - t * t);
                    // Only lowers, so existing hollows inside the basin stay.
                    if (basin < h[j, i]) h[j, i] = basin;
                }
        }

        private static RiverPlan[] PlanRivers(
            System.Random rng, float[,] h, bool[,] mask, int n,
            SeaPlan sea, LakePlan[] lakes, WorldGenParams p)
        {
            // Aims for 1 to MaxRivers rivers, with 14 attempts in all; an attempt is spent even
            // when no river results.
            int count = rng.Next(1, p.MaxRivers + 1);
            var rivers = new List<RiverPlan>();
            var sources = new List<float[]>();
            // Sources must stay 0.05 further out than this, and no river cell may enter the avoid
            // circle itself.
            float avoid = p.KeepOutRadius + 0.04f;

            for (int attempt = 0; attempt < 14 && rivers.Count < count; attempt++)
            {
                // Highest valid ground that isn't already spoken for.
                bool found = false;
                float bestU = 0, bestV = 0, bestElev = -1;
                // Of 14 random candidates, the highest valid one becomes the source.
                for (int k = 0; k < 14; k++)
                {
                    float u = 0.08f + 0.84f * (float)rng.NextDouble();
                    float v = 0.08f + 0.84f * (float)rng.NextDouble();
                    if (Dist(u, v, 0.5f, 0.5f) < avoid + 0.05f) continue;
                    if (sea.Exists && EdgeDistance(u, v, sea.Edge) < sea.Band) continue;
                    bool clash = false;
                    foreach (var lake in lakes)
                        if (Dist(u, v, lake.U, lake.V) < lake.Radius * 1.5f) clash = true;
                    foreach (var src in sources)
                        if (Dist(u, v, src[0], src[1]) < 0.15f) clash = true;
                    if (clash) continue;

                    float e = Sample(h, n, u, v);
                    if (e > bestElev)
                    {
                        bestElev = e; bestU = u; bestV = v; found = true;
                    }
                }
                if (!found) continue;

                // Carves heights and mask directly, so the next river sees this one's channel.
                var river = TryRiver(rng, h, mask, n, sea, bestU, bestV, avoid, p);
                if (river == null) continue;
                sources.Add(new[] { bestU, bestV });
                rivers.Add(river);
            }
            return rivers.ToArray();
        }

        /// <summary>
        /// Walks downhill from (u,v), drawn towards the sea edge, avoiding its
        /// own course and the plateau, until it reaches the sea (or the map
        /// rim). Returns null if it gets stuck or ends up too short.
        /// </summary>
        private static RiverPlan TryRiver(
            System.Random rng, float[,] h, bool[,] mask, int n, SeaPlan sea,
            float su, float sv, float avoid, WorldGenParams p)
        {
            // Without a sea the river runs off the nearest map edge.
            Edge tilt = sea.Exists ? sea.Edge : NearestEdge(su, sv);

            float step = 1f / (n - 1);
            // Marks every cell ever entered, including abandoned ones, so the walk never loops or
            // retries a dead end.
            var visited = new bool[n, n];
            var path = new List<int>();

            // The start is clamped off the border so the walk is not finished before it begins.
            int i = Math.Max(1, Math.Min(n - 2, (int)Math.Round(su * (n - 1))));
            int j = Math.Max(1, Math.Min(n - 2, (int)Math.Round(sv * (n - 1))));
            path.Add(j * n + i);
            visited[j, i] = true;

            bool reachedSea = false, reachedRim = false;
            // Each cell is pushed and popped at most once, so n·n·3 steps bounds the search well
            // beyond need.
            int guard = n * n * 3;

            while (path.Count > 0 && guard-- > 0)
            {
                // Depth-first walk: the path is a stack of flat indices j·n + i, and its top is
                // the current cell.
                int cell = path[path.Count - 1];
                int ci = cell % n, cj = cell / n;

                if (ci == 0 || cj == 0 || ci == n - 1 || cj == n - 1)
                {
                    reachedRim = true;
                    break;
                }
                // The sea counts as reached only inside its band and below its level.
                if (sea.Exists && EdgeDistance(ci * step, cj * step, sea.Edge) < sea.Band
                    && h[cj, ci] < sea.Level)
                {
                    reachedSea = true;
                    break;
                }

                // Steepest descent, with the tilt pulling towards tilt edge
                // and a little randomness so parallel rivers don't merge.
                int bestDirection = -1;
                float bestScore = float.MaxValue;
                for (int d = 0; d < 8; d++)
                {
                    int nx = ci + Dx[d], nz = cj + Dz[d];
                    if (nx < 0 || nz < 0 || nx >= n || nz >= n) continue;
                    if (visited[nz, nx]) continue;
                    float u = nx * step, v = nz * step;
                    if (Dist(u, v, 0.5f, 0.5f) < avoid) continue;

                    // Height plus a pull towards the tilt edge: one cell closer lowers the score
                    // by RiverTilt/(n−1), about 0.00137 for RiverTilt 0.35 and n = 257, so a
                    // slight climb can still win.
                    float score = h[nz, nx]
                        + p.RiverTilt * EdgeDistance(u, v, tilt)
                        + 0.003f * (float)rng.NextDouble();
                    // Odd directions are the diagonals in Dx/Dz.
                    if ((d & 1) == 1) score += 0.0005f; // gentle preference for straight runs
                    if (score < bestScore) { bestScore = score; bestDirection = d; }
                }
                if (bestDirection < 0)
                {
                    // The popped cell stays visited; if the stack empties the loop ends without
                    // reaching sea or rim.
                    path.RemoveAt(path.Count - 1); // dead end: back up and retry
                    continue;
                }

                int ni = ci + Dx[bestDirection], nj = cj + Dz[bestDirection];
                visited[nj, ni] = true;
                path.Add(nj * n + ni);
            }

            // Also covers an exhausted guard or an emptied stack.
            if (!reachedSea && !reachedRim) return null;
            if (path.Count < 20) return null; // too short to be a river

            // Centre line in map units, smoothed.
            int m = path.Count;
            var xs = new float[m];
            var zs = new float[m];
            for (int k = 0; k < m; k++)
            {
                xs[k] = (path[k] % n) * step;
                zs[k] = (path[k] / n) * step;
            }
            // Four passes of a 1-2-1 filter; both endpoints stay fixed, and each pass reads only
            // the previous pass's arrays.
            for (int pass = 0; pass < 4; pass++)
            {
                var sx = (float[])xs.Clone();
                var sz = (float[])zs.Clone();
                for (int k = 1; k < m - 1; k++)
                {
                    sx[k] = 0.25f * xs[k - 1] + 0.5f * xs[k] + 0.25f * xs[k + 1];
                    sz[k] = 0.25f * zs[k - 1] + 0.5f * zs[k] + 0.25f * zs[k + 1];
                }
                xs = sx;
                zs = sz;
            }

            // Carve a cross-section along the path, banks sloping up to the
            // surroundings; the water level never rises downstream.
            var frozen = (float[,])h.Clone();
            var baseAlong = new float[m];
            for (int k = 0; k < m; k++)
                baseAlong[k] = Sample(frozen, n, xs[k], zs[k]);

            var alongLevel = new float[m];
            float minSoFar = float.MaxValue;
            for (int k = 0; k < m; k++)
            {
                float win = 0;
                int cnt = 0;
                // Mean over a window of up to 9 points, fewer at the ends.
                for (int q = Math.Max(0, k - 4); q <= Math.Min(m - 1, k + 4); q++)
                {
                    win += baseAlong[q];
                    cnt++;
                }
                // A running minimum makes the level non-increasing downstream: window means 0.30,
                // 0.32, 0.28 give 0.30, 0.30, 0.28 before RiverDepth is taken off.
                minSoFar = Math.Min(minSoFar, win / cnt);
                alongLevel[k] = Math.Max(0f, minSoFar - p.RiverDepth);
            }

            var points = new RiverPoint[m];
            for (int k = 0; k < m; k++)
            {
                float t = m == 1 ? 0 : (float)k / (m - 1);
                // Width grows linearly from RiverWidthMin at the source to RiverWidthMax at the
                // end.
                float width = Lerp(p.RiverWidthMin, p.RiverWidthMax, t);
                float centre = alongLevel[k];
                // The stored water surface sits 0.004 above the carved bed.
                points[k] = new RiverPoint(xs[k], zs[k], width, centre + 0.004f);

                // Cells needed to cover 3 × width, plus one for rounding.
                int reach = (int)Math.Ceiling(3 * width * (n - 1)) + 1;
                int ci = (int)Math.Round(xs[k] * (n - 1));
                int cj = (int)Math.Round(zs[k] * (n - 1));
                for (int z = Math.Max(0, cj - reach); z <= Math.Min(n - 1, cj + reach); z++)
                    for (int xx = Math.Max(0, ci - reach); xx <= Math.Min(n - 1, ci + reach); xx++)
                    {
                        float u = xx * step, v = z * step;
                        float d = Dist(u, v, xs[k], zs[k]);
                        if (d > 3 * width) continue;
                        // Flat bed out to width, then a smoothstep back to the original ground at
                        // 3 × width.
                        float target = d <= width
                            ? centre
                            : centre + (frozen[z, xx] - centre) * Smooth(width, 3 * width, d);
                        // Only lowers, so a crossing channel is never filled back in.
                        if (target < h[z, xx]) h[z, xx] = target;
                        // Water reaches 2.2 × width, partway up the banks.
                        if (d <= 2.2f * width) mask[z, xx] = true;
                    }
            }

            return new RiverPlan(points, reachedSea);
        }

        private static Edge NearestEdge(float u, float v)
        {
            float[] d = { u, 1f - u, v, 1f - v };
            float bestDist = d[0];
            for (int k = 1; k < 4; k++) if (d[k] < bestDist) bestDist = d[k];
            // Ties go to West, then East, then South, then North.
            if (bestDist == d[0]) return Edge.West;
            if (bestDist == d[1]) return Edge.East;
            return bestDist == d[2] ? Edge.South : Edge.North;
        }

        private static TreeInstance[] PlanTrees(
            System.Random rng, int seed, float[,] h, bool[,] mask, int n, WorldGenParams p)
        {
            var trees = new List<TreeInstance>();
            // Spacing is at least 2 so the grid always advances.
            int spacing = Math.Max(2, p.TreeSpacing);
            float metresPerCell = p.MapSize / (n - 1);
            int noiseSeed = Mix(seed, 5);

            // One jittered candidate per grid cell; the last partial row and column get none.
            for (int cj = 0; cj + spacing < n; cj += spacing)
                for (int ci = 0; ci + spacing < n; ci += spacing)
                {
                    // All six values are drawn before any rejection, so every grid cell takes the
                    // same count of numbers and a skipped tree doesn't shift the ones after it.
                    float i = ci + (float)rng.NextDouble() * spacing;
                    float j = cj + (float)rng.NextDouble() * spacing;
                    double roll = rng.NextDouble(); // density via rejection below
                    int variant = rng.Next(3);
                    float scale = 0.8f + (float)rng.NextDouble() * 0.5f;
                    float tint = (float)rng.NextDouble();
                    float yaw = (float)rng.NextDouble() * 360f;

                    float u = i / (n - 1), v = j / (n - 1);
                    int ii = (int)Math.Round(i), jj = (int)Math.Round(j);
                    // Must be interior, since the slope below reads all four neighbours.
                    if (ii < 1 || jj < 1 || ii > n - 2 || jj > n - 2) continue;
                    if (Dist(u, v, 0.5f, 0.5f) < p.KeepOutRadius) continue;
                    if (mask[jj, ii]) continue;

                    // Skip steep ground: slope from neighbouring heights.
                    float dh = (h[jj, ii + 1] - h[jj, ii - 1]) * 0.5f * p.Elevation / metresPerCell;
                    float dv = (h[jj + 1, ii] - h[jj - 1, ii]) * 0.5f * p.Elevation / metresPerCell;
                    if (Math.Sqrt(dh * dh + dv * dv) > p.MaxTreeSlope) continue;

                    // Noise 0.4 or below gives no cover, 0.65 or above full cover; a value of
                    // 0.525 gives 0.5, keeping about half the candidates.
                    float cover = Clamp01((WorldNoise.Fbm(noiseSeed, u * p.TreeNoiseFrequency, v * p.TreeNoiseFrequency, 3) - 0.4f) / 0.25f);
                    if (roll >= cover) continue;

                    trees.Add(new TreeInstance(u, v, variant, scale, tint, yaw));
                }
            return trees.ToArray();
        }

        // --- helpers ---

        private static float Sample(float[,] h, int n, float u, float v)
        {
            // Nearest cell, clamped, so coordinates outside 0–1 read the border.
            int i = Math.Max(0, Math.Min(n - 1, (int)Math.Round(u * (n - 1))));
            int j = Math.Max(0, Math.Min(n - 1, (int)Math.Round(v * (n - 1))));
            return h[j, i];
        }

        private static float Dist(float u, float v, float cu, float cv)
        {
            float du = u - cu, dv = v - cv;
            return (float)Math.Sqrt(du * du + dv * dv);
        }

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        private static float Clamp01(float x) => x < 0 ? 0 : (x > 1 ? 1 : x);

        /// <summary>
        /// Smoothstep: 0 at or below a, 1 at or above b.
        /// </summary>
        private static float Smooth(float a, float b, float x)
        {
            float t = Clamp01((x - a) / (b - a));
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Eight neighbour offsets turning from +x through +z; even indices are axis steps, odd
        /// ones diagonals.
        /// </summary>
        private static readonly int[] Dx = { 1, 1, 0, -1, -1, -1, 0, 1 };
        private static readonly int[] Dz = { 0, 1, 1, 1, 0, -1, -1, -1 };
    }
}
