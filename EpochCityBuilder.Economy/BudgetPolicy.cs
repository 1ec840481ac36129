/*
 * Holds a fixed per-resident tax and a per-building upkeep table keyed by exact, case-sensitive
 * building id. The constructor checks each upkeep entry and throws on the first bad one, so a
 * built policy holds only non-empty ids with non-negative rates. BudgetStep reads both values each
 * time it applies a budget.
 */
using System;
using System.Collections.Generic;

namespace EpochCityBuilder.Economy
{
    public sealed class BudgetPolicy
    {
        private readonly Dictionary<string, long> upkeepPerBuilding;

        public BudgetPolicy(
            long taxPerResident,
            IEnumerable<KeyValuePair<string, long>>? upkeepPerBuilding = null)
        {
            if (taxPerResident < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(taxPerResident),
                    "Tax per resident cannot be negative.");
            }

            TaxPerResident = taxPerResident;
            this.upkeepPerBuilding = new Dictionary<string, long>(StringComparer.Ordinal);

            // A null table leaves the dictionary empty, so every TryGetUpkeep call returns false
            // and no upkeep is charged.
            if (upkeepPerBuilding is null)
            {
                return;
            }

            foreach (KeyValuePair<string, long> entry in upkeepPerBuilding)
            {
                if (string.IsNullOrWhiteSpace(entry.Key))
                {
                    throw new ArgumentException(
                        "Building id cannot be empty.",
                        nameof(upkeepPerBuilding));
                }

                if (entry.Value < 0)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(upkeepPerBuilding),
                        "Upkeep cannot be negative.");
                }

                // Checked before Add so a repeated id throws an ArgumentException that names the
                // id; under ordinal comparison "Farm" and "farm" are distinct ids, not duplicates.
                if (this.upkeepPerBuilding.ContainsKey(entry.Key))
                {
                    throw new ArgumentException(
                        $"Duplicate upkeep rate for '{entry.Key}'.",
                        nameof(upkeepPerBuilding));
                }

                this.upkeepPerBuilding.Add(entry.Key, entry.Value);
            }
        }

        public long TaxPerResident { get; }

        public bool TryGetUpkeep(string buildingId, out long amountPerBuilding)
        {
            if (buildingId is null)
            {
                throw new ArgumentNullException(nameof(buildingId));
            }

            return upkeepPerBuilding.TryGetValue(buildingId, out amountPerBuilding);
        }
    }
}
