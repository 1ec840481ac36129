/*
 * Holds an immutable snapshot of one placed building's details. It pairs the building's scene
 * object with its identity, footprint, occupancy, cost figures and optional era, protection and
 * owner data, and every field is set once in the constructor.
 */
using UnityEngine;

namespace EpochCityBuilder.Construction
{
    public readonly struct BuildingInspection
    {
        public readonly GameObject Root;
        public readonly string Id;
        public readonly string Name;
        public readonly string Category;
        public readonly Vector2Int Footprint;
        public readonly int Residents;
        public readonly int Capacity;
        public readonly long ConstructionValue;
        public readonly long UpkeepPerDay;
        public readonly int OwnerFamilyId;
        public readonly string EraId;
        /// <summary>
        /// Nullable: it stays null when the caller passes nothing, which keeps "not given" apart
        /// from an explicit false.
        /// </summary>
        public readonly bool? HistoricallyProtected;

        /// <summary>
        /// The last three parameters are optional, so leaving them out gives EraId null,
        /// HistoricallyProtected null and OwnerFamilyId 0.
        /// </summary>
        public BuildingInspection(GameObject root, string id, string name, string category,
            Vector2Int footprint, int residents, int capacity, long constructionValue, long upkeepPerDay,
            string eraId = null, bool? historicallyProtected = null, int ownerFamilyId = 0)
        {
            Root = root;
            Id = id;
            Name = name;
            Category = category;
            Footprint = footprint;
            Residents = residents;
            Capacity = capacity;
            ConstructionValue = constructionValue;
            UpkeepPerDay = upkeepPerDay;
            EraId = eraId;
            HistoricallyProtected = historicallyProtected;
            OwnerFamilyId = ownerFamilyId;
        }
    }
}
