/*
 * Checks world generation from a seed and a height grid, the city's build limits and neighbouring
 * towns, the endless water used outside the map, and the noise functions. Most calls are made
 * twice with the same inputs, to prove the results depend only on those inputs.
 */
using System;
using EpochCityBuilder.WorldGen;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // WorldGenerator, CityLimits, InfiniteWater, WorldNoise.
    public class WorldGenTests
    {
        /// <summary>
        /// Builds an n by n grid from seed-3 fractal noise, indexed [row, column], which every
        /// generation call here shares.
        /// </summary>
        static float[,] BaseHeights(int n)
        {
            var heights = new float[n, n];
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                    heights[j, i] = 0.15f + 0.5f * WorldNoise.Fbm(3, i / 20f, j / 20f, 3);
            return heights;
        }

        [Fact]
        public void SameSeedGivesTheSamePlanWithWaterAndTreesOffThePlateau()
        {
            var parameters = new WorldGenParams();
            float[,] heights = BaseHeights(129);
            // The copy taken before generating lets the test prove that Generate leaves the input
            // heights unchanged.
            float[,] untouched = (float[,])heights.Clone();
            int trees = 0;
            for (int seed = 1; seed <= 6; seed++)
            {
                WorldPlan plan = WorldGenerator.Generate(seed, heights, parameters);
                Assert.Equal(plan.Fingerprint(), WorldGenerator.Generate(seed, heights, parameters).Fingerprint());
                Assert.True(plan.Rivers.Length > 0 || plan.Lakes.Length > 0 || plan.Sea.Exists);
                for (int j = 0; j < 129; j++)
                    for (int i = 0; i < 129; i++)
                        if (Math.Sqrt(Math.Pow(i / 128.0 - 0.5, 2) + Math.Pow(j / 128.0 - 0.5, 2)) < parameters.PlateauRadius)
                            Assert.False(plan.WaterMask[j, i]);
                foreach (TreeInstance tree in plan.Trees)
                    Assert.True(Math.Sqrt(Math.Pow(tree.U - 0.5, 2) + Math.Pow(tree.V - 0.5, 2)) >= parameters.KeepOutRadius);
                trees += plan.Trees.Length;
            }
            Assert.True(trees > 0);
            Assert.NotEqual(WorldGenerator.Generate(1, heights, parameters).Fingerprint(), WorldGenerator.Generate(2, heights, parameters).Fingerprint());
            Assert.Equal(untouched, heights);
            // An 8 by 8 grid is refused.
            Assert.Throws<ArgumentException>(() => WorldGenerator.Generate(1, new float[8, 8], parameters));
        }

        [Fact]
        public void CityLimitsGrowWithTheCityAndHoldTheFocus()
        {
            // The radius grows more slowly than the city: 200 more gives only 50 more.
            Assert.Equal(400, CityLimits.BuildRadius(100));
            Assert.Equal(450, CityLimits.BuildRadius(300));

            // For a given seed and centre, the towns come out the same on every call, two or three
            // of them, each at least 1300 from the centre.
            var towns = CityLimits.NeighbourTowns(77, 0, 0);
            Assert.InRange(towns.Count, 2, 3);
            Assert.Equal(towns, CityLimits.NeighbourTowns(77, 0, 0));
            foreach (var (x, z) in towns)
            {
                Assert.True(Math.Sqrt(x * x + z * z) >= 1300);
                // A town and its surroundings stay reachable as they are.
                Assert.Equal((x, z), CityLimits.ClampFocus(x, z, 0, 0, 400, towns));
            }

            // A focus inside radius 400 is kept as it is, while one far to the south at (0, −5000)
            // is pulled back along the same line to (0, −500).
            Assert.Equal((300d, 0d), CityLimits.ClampFocus(300, 0, 0, 0, 400, null));
            var (cx, cz) = CityLimits.ClampFocus(0, -5000, 0, 0, 400, null);
            Assert.Equal(0, cx, 6);
            Assert.Equal(-500, cz, 6);
        }

        [Fact]
        public void WaterIsDryAroundTheStartAndNoiseIsStable()
        {
            // Near the start, the signed distance to water is at least 100 and the start point is
            // dry, yet scanning the line z = 1500 from −4000 to 4000 in steps of 25 must find
            // water.
            Assert.True(InfiniteWater.SignedDistance(5, 10, 20, 0, 0) >= 100);
            Assert.False(InfiniteWater.IsWater(5, 0, 0, 0, 0));
            bool wet = false;
            for (int x = -4000; x <= 4000 && !wet; x += 25)
                wet = InfiniteWater.IsWater(5, x, 1500, 0, 0);
            Assert.True(wet);

            // Value noise gives the same result for the same inputs and stays within 0 to 1, as
            // does the fractal sum.
            float value = WorldNoise.Value(9, 1.5f, -2.25f);
            Assert.Equal(value, WorldNoise.Value(9, 1.5f, -2.25f));
            Assert.InRange(value, 0f, 1f);
            Assert.InRange(WorldNoise.Fbm(9, 0.3f, 7.1f, 4), 0f, 1f);
        }
    }
}
