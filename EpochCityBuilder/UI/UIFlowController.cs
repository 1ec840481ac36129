/*
 * Runs the in-game menu overlay as a state machine over ScreenState. Show records the state,
 * enables camera and placement input only during play, reveals the one page matching the state,
 * sets the title and defers focus to that page's default control. Pausing takes ownership of
 * Time.timeScale. OpenPause saves the previous scale once and sets it to zero, and Resume and
 * OnDisable restore it. The settings sliders act as a draft that is compared with the applied
 * preferences. ApplyDraft validates and stores the draft, then pushes it to the camera and the
 * panel scale. The camera and placement references must be set, in the inspector or through
 * Configure, by the time Start runs.
 */
using EpochCityBuilder.CameraControl;
using EpochCityBuilder.Construction;
using EpochCityBuilder.SaveSystem;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace EpochCityBuilder.UI
{
    /// <summary>
    /// A negative order makes this component's Start and Update run before those of scripts at the
    /// default order.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    [RequireComponent(typeof(UIDocument))]
    public sealed class UIFlowController : MonoBehaviour
    {
        [SerializeField] private CityCamera cameraController;
        [SerializeField] private BuildingPlacement placement;
        [SerializeField] private CitySaveController saves;

        private UIDocument document;
        private Label saveFeedback;
        private VisualElement overlay, root, construction;
        private VisualElement[] pages;
        private Label title;
        private Slider move, rotation, zoom, uiScale;
        private Toggle invert;
        private PanelSettings panelSettings;
        private GamePreferences applied;
        /// <summary>
        /// This holds a meaningful value only while ownsPause is true.
        /// </summary>
        private float previousTimeScale;
        private float originalPanelScale;
        /// <summary>
        /// This guard keeps a second OpenPause from overwriting the saved scale with the zero it
        /// just set.
        /// </summary>
        private bool ownsPause;

        /// <summary>
        /// The member order is load-bearing. Show hides every page except pages[(int)state - 1], so
        /// Pause through ConfirmLoad must follow the order of the pages array. Game maps to index
        /// -1, which hides all pages.
        /// </summary>
        public enum ScreenState { Game, Pause, Settings, Controls, ConfirmDiscard, ConfirmQuit, ConfirmMenu, ConfirmLoad }
        public ScreenState State { get; private set; }
        /// <summary>
        /// A copy is returned so that callers cannot change the applied preferences behind
        /// ApplyDraft's back.
        /// </summary>
        public GamePreferences Applied { get { return applied.Copy(); } }

        public void Configure(CityCamera cameraRig, BuildingPlacement buildingPlacement)
        {
            cameraController = cameraRig;
            placement = buildingPlacement;
        }

        public void ConfigureSaves(CitySaveController saveController)
        {
            saves = saveController;
        }

        private void Start()
        {
            document = GetComponent<UIDocument>();
            root = document.rootVisualElement;
            panelSettings = document.panelSettings;
            // The base scale is captured before Apply runs so that UIScale multiplies the original
            // value instead of compounding. OnDisable restores it.
            originalPanelScale = panelSettings.scale;
            overlay = root.Q("menuOverlay");
            construction = root.Q("constructionPanel");
            title = root.Q<Label>("menuTitle");
            pages = new[] { root.Q("pausePage"), root.Q("settingsPage"), root.Q("controlsPage"), root.Q("discardPage"), root.Q("quitPage"), root.Q("menuPage"), root.Q("loadPage") };
            saveFeedback = root.Q<Label>("saveFeedback");
            move = root.Q<Slider>("moveSlider");
            rotation = root.Q<Slider>("rotationSlider");
            zoom = root.Q<Slider>("zoomSlider");
            uiScale = root.Q<Slider>("scaleSlider");
            invert = root.Q<Toggle>("invertToggle");
            root.Q<Button>("resumeButton").clicked += Resume;
            root.Q<Button>("settingsButton").clicked += OpenSettings;
            root.Q<Button>("controlsButton").clicked += () => Show(ScreenState.Controls);
            root.Q<Button>("quitButton").clicked += () => Show(ScreenState.ConfirmQuit);
            root.Q<Button>("controlsBackButton").clicked += () => Show(ScreenState.Pause);
            root.Q<Button>("applyButton").clicked += ApplyDraft;
            root.Q<Button>("settingsBackButton").clicked += SettingsBack;
            root.Q<Button>("defaultsButton").clicked += () => FillSettings(new GamePreferences());
            // Applying from the discard prompt saves the draft and then goes to the pause page,
            // not back to settings.
            root.Q<Button>("discardApplyButton").clicked += () => { ApplyDraft(); Show(ScreenState.Pause); };
            root.Q<Button>("discardButton").clicked += () => Show(ScreenState.Pause);
            root.Q<Button>("keepEditingButton").clicked += () => Show(ScreenState.Settings);
            root.Q<Button>("quitCancelButton").clicked += () => Show(ScreenState.Pause);
            root.Q<Button>("quitConfirmButton").clicked += Quit;
            root.Q<Button>("menuMainButton").clicked += () => Show(ScreenState.ConfirmMenu);
            root.Q<Button>("menuCancelButton").clicked += () => Show(ScreenState.Pause);
            root.Q<Button>("menuConfirmButton").clicked += GoToMainMenu;
            root.Q<Button>("saveButton").clicked += SaveCity;
            root.Q<Button>("loadButton").clicked += RequestLoad;
            root.Q<Button>("loadCancelButton").clicked += () => Show(ScreenState.Pause);
            root.Q<Button>("loadConfirmButton").clicked += LoadCity;
            // Stored preferences reach the camera and panel scale before the first Show.
            applied = PreferencesStore.Load();
            Apply(applied);
            Show(ScreenState.Game);
        }

        private void Update()
        {
            // An Escape press is ignored while the window lacks focus.
            if (!Application.isFocused) return;
            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) HandleEscape();
        }

        public void HandleEscape()
        {
            // During play, each Escape press undoes a single thing, in this order: the active
            // tool, then an open inspection, and only then opens the pause menu.
            if (State == ScreenState.Game)
            {
                if (placement.HasActiveTool) placement.CancelTool();
                else if (placement.HasInspection) placement.CloseInspection();
                else OpenPause();
            }
            else if (State == ScreenState.Pause) Resume();
            else if (State == ScreenState.Settings) SettingsBack();
            else if (State == ScreenState.ConfirmDiscard) Show(ScreenState.Settings);
            else Show(ScreenState.Pause);
        }

        public void OpenPause()
        {
            // Worked example: with a time scale of 0.5, OpenPause stores 0.5 and sets the scale to
            // 0. A later call leaves the stored 0.5 alone, and Resume restores it.
            if (!ownsPause)
            {
                previousTimeScale = Time.timeScale;
                ownsPause = true;
            }
            placement.CancelTool(); // Pausing/menu navigation closes a pointer-free preview cleanly.
            placement.CloseInspection();
            Time.timeScale = 0f;
            ShowFeedback(null);
            Show(ScreenState.Pause);
        }

        private void ShowFeedback(string message)
        {
            // A missing label, or a call before Start has run, does nothing.
            if (saveFeedback == null) return;
            saveFeedback.text = message ?? "";
            saveFeedback.EnableInClassList("hidden", string.IsNullOrEmpty(message));
        }

        private void SaveCity()
        {
            if (saves == null) { ShowFeedback("Zapis niedostępny w tej scenie."); return; }
            // Any exception from saving is logged and shown in the label, and the menu stays on
            // the pause page.
            try { saves.Save(); ShowFeedback("Zapisano miasto."); }
            catch (System.Exception exception)
            {
                Debug.LogError("Save failed: " + exception);
                ShowFeedback("Nie udało się zapisać: " + exception.Message);
            }
        }

        private void RequestLoad()
        {
            if (saves == null) { ShowFeedback("Zapis niedostępny w tej scenie."); return; }
            if (!saves.HasSave) { ShowFeedback("Nie ma jeszcze żadnego zapisu."); return; }
            // The confirmation page appears only after the scene's save controller reports that a
            // save exists.
            Show(ScreenState.ConfirmLoad);
        }

        private void LoadCity()
        {
            // If reloading fails, the menu returns to the pause page with the error message
            // instead of staying on the confirmation.
            try { saves.LoadAndReload(); }
            catch (System.Exception exception)
            {
                Debug.LogError("Load failed: " + exception);
                Show(ScreenState.Pause);
                ShowFeedback("Nie udało się wczytać zapisu: " + exception.Message);
            }
        }

        public void Resume()
        {
            // Resume without owning the pause leaves the time scale untouched.
            if (ownsPause)
            {
                Time.timeScale = previousTimeScale;
                ownsPause = false;
            }
            Show(ScreenState.Game);
        }

        public void OpenSettings()
        {
            // Opening settings from play pauses first. The sliders show the applied values, not
            // whatever is in the store.
            if (!ownsPause) OpenPause();
            FillSettings(applied);
            Show(ScreenState.Settings);
        }

        private void Show(ScreenState state)
        {
            State = state;
            bool game = state == ScreenState.Game;
            cameraController.InputEnabled = game;
            placement.InputEnabled = game; // Cancel an uncommitted pointer preview at the UI boundary.
            overlay.EnableInClassList("hidden", game);
            root.EnableInClassList("menu-open", !game);
            // Every page switch starts with the scroll view at the top.
            root.Q<ScrollView>("menuScroll").scrollOffset = Vector2.zero;
            construction.SetEnabled(game);
            // For example, Settings has value 2, so only pages[1], the settings page, stays
            // visible.
            for (int i = 0; i < pages.Length; i++) pages[i].EnableInClassList("hidden", i != (int)state - 1);
            title.text = state == ScreenState.Settings ? "Po Twojemu" : state == ScreenState.Controls ? "Sterowanie" :
                state == ScreenState.ConfirmDiscard ? "Zapisać zmiany?" : state == ScreenState.ConfirmQuit ? "Opuszczasz miasto?" :
                state == ScreenState.ConfirmMenu ? "Wrócić do menu?" : state == ScreenState.ConfirmLoad ? "Wczytać zapis?" :
                "Chwila oddechu";
            if (!game)
            {
                string target = state == ScreenState.Settings ? "moveSlider" : state == ScreenState.Controls ? "controlsBackButton" :
                    state == ScreenState.ConfirmDiscard ? "keepEditingButton" : state == ScreenState.ConfirmQuit ? "quitCancelButton" :
                    state == ScreenState.ConfirmLoad ? "loadCancelButton" :
                    state == ScreenState.ConfirmMenu ? "menuCancelButton" : "resumeButton";
                // Focus is deferred to the overlay's scheduler, and the null-conditional call
                // tolerates a target that is absent.
                overlay.schedule.Execute(() => overlay.Q(target)?.Focus());
            }
        }

        private void FillSettings(GamePreferences data)
        {
            // Filling the sliders without notification keeps the programmatic update from firing
            // value-change callbacks.
            move.SetValueWithoutNotify(data.MoveSensitivity);
            rotation.SetValueWithoutNotify(data.RotationSensitivity);
            zoom.SetValueWithoutNotify(data.ZoomSensitivity);
            uiScale.SetValueWithoutNotify(data.UIScale);
            invert.SetValueWithoutNotify(data.InvertVertical);
        }

        private GamePreferences Draft()
        {
            return new GamePreferences
            {
                MoveSensitivity = move.value,
                RotationSensitivity = rotation.value,
                ZoomSensitivity = zoom.value,
                UIScale = uiScale.value,
                InvertVertical = invert.value
            };
        }

        private void SettingsBack()
        {
            // The draft and the applied preferences are compared through their JSON. Moving a
            // slider away from its value and back again counts as unchanged, so no prompt appears.
            bool changed = JsonUtility.ToJson(Draft()) != JsonUtility.ToJson(applied);
            Show(changed ? ScreenState.ConfirmDiscard : ScreenState.Pause);
        }

        public void ApplyDraft()
        {
            // The draft is validated before it is stored or applied, so the live preferences
            // always hold clamped values.
            applied = Draft();
            applied.Validate();
            PreferencesStore.Save(applied);
            Apply(applied);
        }

        private void Apply(GamePreferences preferences)
        {
            cameraController.SetPreferences(preferences.MoveSensitivity, preferences.RotationSensitivity, preferences.ZoomSensitivity, preferences.InvertVertical);
            // The scale is always derived from the original. For example, a base of 2 with a
            // UIScale of 0.75 gives 1.5, however many times this runs.
            panelSettings.scale = originalPanelScale * preferences.UIScale;
        }

        private void Quit()
        {
            // The time scale is restored before quitting, the same as before returning to the main
            // menu below.
            Resume();
            Application.Quit();
        }

        private void GoToMainMenu()
        {
            Resume();
            SceneManager.LoadScene("MainMenu");
        }

        private void OnDisable()
        {
            // Disabling the component undoes its side effects. It restores the time scale it owns,
            // re-enables camera and placement input, and resets the panel scale captured in Start.
            if (ownsPause)
            {
                Time.timeScale = previousTimeScale;
                ownsPause = false;
            }
            if (cameraController != null) cameraController.InputEnabled = true;
            if (placement != null) placement.InputEnabled = true;
            if (panelSettings != null) panelSettings.scale = originalPanelScale;
        }
    }
}
