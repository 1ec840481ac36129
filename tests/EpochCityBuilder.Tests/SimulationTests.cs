/*
 * Tests the game calendar and the city's population and daily budget. City boots a test scene and
 * puts CityPopulation and CitySimulation on one object. It configures the simulation with the
 * population, then binds it to a treasury and a census function that reports the building groups
 * charged for upkeep. Time moves either through Engine.Run or by calling Tick directly, and in
 * these tests a day ends after 60 seconds of ticks.
 */
using System;
using System.Collections.Generic;
using EpochCityBuilder.Economy;
using EpochCityBuilder.PopulationScene;
using EpochCityBuilder.Simulation;
using UnityEngine;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // GameCalendar, CityPopulation and CitySimulation through the engine loop.
    public class SimulationTests
    {
        /// <summary>
        /// Returns the two components wired together; each test fixes the building groups its
        /// census reports.
        /// </summary>
        static (CityPopulation, CitySimulation) City(Treasury treasury, Func<IReadOnlyList<BuildingGroup>> census)
        {
            Engine.Boot("Test");
            var city = new GameObject("Miasto");
            var population = city.AddComponent<CityPopulation>();
            var simulation = city.AddComponent<CitySimulation>();
            simulation.Configure(population);
            simulation.Bind(treasury, census);
            return (population, simulation);
        }

        [Fact]
        public void CalendarCountsYearsFromDayOneAndNamesEras()
        {
            // YearOf(day, start, years per day): day 3 at 5 years per day gives 1200 + (3 − 1) · 5
            // = 1210, while day −3 stays at the start year of 1200.
            Assert.Equal(1210, GameCalendar.YearOf(3, 1200, 5));
            Assert.Equal(1200, GameCalendar.YearOf(-3, 1200, 5));
            // Eras change at year boundaries: 1499 is still Medieval, and 1500 is already
            // Renaissance.
            Assert.Equal(Era.Medieval, GameCalendar.EraOf(1499));
            Assert.Equal(Era.Renaissance, GameCalendar.EraOf(1500));
            Assert.Equal(Era.Modern, GameCalendar.EraOf(3000));
            Assert.Equal("Epoka przemysłowa", GameCalendar.NameOf(Era.Industrial));
            Assert.Throws<ArgumentOutOfRangeException>(() => GameCalendar.YearOf(1, 1200, -1));
            // A huge day count throws an overflow instead of wrapping round, and a negative number
            // of years per day is refused.
            Assert.Throws<OverflowException>(() => GameCalendar.YearOf(int.MaxValue, 1200, 5));
        }

        [Fact]
        public void HousesRegisterAndFillOneArrivalWavePerSettleInterval()
        {
            var (population, _) = City(new Treasury(100), () => new BuildingGroup[0]);
            var house = new GameObject("Dom");
            var shop = new GameObject("Sklep");

            // Placing the same house twice counts it once, so the capacity of 4 comes from that
            // one house, and the shop adds nothing.
            population.OnBuildingPlaced("house", house);
            population.OnBuildingPlaced("house", house);
            population.OnBuildingPlaced("shop", shop);
            Assert.Equal(4, population.TotalCapacity);

            // After 10 seconds the house holds 3 of its 4 places, so arrivals come in waves over
            // time instead of filling it at once.
            Engine.Run(10f);
            Assert.Equal(3, population.TotalPopulation);
            Assert.Equal(3, population.OccupantsOf(house));
            Assert.Equal(0, population.CapacityOf(shop));
            // A building with no housing capacity cannot be given occupants.
            Assert.Throws<ArgumentException>(() => population.SetOccupants(shop, 1));

            // Removing the house drops its capacity and occupants at once, and further running
            // neither brings people back nor throws inside the engine loop.
            population.OnBuildingRemoved(house);
            Assert.Equal(0, population.TotalCapacity);
            Assert.Equal(0, population.OccupantsOf(house));
            Engine.Run(4f);
            Assert.Equal(0, population.TotalPopulation);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void DayEndCollectsTaxAndChargesUpkeepPerGroup()
        {
            var treasury = new Treasury(100);
            // The census reports two houses and one workshop, while only one house is actually
            // placed, holding 4 residents.
            var (population, simulation) = City(treasury, () => new[] { new BuildingGroup("house", 2), new BuildingGroup("workshop", 1) });
            var home = new GameObject("Dom");
            population.OnBuildingPlaced("house", home);
            population.SetOccupants(home, 4);
            var settled = new List<(int day, BudgetReport report)>();
            simulation.DaySettled += (day, report) => settled.Add((day, report));

            // Runs exactly one day: 4 residents bring in 8 tax, and upkeep of 12 is the workshop's
            // 8 plus 2 for each house. The balance goes 100 + 8 − 12 = 96, and day 2 has begun.
            Engine.Run(60f, 0.5f);

            var (endedDay, dayReport) = Assert.Single(settled);
            Assert.Equal(1, endedDay);
            Assert.Equal(8, dayReport.TaxCollected);
            Assert.Equal(12, dayReport.UpkeepPaid);
            Assert.Equal(96, treasury.Balance);
            Assert.Equal(2, simulation.CurrentDay);
            Assert.Equal(8, simulation.UpkeepFor("workshop"));
            Assert.Equal(0, simulation.UpkeepFor("road"));
        }

        [Fact]
        public void RestoredTimeKeepsItsDayAndErasFollowTheCalendar()
        {
            var (_, simulation) = City(new Treasury(0), () => new BuildingGroup[0]);
            // Three quarters into day 1, as when a save is loaded during play.
            simulation.Tick(45f);
            // RestoreTime replaces both the day and the part of it already ticked, so the 45
            // seconds of day 1 are dropped; day 0 is refused.
            simulation.RestoreTime(5, 0.5);
            Assert.Equal(5, simulation.CurrentDay);
            Assert.Equal(0.5, simulation.NormalizedTimeOfDay, 6);
            Assert.Throws<ArgumentOutOfRangeException>(() => simulation.RestoreTime(0, 0.5));

            // From 0.5 of day 5, 30 seconds finish that day, settle day 5 and start day 6, whose
            // year is 1200 + (6 − 1) · 5 = 1225.
            simulation.Tick(30f);
            Assert.Equal(5, simulation.LastSettledDay);
            Assert.Equal(6, simulation.CurrentDay);
            Assert.Equal(1225, simulation.Year);

            // Each debug advance jumps to the start year of the next era: 1500 for Renaissance,
            // and after three more, 1950 for Modern.
            simulation.DebugAdvanceEra();
            Assert.Equal(1500, simulation.Year);
            Assert.Equal(Era.Renaissance, simulation.Era);
            simulation.DebugAdvanceEra();
            simulation.DebugAdvanceEra();
            simulation.DebugAdvanceEra();
            Assert.Equal(Era.Modern, simulation.Era);
            Assert.Equal(1950, simulation.Year);
        }

        [Fact]
        public void ADayCannotEndBeforeTheSimulationIsBound()
        {
            Engine.Boot("Test");
            var simulation = new GameObject("Symulacja").AddComponent<CitySimulation>();
            // 59 seconds stay inside day 1; the next 2 cross the end of the day, which needs what
            // Bind supplies, so without it the tick throws.
            simulation.Tick(59f);
            Assert.Throws<InvalidOperationException>(() => simulation.Tick(2f));
        }
    }
}
