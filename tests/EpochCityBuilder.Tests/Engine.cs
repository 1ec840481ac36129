using System;
using System.IO;
using EpochCityBuilder.Bootstrap;
using EpochCityBuilder.Construction;
using EpochCityBuilder.GameFlow;
using UnityEngine;
using Xunit;

// The engine stand-in's state is global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EpochCityBuilder.Tests
{
    /// <summary>Boots the engine stand-in with saves and preferences in a fresh folder, and drives it.</summary>
    static class Engine
    {
        public const float Frame = 1f / 60f;

        public static void Boot(string scene)
        {
            // Loaded before the boot, as the player loads the game's assemblies.
            _ = typeof(SceneBootstrap).Assembly;
            if (Directory.Exists(EngineHost.PersistentDataPath) && EngineHost.PersistentDataPath.Contains("ecb-tests-"))
                Directory.Delete(EngineHost.PersistentDataPath, true);
            EngineHost.PersistentDataPath = Path.Combine(Path.GetTempPath(), "ecb-tests-" + Guid.NewGuid().ToString("N"));
            EngineHost.Boot(scene);
        }

        /// <summary>The city scene on a new world, as the menu's Start leaves it, after its first frames.</summary>
        public static BuildingPlacement NewCity(int seed = 1842, float mapSize = 512f)
        {
            PendingWorld.Set(new WorldPlan(seed, mapSize));
            Boot(SceneBootstrap.GameScene);
            Run(2 * Frame);
            return Find<BuildingPlacement>();
        }

        public static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();

        public static void Run(float seconds, float frame = Frame)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += frame)
                EngineHost.Step(frame);
        }

        /// <summary>A key down for one frame, then up for one.</summary>
        public static void Key(string key)
        {
            EngineHost.SetKey(key, true);
            EngineHost.Step(Frame);
            EngineHost.SetKey(key, false);
            EngineHost.Step(Frame);
        }

        /// <summary>The pixel of a world point, for the main camera.</summary>
        public static Vector2 ScreenOf(Vector3 world)
        {
            Transform view = Camera.main.transform;
            Vector3 local = Quaternion.Inverse(view.rotation) * (world - view.position);
            float tan = (float)Math.Tan(Camera.main.fieldOfView * Math.PI / 360.0), aspect = Screen.width / (float)Screen.height;
            return new Vector2((local.x / local.z / (tan * aspect) + 1f) / 2f * Screen.width, (local.y / local.z / tan + 1f) / 2f * Screen.height);
        }

        /// <summary>Points at a world position, then presses and releases a mouse button.</summary>
        public static void ClickAt(Vector3 world, string button = "left")
        {
            EngineHost.SetPointer(ScreenOf(world));
            EngineHost.Step(Frame);
            EngineHost.SetMouseButton(button, true);
            EngineHost.Step(Frame);
            EngineHost.SetMouseButton(button, false);
            EngineHost.Step(Frame);
        }

        /// <summary>A new city with a road along row 30, from column <paramref name="fromX"/> to <paramref name="toX"/>.</summary>
        public static BuildingPlacement CityWithRoad(int fromX, int toX)
        {
            var placement = NewCity();
            placement.SelectRoad();
            Drag(placement, new GridCell(fromX, 30), new GridCell(toX, 30));
            placement.CancelTool();
            return placement;
        }

        /// <summary>Drags the road tool from one cell to another.</summary>
        public static void Drag(BuildingPlacement placement, GridCell from, GridCell to)
        {
            EngineHost.SetPointer(ScreenOf(placement.RoadSurfacePoint(from)));
            EngineHost.Step(Frame);
            EngineHost.SetMouseButton("left", true);
            EngineHost.Step(Frame);
            EngineHost.SetPointer(ScreenOf(placement.RoadSurfacePoint(to)));
            EngineHost.Step(Frame);
            EngineHost.SetMouseButton("left", false);
            EngineHost.Step(Frame);
        }

        /// <summary>The centre of a cell on the ground.</summary>
        public static Vector3 Ground(BuildingPlacement placement, int x, int z)
        {
            var point = new Vector3((x + 0.5f) * BuildingPlacement.CellSize, 0f, (z + 0.5f) * BuildingPlacement.CellSize);
            point.y = Find<World.SeededTerrain>().SurfaceHeight(point);
            return point;
        }

        /// <summary>The shown text of the named label, button or field.</summary>
        public static string Text(string name) => EngineHost.Shown().Find(e => e.name == name).text;

        public static bool Shown(string name) => EngineHost.Shown().Exists(e => e.name == name);
    }
}
