/*
 * Carries the result of one BudgetStep.Apply call: tax deposited, upkeep owed, upkeep actually
 * paid and the reasons of refused payments.
 */
using System.Collections.Generic;

namespace EpochCityBuilder.Economy
{
    public readonly struct BudgetReport
    {
        private readonly IReadOnlyList<string>? unpaidReasons;

        public BudgetReport(
            long taxCollected,
            long upkeepDue,
            long upkeepPaid,
            IReadOnlyList<string>? unpaidReasons)
        {
            TaxCollected = taxCollected;
            UpkeepDue = upkeepDue;
            UpkeepPaid = upkeepPaid;
            this.unpaidReasons = unpaidReasons;
        }

        public long TaxCollected { get; }

        public long UpkeepDue { get; }

        public long UpkeepPaid { get; }

        public long UpkeepUnpaid => UpkeepDue - UpkeepPaid;

        /// <summary>
        /// A default-constructed report has a null list; this returns an empty array so callers
        /// never need a null check.
        /// </summary>
        public IReadOnlyList<string> UnpaidReasons => unpaidReasons ?? System.Array.Empty<string>();

        public bool HasUnpaid => UnpaidReasons.Count > 0;

        /// <summary>
        /// Refused upkeep is left out, since only paid amounts left the treasury.
        /// </summary>
        public long NetChange => TaxCollected - UpkeepPaid;
    }
}
