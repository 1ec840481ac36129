/*
 * Drives GridOccupancy directly with a Treasury: buildings and roads share one grid, roads are
 * charged only for cells that are new, a refused road leaves neither road nor charge, restoring
 * roads is all or nothing, and an unbounded grid takes any cell.
 */
using EpochCityBuilder.Construction;
using EpochCityBuilder.Economy;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // GridOccupancy.
    public class ConstructionTests
    {
        static GridCell C(int x, int z) => new GridCell(x, z);

        [Fact]
        public void GridHoldsBuildingsAndRoadsAndChargesOnlyNewRoadCells()
        {
            var grid = new GridOccupancy(10);
            var treasury = new Treasury(100);
            var house = new object();

            Assert.True(grid.TryOccupyBuilding(new[] { C(5, 5), C(6, 5) }, house));
            // The path runs along x first, then z: (0,0), (1,0), (2,0), (2,1), four cells at 10
            // each, taking the balance from 100 to 60.
            Assert.True(grid.TryBuildRoad(grid.CreateRoadPath(C(0, 0), C(2, 1)), 10, treasury, out _));
            Assert.Equal(new[] { C(0, 0), C(1, 0), C(2, 0), C(2, 1) }, grid.CreateRoadPath(C(0, 0), C(2, 1)));
            Assert.Equal(60, treasury.Balance);

            // (2,1) is already road and (2,2) appears twice, so only one new cell is priced: 10.
            Assert.True(grid.TryQuoteRoad(new[] { C(2, 1), C(2, 2), C(2, 2) }, 10, out long cost, out _));
            Assert.Equal(10, cost);
            Assert.False(grid.TryOccupyBuilding(new[] { C(2, 1), C(3, 1) }, new object()));
            Assert.True(grid.IsOccupied(C(6, 5)));
            grid.ReleaseBuilding(house);
            Assert.False(grid.IsOccupied(C(6, 5)));
        }

        [Fact]
        public void RefusedRoadsLeaveNoRoadAndNoCharge()
        {
            var grid = new GridOccupancy(10);
            var treasury = new Treasury(25);
            grid.TryOccupyBuilding(new[] { C(4, 0) }, new object());

            // Three new cells at 10 cost 30, more than the 25 held.
            Assert.False(grid.TryBuildRoad(new[] { C(0, 0), C(1, 0), C(2, 0) }, 10, treasury, out string reason));
            Assert.Equal("Za mało gotówki. Koszt: 30.", reason);
            Assert.False(grid.TryBuildRoad(grid.CreateRoadPath(C(3, 0), C(5, 0)), 1, treasury, out reason));
            Assert.Equal("Droga koliduje z budynkiem.", reason);
            // In a grid of size 10, z = 10 lies outside, and a refused quote reports a cost of 0.
            Assert.False(grid.TryQuoteRoad(new[] { C(9, 10) }, 1, out long cost, out reason));
            Assert.Equal("Poza granicą mapy.", reason);
            Assert.Equal(0, cost);
            Assert.Equal(0, grid.RoadCount);
            Assert.Equal(25, treasury.Balance);
            Assert.Empty(grid.CreateRoadPath(C(0, 0), C(10, 0)));
        }

        [Fact]
        public void RestoringRoadsChecksEveryCellFirstAndUnboundedGridTakesAnyCell()
        {
            var grid = new GridOccupancy(4);
            grid.TryOccupyBuilding(new[] { C(1, 1) }, new object());
            // (1,1) holds a building, and (0,0) is not kept either, so every cell is checked
            // before any road is added.
            Assert.Throws<System.ArgumentException>(() => grid.RestoreRoads(new[] { C(0, 0), C(1, 1) }));
            Assert.Equal(0, grid.RoadCount);

            var open = GridOccupancy.CreateUnbounded();
            open.RestoreRoads(new[] { C(-50, 900) });
            Assert.True(open.IsRoad(C(-50, 900)));
        }
    }
}
