/*
 * Walks a citizen along road cells at random. TrySpawn scans the road list from a start index,
 * wrapping around, for a road cell with an onward neighbour. ChooseNext picks the next cell from
 * the road neighbours other than the cell just left. Advance adds distance in 8 m cell steps,
 * shifting From to To at each step. The isRoad callback is queried afresh on every call, so road
 * changes take effect immediately.
 */
using System;
using System.Collections.Generic;
using EpochCityBuilder.Construction;

namespace EpochCityBuilder.Citizens
{
    /// <summary>Moves a citizen continuously from road centre to road centre across the 8m grid.</summary>
    public sealed class RoadWalker
    {
        private uint random;
        private GridCell previous; bool hasPrevious;
        public bool Active { get; private set; }
        public GridCell From { get; private set; }
        public GridCell To { get; private set; }
        public float Fraction { get; private set; }
        public RoadWalker(uint seed) { random = seed + 1U; }
        public void Stop() { Active = false; Fraction = 0; hasPrevious = false; }
        /// <summary>
        /// Linear congruential step; uint arithmetic wraps, giving the modulo 2^32.
        /// </summary>
        private uint Next() { random = random * 1664525U + 1013904223U; return random; }
        private static GridCell Neighbour(GridCell cell, int direction)
        {
            switch (direction)
            {
                case 0: return new GridCell(cell.X + 1, cell.Z);
                case 1: return new GridCell(cell.X, cell.Z + 1);
                case 2: return new GridCell(cell.X - 1, cell.Z);
                // Any direction other than 0 to 2 means −Z.
                default: return new GridCell(cell.X, cell.Z - 1);
            }
        }
        private bool ChooseNext(Func<GridCell, bool> isRoad)
        {
            int seen = 0; GridCell selected = default(GridCell);
            for (int direction = 0; direction < 4; direction++)
            {
                GridCell candidate = Neighbour(From, direction);
                if (!isRoad(candidate)) continue;
                if (hasPrevious && candidate.Equals(previous)) continue;
                // Reservoir pick: the first candidate is always taken, since x % 1 is 0, and the
                // k-th replaces it when Next() % k is 0.
                seen++; if (Next() % seen == 0U) selected = candidate;
            }
            // At a dead end the walker turns back, but only if the cell it came from is still
            // road.
            if (seen == 0 && hasPrevious && isRoad(previous)) { selected = previous; seen = 1; }
            if (seen == 0) { Stop(); return false; }
            To = selected; return true;
        }
        public bool TrySpawn(IReadOnlyList<GridCell> roads, int start, Func<GridCell, bool> isRoad)
        {
            if (roads == null || isRoad == null) throw new ArgumentNullException();
            if (start < 0) throw new ArgumentOutOfRangeException("start");
            // Clears any previous cell, so a new walk excludes nothing.
            Stop();
            for (int offset = 0; offset < roads.Count; offset++)
            {
                // Long arithmetic keeps start + offset from overflowing before the wrap.
                From = roads[(int)(((long)start + offset) % roads.Count)];
                if (isRoad(From) && ChooseNext(isRoad)) { Active = true; return true; }
            }
            return false;
        }
        public bool Advance(float metres, Func<GridCell, bool> isRoad)
        {
            if (metres < 0.0f || float.IsNaN(metres) || float.IsInfinity(metres)) throw new ArgumentOutOfRangeException("metres");
            if (isRoad == null) throw new ArgumentNullException("isRoad");
            if (!Active) return false;
            // A road removed under the walker ends the walk.
            if (!isRoad(From) || !isRoad(To)) { Stop(); return false; }
            // Converts progress to metres, e.g. Fraction 0.5 plus 6 m gives 10, one step, leaving
            // Fraction 0.25.
            float remaining = Fraction * 8f + metres;
            while (remaining >= 8f)
            {
                remaining -= 8f;
                previous = From; hasPrevious = true; From = To;
                // ChooseNext has already called Stop here.
                if (!ChooseNext(isRoad)) return false;
            }
            Fraction = remaining / 8f;
            return true;
        }
    }
}
