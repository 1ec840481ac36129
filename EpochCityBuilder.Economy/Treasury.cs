/*
 * Holds a balance in whole units that can never go negative, and reports each change as a
 * TreasuryTransaction through BalanceChanged. Add and TrySpend accept only positive amounts, and
 * TrySpend refuses instead of overdrawing. Each event carries the signed delta and the resulting
 * balance, which is already applied when handlers run.
 */
using System;

namespace EpochCityBuilder.Economy
{
    public readonly struct TreasuryTransaction
    {
        public TreasuryTransaction(long delta, long balanceAfter, string reason)
        {
            Delta = delta;
            BalanceAfter = balanceAfter;
            Reason = reason;
        }

        public long Delta { get; }

        public long BalanceAfter { get; }

        public string Reason { get; }
    }

    public sealed class Treasury
    {
        public Treasury(long startingBalance)
        {
            if (startingBalance < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(startingBalance),
                    "Starting balance cannot be negative.");
            }

            Balance = startingBalance;
        }

        public long Balance { get; private set; }

        public event Action<TreasuryTransaction>? BalanceChanged;

        public bool CanAfford(long amount)
        {
            if (amount < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(amount), "Amount cannot be negative.");
            }

            return amount <= Balance;
        }

        public void Add(long amount, string reason)
        {
            RequirePositive(amount);
            // checked makes an overflow throw before either the balance or the event changes.
            Balance = checked(Balance + amount);
            BalanceChanged?.Invoke(new TreasuryTransaction(amount, Balance, reason ?? string.Empty));
        }

        public bool TrySpend(long amount, string reason)
        {
            RequirePositive(amount);

            // Spending exactly the balance is allowed and leaves zero; a refusal changes nothing
            // and raises no event.
            if (amount > Balance)
            {
                return false;
            }

            Balance -= amount;
            BalanceChanged?.Invoke(new TreasuryTransaction(-amount, Balance, reason ?? string.Empty));
            return true;
        }

        /// <summary>
        /// Zero is rejected as well as negatives.
        /// </summary>
        private static void RequirePositive(long amount)
        {
            if (amount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(amount), "Amount must be positive.");
            }
        }
    }
}
