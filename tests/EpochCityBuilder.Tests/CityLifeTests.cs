/*
 * Runs the full city scene through the Engine helpers and reads HUD labels by name to check the
 * daily settlement, population waves, the calendar, game speed and pause, day and night lighting,
 * lamplighters and walking citizens. RunTo turns a target time of day into seconds of play, so
 * each check lands at a chosen point of the clock.
 */
using System.Linq;
using EpochCityBuilder.Citizens;
using EpochCityBuilder.Construction;
using EpochCityBuilder.World;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // Day settlement, population, calendar, game speed, day and night,
    // lamplighters, citizens.
    public class CityLifeTests
    {
        /// <summary>Runs the game until the clock reads <paramref name="time"/> days on from this day's start (the next day if already past).</summary>
        static void RunTo(BuildingPlacement placement, double time)
        {
            double now = placement.Simulation.NormalizedTimeOfDay;
            // The gap in days is time − now, plus one whole day when the target is not ahead: from
            // 0.8 to 0.35 it runs (0.35 − 0.8 + 1) × SecondsPerDay, that is 0.55 of a day, in
            // steps of 0.25 s.
            Engine.Run((float)((time - now + (time <= now ? 1 : 0)) * placement.Simulation.SecondsPerDay), 0.25f);
        }

        [Fact]
        public void DaySettlementTaxesResidentsChargesUpkeepAndReportsWhatIsUnpaid()
        {
            // The road spans columns 24 to 40 inclusive, the 17 road cells counted below.
            var placement = Engine.CityWithRoad(24, 40);
            placement.TryPlace(0, new Vector2Int(26, 31), 0);
            placement.TryPlace(0, new Vector2Int(30, 31), 0);
            placement.TryPlace(2, new Vector2Int(34, 31), 0);
            long before = placement.Economy.Balance;

            // Running to 1.01 from the start of day 1 crosses one day boundary, so one settlement
            // has been made.
            RunTo(placement, 1.01);

            Assert.Equal(8, placement.Population.TotalPopulation);
            // 16 in tax less 12 of upkeep is the net 4 checked on the balance.
            Assert.Equal(16, placement.Simulation.LastReport.TaxCollected);
            Assert.Equal(12, placement.Simulation.LastReport.UpkeepPaid);
            Assert.Equal(before + 4, placement.Economy.Balance);
            Assert.Contains(placement.BuildingCounts(), g => g.Id == "road" && g.Count == 17);
            Assert.Equal("Dzień 1:  +16 podatki  −12 utrzymanie", Engine.Text("settlementLabel"));

            // Two undos remove the two most recent builds, building 2 and one house; building 2 is
            // then placed again, leaving a single house of four residents.
            Engine.Key("backspace");
            Engine.Key("backspace");
            placement.TryPlace(2, new Vector2Int(34, 31), 0);
            // Emptying the treasury makes the next settlement start from 0: tax of 8 brings it to
            // 8, the other upkeep of 2 leaves 6, and the workshop's 8 goes unpaid, as the label
            // shows.
            placement.Economy.Treasury.TrySpend(placement.Economy.Balance, "test");
            RunTo(placement, 1.01);
            Assert.Equal(new[] { "upkeep.workshop" }, placement.Simulation.LastReport.UnpaidReasons);
            Assert.Equal(6, placement.Economy.Balance);
            Assert.Equal("Dzień 2:  +8 podatki  −2 utrzymanie  (nieopłacone: 8)", Engine.Text("settlementLabel"));
        }

        [Fact]
        public void HousesAddCapacityAndSettleWavesFillThem()
        {
            var placement = Engine.NewCity();
            placement.TryPlace(0, new Vector2Int(30, 30), 0);
            Engine.Run(Engine.Frame);
            Assert.Equal("/ 4", Engine.Text("capacityLabel"));
            Assert.Equal("0", Engine.Text("populationLabel"));

            // Residents arrive in waves, not at once: two by 6.1 s and the house's full 4 after 9
            // s more.
            Engine.Run(6.1f);
            Assert.Equal("2", Engine.Text("populationLabel"));
            Engine.Run(9f);
            Assert.Equal("4", Engine.Text("populationLabel"));
            Assert.Equal(4, placement.Population.OccupantsOf(placement.PlacedBuildings()[0].root));
        }

        [Fact]
        public void CalendarShowsDayYearAndEraAndF9MovesToTheNextEra()
        {
            var placement = Engine.NewCity();
            Assert.Equal("1", Engine.Text("dayLabel"));
            Assert.Equal("1200", Engine.Text("yearLabel"));
            Assert.Equal("Średniowiecze", Engine.Text("eraLabel"));

            // One day moves the year on by five, from 1200 to 1205; F9 then jumps to era 1, which
            // starts at 1500.
            RunTo(placement, 1.01);
            Assert.Equal("2", Engine.Text("dayLabel"));
            Assert.Equal("1205", Engine.Text("yearLabel"));

            Engine.Key("f9");
            Assert.Equal("1500", Engine.Text("yearLabel"));
            Assert.Equal("Renesans", Engine.Text("eraLabel"));
            Assert.Equal(1, placement.CurrentEra);
        }

        [Fact]
        public void SpeedButtonsScaleTimeButNotWhilePaused()
        {
            var placement = Engine.NewCity();
            EngineHost.Click("speed4Button");
            Assert.Equal(4f, Time.timeScale);
            // At 4× the 15.1 s of frames carry the clock into day 2.
            Engine.Run(15.1f);
            Assert.Equal(2, placement.Simulation.CurrentDay);

            EngineHost.Click("speed2Button");
            Assert.Equal(2f, Time.timeScale);
            // Pausing drops the scale to 0, and a speed button pressed while paused leaves it at 0
            // and the clock still; resume brings back the 2× chosen before the pause, not the 1×
            // pressed during it.
            Engine.Key("escape");
            Assert.Equal(0f, Time.timeScale);
            EngineHost.Click("speed1Button");
            Assert.Equal(0f, Time.timeScale);
            double paused = placement.Simulation.NormalizedTimeOfDay;
            Engine.Run(5f);
            Assert.Equal(paused, placement.Simulation.NormalizedTimeOfDay);
            EngineHost.Click("resumeButton");
            Assert.Equal(2f, Time.timeScale);
        }

        [Fact]
        public void SunMoonAmbientAndFogFollowTheClock()
        {
            var placement = Engine.NewCity();
            var cycle = Engine.Find<DayNightCycle>();
            Light sun = Engine.Find<Light>();

            // At 0.35 of the day the light is full daylight with no night glow; at 0.85 the same
            // light still points down but dimmer and redder, while ambient and fog darken.
            RunTo(placement, 0.35);
            Assert.Equal(0f, cycle.NightGlow, 3);
            Assert.Equal(2f, sun.intensity, 3);
            Assert.True(sun.transform.forward.y < -0.5f);
            Color noonFog = RenderSettings.fogColor;
            float noonAmbient = RenderSettings.ambientLight.b;

            RunTo(placement, 0.85);
            Assert.Equal(1f, cycle.NightGlow, 3);
            Assert.Equal(0.55f, sun.intensity, 3);
            Assert.Equal(0.6f, sun.color.r, 3);
            Assert.True(sun.transform.forward.y < -0.5f);
            Assert.True(RenderSettings.ambientLight.b < noonAmbient);
            // The blended colour is the ambient only in flat mode.
            Assert.Equal(AmbientMode.Flat, RenderSettings.ambientMode);
            Assert.True(RenderSettings.fogColor.g < noonFog.g);
            Assert.True(RenderSettings.fog);
            // The sky is configured before Awake, so the cycle animates its copy of it.
            Assert.Equal("Niebo", RenderSettings.skybox?.name);
            Assert.True(RenderSettings.skybox.HasProperty("_Daylight"));
        }

        [Fact]
        public void LamplightersLightLampsAtNightAndTheyFadeAtDawn()
        {
            var placement = Engine.CityWithRoad(30, 31);
            Assert.True(placement.ManualLampLighting);
            Assert.Equal(3, placement.LampCount);
            // Lamps in slots 0, 1 and 3: a lamplighter stands in its lamp's own road cell.
            Assert.All(placement.LampSpots, spot =>
            {
                Vector3 stand = placement.LampStandPoint(spot);
                // The stand point maps back to the lamp's own cell by flooring x and z over the
                // cell size of 8.
                Assert.Equal(spot.Cell, new GridCell(Mathf.FloorToInt(stand.x / 8f), Mathf.FloorToInt(stand.z / 8f)));
            });
            Assert.All(placement.LampSpots, spot => Assert.Equal(0f, placement.LampLit(spot)));
            var lamplighters = Engine.Find<Lamplighters>();

            // At 0.75 one lighter is out, by 0.95 every lamp is fully lit, and by the next
            // morning's 0.25 all lamps are out and no lighter is active.
            RunTo(placement, 0.75);
            Assert.Equal(1, lamplighters.ActiveLighters);
            RunTo(placement, 0.95);
            Assert.All(placement.LampSpots, spot => Assert.Equal(1f, placement.LampLit(spot)));

            RunTo(placement, 0.25);
            Assert.All(placement.LampSpots, spot => Assert.Equal(0f, placement.LampLit(spot)));
            Assert.Equal(0, lamplighters.ActiveLighters);
        }

        [Fact]
        public void CitizensWalkConnectedRoadsUpToResidentsAndTheVisibleLimit()
        {
            var placement = Engine.CityWithRoad(28, 34);
            placement.TryPlace(0, new Vector2Int(30, 31), 0);
            // The 12.1 s let the house fill, and one walker is active for each of its four
            // residents.
            Engine.Run(12.1f);
            var citizens = placement.Citizens;
            Assert.Equal(4, citizens.ActiveCount);

            Engine.Run(2f);
            for (int i = 0; i < citizens.PoolCount; i++)
                if (citizens.IsActive(i))
                {
                    Vector3 at = citizens.PositionOf(i);
                    // Each active walker must stand on a road cell, found by flooring its position
                    // over the cell size of 8, and at the road surface height of (30,30) to two
                    // decimals.
                    Assert.True(placement.Occupancy.IsRoad(new GridCell(Mathf.FloorToInt(at.x / 8f), Mathf.FloorToInt(at.z / 8f))));
                    Assert.Equal(placement.RoadSurfacePoint(new GridCell(30, 30)).y, at.y, 2);
                }

            // A limit below the four residents trims the active walkers by the next frame; undoing
            // the house then leaves no residents and so no walkers.
            placement.VisibleCitizenLimit = 2;
            Engine.Run(Engine.Frame);
            Assert.Equal(2, citizens.ActiveCount);
            Engine.Key("backspace");
            Engine.Run(Engine.Frame);
            Assert.Equal(0, citizens.ActiveCount);
        }
    }
}
