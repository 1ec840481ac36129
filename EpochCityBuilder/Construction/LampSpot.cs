using System;

namespace EpochCityBuilder.Construction
{
    /// <summary>Border lamp position: cell <see cref="Cell"/> and slot 0..3 around the block corner.</summary>
    public readonly struct LampSpot : IEquatable<LampSpot>
    {
        /// <summary>
        /// The slot is stored as given; no range check keeps it within 0..3.
        /// </summary>
        public LampSpot(GridCell cell, int slot) { Cell = cell; Slot = slot; }

        public GridCell Cell { get; }
        public int Slot { get; }

        public bool Equals(LampSpot other) => Cell.Equals(other.Cell) && Slot == other.Slot;
        public override bool Equals(object obj) => obj is LampSpot other && Equals(other);
        /// <summary>
        /// Slot is expected in 0..3, so multiplying the cell hash by 4 keeps the four slots of one
        /// cell apart before they are combined with other cells.
        /// </summary>
        public override int GetHashCode() => Cell.GetHashCode() * 4 + Slot;
    }
}
