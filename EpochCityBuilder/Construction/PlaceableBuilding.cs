using System;
using UnityEngine;

namespace EpochCityBuilder.Construction
{
    [Serializable]
    public sealed class PlaceableBuilding
    {
        public string Id;
        public string DisplayName;
        public Vector2Int FootprintCells;
        public GameObject Prefab;

        /// <summary>Dropdown grouping of the building.</summary>
        public string Category;

        /// <summary>Alternative 3D models of the building.</summary>
        public GameObject[] Variants;
    }
}
