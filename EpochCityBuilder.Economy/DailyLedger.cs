/*
 * Keeps recurring daily income and expense entries, each with a unique case-sensitive id, and
 * settles one day of them against a Treasury. AddIncome and AddExpense share one validation path,
 * and lookups and removals use a linear scan by id. ApplyDay deposits all income before trying any
 * expense, so a day's income can cover that day's expenses. Expenses are then tried in insertion
 * order, and each one is either paid in full or recorded as unpaid.
 */
using System;
using System.Collections.Generic;

namespace EpochCityBuilder.Economy
{
    public sealed class DailyLedger
    {
        private readonly List<Entry> entries = new List<Entry>();

        public int Count => entries.Count;

        public void AddIncome(string id, long amountPerDay, string reason)
        {
            AddEntry(id, amountPerDay, reason, isIncome: true);
        }

        public void AddExpense(string id, long amountPerDay, string reason)
        {
            AddEntry(id, amountPerDay, reason, isIncome: false);
        }

        public bool Contains(string id)
        {
            if (id is null)
            {
                throw new ArgumentNullException(nameof(id));
            }

            return IndexOf(id) >= 0;
        }

        public bool Remove(string id)
        {
            if (id is null)
            {
                throw new ArgumentNullException(nameof(id));
            }

            int index = IndexOf(id);
            if (index < 0)
            {
                return false;
            }

            // RemoveAt keeps the remaining entries in their order, which is the order expenses are
            // paid in.
            entries.RemoveAt(index);
            return true;
        }

        public DayReport ApplyDay(Treasury treasury)
        {
            if (treasury is null)
            {
                throw new ArgumentNullException(nameof(treasury));
            }

            long totalIncome = 0;
            foreach (Entry entry in entries)
            {
                if (entry.IsIncome)
                {
                    treasury.Add(entry.AmountPerDay, entry.Reason);
                    totalIncome = checked(totalIncome + entry.AmountPerDay);
                }
            }

            long totalExpenses = 0;
            long unpaidTotal = 0;
            var unpaidReasons = new List<string>();

            foreach (Entry entry in entries)
            {
                if (entry.IsIncome)
                {
                    continue;
                }

                // A refused expense does not stop later ones: with a balance of 50 and expenses of
                // 80 then 30, the first goes to unpaidTotal and the second is paid, leaving 20.
                if (treasury.TrySpend(entry.AmountPerDay, entry.Reason))
                {
                    totalExpenses = checked(totalExpenses + entry.AmountPerDay);
                }
                else
                {
                    unpaidTotal = checked(unpaidTotal + entry.AmountPerDay);
                    unpaidReasons.Add(entry.Reason);
                }
            }

            return new DayReport(totalIncome, totalExpenses, unpaidTotal, unpaidReasons);
        }

        /// <summary>
        /// Ids must be non-null, non-empty and unique, but whitespace-only ids pass here. Reasons
        /// may be empty but not null. Amounts must be positive because Treasury.Add and TrySpend
        /// reject zero or less, so no stored amount can make ApplyDay throw for that reason.
        /// </summary>
        private void AddEntry(string id, long amountPerDay, string reason, bool isIncome)
        {
            if (id is null)
            {
                throw new ArgumentNullException(nameof(id));
            }

            if (reason is null)
            {
                throw new ArgumentNullException(nameof(reason));
            }

            if (id.Length == 0)
            {
                throw new ArgumentException("Id cannot be empty.", nameof(id));
            }

            if (amountPerDay <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(amountPerDay), "Amount must be positive.");
            }

            if (IndexOf(id) >= 0)
            {
                throw new ArgumentException($"Entry with id '{id}' already exists.", nameof(id));
            }

            entries.Add(new Entry(id, amountPerDay, reason, isIncome));
        }

        /// <summary>
        /// Ordinal linear search, so Contains, Remove and the duplicate check cost time in
        /// proportion to the entry count; returns -1 when the id is absent.
        /// </summary>
        private int IndexOf(string id)
        {
            for (int i = 0; i < entries.Count; i++)
            {
                if (string.Equals(entries[i].Id, id, StringComparison.Ordinal))
                {
                    return i;
                }
            }

            return -1;
        }

        private readonly struct Entry
        {
            public Entry(string id, long amountPerDay, string reason, bool isIncome)
            {
                Id = id;
                AmountPerDay = amountPerDay;
                Reason = reason;
                IsIncome = isIncome;
            }

            public string Id { get; }

            public long AmountPerDay { get; }

            public string Reason { get; }

            public bool IsIncome { get; }
        }
    }
}
