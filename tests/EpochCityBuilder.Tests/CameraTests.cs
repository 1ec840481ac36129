/*
 * Holds keys, drags, scrolls and moves the pointer through the engine host, then checks the city
 * camera's focus, yaw and distance and the grass tiles that follow it. Each test starts a new
 * city. The camera begins focused on 256,256 with yaw 0 and distance 245.76, and Home restores
 * exactly that.
 */
using EpochCityBuilder.CameraControl;
using EpochCityBuilder.World;
using UnityEngine;
using Xunit;

namespace EpochCityBuilder.Tests
{
    // Camera, the grass field around the camera.
    public class CameraTests
    {
        /// <summary>
        /// Holds the key down for the given time, then steps one more frame with it released.
        /// </summary>
        static void Hold(string key, float seconds)
        {
            EngineHost.SetKey(key, true);
            Engine.Run(seconds);
            EngineHost.SetKey(key, false);
            EngineHost.Step(Engine.Frame);
        }

        [Fact]
        public void KeysPanAndRotateRightDragOrbitsAndHomeResets()
        {
            Engine.NewCity();
            var camera = Engine.Find<CityCamera>();
            Vector3 start = camera.Focus;
            Assert.Equal(new Vector3(256f, start.y, 256f), start);

            // Half a second of w moves the focus 40 to 50 along z with x unchanged, about 80 to
            // 100 units a second at yaw 0.
            Hold("w", 0.5f);
            Assert.InRange(camera.Focus.z - start.z, 40f, 50f);
            Assert.Equal(start.x, camera.Focus.x, 3);
            // Half a second of e turns yaw by 30 to 36 degrees.
            Hold("e", 0.5f);
            Assert.InRange(camera.Yaw, 30f, 36f);

            // The first step records the right-button press. Moving the pointer 100 pixels then
            // turns yaw by 15, which is 0.15 degrees a pixel.
            EngineHost.SetPointer(new Vector2(600f, 300f));
            EngineHost.SetMouseButton("right", true);
            EngineHost.Step(Engine.Frame);
            float yaw = camera.Yaw;
            EngineHost.SetPointer(new Vector2(700f, 300f));
            EngineHost.Step(Engine.Frame);
            EngineHost.SetMouseButton("right", false);
            Assert.Equal(yaw + 15f, camera.Yaw, 3);

            Engine.Key("home");
            Assert.Equal(start, camera.Focus);
            Assert.Equal(0f, camera.Yaw);
            Assert.Equal(245.76f, camera.Distance, 2);
            // The camera's own transform sits at the restored distance from the focus, within 1
            // unit.
            Vector3 onCamera = Camera.main.transform.position;
            Assert.Equal(245.76f, Vector3.Distance(onCamera, camera.Focus), 1);
        }

        [Fact]
        public void WheelZoomsTowardTheCursorAndTheFocusStaysOnTheMap()
        {
            Engine.NewCity();
            var camera = Engine.Find<CityCamera>();
            var pointer = new Vector2(900f, 500f);
            EngineHost.SetPointer(pointer);
            // One frame is stepped before the pointer's ray is cast onto the terrain collider to
            // find the zoom pivot.
            EngineHost.Step(Engine.Frame);
            Assert.True(Engine.Find<Terrain>().GetComponent<TerrainCollider>().Raycast(Camera.main.ScreenPointToRay(pointer), out RaycastHit pivot, 3000f));
            Vector3 before = camera.Focus;

            // A scroll of 120 cuts distance by a fifth, from 245.76 to 196.608. It also moves the
            // focus 20% of the way toward the pivot in x and z.
            EngineHost.Scroll(120f);
            Engine.Run(1f);

            Assert.Equal(245.76f * 0.8f, camera.Distance, 1);
            Assert.Equal(before.x + (pivot.point.x - before.x) * 0.2f, camera.Focus.x, 0);
            Assert.Equal(before.z + (pivot.point.z - before.z) * 0.2f, camera.Focus.z, 0);

            // Eight seconds of a pans past the map's left side: the focus stops at x 0 and sits on
            // the terrain surface.
            Hold("a", 8f);
            Assert.Equal(0f, camera.Focus.x);
            Assert.Equal(Engine.Find<SeededTerrain>().SurfaceHeight(camera.Focus), camera.Focus.y, 3);
        }

        [Fact]
        public void GrassFollowsTheCameraUntilLFreezesIt()
        {
            Engine.NewCity();
            var grass = Engine.Find<InfiniteGrassField>();
            Assert.True(grass.TileCount > 100);
            // Tiles are named by grid cell. -6,0 starts present and 18,0 absent; four seconds of d
            // bring 18,0 in and drop -6,0.
            Assert.True(Tile(-6, 0));
            Assert.False(Tile(18, 0));

            Hold("d", 4f);
            Assert.True(Tile(18, 0));
            Assert.False(Tile(-6, 0));

            // Once L locks the field, panning back leaves the tiles where they were.
            Engine.Key("l");
            Assert.True(grass.Locked);
            Hold("a", 4f);
            Assert.False(Tile(-6, 0));
            Assert.True(Tile(18, 0));
        }

        static bool Tile(int x, int z) =>
            System.Array.Exists(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "Grass " + x + "," + z);
    }
}
