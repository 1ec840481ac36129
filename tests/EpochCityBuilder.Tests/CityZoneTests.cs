/*
 * Drives the zone tool through the HUD and the pointer: PickZone opens the zones flyout only when
 * it is closed and then picks a card, and EndDay plays on just past the day's end so the daily
 * development runs. One case paints, rotates, removes and refuses zones before a day develops
 * them; the other follows a family plot from purchase through staged building to a house with
 * residents.
 */
using EpochCityBuilder.Construction;
using EpochCityBuilder.Zoning;
using UnityEngine;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // Zones, family plots.
    public class CityZoneTests
    {
        /// <summary>A zone card of the flyout, opened first if it is closed.</summary>
        static void PickZone(string card)
        {
            // Clicking the rail while the flyout is open would close it again, so the title's
            // presence decides whether to click.
            if (!Engine.Shown("flyoutTitle")) EngineHost.Click("railZones");
            EngineHost.Click(card);
            EngineHost.Step(Engine.Frame);
        }

        static void EndDay(BuildingPlacement placement)
        {
            // The unplayed part of the day in seconds, e.g. a quarter of SecondsPerDay at 0.75;
            // the extra 0.5 s carries the clock past the boundary.
            float left = (float)(1.0 - placement.Simulation.NormalizedTimeOfDay) * placement.Simulation.SecondsPerDay;
            Engine.Run(left + 0.5f, 0.25f);
        }

        [Fact]
        public void ZonesArePaintedBesideRoadsRemovedAndDevelopOnePlotPerKindADay()
        {
            var placement = Engine.CityWithRoad(24, 40);
            long cash = placement.Economy.Balance;
            PickZone("Mieszkaniowa");
            Assert.True(placement.ZoneToolSelected);
            Assert.Equal(ZoneKind.Housing, placement.SelectedZone);

            Engine.ClickAt(Engine.Ground(placement, 26, 32));
            Engine.ClickAt(Engine.Ground(placement, 30, 32));
            Engine.ClickAt(Engine.Ground(placement, 34, 32));
            Assert.Equal(3, placement.Zones.Count);
            // The right click at (33,31) falls on one of the three painted plots and removes it.
            Engine.ClickAt(Engine.Ground(placement, 33, 31), "right");
            Assert.Equal(2, placement.Zones.Count);

            PickZone("Przemysłowa");
            // R turns the plot, so the industry plot comes out 2 wide and 3 deep, and painting it
            // costs nothing.
            Engine.Key("r");
            Engine.ClickAt(Engine.Ground(placement, 30, 27));
            ZonePlot industry = placement.Zones[2];
            Assert.Equal(ZoneKind.Industry, industry.Kind);
            Assert.Equal(2, industry.Width);
            Assert.Equal(3, industry.Depth);
            Assert.Equal(cash, placement.Economy.Balance);

            // Row 40 lies away from the road on row 30, so the plot is refused and the count stays
            // 3.
            Engine.ClickAt(Engine.Ground(placement, 30, 40));
            Assert.Equal("Strefa wymaga wolnej działki przy drodze, bez innych stref.", placement.Message);
            Assert.Equal(3, placement.Zones.Count);

            Engine.Key("escape");
            EndDay(placement);

            // One plot per kind develops: the industry plot and one housing plot become buildings,
            // costing 100 and 250 together on top of the day's net change, and one housing plot is
            // left.
            Assert.Equal(2, placement.Count);
            ZonePlot left = Assert.Single(placement.Zones);
            Assert.Equal(ZoneKind.Housing, left.Kind);
            Assert.Equal(cash - 100 - 250 + placement.Simulation.LastReport.NetChange, placement.Economy.Balance);
            Assert.Equal("Rozwój stref: 2 nowych budynków.", placement.Message);
        }

        [Fact]
        public void FamilyBuysItsPlotBuildsInStagesAndMovesIn()
        {
            var placement = Engine.CityWithRoad(24, 40);
            PickZone("Działka rodzinna");
            Engine.ClickAt(Engine.Ground(placement, 30, 32));
            Assert.Equal(ZoneKind.PrivateHousing, Assert.Single(placement.Zones).Kind);
            Engine.Key("escape");
            long cash = placement.Economy.Balance;

            // At the day's end the family buys its plot, paying 50 into the treasury, and the plot
            // becomes an occupied building site.
            EndDay(placement);
            Assert.Equal(1, placement.PrivateProjectCount);
            Assert.Empty(placement.Zones);
            Assert.Equal(cash + 50 + placement.Simulation.LastReport.NetChange, placement.Economy.Balance);
            Assert.True(placement.Occupancy.IsOccupied(new GridCell(30, 32)));
            Assert.Contains(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "Budowa rodziny");

            // Morning of day 2: the builder works from 0.1 to 0.6 of a day.
            Engine.Run(placement.Simulation.SecondsPerDay * 0.3f, 0.25f);
            Assert.Contains("Pracuje", Engine.Text("familyBuildStatus"));
            Assert.StartsWith("Rodzina 1 · Konstrukcja", Engine.Text("familyBuildStatus"));
            // From about 0.3 of the day, 0.4 more passes the builder's 0.6 stopping time, so the
            // status turns to resting with no house yet.
            Engine.Run(placement.Simulation.SecondsPerDay * 0.4f, 0.25f);
            Assert.Contains("Odpoczywa", Engine.Text("familyBuildStatus"));
            Assert.Equal(0, placement.Count);

            // Another 0.6 of a day completes the build, and the finished house belongs to family 1
            // with four occupants.
            Engine.Run(placement.Simulation.SecondsPerDay * 0.6f, 0.25f);
            var (id, _, _, home) = Assert.Single(placement.PlacedBuildings());
            Assert.Equal("house", id);
            Assert.Equal(1, placement.FamilyOwnerOf(home));
            Assert.Equal(4, placement.Population.OccupantsOf(home));
            Assert.False(Engine.Shown("familyBuildStatus"));

            // Undo leaves a family's house alone, so the count stays 1.
            Engine.Key("backspace");
            Assert.Equal("Prywatne domy nie podlegają cofnięciu budowy miejskiej.", placement.Message);
            Assert.Equal(1, placement.Count);
        }
    }
}
