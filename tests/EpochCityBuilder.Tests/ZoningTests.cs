/*
 * Tests that zoning plots are only painted beside a road on free, non-overlapping ground, and that
 * developing a plan builds on at most one plot per zone kind. Each test first builds a road along
 * row 5 from x=0 to x=9, and checks the plan against that grid.
 */
using System.Collections.Generic;
using EpochCityBuilder.Construction;
using EpochCityBuilder.Economy;
using EpochCityBuilder.Zoning;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // ZoningPlan.
    public class ZoningTests
    {
        /// <summary>
        /// Each plot here is two cells by two, so the plot at (6,3) covers x 6 to 7 and z 3 to 4.
        /// </summary>
        static ZonePlot Plot(ZoneKind kind, int x, int z) => new ZonePlot(kind, new GridCell(x, z), 2, 2, 0);

        static GridOccupancy GridWithRoad()
        {
            var grid = new GridOccupancy(20);
            grid.TryBuildRoad(grid.CreateRoadPath(new GridCell(0, 5), new GridCell(9, 5)), 1, new Treasury(100), out _);
            return grid;
        }

        [Fact]
        public void PlotsBesideARoadArePaintedInOrderAndDevelopOnePerKind()
        {
            var grid = GridWithRoad();
            var plan = new ZoningPlan();
            Assert.True(plan.TryPaint(Plot(ZoneKind.Housing, 2, 6), grid));
            Assert.True(plan.TryPaint(Plot(ZoneKind.Housing, 6, 3), grid));
            Assert.True(plan.TryPaint(Plot(ZoneKind.Commerce, 6, 6), grid));
            // The plot at (6,3) comes first even though it was painted second, so Plots does not
            // follow paint order.
            Assert.Equal(new[] { new GridCell(6, 3), new GridCell(2, 6), new GridCell(6, 6) },
                new List<ZonePlot>(plan.Plots).ConvertAll(p => p.Cell));

            int built = plan.Develop(grid, p => grid.TryOccupyBuilding(p.Cells(), p.Kind));

            // One Housing plot and one Commerce plot are built, which leaves the second Housing
            // plot at (2,6).
            Assert.Equal(2, built);
            ZonePlot left = Assert.Single(plan.Plots);
            Assert.Equal(new GridCell(2, 6), left.Cell);
            // The cell (7,4) lies inside the developed plot at (6,3).
            Assert.True(grid.IsOccupied(new GridCell(7, 4)));
            Assert.Equal(0, plan.Develop(grid, p => false));
            Assert.Equal("house", ZoningPlan.BuildingId(ZoneKind.PrivateHousing));
        }

        [Fact]
        public void PaintRefusesNoRoadOverlapsAndOccupiedGround()
        {
            var grid = GridWithRoad();
            var plan = new ZoningPlan();
            Assert.True(plan.TryPaint(Plot(ZoneKind.Housing, 2, 6), grid));

            // This plot overlaps the plot already painted at (2,6).
            Assert.False(plan.TryPaint(Plot(ZoneKind.Commerce, 3, 6), grid));
            Assert.False(plan.TryPaint(Plot(ZoneKind.Housing, 2, 12), grid));
            // This plot covers z 4 to 5, so it lies on the road's own cells.
            Assert.False(plan.TryPaint(Plot(ZoneKind.Industry, 2, 4), grid));
            Assert.False(ZoningPlan.HasRoad(Plot(ZoneKind.Housing, 12, 6), grid));
            // This plot covers x 10 to 11, right next to the road's last cell at (9,5).
            Assert.True(ZoningPlan.HasRoad(Plot(ZoneKind.Housing, 10, 4), grid));
            Assert.False(plan.CanPaint(new ZonePlot(ZoneKind.Housing, new GridCell(4, 6), 2, 2, 4), grid));

            Assert.True(plan.RemoveAt(new GridCell(2, 6)));
            // Removing the plot at (2,6) frees that ground, so the overlapping plot can now be
            // painted.
            Assert.True(plan.TryPaint(Plot(ZoneKind.Commerce, 3, 6), grid));
        }
    }
}
