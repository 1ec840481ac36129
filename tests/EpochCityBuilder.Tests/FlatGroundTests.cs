/*
 * Assembles the city scene by hand on flat ground: terrain, grass and water, camera and city are
 * built with their objects inactive, configured, then switched on together. It then checks that
 * the grid is unbounded, that the build radius grows as houses spread, that neighbour towns and
 * the camera clamp match CityLimits, and that a water cell refuses building.
 */
using System;
using System.Reflection;
using EpochCityBuilder.CameraControl;
using EpochCityBuilder.Construction;
using EpochCityBuilder.World;
using EpochCityBuilder.WorldGen;
using UnityEngine;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // Flat ground: the terrain's serialized setting, set as Unity's serializer would.
    public class FlatGroundTests
    {
        [Fact]
        public void FlatGroundOpensAnUnboundedCityWithGrowingLimitsTownsAndWater()
        {
            Engine.Boot("Test");
            var ground = new GameObject("Teren");
            // Components added to an inactive object do not run Awake until it is activated, so
            // flatGround and the Configure calls are in place first.
            ground.SetActive(false);
            var terrain = ground.AddComponent<SeededTerrain>();
            typeof(SeededTerrain).GetField("flatGround", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(terrain, true);
            var grass = ground.AddComponent<InfiniteGrassField>();
            grass.Configure(terrain);
            var material = new Material(Shader.Find("Universal Render Pipeline/Lit"));
            grass.ConfigureWater(material);
            var eye = new GameObject("Main Camera") { tag = "MainCamera" };
            eye.SetActive(false);
            var view = eye.AddComponent<Camera>();
            var cityCamera = eye.AddComponent<CityCamera>();
            cityCamera.Configure(terrain, view);
            cityCamera.ClampToWorld = false;
            var city = new GameObject("Miasto");
            city.SetActive(false);
            var economy = city.AddComponent<CityEconomy>();
            var placement = city.AddComponent<BuildingPlacement>();
            placement.Configure(terrain, view, material, material, material, new[] { material });
            placement.ConfigureEconomy(economy);
            foreach (GameObject part in new[] { ground, eye, city })
                part.SetActive(true);
            Engine.Run(2 * Engine.Frame);

            Assert.True(placement.Occupancy.Unbounded);
            Vector3 centre = terrain.Center;
            Assert.Equal(400f, placement.BuildRadius);
            // (84,31) is refused at the starting radius of 400, yet after the house at (-10,31)
            // lifts the limit to 478, (31,84) is accepted and lifts it to 574.
            Assert.False(placement.TryPlace(0, new Vector2Int(84, 31), 0));
            Assert.Equal("Poza granicą miasta. Granica rośnie razem z miastem.", placement.Message);
            Assert.True(placement.TryPlace(0, new Vector2Int(-10, 31), 0));
            Assert.Equal(328f + 150f, placement.BuildRadius, 2);
            Assert.True(placement.TryPlace(0, new Vector2Int(31, 84), 0));
            Assert.Equal(424f + 150f, placement.BuildRadius, 2);
            placement.Select(0);
            Engine.Run(Engine.Frame);
            // Selecting a building draws the city-limit ring and enables it.
            Assert.True(Array.Exists(UnityEngine.Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None), ring => ring.name == "Granica miasta" && ring.enabled));
            placement.CancelTool();

            // NeighbourTowns, given the seed and centre, lists as many towns as the scene built,
            // and the first lines up on x.
            var towns = CityLimits.NeighbourTowns(terrain.Seed, centre.x, centre.z);
            var built = Array.FindAll(UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "Sąsiednia osada");
            Assert.Equal(towns.Count, built.Length);
            Assert.Equal((float)towns[0].x, built[0].position.x, 2);

            cityCamera.FocusOn(new Vector3(centre.x, 0f, centre.z - 5000f), 100f);
            // A focus 5000 south of the centre ends where ClampFocus puts it for the current
            // radius and towns.
            var (x, z) = CityLimits.ClampFocus(centre.x, centre.z - 5000f, centre.x, centre.z, placement.BuildRadius, towns);
            Assert.Equal((float)x, cityCamera.Focus.x, 2);
            Assert.Equal((float)z, cityCamera.Focus.z, 2);

            // Scans cells −60 to 99 on both axes for the first one refused as water.
            for (int cz = -60; cz < 100; cz++)
                for (int cx = -60; cx < 100; cx++)
                {
                    var cell = new Vector2Int(cx, cz);
                    if (!placement.CanPlace(0, cell, 0, out string reason, out _, out _) && reason == "Nie można budować na wodzie.")
                    {
                        Assert.False(placement.TryPlace(0, cell, 0));
                        bool wet = false;
                        // Nine by nine samples, 2 apart, cover 16 × 16 from the cell's corner, and
                        // at least one must be water.
                        for (int i = 0; i <= 8; i++)
                            for (int j = 0; j <= 8; j++)
                                wet |= InfiniteWater.IsWater(terrain.Seed, cx * 8 + i * 2, cz * 8 + j * 2, centre.x, centre.z);
                        Assert.True(wet);
                        // The first water cell ends the case; finishing the scan without one fails
                        // it.
                        return;
                    }
                }
            Assert.Fail("No water within the city limit.");
        }
    }
}
