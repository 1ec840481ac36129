/*
 * Exercises RoadWalker on small sets of road cells, passing each set's Contains as the road test,
 * so removing a cell from the set takes that road away from the walker at once.
 */
using System.Collections.Generic;
using EpochCityBuilder.Citizens;
using EpochCityBuilder.Construction;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // RoadWalker.
    public class CitizensTests
    {
        [Fact]
        public void WalkerFollowsTheRoadAndTurnsBackAtADeadEnd()
        {
            var roads = new HashSet<GridCell> { new GridCell(0, 0), new GridCell(1, 0), new GridCell(2, 0) };
            var walker = new RoadWalker(3);

            Assert.True(walker.TrySpawn(new List<GridCell>(roads), 0, roads.Contains));
            Assert.Equal(new GridCell(0, 0), walker.From);
            Assert.Equal(new GridCell(1, 0), walker.To);

            // A step of 12 ends half way along the second segment and a further 4 finishes it, so
            // one segment takes 8 units of Advance's argument.
            Assert.True(walker.Advance(12f, roads.Contains));
            Assert.Equal(new GridCell(1, 0), walker.From);
            Assert.Equal(new GridCell(2, 0), walker.To);
            Assert.Equal(0.5f, walker.Fraction, 4);

            Assert.True(walker.Advance(4f, roads.Contains));
            // (2,0) has no road beyond it, so the walker turns back toward (1,0).
            Assert.Equal(new GridCell(2, 0), walker.From);
            Assert.Equal(new GridCell(1, 0), walker.To);
        }

        [Fact]
        public void WalkerStopsWhenItsRoadIsRemovedOrNoRoadIsConnected()
        {
            var roads = new HashSet<GridCell> { new GridCell(0, 0), new GridCell(1, 0) };
            var walker = new RoadWalker(1);
            Assert.True(walker.TrySpawn(new List<GridCell>(roads), 5, roads.Contains));

            roads.Remove(new GridCell(1, 0));
            // With (1,0) gone the walker's target is no longer a road, so Advance returns false
            // and the walker goes inactive.
            Assert.False(walker.Advance(1f, roads.Contains));
            Assert.False(walker.Active);
            // A lone road cell has no neighbour to walk to, so spawning fails.
            Assert.False(walker.TrySpawn(new List<GridCell>(roads), 0, roads.Contains));
            Assert.Throws<System.ArgumentOutOfRangeException>(() => walker.Advance(-1f, roads.Contains));
        }
    }
}
