/*
 * Tests the money types on their own: Treasury guards its balance and reports each change through
 * an event, BudgetStep taxes and pays upkeep per building group, DailyLedger credits income before
 * paying expenses, and GameClock rolls over whole days. Bad input throws before any money moves.
 */
using System;
using System.Collections.Generic;
using EpochCityBuilder.Economy;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // Treasury, BudgetPolicy + BudgetStep, DailyLedger, GameClock.
    public class EconomyTests
    {
        static KeyValuePair<string, long> Rate(string id, long amount) => new KeyValuePair<string, long>(id, amount);

        [Fact]
        public void BudgetStepCollectsTaxThenPaysWhatUpkeepItCan()
        {
            var treasury = new Treasury(10);
            var step = new BudgetStep(new BudgetPolicy(2, new[] { Rate("house", 3), Rate("shop", 50) }));

            // Tax is the policy's 2 times the 5 passed in, raising 10 to 20; upkeep due is house 3
            // × 2 = 6 plus shop 50 × 1 = 50, with no rate for road. The house's 6 is paid, leaving
            // 14, and the shop's 50 cannot be, so it is reported unpaid.
            BudgetReport report = step.Apply(treasury, 5,
                new[] { new BuildingGroup("house", 2), new BuildingGroup("shop", 1), new BuildingGroup("road", 4) });

            Assert.Equal(10, report.TaxCollected);
            Assert.Equal(56, report.UpkeepDue);
            Assert.Equal(6, report.UpkeepPaid);
            Assert.Equal(new[] { "upkeep.shop" }, report.UnpaidReasons);
            Assert.Equal(14, treasury.Balance);
        }

        [Fact]
        public void TreasuryNeverGoesBelowZeroAndRefusesNonPositiveAmounts()
        {
            var treasury = new Treasury(100);
            var seen = new List<TreasuryTransaction>();
            treasury.BalanceChanged += seen.Add;

            // Only the spend of exactly 100 changes the balance, so it is the single transaction
            // the event sees, with a delta of −100.
            Assert.False(treasury.TrySpend(101, "too much"));
            Assert.True(treasury.TrySpend(100, "all"));
            Assert.Throws<ArgumentOutOfRangeException>(() => treasury.Add(0, "nothing"));
            Assert.Throws<ArgumentOutOfRangeException>(() => treasury.TrySpend(-1, "negative"));
            Assert.Throws<ArgumentOutOfRangeException>(() => new Treasury(-1));

            Assert.Equal(0, treasury.Balance);
            TreasuryTransaction only = Assert.Single(seen);
            Assert.Equal(-100, only.Delta);
            Assert.Equal("all", only.Reason);
        }

        [Fact]
        public void BudgetStepValidatesEveryGroupBeforeAnyMoneyMoves()
        {
            var treasury = new Treasury(50);
            var step = new BudgetStep(new BudgetPolicy(1, new[] { Rate("house", 5) }));

            // A repeated group id, or a negative count, throws, and the balance stays at 50
            // because every group is checked first.
            Assert.Throws<ArgumentException>(() => step.Apply(treasury, 10,
                new[] { new BuildingGroup("house", 1), new BuildingGroup("house", 2) }));
            Assert.Throws<ArgumentOutOfRangeException>(() => step.Apply(treasury, 10,
                new[] { new BuildingGroup("house", 1), new BuildingGroup("shop", -1) }));
            Assert.Equal(50, treasury.Balance);
            Assert.Throws<ArgumentException>(() => new BudgetPolicy(1, new[] { Rate("house", 1), Rate("house", 2) }));
            Assert.Throws<ArgumentOutOfRangeException>(() => new BudgetPolicy(1, new[] { Rate("house", -1) }));
        }

        [Fact]
        public void DailyLedgerAddsIncomeBeforeExpensesAndReportsUnpaid()
        {
            var ledger = new DailyLedger();
            ledger.AddExpense("rent", 15, "expense.rent");
            ledger.AddExpense("guard", 40, "expense.guard");
            ledger.AddExpense("well", 1, "expense.well");
            ledger.AddIncome("market", 10, "income.market");
            Assert.Throws<ArgumentException>(() => ledger.AddIncome("rent", 1, "again"));

            // The 6 held plus 10 of income make 16; rent 15 leaves 1, guard 40 cannot be paid, and
            // the well's 1 still is, so 16 is paid and 40 left unpaid.
            DayReport report = ledger.ApplyDay(new Treasury(6));

            Assert.Equal(10, report.TotalIncome);
            Assert.Equal(16, report.TotalExpenses);
            Assert.Equal(40, report.UnpaidTotal);
            Assert.Equal(new[] { "expense.guard" }, report.UnpaidReasons);
        }

        [Fact]
        public void GameClockFinishesSeveralDaysInOneLargeStep()
        {
            var clock = new GameClock(10);
            var ended = new List<int>();
            clock.DayElapsed += ended.Add;

            // With 10 seconds a day, 25 seconds close days 1 and 2 and leave day 3 half gone.
            clock.Advance(25);

            Assert.Equal(new[] { 1, 2 }, ended);
            Assert.Equal(3, clock.CurrentDay);
            Assert.Equal(0.5, clock.NormalizedTimeOfDay, 6);
            Assert.Throws<ArgumentOutOfRangeException>(() => clock.Advance(-1));
        }
    }
}
