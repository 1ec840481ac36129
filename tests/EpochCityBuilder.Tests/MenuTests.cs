/*
 * Drives the main menu the way a player would, through the engine host. Each test boots a scene,
 * clicks or sets named UI elements, and steps frames so scene loads can finish. It then reads back
 * labels, components found in the scene, and the stored preferences. Tests that need a running
 * city start it with Engine.NewCity rather than through the menu. The order of clicks matters:
 * start only appears after new game is pressed, and quitting or returning to the menu from the
 * pause menu first passes through a confirmation state.
 */
using EpochCityBuilder.Bootstrap;
using EpochCityBuilder.GameFlow;
using EpochCityBuilder.UI;
using EpochCityBuilder.World;
using UnityEngine;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // Start, new game, menu settings, exit and quit, back to the menu.
    public class MenuTests
    {
        /// <summary>
        /// Boots the menu scene and steps one frame, so the menu's controls exist before any test
        /// clicks one.
        /// </summary>
        static void Menu()
        {
            Engine.Boot(SceneBootstrap.MainMenuScene);
            EngineHost.Step(Engine.Frame);
        }

        [Fact]
        public void MenuOpensWithLoadDisabledWhenThereIsNoSave()
        {
            Menu();

            Assert.Equal("Wczytaj miasto (brak zapisu)", Engine.Text("loadButton"));
            // A click on a disabled control throws instead of being ignored, so the test can prove
            // that load refuses when there is no save; the message must mention that it is
            // disabled.
            var refused = Assert.Throws<System.InvalidOperationException>(() => EngineHost.Click("loadButton"));
            Assert.Contains("disabled", refused.Message);
            Assert.True(Engine.Shown("newGameButton"));
            // At first only new game is offered; the start button stays hidden until new game has
            // been pressed.
            Assert.False(Engine.Shown("startButton"));
        }

        [Fact]
        public void NewGameBuildsTheSeededWorldOfTheChosenSize()
        {
            Menu();
            EngineHost.Click("newGameButton");
            EngineHost.Click("randomSeedButton");
            // The random seed is read back from the field, so the same number can be traced into
            // both the terrain and the world plan.
            int seed = int.Parse(Engine.Text("seedField"));
            EngineHost.Click("sizeSmall");
            EngineHost.Click("startButton");
            // Three frames give the scene switch and the world building time to finish before
            // anything is looked up.
            Engine.Run(3 * Engine.Frame);

            var terrain = Engine.Find<SeededTerrain>();
            Assert.InRange(seed, 1, 999999);
            Assert.Equal(seed, terrain.Seed);
            // The small size yields a 256 map, while the typed-seed test picks no size and gets
            // 512.
            Assert.Equal(256f, terrain.MapSize);
            WorldGen.WorldPlan plan = Engine.Find<WorldFeatures>().Plan;
            Assert.Equal(seed, plan.Seed);
            Assert.NotEmpty(plan.Trees);
            // Every plan must hold some water: a lake or a river, or failing both, a sea.
            Assert.True(plan.Lakes.Length + plan.Rivers.Length > 0 || plan.Sea.Exists);
            int trees = 0;
            // Counts objects named Tree whose parent is named Trees, so each planned tree must
            // appear in the scene exactly once.
            foreach (Transform shown in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
                if (shown.name == "Tree" && shown.parent.name == "Trees") trees++;
            Assert.Equal(plan.Trees.Length, trees);
        }

        [Fact]
        public void TypedSeedTextIsHashedAndSetsTheTerrain()
        {
            Menu();
            EngineHost.Click("newGameButton");
            // Seed text that is not a number is turned into a seed by NewGamePlanner.StableHash,
            // and the terrain must carry that same hash.
            EngineHost.SetValue("seedField", "Kraków");
            EngineHost.Click("startButton");
            Engine.Run(3 * Engine.Frame);

            Assert.Equal(NewGamePlanner.StableHash("Kraków"), Engine.Find<SeededTerrain>().Seed);
            Assert.Equal(512f, Engine.Find<SeededTerrain>().MapSize);
        }

        [Fact]
        public void SettingsAreSavedResetAndKeptForTheNextRun()
        {
            Menu();
            EngineHost.Click("settingsButton");
            EngineHost.SetValue("moveSlider", "2.5");
            // A scale of 9 comes back as 1.5 once saved, so out-of-range slider input is limited
            // rather than refused.
            EngineHost.SetValue("scaleSlider", "9");
            EngineHost.SetValue("invertToggle", "true");
            EngineHost.Click("settingsSaveButton");
            Assert.True(Engine.Shown("newGameButton"));

            GamePreferences saved = PreferencesStore.Load();
            Assert.Equal(2.5f, saved.MoveSensitivity);
            Assert.Equal(1.5f, saved.UIScale);
            Assert.True(saved.InvertVertical);

            string folder = EngineHost.PersistentDataPath;
            // Rebooting the menu keeps the same persistent data folder, so the new menu reads the
            // preferences written by the first one.
            EngineHost.Boot(SceneBootstrap.MainMenuScene);
            EngineHost.Step(Engine.Frame);
            Assert.Equal(folder, EngineHost.PersistentDataPath);
            EngineHost.Click("settingsButton");
            Assert.Equal("2.5", Engine.Text("moveSlider"));
            // Defaults only reset the shown values; leaving with back does not save them, so the
            // stored sensitivity is still 2.5.
            EngineHost.Click("settingsDefaultsButton");
            Assert.Equal("1", Engine.Text("moveSlider"));
            Assert.Equal("false", Engine.Text("invertToggle"));
            EngineHost.Click("settingsBackButton");
            Assert.Equal(2.5f, PreferencesStore.Load().MoveSensitivity);
        }

        [Fact]
        public void ExitFromTheMenuAndConfirmedQuitFromThePauseMenuEndTheGame()
        {
            Menu();
            EngineHost.Click("exitButton");
            // Exit on the main menu quits at once, with no confirmation step.
            Assert.True(EngineHost.QuitRequested);

            Engine.NewCity();
            Engine.Key("escape");
            EngineHost.Click("quitButton");
            // In the pause menu, quit only asks first; cancel returns to the pause menu with
            // resume shown, and only the confirm button ends the game.
            Assert.False(EngineHost.QuitRequested);
            EngineHost.Click("quitCancelButton");
            Assert.True(Engine.Shown("resumeButton"));
            EngineHost.Click("quitButton");
            EngineHost.Click("quitConfirmButton");
            Assert.True(EngineHost.QuitRequested);
            // Quitting from a paused city must leave the time scale back at 1.
            Assert.Equal(1f, Time.timeScale);
        }

        [Fact]
        public void BackToTheMainMenuIsConfirmedFirst()
        {
            Engine.NewCity();
            Engine.Key("escape");
            EngineHost.Click("menuMainButton");
            // Choosing the main menu while paused first enters ConfirmMenu rather than leaving the
            // city.
            Assert.Equal(UIFlowController.ScreenState.ConfirmMenu, Engine.Find<UIFlowController>().State);
            EngineHost.Click("menuConfirmButton");
            Engine.Run(2 * Engine.Frame);

            Assert.NotNull(Engine.Find<MainMenuController>());
            // After confirming, the menu controller exists again and the city's terrain is gone.
            Assert.Null(Engine.Find<SeededTerrain>());
            Assert.Equal(1f, Time.timeScale);
            Assert.True(Engine.Shown("newGameButton"));
        }
    }
}
