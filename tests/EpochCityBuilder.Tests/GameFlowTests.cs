/*
 * Covers NewGamePlanner's seed parsing and map sizes, and PendingWorld handing a planned world
 * over once.
 */
using EpochCityBuilder.GameFlow;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // NewGamePlanner and PendingWorld.
    public class GameFlowTests
    {
        [Fact]
        public void PlannerParsesSeedsAndPendingWorldIsConsumedOnce()
        {
            // " 42 " parses to 42 despite the spaces, and Large maps to 768.
            PendingWorld.Set(new WorldPlan(NewGamePlanner.ParseSeed(" 42 ", 7), NewGamePlanner.MapSizeFor(MapSizeOption.Large)));

            Assert.True(PendingWorld.TryConsume(out WorldPlan plan));
            Assert.Equal(42, plan.Seed);
            Assert.Equal(768f, plan.MapSize);
            // Consuming empties PendingWorld, so a second call finds nothing.
            Assert.False(PendingWorld.TryConsume(out _));
        }

        [Fact]
        public void SeedTextFallsBackOrHashesStably()
        {
            // Blank text falls back to 7, an integer parses as itself, other text is hashed, and
            // 99999999999, too large for an int, is hashed too; an unknown size option gives 512.
            Assert.Equal(7, NewGamePlanner.ParseSeed("   ", 7));
            Assert.Equal(-5, NewGamePlanner.ParseSeed("-5", 7));
            Assert.Equal(NewGamePlanner.StableHash("Kraków"), NewGamePlanner.ParseSeed("Kraków", 7));
            // FNV-1a of "a": (2166136261 ^ 97) * 16777619 mod 2^32.
            Assert.Equal(unchecked((int)0xE40C292Cu), NewGamePlanner.StableHash("a"));
            Assert.Equal(NewGamePlanner.StableHash("99999999999"), NewGamePlanner.ParseSeed("99999999999", 7));
            Assert.Equal(256f, NewGamePlanner.MapSizeFor(MapSizeOption.Small));
            Assert.Equal(512f, NewGamePlanner.MapSizeFor((MapSizeOption)9));
        }
    }
}
