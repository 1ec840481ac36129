using EpochCityBuilder.Construction;
using UnityEngine;

namespace EpochCityBuilder.UI
{
    public sealed partial class ConstructionHUD
    {
        /// <summary>
        /// Przycisk „focus” inspektora: kamera miasta przenosi się na oglądany budynek, z odległości
        /// rosnącej z jego rozmiarem. Bez inspekcji lub kamery nic się nie dzieje.
        /// </summary>
        private void FocusInspectedBuilding()
        {
            if (inspectionCamera == null || lastInspection == null || lastInspection.Value.Root == null) return;
            BuildingInspection data = lastInspection.Value;
            inspectionCamera.FocusOn(data.Root.transform.position, Mathf.Max(data.Footprint.x, data.Footprint.y) * BuildingPlacement.CellSize * 4f);
        }
    }
}
