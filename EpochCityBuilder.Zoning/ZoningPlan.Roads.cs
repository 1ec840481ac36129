using System.Collections.Generic;
using EpochCityBuilder.Construction;

namespace EpochCityBuilder.Zoning
{
    public sealed partial class ZoningPlan
    {
        /// <summary>
        /// Чи лежить дорога поруч із плямою: на одному з чотирьох сусідів її клітин, що самі
        /// лежать поза плямою.
        /// </summary>
        public static bool HasRoad(ZonePlot plot, GridOccupancy grid)
        {
            var covered = new HashSet<GridCell>(plot.Cells());
            foreach (GridCell c in covered)
                foreach (GridCell side in new[] { new GridCell(c.X + 1, c.Z), new GridCell(c.X - 1, c.Z), new GridCell(c.X, c.Z + 1), new GridCell(c.X, c.Z - 1) })
                    if (!covered.Contains(side) && grid.IsRoad(side)) return true;
            return false;
        }

        /// <summary>
        /// Чи можна намалювати пляму: вона вільна (<see cref="IsFree"/>), має дорогу
        /// (<see cref="HasRoad"/>) і не накриває жодної клітини плям, уже внесених у план.
        /// </summary>
        public bool CanPaint(ZonePlot plot, GridOccupancy grid)
        {
            if (!IsFree(plot, grid) || !HasRoad(plot, grid)) return false;
            var covered = new HashSet<GridCell>(plot.Cells());
            foreach (ZonePlot other in plots)
                foreach (GridCell c in other.Cells())
                    if (covered.Contains(c)) return false;
            return true;
        }
    }
}
