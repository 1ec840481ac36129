using System;
using System.Globalization;

namespace EpochCityBuilder.GameFlow
{
    // Pure bit of setup logic: no scene or input dependencies, so it can be
    // unit-tested without booting the game. Lives in its own assembly to
    // keep it isolated from the rest of the boot wiring.
    public enum MapSizeOption
    {
        Small,
        Medium,
        Large,
    }

    public readonly struct WorldPlan
    {
        public WorldPlan(int seed, float mapSize)
        {
            Seed    = seed;
            MapSize = mapSize;
        }

        public int   Seed    { get; }
        public float MapSize { get; }
    }

    public static class NewGamePlanner
    {
        public static float MapSizeFor(MapSizeOption option)
        {
            switch (option)
            {
                case MapSizeOption.Small:  return 256f;
                case MapSizeOption.Large:  return 768f;
                // Any value outside Small and Large, including an undefined cast enum value, falls
                // back to the medium size of 512.
                default:                   return 512f;
            }
        }

        // Numeric input is used verbatim so a player can dial in the exact
        // seed they want; anything else is hashed so arbitrary words still
        // give a stable, reproducible terrain.
        public static int ParseSeed(string input, int randomFallback)
        {
            // Empty, null or whitespace-only input means no seed was given, so the caller's random
            // value is used.
            if (string.IsNullOrWhiteSpace(input))
            {
                return randomFallback;
            }

            string trimmed = input.Trim();
            // Invariant culture keeps parsing identical on every locale; a leading sign is
            // accepted, so "-5" yields -5.
            if (int.TryParse(trimmed,
                             NumberStyles.Integer,
                             CultureInfo.InvariantCulture,
                             out int parsed))
            {
                return parsed;
            }

            // Numbers beyond int range fail the parse and are hashed as text instead.
            return StableHash(trimmed);
        }

        // FNV-1a: deterministic regardless of runtime version, unlike
        // string.GetHashCode, which is randomised per process.
        public static int StableHash(string text)
        {
            // Unchecked lets the multiply wrap modulo 2^32, which the hash relies on, and lets the
            // final cast reinterpret the bits, so large hashes come out negative.
            unchecked
            {
                const uint offset = 2166136261u;
                const uint prime  = 16777619u;

                uint hash = offset;
                for (int i = 0; i < text.Length; i++)
                {
                    hash ^= text[i];
                    hash *= prime;
                }

                return (int)hash;
            }
        }
    }
}
