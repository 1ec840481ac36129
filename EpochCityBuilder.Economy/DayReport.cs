/*
 * Summarizes one DailyLedger.ApplyDay call: income deposited, expenses paid, and the total and
 * reasons of expenses the treasury could not cover.
 */
using System.Collections.Generic;

namespace EpochCityBuilder.Economy
{
    public readonly struct DayReport
    {
        private readonly IReadOnlyList<string>? unpaidReasons;

        public DayReport(
            long totalIncome,
            long totalExpenses,
            long unpaidTotal,
            IReadOnlyList<string>? unpaidReasons)
        {
            TotalIncome = totalIncome;
            TotalExpenses = totalExpenses;
            UnpaidTotal = unpaidTotal;
            this.unpaidReasons = unpaidReasons;
        }

        public long TotalIncome { get; }

        public long TotalExpenses { get; }

        public long UnpaidTotal { get; }

        /// <summary>
        /// A default-constructed report has a null list; this returns an empty array so HasUnpaid
        /// gives false instead of throwing.
        /// </summary>
        public IReadOnlyList<string> UnpaidReasons => unpaidReasons ?? System.Array.Empty<string>();

        public bool HasUnpaid => UnpaidReasons.Count > 0;
    }
}
