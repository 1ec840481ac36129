/*
 * Checks FamilyBuild, a family buying a plot and building its own house. TryBuy pays the land
 * price into a Treasury and spends both costs from the family's savings. AdvanceTo then adds work
 * as the clock moves, counting only the working part of each day. Restore rebuilds a build from
 * saved numbers and refuses any set that does not agree.
 */
using System;
using EpochCityBuilder.Economy;
using EpochCityBuilder.PrivateHousing;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // FamilyBuild.
    public class PrivateHousingTests
    {
        [Fact]
        public void FamilyBuysThePlotAndBuildsOnlyInWorkingHours()
        {
            var city = new Treasury(0);
            // Worked example: with savings of 300, land at 50 and building at 100, the city
            // receives only the 50, and savings drop by both costs to 150.
            Assert.True(FamilyBuild.TryBuy(1, 300, 50, 100, 0, city, out FamilyBuild build));
            Assert.Equal(50, city.Balance);
            Assert.Equal(150, build.Savings);

            build.AdvanceTo(6, 60);       // 0.1 of a day: work starts only now
            Assert.Equal(0, build.Work, 6);
            build.AdvanceTo(30, 60);      // 0.1 to 0.5
            // With a 60-unit day, the 24 units of work match the 24 units of time between 0.1 and
            // 0.5 of the day.
            Assert.Equal(24, build.Work, 6);
            Assert.Equal(2, build.Stage);
            build.AdvanceTo(60 + 6, 60);  // 0.5 to 0.6, then the night and the dawn of day 2
            // Moving from 30 to 66 adds only the 6 units up to 0.6 of day 1; the rest of that
            // evening, the night and day 2 before 0.1 add nothing, and at 100, two thirds into day
            // 2, IsWorking is false.
            Assert.Equal(30, build.Work, 6);
            build.AdvanceTo(60 + 60, 60);
            Assert.True(build.Complete);
            Assert.Equal(4, build.Stage);
            Assert.True(FamilyBuild.IsWorking(66, 60));
            Assert.False(FamilyBuild.IsWorking(100, 60));
        }

        [Fact]
        public void PurchaseAndRestoreRefuseWhatDoesNotAddUp()
        {
            var city = new Treasury(0);
            // Savings of 120 cannot cover 50 plus 100, so nothing is bought, no build is returned
            // and the treasury keeps its balance.
            Assert.False(FamilyBuild.TryBuy(1, 120, 50, 100, 0, city, out FamilyBuild none));
            Assert.Null(none);
            Assert.Equal(0, city.Balance);
            Assert.Throws<ArgumentException>(() => FamilyBuild.TryBuy(0, 300, 50, 100, 0, city, out _));

            // Savings of 150 agree with 300 less both costs; 151 is refused, and changing the
            // sixth value from 9 to 37 is refused as well.
            FamilyBuild restored = FamilyBuild.Restore(2, 300, 150, 50, 100, 9, 30);
            Assert.Equal(1, restored.Stage);
            Assert.Throws<ArgumentException>(() => FamilyBuild.Restore(2, 300, 151, 50, 100, 9, 30));
            Assert.Throws<ArgumentException>(() => FamilyBuild.Restore(2, 300, 150, 50, 100, 37, 30));
            // Advancing to 29, earlier than the last value given to Restore, throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => restored.AdvanceTo(29, 60));
        }
    }
}
