using System;

namespace EpochCityBuilder.WorldGen
{
    /// <summary>
    /// Tiny deterministic value noise — no engine dependency, so it runs in
    /// plain unit tests. Used by the world generator for tree placement.
    /// </summary>
    public static class WorldNoise
    {
        private static uint Hash(int seed, int x, int y)
        {
            unchecked
            {
                // Wraps in unsigned arithmetic so the hash is identical on every platform.
                uint h = (uint)(seed * 374761393 + x * 668265263 + y * 2147483647);
                h = (h ^ (h >> 13)) * 1274126177u;
                return h ^ (h >> 16);
            }
        }

        /// <summary>0–1 per grid corner, stable across runs and platforms.
        /// 24 bits, so it is exact in a float and strictly below 1.</summary>
        private static float Lattice(int seed, int x, int y)
        {
            // The low 24 bits over 2²⁴ give 0 up to 1 - 2⁻²⁴.
            return (Hash(seed, x, y) & 0xFFFFFF) / (float)0x1000000;
        }

        /// <summary>Bilinear-smoothed value noise (0–1) at a continuous point.</summary>
        public static float Value(int seed, float x, float y)
        {
            // Floor so negative coordinates still pick the cell below them.
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            // Cubic smoothstep easing, unlike the quintic easing used for the water noise.
            float sx = fx * fx * (3 - 2 * fx), sy = fy * fy * (3 - 2 * fy);

            float a = Lattice(seed, x0, y0);
            float b = Lattice(seed, x0 + 1, y0);
            float c = Lattice(seed, x0, y0 + 1);
            float d = Lattice(seed, x0 + 1, y0 + 1);

            float top = a + (b - a) * sx;
            float bot = c + (d - c) * sx;
            return top + (bot - top) * sy;
        }

        /// <summary>Fractal sum of <see cref="Value"/> octaves, normalised 0–1.</summary>
        public static float Fbm(int seed, float x, float y, int octaves)
        {
            float sum = 0, amp = 0.5f, norm = 0;
            for (int o = 0; o < octaves; o++)
            {
                // Each octave uses its own seed offset so octaves are not correlated.
                sum += Value(seed + o * 101, x, y) * amp;
                norm += amp;
                x *= 2; y *= 2;
                amp *= 0.5f;
            }
            // Dividing by the summed weights keeps the result in 0–1: with 3 octaves norm is
            // 0.875.
            return sum / norm;
        }
    }
}
