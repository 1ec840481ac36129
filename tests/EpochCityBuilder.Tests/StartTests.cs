/*
 * Starts from the main menu, types a numeric seed and starts a new game, as a player would. It
 * then checks that the TerrainPrototype scene came up with its building placement joined to
 * economy, population and simulation, with the typed seed on the terrain, and with no exceptions
 * recorded by the host.
 */
using EpochCityBuilder.Construction;
using EpochCityBuilder.World;
using UnityEngine;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // The program's start: the bootstrap builds the main menu, then the city scene.
    public class StartTests
    {
        [Fact]
        public void NewGameFromTheMenuBringsUpTheJoinedCity()
        {
            Engine.Boot("MainMenu");
            EngineHost.Step(1f / 60f);
            EngineHost.Click("newGameButton");
            EngineHost.SetValue("seedField", "4242");
            EngineHost.Click("startButton");
            Engine.Run(0.1f);

            var placement = Object.FindAnyObjectByType<BuildingPlacement>();
            Assert.Equal("TerrainPrototype", placement.gameObject.scene.name);
            Assert.NotNull(placement.Economy);
            Assert.NotNull(placement.Population);
            Assert.NotNull(placement.Simulation);
            // The cash label shows the starting balance with a non-breaking space between the
            // thousands.
            Assert.Equal("1\u00a0000", Engine.Text("cashLabel"));
            Assert.Equal(4242, Object.FindAnyObjectByType<SeededTerrain>().Seed);
            Assert.Empty(EngineHost.Exceptions);
        }
    }
}
