using System;
using System.Collections.Generic;
using EpochCityBuilder.Construction;

namespace EpochCityBuilder.Zoning
{
    /// <summary>
    /// Вид зонування. Гравець позначає клітинами, що і де зонувати; місто саме
    /// заселяє назначення, коли до нього доходить дорога.
    /// </summary>
    public enum ZoneKind
    {
        Housing,
        Commerce,
        Industry,
        /// <summary>Розкішне житло; заселяється тією самою будівлею, що й звичайне житло.</summary>
        PrivateHousing,
    }

    /// <summary>
    /// Одна пляма зонування: прямокутник w×d з верхньо-лівим кутом <see cref="Cell"/>
    /// під квантом поворотів <see cref="Turns"/>.
    /// </summary>
    public readonly struct ZonePlot
    {
        public readonly ZoneKind Kind;
        public readonly GridCell Cell;
        public readonly int Width;
        public readonly int Depth;
        public readonly int Turns;

        /// <summary><paramref name="width"/>/<paramref name="depth"/> — розмір плями:
        /// скільки клітин займає зона на полотні (<see cref="Cells"/>).</summary>
        public ZonePlot(ZoneKind kind, GridCell cell, int width, int depth, int turns)
        {
            Kind = kind; Cell = cell; Width = width; Depth = depth; Turns = turns;
        }

        /// <summary>Покриті клітини в порядку (dy, dx) — детермінізм заселяння.</summary>
        public IEnumerable<GridCell> Cells()
        {
            // Goes row by row, so a 2×2 plot at (5,7) gives (5,7), (6,7), (5,8), (6,8). Turns does
            // not change which cells are covered.
            for (int dy = 0; dy < Depth; dy++)
                for (int dx = 0; dx < Width; dx++)
                    yield return new GridCell(Cell.X + dx, Cell.Z + dy);
        }
    }

    /// <summary>
    /// Чиста модель планувальних плям у координатах сітки: лише дані й правила.
    /// </summary>
    public sealed partial class ZoningPlan
    {
        // порядок вставки ігнорується: решта — впорядковано (Kind, Cell) — детерміністично
        private readonly List<ZonePlot> plots = new List<ZonePlot>();

        /// <summary>Усі плями в порядку (Kind, Cell) — UI/тести бачать той самий детермінізм.</summary>
        public IReadOnlyList<ZonePlot> Plots { get => plots.AsReadOnly(); }

        /// <summary>Будівля, якою заселяють пляму: комерція — магазин, промисловість —
        /// майстерня, житло й <see cref="ZoneKind.PrivateHousing"/> — хата.</summary>
        public static string BuildingId(ZoneKind kind)
        {
            switch (kind)
            {
                // Housing and PrivateHousing both map to "house". Code that reads the building id
                // cannot tell these two kinds apart.
                case ZoneKind.Housing: return "house";
                case ZoneKind.PrivateHousing: return "house";
                case ZoneKind.Commerce: return "shop";
                case ZoneKind.Industry: return "workshop";
                default: throw new ArgumentOutOfRangeException(nameof(kind));
            }
        }

        /// <summary>
        /// Чи вміщується вся пляма зараз: розмір у межах сітки (крім необмеженої сітки)
        /// й <b>кожна</b> клітина в сітці та вільна. Чиста, без мутації.
        /// </summary>
        public static bool IsFree(ZonePlot plot, GridOccupancy grid)
        {
            // Rejects bad input before touching the grid. An undefined kind, a zero or negative
            // size, or Turns outside 0..3 gives false. It never throws.
            if (!Enum.IsDefined(typeof(ZoneKind), plot.Kind) || plot.Width < 1 || plot.Depth < 1 ||
                plot.Turns < 0 || plot.Turns > 3) return false;
            // ліміт розміру сітки — для необмеженої сітки не застосовується:
            // там усе вирішують Contains/IsOccupied.
            if (!grid.Unbounded && (plot.Width > grid.Side || plot.Depth > grid.Side)) return false;
            // Every covered cell must be inside the grid and free. One blocked cell rejects the
            // whole plot.
            foreach (GridCell c in plot.Cells())
                if (!grid.Contains(c) || grid.IsOccupied(c)) return false;
            return true;
        }

        /// <summary>
        /// Намалювати пляму, якщо її можна намалювати (<see cref="CanPaint"/>). Список
        /// детерміністично впорядковано (Kind, Cell): однакові дії дають той самий план.
        /// </summary>
        public bool TryPaint(ZonePlot plot, GridOccupancy grid)
        {
            if (!CanPaint(plot, grid)) return false;
            plots.Add(plot);
            // Sorts again after every add, so the order is by Kind and then Cell, whatever order
            // the plots were painted in. The same paint actions give the same list.
            plots.Sort((a, b) =>
            {
                int c = a.Kind.CompareTo(b.Kind);
                return c != 0 ? c : a.Cell.CompareTo(b.Cell);
            });
            return true;
        }

        /// <summary>Прибрати пляму з заданою верхньо-лівою клітиною; true, якщо була.</summary>
        public bool RemoveAt(GridCell cell)
            => plots.RemoveAll(p => p.Cell.Equals(cell)) > 0;

        /// <summary>
        /// Заселити те, що назначено, вільне <b>і має дорогу</b> (<see cref="HasRoad"/>):
        /// назначення без дороги чекає. Заселена пляма зникає з плану.
        /// </summary>
        /// <param name="tryBuild">колбек побудови; повернув false => пляма лишається назначеною.</param>
        /// <returns>скільки плям заселено.</returns>
        public int Develop(GridOccupancy grid, Func<ZonePlot, bool> tryBuild)
        {
            // Counts plots built over all kinds, so the result is at most the number of ZoneKind
            // values.
            int built = 0;
            // детерміновано у порядку kind.
            foreach (ZoneKind k in Enum.GetValues(typeof(ZoneKind)))
                foreach (ZonePlot p in new List<ZonePlot>(plots))
                    if (p.Kind == k && IsFree(p, grid) && HasRoad(p, grid) && tryBuild(p))
                    {
                        // Stops after the first plot built for this kind, so one call builds at
                        // most one plot per kind. The break is also needed because plots was just
                        // changed; the loop runs over a copy, but the copy now holds a plot that
                        // is gone.
                        plots.Remove(p); built++; break; // не більше однієї споруди на вид за виклик
                    }
            return built;
        }
    }
}
