/*
 * Plays a city through the engine and saves it from the pause menu into the single slot file under
 * the persistent data folder. It then loads that file back, either from the pause menu or from the
 * main menu, and compares the rebuilt city with the saved CityState. Another test edits the saved
 * JSON to break one rule at a time and checks that each load is refused with its own message while
 * the running city stays as it was. SavedCity has to run first in each test, because every load
 * reads the file it writes.
 */
using System;
using System.IO;
using EpochCityBuilder.Construction;
using EpochCityBuilder.Persistence;
using EpochCityBuilder.SaveSystem;
using EpochCityBuilder.UI;
using EpochCityBuilder.World;
using EpochCityBuilder.Zoning;
using UnityEngine;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // Saving and loading in the city, loading from the main menu.
    public class SaveTests
    {
        /// <summary>
        /// Path of the slot file inside the saves folder, named from CitySaveController.Slot.
        /// </summary>
        static string SaveFile => Path.Combine(EngineHost.PersistentDataPath, "saves", CitySaveController.Slot + ".json");

        /// <summary>A city with a house, a road, a zone and half a day gone, saved from the pause menu.</summary>
        static BuildingPlacement SavedCity()
        {
            // Seed 77 on a 256 map; dragging from x 12 to 18 along row 15 lays the seven roads
            // that Check expects, and the house goes one row above them at (12, 16).
            var placement = Engine.NewCity(77, 256f);
            placement.SelectRoad();
            Engine.Drag(placement, new GridCell(12, 15), new GridCell(18, 15));
            // Ending road mode first lets TryPlace put down building 0, which Check expects to
            // find as "house".
            placement.CancelTool();
            placement.TryPlace(0, new Vector2Int(12, 16), 0);
            placement.TryPaintZone(ZoneKind.Commerce, new Vector2Int(15, 16), 0);
            // Time runs in 0.25-second steps so the house fills before the save, and Check later
            // compares its occupants with the saved count.
            Engine.Run(30f, 0.25f);
            Engine.Key("escape");
            EngineHost.Click("saveButton");
            Assert.Equal("Zapisano miasto.", Engine.Text("saveFeedback"));
            return placement;
        }

        static void Check(CityState state, BuildingPlacement placement)
        {
            Assert.Equal(77, Engine.Find<SeededTerrain>().Seed);
            Assert.Equal(256f, Engine.Find<SeededTerrain>().MapSize);
            // Exactly one building must come back; the last tuple item is its root object, which
            // is used to ask the population for its occupants.
            var (id, cell, _, root) = Assert.Single(placement.PlacedBuildings());
            Assert.Equal("house", id);
            Assert.Equal(new Vector2Int(12, 16), cell);
            Assert.Equal(state.Buildings[0].Occupants, placement.Population.OccupantsOf(root));
            Assert.Equal(7, placement.RoadCount);
            Assert.Equal(ZoneKind.Commerce, Assert.Single(placement.Zones).Kind);
            Assert.Equal(state.TreasuryBalance, placement.Economy.Balance);
            // Time of day only has to match to two decimal places.
            Assert.Equal(state.NormalizedTimeOfDay, placement.Simulation.NormalizedTimeOfDay, 2);
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void SavedCityComesBackWhenTheLoadIsConfirmed()
        {
            var placement = SavedCity();
            // Read straight from the slot file before anything changes, this state is the
            // reference for the reloaded city, and it already holds four occupants.
            CityState state = new SaveFileStore(Path.GetDirectoryName(SaveFile)).Load(CitySaveController.Slot);
            Assert.Equal(4, state.Buildings[0].Occupants);
            EngineHost.Click("resumeButton");
            // Placing building 1 after the save makes the running city differ from the file, so
            // only a real load can bring back the single house.
            placement.TryPlace(1, new Vector2Int(20, 20), 0);

            Engine.Key("escape");
            EngineHost.Click("loadButton");
            // Loading from the pause menu first enters the ConfirmLoad state.
            Assert.Equal(UIFlowController.ScreenState.ConfirmLoad, Engine.Find<UIFlowController>().State);
            EngineHost.Click("loadConfirmButton");
            Engine.Run(3 * Engine.Frame);

            var loaded = Engine.Find<BuildingPlacement>();
            // The loaded placement must be a different instance from the one that existed before
            // the load.
            Assert.NotSame(placement, loaded);
            Check(state, loaded);
            Assert.Null(Engine.Find<CitySaveController>().LoadError);
        }

        [Fact]
        public void MainMenuLoadsTheSavedWorldAndCity()
        {
            SavedCity();
            // This reference is parsed with JsonUtility, the same format the save file is written
            // in.
            CityState state = JsonUtility.FromJson<CityState>(File.ReadAllText(SaveFile));
            EngineHost.Click("menuMainButton");
            EngineHost.Click("menuConfirmButton");
            Engine.Run(2 * Engine.Frame);
            // Once a save exists, the button text loses its no-save suffix, and a load from the
            // menu needs no confirm click.
            Assert.Equal("Wczytaj miasto", Engine.Text("loadButton"));

            EngineHost.Click("loadButton");
            Engine.Run(3 * Engine.Frame);
            Check(state, Engine.Find<BuildingPlacement>());
        }

        [Fact]
        public void SavesThatBreakARuleAreRefusedWithTheirReasonAndTheCityStays()
        {
            var placement = SavedCity();
            string good = File.ReadAllText(SaveFile);
            // Each edit breaks a single rule and pairs it with the reason the load must show. The
            // edits are an unknown building id, a road moved onto the house's row, a road with era
            // 7, a zone moved to row 30 away from the roads, 9 occupants, a house at x 31, an
            // unknown owner family, and a family project whose observed time is far past the city
            // clock.
            var broken = new (Action<CityState> edit, string reason)[]
            {
                (s => s.Buildings[0].BuildingId = "zamek", "Zapis zawiera nieznany budynek: zamek."),
                (s => s.Roads[0].CellY = 16, "Zapis zawiera nakładające się obiekty."),
                (s => s.Roads[1].Era = 7, "Zapis zawiera drogę z nieznanej epoki."),
                (s => s.Zones[0].CellY = 30, "Zapis zawiera nieprawidłową lub nakładającą się strefę bez drogi."),
                (s => s.Buildings[0].Occupants = 9, "Zapis zawiera nieprawidłową liczbę mieszkańców."),
                (s => s.Buildings[0].CellX = 31, "Zapis zawiera budynek poza mapą."),
                (s => s.Buildings[0].OwnerFamilyId = 4, "Nieznany właściciel domu."),
                (s => s.FamilyProjects.Add(new FamilyProjectState { Id = 1, CellX = 20, CellY = 20, Members = 4, InitialSavings = 300, Savings = 150, LandCost = 50, BuildCost = 100, ObservedTime = 9999 }),
                    "Budowa rodziny wyprzedza zegar miasta."),
            };
            // Each case starts from the good JSON, so only one rule is broken at a time; the file
            // is rewritten, loaded through the confirm step, and the feedback must be the common
            // prefix followed by that case's reason.
            foreach (var (edit, reason) in broken)
            {
                CityState state = JsonUtility.FromJson<CityState>(good);
                edit(state);
                File.WriteAllText(SaveFile, JsonUtility.ToJson(state));
                EngineHost.Click("loadButton");
                EngineHost.Click("loadConfirmButton");
                Engine.Run(2 * Engine.Frame);
                Assert.Equal("Nie udało się wczytać zapisu: " + reason, Engine.Text("saveFeedback"));
            }
            // Text that is not JSON is refused with the same prefix, but its exact reason is not
            // checked.
            File.WriteAllText(SaveFile, "{ nie json");
            EngineHost.Click("loadButton");
            EngineHost.Click("loadConfirmButton");
            Assert.StartsWith("Nie udało się wczytać zapisu: ", Engine.Text("saveFeedback"));

            // After every refused load, the same placement remains with its one house and seven
            // roads.
            Assert.Same(placement, Engine.Find<BuildingPlacement>());
            Assert.Equal(1, placement.Count);
            Assert.Equal(7, placement.RoadCount);
        }

        [Fact]
        public void MainMenuReportsAnUnreadableSave()
        {
            // The save file is written between the two boots, so the menu that opens second starts
            // with a save present.
            Engine.Boot("MainMenu");
            Directory.CreateDirectory(Path.GetDirectoryName(SaveFile));
            // A JSON array stands where a CityState object is expected; the failure must appear in
            // menuFeedback, and the menu must stay up.
            File.WriteAllText(SaveFile, "[1, 2]");
            EngineHost.Boot("MainMenu");
            EngineHost.Step(Engine.Frame);
            EngineHost.Click("loadButton");
            Engine.Run(2 * Engine.Frame);

            Assert.StartsWith("Nie udało się wczytać zapisu: ", Engine.Text("menuFeedback"));
            Assert.NotNull(Engine.Find<MainMenuController>());
        }
    }
}
