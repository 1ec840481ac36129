/*
 * Runs one budget cycle against a Treasury. It first validates every building group and totals its
 * upkeep, then deposits resident tax, then tries to pay each group's upkeep in input order.
 * Validation and overflow checks all run before the treasury is touched, so a bad group or an
 * overflow throws with the balance unchanged. Tax goes in before any spending so this cycle's
 * income can cover this cycle's upkeep.
 */
using System;
using System.Collections.Generic;

namespace EpochCityBuilder.Economy
{
    public sealed class BudgetStep
    {
        private readonly BudgetPolicy policy;

        public BudgetStep(BudgetPolicy policy)
        {
            this.policy = policy ?? throw new ArgumentNullException(nameof(policy));
        }

        public BudgetReport Apply(
            Treasury treasury,
            int population,
            IReadOnlyList<BuildingGroup> buildings)
        {
            if (treasury is null)
            {
                throw new ArgumentNullException(nameof(treasury));
            }

            if (population < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(population), "Population cannot be negative.");
            }

            if (buildings is null)
            {
                throw new ArgumentNullException(nameof(buildings));
            }

            // checked makes an overflow throw OverflowException instead of wrapping; for example,
            // 5 tax times 1,000 residents gives 5,000.
            long taxAmount = checked(policy.TaxPerResident * population);
            var dueEntries = new List<(long Amount, string Reason)>();
            var seenBuildingIds = new HashSet<string>(StringComparer.Ordinal);
            long upkeepDue = 0;

            foreach (BuildingGroup group in buildings)
            {
                if (string.IsNullOrWhiteSpace(group.Id))
                {
                    throw new ArgumentException("Building id cannot be empty.", nameof(buildings));
                }

                if (group.Count < 0)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(buildings),
                        "Building count cannot be negative.");
                }

                if (!seenBuildingIds.Add(group.Id))
                {
                    throw new ArgumentException(
                        $"Duplicate building group '{group.Id}'.",
                        nameof(buildings));
                }

                // Groups with no rate, a zero rate or zero buildings are skipped, because
                // Treasury.TrySpend rejects amounts that are not positive.
                if (policy.TryGetUpkeep(group.Id, out long upkeepPerBuilding) &&
                    upkeepPerBuilding != 0 &&
                    group.Count != 0)
                {
                    long groupUpkeep = checked(upkeepPerBuilding * group.Count);
                    upkeepDue = checked(upkeepDue + groupUpkeep);
                    dueEntries.Add((groupUpkeep, $"upkeep.{group.Id}"));
                }
            }

            // Treasury.Add rejects zero, so zero tax or zero population skips the deposit.
            if (taxAmount > 0)
            {
                treasury.Add(taxAmount, "tax.residents");
            }

            long upkeepPaid = 0;
            var unpaidReasons = new List<string>();
            // Each entry is paid in full or not at all, and a refusal does not stop later entries:
            // with a balance of 100 and entries of 150 then 80, the first is refused and the
            // second paid, leaving 20.
            foreach ((long amount, string reason) in dueEntries)
            {
                if (treasury.TrySpend(amount, reason))
                {
                    upkeepPaid += amount;
                }
                else
                {
                    unpaidReasons.Add(reason);
                }
            }

            return new BudgetReport(taxAmount, upkeepDue, upkeepPaid, unpaidReasons);
        }
    }
}
