/*
 * Drives the title screen's three panels (home, new game, settings) by adding or removing the
 * "hidden" class on each. A new game builds a world plan from the seed text and the chosen map
 * size. Loading reads the city from the save slot and passes both the world plan and the saved
 * state on before switching scenes. The settings panel reads and writes preferences through the
 * preferences store. Every handler is wired once in Start, and Start ends by marking Medium as the
 * selected size.
 */
using System;
using System.Globalization;
using System.IO;
using EpochCityBuilder.GameFlow;
using EpochCityBuilder.Persistence;
using EpochCityBuilder.SaveSystem;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace EpochCityBuilder.UI
{
    [RequireComponent(typeof(UIDocument))]
    public sealed class MainMenuController : MonoBehaviour
    {
        /// <summary>
        /// Both new and loaded games switch to this scene.
        /// </summary>
        private const string GameSceneName = "TerrainPrototype";

        /// <summary>
        /// A single generator is shared by the dice button and by StartGame's fallback seed.
        /// </summary>
        private readonly System.Random random = new System.Random();
        private VisualElement homePanel, newGamePanel, settingsPanel;
        private Label feedback;
        private Slider move, rotation, zoom, uiScale;
        private Toggle invert;
        private SaveFileStore store;
        private TextField seedField;
        private Button sizeSmall, sizeMedium, sizeLarge;
        private MapSizeOption selectedSize = MapSizeOption.Medium;

        private void Start()
        {
            // A paused game may leave the time scale at zero.
            Time.timeScale = 1f;
            // The handlers below are attached without null checks, so the UXML must contain every
            // element named here.
            var root = GetComponent<UIDocument>().rootVisualElement;
            homePanel = root.Q("homePanel");
            newGamePanel = root.Q("newGamePanel");
            seedField = root.Q<TextField>("seedField");
            sizeSmall = root.Q<Button>("sizeSmall");
            sizeMedium = root.Q<Button>("sizeMedium");
            sizeLarge = root.Q<Button>("sizeLarge");
            settingsPanel = root.Q("settingsPanel");
            feedback = root.Q<Label>("menuFeedback");
            move = root.Q<Slider>("moveSlider");
            rotation = root.Q<Slider>("rotationSlider");
            zoom = root.Q<Slider>("zoomSlider");
            uiScale = root.Q<Slider>("scaleSlider");
            invert = root.Q<Toggle>("invertToggle");
            root.Q<Button>("newGameButton").clicked += ShowNewGame;
            store = new SaveFileStore(Path.Combine(Application.persistentDataPath, "saves"));
            var loadButton = root.Q<Button>("loadButton");
            // Whether a save exists is checked only once, at Start. Without a save, the load
            // button is disabled and its label changed.
            bool hasSave = store.Exists(CitySaveController.Slot);
            loadButton.SetEnabled(hasSave);
            if (!hasSave) loadButton.text = "Wczytaj miasto (brak zapisu)";
            loadButton.clicked += LoadCity;
            root.Q<Button>("settingsButton").clicked += ShowSettings;
            root.Q<Button>("settingsSaveButton").clicked += SaveSettings;
            root.Q<Button>("settingsDefaultsButton").clicked += () => FillSettings(new GamePreferences());
            root.Q<Button>("settingsBackButton").clicked += ShowHome;
            root.Q<Button>("exitButton").clicked += Exit;
            root.Q<Button>("randomSeedButton").clicked += RollSeed;
            sizeSmall.clicked += () => SelectSize(MapSizeOption.Small);
            sizeMedium.clicked += () => SelectSize(MapSizeOption.Medium);
            sizeLarge.clicked += () => SelectSize(MapSizeOption.Large);
            root.Q<Button>("startButton").clicked += StartGame;
            root.Q<Button>("backButton").clicked += ShowHome;
            SelectSize(MapSizeOption.Medium);
        }

        private void Update()
        {
            if (!Application.isFocused) return;
            var keyboard = Keyboard.current;
            // Escape acts only while the home panel is hidden, that is, from the new-game or
            // settings panel. Either way it returns to home.
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame && homePanel.ClassListContains("hidden")) ShowHome();
        }

        private void ShowNewGame()
        {
            homePanel.AddToClassList("hidden");
            newGamePanel.RemoveFromClassList("hidden");
            // Focus is deferred to the panel's scheduler instead of being called while the panel
            // is still being un-hidden.
            newGamePanel.schedule.Execute(() => seedField.Focus());
        }

        private void ShowHome()
        {
            newGamePanel.AddToClassList("hidden");
            settingsPanel.AddToClassList("hidden");
            homePanel.RemoveFromClassList("hidden");
        }

        private void ShowSettings()
        {
            // Stored values are reloaded on every visit, so slider changes left unsaved by Back
            // are dropped.
            FillSettings(PreferencesStore.Load());
            homePanel.AddToClassList("hidden");
            settingsPanel.RemoveFromClassList("hidden");
        }

        private void FillSettings(GamePreferences data)
        {
            move.value = data.MoveSensitivity;
            rotation.value = data.RotationSensitivity;
            zoom.value = data.ZoomSensitivity;
            uiScale.value = data.UIScale;
            invert.value = data.InvertVertical;
        }

        private void SaveSettings()
        {
            // Save validates the values, so slider readings outside the allowed ranges are clamped
            // before being stored.
            PreferencesStore.Save(new GamePreferences
            {
                MoveSensitivity = move.value,
                RotationSensitivity = rotation.value,
                ZoomSensitivity = zoom.value,
                UIScale = uiScale.value,
                InvertVertical = invert.value
            });
            ShowHome();
        }

        private void LoadCity()
        {
            CityState state;
            // Only IO, format and argument failures are reported in the feedback label. Any other
            // exception propagates out of the click handler.
            try { state = store.Load(CitySaveController.Slot); }
            catch (Exception exception) when (exception is IOException || exception is FormatException || exception is ArgumentException)
            {
                feedback.text = "Nie udało się wczytać zapisu: " + exception.Message;
                feedback.RemoveFromClassList("hidden");
                return;
            }
            // The terrain comes from the saved seed and map size, ignoring the menu's size
            // selection. Both hand-offs are set before the scene change.
            PendingWorld.Set(new WorldPlan(state.TerrainSeed, state.MapSize));
            PendingCityLoad.Set(state);
            SceneManager.LoadScene(GameSceneName);
        }

        private void RollSeed()
        {
            // The upper bound is exclusive, so seeds fall between 1 and 999999. The number is
            // formatted invariantly so it does not depend on the locale.
            seedField.value = random.Next(1, 1000000).ToString(CultureInfo.InvariantCulture);
        }

        private void SelectSize(MapSizeOption option)
        {
            // Exactly one of the three size buttons carries the "active" class after each call.
            selectedSize = option;
            sizeSmall.EnableInClassList("active", option == MapSizeOption.Small);
            sizeMedium.EnableInClassList("active", option == MapSizeOption.Medium);
            sizeLarge.EnableInClassList("active", option == MapSizeOption.Large);
        }

        private void StartGame()
        {
            // An empty seed text is replaced by a random seed in 1 to 999999, and the random value
            // is drawn even when the text is given.
            PendingWorld.Set(new WorldPlan(NewGamePlanner.ParseSeed(seedField.value, random.Next(1, 1000000)), NewGamePlanner.MapSizeFor(selectedSize)));
            SceneManager.LoadScene(GameSceneName);
        }

        private static void Exit()
        {
            Application.Quit();
        }
    }
}
