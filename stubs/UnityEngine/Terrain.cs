// Stand-in for the Unity engine: a height-field terrain that can be sampled and hit by rays.
using System;

namespace UnityEngine
{
    public sealed class TerrainLayer : Object
    {
        public Texture2D diffuseTexture { get; set; }
        public Vector2 tileSize { get; set; }
        public float smoothness { get; set; }
        public float metallic { get; set; }
    }

    public sealed class TerrainData : Object
    {
        int resolution = 33;
        float[,] heights = new float[33, 33];

        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];

        public int heightmapResolution
        {
            get => resolution;
            set
            {
                // Any value is taken as it is here, whereas Unity clamps it and rounds it to a
                // power of two plus one.
                resolution = value;
                heights = new float[value, value];
            }
        }

        /// <summary>Writes <paramref name="values"/>, indexed [z, x], from the given corner.</summary>
        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            for (int z = 0; z < values.GetLength(0); z++)
                for (int x = 0; x < values.GetLength(1); x++)
                    heights[yBase + z, xBase + x] = values[z, x];
        }

        /// <summary>Bilinear ground height in world units above the terrain's corner.</summary>
        internal float HeightAt(Vector3 local) => Interpolated(local.x / size.x, local.z / size.z) * size.y;

        float Interpolated(float u, float v)
        {
            float fx = Mathf.Clamp01(u) * (resolution - 1), fz = Mathf.Clamp01(v) * (resolution - 1);
            int x = Math.Min((int)fx, resolution - 2), z = Math.Min((int)fz, resolution - 2);
            float tx = fx - x, tz = fz - z;
            float near = heights[z, x] + (heights[z, x + 1] - heights[z, x]) * tx;
            float far = heights[z + 1, x] + (heights[z + 1, x + 1] - heights[z + 1, x]) * tx;
            return near + (far - near) * tz;
        }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public Material materialTemplate { get; set; }
        public float heightmapPixelError { get; set; } = 5f;
        public bool drawHeightmap { get; set; } = true;

        public static GameObject CreateTerrainGameObject(TerrainData assignTerrain)
        {
            var gameObject = new GameObject("Terrain");
            gameObject.AddComponent<Terrain>().terrainData = assignTerrain;
            gameObject.AddComponent<TerrainCollider>().terrainData = assignTerrain;
            return gameObject;
        }

        /// <summary>
        /// Does nothing here, whereas Unity pushes pending terrain changes to its renderer.
        /// </summary>
        public void Flush() { }

        /// <summary>The ground height under a world position, relative to the terrain object.</summary>
        public float SampleHeight(Vector3 worldPosition) => terrainData.HeightAt(worldPosition - transform.position);
    }

    public sealed class TerrainCollider : Collider
    {
        public TerrainData terrainData { get; set; }

        /// <summary>Marches the ray through the terrain's box, then refines the crossing.</summary>
        internal override bool Intersect(Ray ray, float maxDistance, out float distance)
        {
            distance = 0f;
            Vector3 origin = ray.origin - transform.position, size = terrainData.size;
            float start = 0f, end = maxDistance;
            if (!Clip(origin.x, ray.direction.x, size.x, ref start, ref end)
                || !Clip(origin.y, ray.direction.y, size.y, ref start, ref end)
                || !Clip(origin.z, ray.direction.z, size.z, ref start, ref end))
                return false;
            float step = Math.Max(0.25f, size.x / (terrainData.heightmapResolution - 1) * 0.5f);
            float previous = start;
            for (float t = start; ; t = Math.Min(t + step, end))
            {
                if (Above(origin + ray.direction * t) <= 0f)
                {
                    float low = previous, high = t;
                    for (int i = 0; i < 24; i++)
                    {
                        float mid = (low + high) * 0.5f;
                        if (Above(origin + ray.direction * mid) <= 0f) high = mid;
                        else low = mid;
                    }
                    distance = high;
                    return true;
                }
                if (t >= end)
                    return false;
                previous = t;
            }
        }

        float Above(Vector3 local) => local.y - terrainData.HeightAt(local);

        static bool Clip(float origin, float direction, float extent, ref float start, ref float end)
        {
            if (Math.Abs(direction) < 1e-9f)
                return origin >= 0f && origin <= extent;
            float t1 = -origin / direction, t2 = (extent - origin) / direction;
            start = Math.Max(start, Math.Min(t1, t2));
            end = Math.Min(end, Math.Max(t1, t2));
            return start <= end;
        }
    }
}
