/*
 * Drives the HUD by element name in the running city: rail buttons open flyouts of cards with
 * prices and shortfalls, hotbar pins survive a reboot, Escape works down from tool to inspection
 * to pause, and the settings screen applies, resets and asks before discarding.
 */
using EpochCityBuilder.CameraControl;
using EpochCityBuilder.Construction;
using EpochCityBuilder.UI;
using EpochCityBuilder.Zoning;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // The HUD's rail, cards and hotbar; the pause menu.
    public class HudTests
    {
        static bool ShowsText(string text) => EngineHost.Shown().Exists(e => e.text == text);

        [Fact]
        public void RailOpensCardsWithPricesAndAffordability()
        {
            var placement = Engine.NewCity();
            EngineHost.Click("railHousing");
            Assert.Equal("Mieszkania", Engine.Text("flyoutTitle"));
            Assert.True(ShowsText("100 den."));
            Assert.True(ShowsText("16 × 16 m"));

            // After 950 is spent the house card, priced at 100, shows it is 50 short.
            placement.Economy.Treasury.TrySpend(950, "test");
            Assert.True(ShowsText("Brakuje 50 den."));
            EngineHost.Click("railRoads");
            Assert.True(ShowsText("10 den. za nowe pole"));
            EngineHost.Click("railZones");
            Assert.True(ShowsText("Wyznaczenie: 0 den."));
            // A disabled rail button cannot be clicked; the click throws with "disabled" in its
            // message.
            Assert.Contains("disabled", Assert.Throws<System.InvalidOperationException>(() => EngineHost.Click("railMining")).Message);
            // A second click on the open rail closes the flyout.
            EngineHost.Click("railZones");
            Assert.False(Engine.Shown("flyoutTitle"));
        }

        [Fact]
        public void HotbarPinsAreKeptBetweenRunsAndDigitsPickTheirSlot()
        {
            var placement = Engine.NewCity();
            // The shop's x unpins it and the housing zone card is pinned, so Digit2 then picks the
            // zone tool and no building.
            EngineHost.Click("Sklep/x");
            EngineHost.Click("railZones");
            EngineHost.Click("Mieszkaniowa/.ep-pinbtn");
            EngineHost.Click("flyoutClose");
            Engine.Key("digit2");
            Assert.True(placement.ZoneToolSelected);
            Assert.Equal(ZoneKind.Housing, placement.SelectedZone);
            Assert.Equal(-1, placement.Selected);

            // EngineHost.Boot keeps the preferences folder, unlike Engine.Boot which replaces it,
            // so the pins set above must still be shown.
            EngineHost.Boot("TerrainPrototype");
            Engine.Run(2 * Engine.Frame);
            Assert.Contains(EngineHost.Shown(), e => e.text == "Mieszkaniowa");
            Assert.DoesNotContain(EngineHost.Shown(), e => e.text == "Sklep");
            Engine.Key("digit3");
            Assert.Equal(2, Engine.Find<BuildingPlacement>().Selected);
        }

        [Fact]
        public void EscapeClosesToolAndInspectorBeforeItPausesAndResumeRestoresTime()
        {
            var placement = Engine.NewCity();
            var flow = Engine.Find<UIFlowController>();
            EngineHost.Click("speed2Button");
            placement.Select(0);
            // Escape first drops the active tool, then the inspection, and only the third press
            // pauses, setting the time scale to 0 and blocking placement input.
            Engine.Key("escape");
            Assert.False(placement.HasActiveTool);
            Assert.Equal(UIFlowController.ScreenState.Game, flow.State);
            placement.TryPlace(0, new Vector2Int(30, 30), 0);
            placement.Inspect(placement.PlacedBuildings()[0].root);
            Engine.Key("escape");
            Assert.False(placement.HasInspection);
            Assert.Equal(UIFlowController.ScreenState.Game, flow.State);

            Engine.Key("escape");
            Assert.Equal(UIFlowController.ScreenState.Pause, flow.State);
            Assert.Equal(0f, Time.timeScale);
            Assert.Equal("Chwila oddechu", Engine.Text("menuTitle"));
            Assert.False(placement.InputEnabled);
            EngineHost.Click("controlsButton");
            Assert.Equal("Sterowanie", Engine.Text("menuTitle"));
            EngineHost.Click("controlsBackButton");
            // Resume gives back the 2× chosen before the pause and turns input on again.
            EngineHost.Click("resumeButton");
            Assert.Equal(UIFlowController.ScreenState.Game, flow.State);
            Assert.Equal(2f, Time.timeScale);
            Assert.True(placement.InputEnabled);
        }

        [Fact]
        public void SettingsApplyDefaultsAndAskBeforeDiscarding()
        {
            Engine.NewCity();
            var flow = Engine.Find<UIFlowController>();
            var camera = Engine.Find<CityCamera>();
            PanelSettings panel = Engine.Find<UIDocument>().panelSettings;
            Engine.Key("escape");
            EngineHost.Click("settingsButton");
            EngineHost.SetValue("moveSlider", "2");
            EngineHost.SetValue("scaleSlider", "1.25");
            // Apply sets the panel scale and saves the move sensitivity to the preferences store
            // at once.
            EngineHost.Click("applyButton");
            Assert.Equal(1.25f, panel.scale);
            Assert.Equal(2f, PreferencesStore.Load().MoveSensitivity);
            Assert.Equal(1.25f, flow.Applied.UIScale);

            // Defaults reset the sliders without applying them, so leaving asks to confirm the
            // discard; keep editing stays, and discard returns to pause with the applied 1.25
            // still in force.
            EngineHost.Click("defaultsButton");
            Assert.Equal("1", Engine.Text("moveSlider"));
            EngineHost.Click("settingsBackButton");
            Assert.Equal(UIFlowController.ScreenState.ConfirmDiscard, flow.State);
            EngineHost.Click("keepEditingButton");
            Assert.Equal(UIFlowController.ScreenState.Settings, flow.State);
            EngineHost.Click("settingsBackButton");
            EngineHost.Click("discardButton");
            Assert.Equal(UIFlowController.ScreenState.Pause, flow.State);
            Assert.Equal(1.25f, panel.scale);

            EngineHost.Click("settingsButton");
            Assert.Equal("1.25", Engine.Text("scaleSlider"));
            // With nothing changed since reopening, Escape leaves settings straight for pause with
            // no confirmation.
            Engine.Key("escape");
            Assert.Equal(UIFlowController.ScreenState.Pause, flow.State);
            EngineHost.Click("resumeButton");
            float z = camera.Focus.z;
            EngineHost.SetKey("w", true);
            Engine.Run(0.5f);
            EngineHost.SetKey("w", false);
            // Holding W for 0.5 s at the saved sensitivity of 2 moves the focus 80 to 100 along z.
            Assert.InRange(camera.Focus.z - z, 80f, 100f);

            // Booting the main menu brings the panel scale back to 1.
            EngineHost.Boot("MainMenu");
            Assert.Equal(1f, panel.scale);
        }
    }
}
