/*
 * Tracks which cells of a square grid, or an unbounded one, are taken by buildings or roads, and
 * decides whether new placements are legal. Buildings and roads live in separate collections, and
 * a cell is occupied if it is in either one. Road building quotes a cost first, adds the cells,
 * then charges the treasury, removing the added cells if the charge fails.
 */
using System;
using System.Collections.Generic;
using EpochCityBuilder.Economy;

namespace EpochCityBuilder.Construction
{
    public readonly struct GridCell : IEquatable<GridCell>, IComparable<GridCell>
    {
        public GridCell(int x, int z)
        {
            X = x;
            Z = z;
        }

        public int X { get; }
        public int Z { get; }
        public bool Equals(GridCell other) { return X == other.X && Z == other.Z; }
        /// <summary>
        /// Boxed GridCell values compare by coordinates; anything else, including null, is unequal.
        /// </summary>
        public override bool Equals(object obj) { return obj is GridCell && Equals((GridCell)obj); }
        /// <summary>Row first, then column (Z, then X).</summary>
        public int CompareTo(GridCell other) { return Z != other.Z ? Z.CompareTo(other.Z) : X.CompareTo(other.X); }
        /// <summary>
        /// Unchecked lets X * 397 wrap on large coordinates instead of throwing in a checked build.
        /// </summary>
        public override int GetHashCode() { unchecked { return (X * 397) ^ Z; } }
    }

    /// <summary>Owns spatial legality. Buildings occupy their footprint cells; roads are separate infrastructure.</summary>
    public sealed class GridOccupancy
    {
        private readonly Dictionary<GridCell, object> buildings = new Dictionary<GridCell, object>();
        private readonly HashSet<GridCell> roads = new HashSet<GridCell>();
        private readonly bool unbounded;

        public GridOccupancy(int side)
        {
            if (side < 1) throw new ArgumentOutOfRangeException("side");
            Side = side;
        }

        /// <summary>
        /// An unbounded grid keeps Side at 0 and relies on the flag in Contains.
        /// </summary>
        private GridOccupancy(bool unbounded) { this.unbounded = unbounded; }
        public static GridOccupancy CreateUnbounded() { return new GridOccupancy(true); }
        public bool Unbounded { get { return unbounded; } }
        public int Side { get; }
        public int RoadCount { get { return roads.Count; } }
        /// <summary>
        /// Hands out the live set, so it reflects later road changes.
        /// </summary>
        public IReadOnlyCollection<GridCell> RoadCells { get { return roads; } }

        public bool Contains(GridCell cell)
        {
            return unbounded || (cell.X >= 0 && cell.Z >= 0 && cell.X < Side && cell.Z < Side);
        }

        public bool IsRoad(GridCell cell) { return roads.Contains(cell); }
        public bool IsOccupied(GridCell cell) { return roads.Contains(cell) || buildings.ContainsKey(cell); }

        public void RestoreRoads(IEnumerable<GridCell> cells)
        {
            if (cells == null) throw new ArgumentNullException("cells");
            // Every cell is checked before any is added, so a bad cell leaves the roads unchanged;
            // cells already marked as road are accepted.
            HashSet<GridCell> validated = new HashSet<GridCell>(cells);
            foreach (GridCell cell in validated)
                if (!Contains(cell) || buildings.ContainsKey(cell))
                    throw new ArgumentException("Road cell " + cell.X + "," + cell.Z + " is off the grid or occupied.", "cells");
            foreach (GridCell cell in validated) roads.Add(cell);
        }

        public bool TryOccupyBuilding(IEnumerable<GridCell> footprint, object owner)
        {
            if (owner == null) throw new ArgumentNullException("owner");
            if (footprint == null) throw new ArgumentNullException("footprint");
            // Duplicate cells collapse here, and the full footprint is checked before any cell is
            // claimed, so a failed call claims nothing.
            HashSet<GridCell> cells = new HashSet<GridCell>(footprint);
            if (cells.Count == 0) return false;
            foreach (GridCell cell in cells)
                if (!Contains(cell) || IsOccupied(cell)) return false;
            foreach (GridCell cell in cells) buildings.Add(cell, owner);
            return true;
        }

        public void ReleaseBuilding(object owner)
        {
            if (owner == null) throw new ArgumentNullException("owner");
            // Matching cells are collected first because removing keys while enumerating the
            // dictionary would throw; the match is by reference.
            List<GridCell> owned = new List<GridCell>();
            foreach (KeyValuePair<GridCell, object> pair in buildings)
                if (pair.Value == owner) owned.Add(pair.Key);
            foreach (GridCell cell in owned) buildings.Remove(cell);
        }

        public bool TryQuoteRoad(IEnumerable<GridCell> path, long unitCost, out long cost, out string reason)
        {
            if (path == null) throw new ArgumentNullException("path");
            if (unitCost <= 0) throw new ArgumentOutOfRangeException("unitCost");
            cost = 0;
            reason = "";
            // Cells that are already road are legal and free: a three-cell path with one existing
            // road at unit cost 10 quotes 20.
            HashSet<GridCell> cells = new HashSet<GridCell>(path);
            if (cells.Count == 0) { reason = "Wskaż drogę."; return false; }
            foreach (GridCell cell in cells)
            {
                if (!Contains(cell)) { cost = 0; reason = "Poza granicą mapy."; return false; }
                if (buildings.ContainsKey(cell)) { cost = 0; reason = "Droga koliduje z budynkiem."; return false; }
            }
            try
            {
                foreach (GridCell cell in cells)
                    if (!roads.Contains(cell)) cost = checked(cost + unitCost);
            }
            catch (OverflowException) { cost = 0; reason = "Koszt drogi jest zbyt duży."; return false; }
            return true;
        }

        public bool TryBuildRoad(IEnumerable<GridCell> path, long unitCost, Treasury treasury, out string reason)
        {
            if (treasury == null) throw new ArgumentNullException("treasury");
            if (path == null) throw new ArgumentNullException("path");
            HashSet<GridCell> cells = new HashSet<GridCell>(path);
            long cost;
            // The quote also rejects a non-positive unitCost by throwing.
            if (!TryQuoteRoad(cells, unitCost, out cost, out reason)) return false;
            if (!treasury.CanAfford(cost)) { reason = "Za mało gotówki. Koszt: " + cost + "."; return false; }
            List<GridCell> added = new List<GridCell>();
            foreach (GridCell cell in cells)
                if (roads.Add(cell)) added.Add(cell);
            // A path made entirely of existing roads costs 0 and skips the charge.
            if (cost > 0 && !treasury.TrySpend(cost, "build.road"))
            {
                foreach (GridCell cell in added) roads.Remove(cell);
                reason = "Za mało gotówki."; return false;
            }
            return true;
        }

        /// <summary>Manhattan route, first along X then along Z; returns empty if out of bounds.</summary>
        public List<GridCell> CreateRoadPath(GridCell from, GridCell to)
        {
            List<GridCell> result = new List<GridCell>();
            // Occupancy is not checked; on a bounded grid the in-bounds endpoints keep every step
            // inside the square.
            if (!Contains(from) || !Contains(to)) return result;
            int x = from.X, z = from.Z;
            // Both endpoints are included, so from equal to to yields one cell, and (1,1) to (3,0)
            // yields (1,1), (2,1), (3,1), (3,0).
            result.Add(from);
            while (x != to.X)
            {
                x += Math.Sign(to.X - x);
                result.Add(new GridCell(x, z));
            }
            while (z != to.Z)
            {
                z += Math.Sign(to.Z - z);
                result.Add(new GridCell(x, z));
            }
            return result;
        }
    }
}
