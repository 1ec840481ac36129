/*
 * Flat, serializable records of a saved city, written and read as JSON through Unity's
 * JsonUtility. Each building, road cell, zone and family project is stored as a grid cell, a
 * rotation and plain numbers.
 */
using System;
using System.Collections.Generic;

namespace EpochCityBuilder.Persistence
{
    /// <summary>A saved city: the world it stands on, the treasury, the clock and everything built.</summary>
    [Serializable]
    public sealed class CityState
    {
        public int TerrainSeed;
        public float MapSize;
        public long TreasuryBalance;
        public int CurrentDay;
        public double NormalizedTimeOfDay;
        /// <summary>
        /// The lists start empty rather than null, so even a fresh state writes empty arrays;
        /// SaveFileStore.Load rejects a state whose lists came back null.
        /// </summary>
        public List<PlacedBuildingState> Buildings = new List<PlacedBuildingState>();
        public List<RoadCellState> Roads = new List<RoadCellState>();
        public List<ZonePlotState> Zones = new List<ZonePlotState>();
        public List<FamilyProjectState> FamilyProjects = new List<FamilyProjectState>();
    }

    [Serializable]
    public sealed class PlacedBuildingState
    {
        public string BuildingId;
        public int CellX;
        public int CellY;
        public int RotationSteps;
        public int Occupants;
        /// <summary>0 for a city building.</summary>
        public int OwnerFamilyId;
    }

    [Serializable]
    public sealed class RoadCellState
    {
        public int CellX;
        public int CellY;
        public int Era;
    }

    [Serializable]
    public sealed class ZonePlotState
    {
        /// <summary>A ZoneKind value.</summary>
        public int Kind;
        public int CellX;
        public int CellY;
        public int RotationSteps;
    }

    [Serializable]
    public sealed class FamilyProjectState
    {
        public int Id;
        public int CellX;
        public int CellY;
        public int RotationSteps;
        public int Members;
        public long InitialSavings;
        public long Savings;
        public long LandCost;
        public long BuildCost;
        public double Work;
        public double ObservedTime;
        public bool HomePlaced;
    }
}
