using System;
using System.Collections.Generic;
using UnityEngine;

using EpochCityBuilder.Population;

namespace EpochCityBuilder.PopulationScene
{
    /// <summary>
    /// Scene driver for the population model. Placements come from
    /// BuildingPlacement. Houses are recognised by building id; each one
    /// becomes a registry house with the configured capacity. A steady settle
    /// tick then fills capacity one arrival wave at a time.
    /// </summary>
    public sealed class CityPopulation : MonoBehaviour
    {
        [SerializeField] private string houseBuildingId = "house";
        [SerializeField] [Min(0)] private int houseCapacity = 4;
        [SerializeField] [Min(0.1f)] private float settleIntervalSeconds = 3f;
        [SerializeField] [Min(0)] private int arrivalsPerWave = 1;

        private readonly HousingRegistry registry = new HousingRegistry();
        private readonly Dictionary<GameObject, string> houseIds =
            new Dictionary<GameObject, string>();

        private int nextHouseNumber = 1;
        private float settleTimer;

        /// <summary>Underlying registry, for read-only inspection.</summary>
        public HousingRegistry Registry => registry;

        /// <summary>
        /// Handlers attach straight to the registry, so events fire for SetOccupants and Unregister
        /// as well as settle waves.
        /// </summary>
        public event Action<PopulationChange> PopulationChanged
        {
            add { registry.PopulationChanged += value; }
            remove { registry.PopulationChanged -= value; }
        }

        public int TotalPopulation => registry.TotalPopulation;

        public int TotalCapacity => registry.TotalCapacity;

        public int HouseCapacity => houseCapacity;

        /// <summary>
        /// Called by BuildingPlacement for each placed building. A house registers with
        /// zero occupants and fills over the next settle waves; anything else
        /// is ignored.
        /// </summary>
        public void OnBuildingPlaced(string buildingId, GameObject root)
        {
            // The ContainsKey check stops a repeated placement event for the same root from
            // registering a second registry house.
            if (buildingId != houseBuildingId || root == null || houseIds.ContainsKey(root))
            {
                return;
            }

            // Ids come from a counter that is never reused, so a house built after one is removed
            // cannot collide with a registry id still held.
            string id = houseBuildingId + "-" + nextHouseNumber++;
            // New houses start empty; only Advance or SetOccupants adds residents.
            registry.Register(id, houseCapacity, 0);
            houseIds.Add(root, id);
        }

        /// <summary>Occupancy of a house root, or 0 for unknown roots.</summary>
        public int OccupantsOf(GameObject root)
        {
            return root != null && houseIds.TryGetValue(root, out string id)
                ? registry.GetHouse(id).Occupants
                : 0;
        }

        /// <summary>Capacity of a house root, or 0 for unknown roots.</summary>
        public int CapacityOf(GameObject root)
        {
            return root != null && houseIds.TryGetValue(root, out string id)
                ? registry.GetHouse(id).Capacity
                : 0;
        }

        /// <summary>
        /// Apply a known occupancy directly, bypassing the settle ticks.
        /// </summary>
        public void SetOccupants(GameObject root, int occupants)
        {
            if (root == null || !houseIds.TryGetValue(root, out string id))
            {
                throw new ArgumentException("Root is not a registered house.", nameof(root));
            }

            registry.SetOccupancy(id, occupants);
        }

        /// <summary>
        /// Called by BuildingPlacement for each removed building. Unknown roots are ignored.
        /// </summary>
        public void OnBuildingRemoved(GameObject root)
        {
            if (root == null || !houseIds.TryGetValue(root, out string id))
            {
                return;
            }

            // The root mapping is dropped before the registry entry, so OccupantsOf and CapacityOf
            // report 0 for this root from here on.
            houseIds.Remove(root);
            registry.Unregister(id);
        }

        /// <summary>
        /// Deterministic settling under a supplied clock: accumulate, and
        /// apply a bounded arrival wave per whole interval while any capacity
        /// is free. Non-positive time or a zero wave size is a no-op.
        /// </summary>
        public void Advance(float seconds)
        {
            if (seconds <= 0f || arrivalsPerWave <= 0)
            {
                return;
            }

            // The remainder carries over between calls, so 2s then 2s with a 3s interval yields
            // one wave and leaves 1s pending.
            settleTimer += seconds;
            // A long frame runs one wave per whole interval: 7s at a 3s interval applies two waves
            // and keeps 1s.
            while (settleTimer >= settleIntervalSeconds)
            {
                settleTimer -= settleIntervalSeconds;
                // Whole intervals still elapse while housing is full; they are consumed without a
                // wave rather than saved up for later.
                if (registry.FreeCapacity > 0)
                {
                    registry.ApplyStep(arrivalsPerWave, 0);
                }
            }
        }
    }
}
