/*
 * Holds editable per-building data as a ScriptableObject asset, creatable from the editor's asset
 * menu: an identifier, display name, grid footprint, prefab, category, build cost and daily
 * upkeep.
 */
using UnityEngine;

namespace EpochCityBuilder.Buildings
{
    /// <summary>
    /// Edytowalne dane określonego budynku: koszty, utrzymanie, obszar i rola gameplayowa.
    /// </summary>
    [CreateAssetMenu(menuName = "Epoch City Builder/Building Definition", fileName = "BuildingDefinition")]
    public sealed class BuildingDefinition : ScriptableObject
    {
        public string Id;
        public string DisplayName;
        public Vector2Int FootprintCells;
        public GameObject Prefab;
        public BuildingCategory Category;
        public long BuildCost;
        public long UpkeepPerDay;
    }

    public enum BuildingCategory
    {
        Housing,
        Industry,
        Mining,
        Food
    }
}
