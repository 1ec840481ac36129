using System;

namespace EpochCityBuilder.WorldGen
{
    /// <summary>Sea on one map edge, fading into dry land inside a band.</summary>
    public readonly struct SeaPlan
    {
        public readonly bool Exists;
        public readonly Edge Edge;
        /// <summary>
        /// Normalised on the same 0–1 scale as the heightmap.
        /// </summary>
        public readonly float Level;  // normalised 0–1
        public readonly float Band;   // width of the shoreline band, 0–1 of the map

        public SeaPlan(bool exists, Edge edge, float level, float band)
        {
            Exists = exists; Edge = edge; Level = level; Band = band;
        }
    }

    public readonly struct LakePlan
    {
        public readonly float U, V;    // map space 0–1
        public readonly float Radius;  // map space 0–1
        public readonly float Level;   // normalised 0–1

        public LakePlan(float u, float v, float radius, float level)
        { U = u; V = v; Radius = radius; Level = level; }
    }

    public readonly struct RiverPoint
    {
        public readonly float U, V;       // map space 0–1
        /// <summary>
        /// Half-width: the bed is flat out to this distance from the centre line and the water mask
        /// reaches 2.2 times it.
        /// </summary>
        public readonly float Width;      // half-width, map space
        /// <summary>
        /// Sits 0.004 above the carved bed, which is never higher than RiverDepth below the ground
        /// along the course.
        /// </summary>
        public readonly float WaterLevel; // normalised 0–1

        public RiverPoint(float u, float v, float width, float waterLevel)
        { U = u; V = v; Width = width; WaterLevel = waterLevel; }
    }

    public sealed class RiverPlan
    {
        public readonly RiverPoint[] Points;
        /// <summary>True if the river terminates in the sea, false if it runs off the map.</summary>
        public readonly bool EndsInSea;

        public RiverPlan(RiverPoint[] points, bool endsInSea)
        { Points = points; EndsInSea = endsInSea; }
    }

    public readonly struct TreeInstance
    {
        public readonly float U, V;       // map space 0–1
        public readonly int Variant;      // one of three tree variants
        public readonly float Scale;      // multiplier over base scale
        public readonly float Tint;       // 0–1, maps to the leaf-tint range
        public readonly float YawDegrees;

        public TreeInstance(float u, float v, int variant, float scale, float tint, float yawDegrees)
        { U = u; V = v; Variant = variant; Scale = scale; Tint = tint; YawDegrees = yawDegrees; }
    }

    public sealed class WorldPlan
    {
        public readonly int Seed;
        public readonly SeaPlan Sea;
        public readonly LakePlan[] Lakes;
        public readonly RiverPlan[] Rivers;
        public readonly TreeInstance[] Trees;
        public readonly float[,] Heights;   // final heightmap, normalised 0–1
        /// <summary>
        /// Indexed row first by z, matching the heightmap.
        /// </summary>
        public readonly bool[,] WaterMask;  // [z,x] true where there's lake, sea or river water

        public WorldPlan(int seed, SeaPlan sea, LakePlan[] lakes, RiverPlan[] rivers,
                         TreeInstance[] trees, float[,] heights, bool[,] waterMask)
        {
            Seed = seed; Sea = sea; Lakes = lakes; Rivers = rivers;
            Trees = trees; Heights = heights; WaterMask = waterMask;
        }

        /// <summary>FNV-1a over a whole generated start: same seed, same
        /// start, same fingerprint. The heightmap's cells enter at float
        /// precision.</summary>
        public ulong Fingerprint()
        {
            // Standard FNV-1a 64-bit offset basis; the prime is applied per byte.
            ulong h = 14695981039346656037UL;
            void Add(float p)
            {
                // Byte order follows the running platform, so fingerprints match only across
                // machines of the same endianness.
                foreach (byte q in System.BitConverter.GetBytes(p))
                { h ^= q; h *= 1099511628211UL; }
            }

            // Enum and int values are converted to float before hashing; the seed itself is not
            // included.
            Add(Sea.Exists ? 1f : 0f); Add((int)Sea.Edge); Add(Sea.Level); Add(Sea.Band);
            foreach (var l in Lakes) { Add(l.U); Add(l.V); Add(l.Radius); Add(l.Level); }
            foreach (var r in Rivers) { Add(r.EndsInSea ? 1f : 0f);
                foreach (var q in r.Points) { Add(q.U); Add(q.V); Add(q.Width); Add(q.WaterLevel); } }
            foreach (var t in Trees) { Add(t.U); Add(t.V); Add(t.Variant); Add(t.Scale); Add(t.Tint); Add(t.YawDegrees); }
            for (int j = 0; j <= Heights.GetUpperBound(0); j++)
                for (int i = 0; i <= Heights.GetUpperBound(1); i++)
                    Add(Heights[j, i]);
            return h;
        }
    }
}
