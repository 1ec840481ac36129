/*
 * Exercises HousingRegistry directly, with no engine involved. Houses are registered by id with a
 * capacity and optional occupants, then occupancy is set, stepped or displaced. Each change is
 * reported through PopulationChanged. Totals for houses, capacity, population and free capacity
 * are read back after each sequence of calls, along with the exceptions thrown for bad input.
 */
using System;
using System.Collections.Generic;
using EpochCityBuilder.Population;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // HousingRegistry.
    public class PopulationTests
    {
        [Fact]
        public void RegistryTracksCapacityOccupancyAndRaisesEvents()
        {
            var registry = new HousingRegistry();
            var changes = new List<PopulationChange>();
            // Using the list's Add as the handler records every event in the order it fired.
            registry.PopulationChanged += changes.Add;

            registry.Register("a", 4);
            // Occupants can be given at registration, so b starts with 2 of its 3 places filled.
            registry.Register("b", 3, 2);
            registry.SetOccupancy("a", 1);
            Assert.True(registry.Unregister("b"));

            Assert.Equal(1, registry.HouseCount);
            Assert.Equal(4, registry.TotalCapacity);
            Assert.Equal(1, registry.TotalPopulation);
            Assert.Equal(new[] { PopulationChangeKind.HouseRegistered, PopulationChangeKind.HouseRegistered,
                PopulationChangeKind.OccupancySet, PopulationChangeKind.HouseUnregistered }, changes.ConvertAll(c => c.Kind));
            // Unregistering b, which held 2 people, reports a delta of −2 and a total of 1, which
            // is the single occupant set in a.
            Assert.Equal(-2, changes[3].PopulationDelta);
            Assert.Equal(1, changes[3].TotalPopulation);
        }

        [Fact]
        public void StepDrainsFromNewestHouseAndFillsFromOldest()
        {
            var registry = new HousingRegistry();
            registry.Register("old", 4, 4);
            registry.Register("new", 3, 3);

            // Five departures drain the newest house first: new loses all 3, then old loses 2,
            // leaving old at 2 and new at 0.
            SettlementReport leaving = registry.ApplyStep(0, 5);
            Assert.Equal(2, registry.GetHouse("old").Occupants);
            Assert.Equal(0, registry.GetHouse("new").Occupants);
            Assert.Equal(5, leaving.Departed);

            // Six arrivals fill the oldest house first: old takes 2 to reach 4, new takes 3, and
            // the one person left over, with no room anywhere, is counted as rejected.
            SettlementReport arriving = registry.ApplyStep(6, 0);
            Assert.Equal(4, registry.GetHouse("old").Occupants);
            Assert.Equal(3, registry.GetHouse("new").Occupants);
            Assert.Equal(5, arriving.Settled);
            Assert.Equal(1, arriving.Rejected);
        }

        [Fact]
        public void RegistryRefusesBadInputAndShrinkingDisplacesSurplus()
        {
            var registry = new HousingRegistry();
            registry.Register("a", 5, 5);
            Assert.Throws<ArgumentException>(() => registry.Register("a", 1));
            Assert.Throws<ArgumentException>(() => registry.Register(" ", 1));
            // Asking for more occupants than capacity is refused, both at registration and through
            // SetOccupancy.
            Assert.Throws<ArgumentOutOfRangeException>(() => registry.Register("b", 1, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => registry.SetOccupancy("a", 6));
            Assert.Throws<KeyNotFoundException>(() => registry.SetOccupancy("zz", 6));

            // Shrinking a to capacity 3 displaces the two people above it, so the population drops
            // from 5 to 3 and no free room is left.
            registry.SetCapacity("a", 3);

            Assert.Equal(3, registry.TotalPopulation);
            Assert.Equal(0, registry.FreeCapacity);
        }
    }
}
