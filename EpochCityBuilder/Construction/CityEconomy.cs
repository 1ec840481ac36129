/*
 * Holds a city Treasury and a table of construction prices keyed by building ID. Awake creates the
 * treasury from the starting balance and validates the serialized price list into a dictionary.
 * Its execution order of −90 runs this Awake ahead of scripts at the default order.
 */
using System;
using System.Collections.Generic;
using EpochCityBuilder.Economy;
using UnityEngine;

namespace EpochCityBuilder.Construction
{
    [Serializable]
    public sealed class ConstructionPrice
    {
        public string BuildingId;
        public long Cost;
    }

    /// <summary>Construction budget: the city treasury and the price of each building type.</summary>
    [DefaultExecutionOrder(-90)]
    public sealed class CityEconomy : MonoBehaviour
    {
        [SerializeField] private long startingBalance = 1000;
        [SerializeField] private ConstructionPrice[] prices =
        {
            new ConstructionPrice { BuildingId = "house", Cost = 100 },
            new ConstructionPrice { BuildingId = "shop", Cost = 150 },
            new ConstructionPrice { BuildingId = "workshop", Cost = 250 }
        };

        private readonly Dictionary<string, long> costs = new Dictionary<string, long>();
        public Treasury Treasury { get; private set; }
        /// <summary>
        /// Before Awake the Treasury is null, so the configured starting balance is reported
        /// instead.
        /// </summary>
        public long Balance => Treasury?.Balance ?? startingBalance; // before Awake

        private void Awake()
        {
            Treasury = new Treasury(startingBalance);
            foreach (ConstructionPrice price in prices)
            {
                // A blank ID, a non-positive cost or a repeated ID throws. The throw comes after
                // the Treasury is created and leaves the earlier prices in the dictionary.
                if (string.IsNullOrWhiteSpace(price.BuildingId) || price.Cost <= 0 || costs.ContainsKey(price.BuildingId))
                    throw new InvalidOperationException("Construction prices require unique IDs and positive costs.");
                costs.Add(price.BuildingId, price.Cost);
            }
        }

        /// <summary>
        /// IDs match case-sensitively. An unknown ID returns false with a cost of 0, and a null ID
        /// throws.
        /// </summary>
        public bool TryGetPrice(string id, out long cost) => costs.TryGetValue(id, out cost);
    }
}
