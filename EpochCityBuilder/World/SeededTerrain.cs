namespace EpochCityBuilder.World;

using UnityEngine;

/// <summary>
/// Generates a terrain the same way every time from a seed, so a map can be reproduced and shared.
///
/// The heightmap is a plain array rather than something baked into a file: you can read the seed in the
/// inspector, record it with a bug report, and get the same ground back. The map is rolling ground that levels
/// out to a plateau in the middle, across a grass-green canvas.
/// </summary>
[DefaultExecutionOrder(-100)]
public sealed class SeededTerrain : MonoBehaviour
{
    [SerializeField] private bool flatGround;
    [SerializeField] private Shader terrainShader;
    [SerializeField] private int seed = 1842;
    [SerializeField, Min(64f)] private float mapSize = 512f;
    [SerializeField, Range(10f, 100f)] private float elevation = 48f;
    [SerializeField, Range(0.05f, 0.35f)] private float plateauRadius = 0.17f;

    public int Seed => seed;

    public float MapSize => mapSize;

    /// <summary>
    /// Centre of the square: the terrain's corner sits at the transform, and the map extends by
    /// mapSize along x and z.
    /// </summary>
    public Vector3 Center => transform.position + new Vector3(mapSize / 2f, 0f, mapSize / 2f);

    public void ConfigureShader(Shader shader)
    {
        terrainShader = shader;
    }

    public float Elevation => elevation;

    public float PlateauRadius => plateauRadius;

    public bool FlatGround => flatGround;

    /// <summary>The world position of the terrain's corner.</summary>
    public Vector3 Origin => terrain != null ? terrain.transform.position : transform.position;

    public void ApplyHeights(float[,] heights)
    {
        // Does nothing until Generate has run, or after Release has cleared the data.
        if (data == null)
        {
            return;
        }

        // The array must be Resolution by Resolution, indexed z then x, as CreateHeights returns
        // it.
        data.SetHeights(0, 0, heights);
        terrain.Flush();
    }
    public const int Resolution = 257;

    private Terrain terrain;
    private TerrainData data;
    private TerrainLayer layer;
    private Texture2D texture;
    private Material material;

    private void Awake()
    {
        // A pending plan overrides the inspector seed and size before the first build. The size is
        // held to the same 64 minimum as the field.
        if (EpochCityBuilder.GameFlow.PendingWorld.TryConsume(out var plan))
        {
            seed = plan.Seed;
            mapSize = Mathf.Max(64f, plan.MapSize);
        }

        Generate();
    }

    /// <summary>
    /// The heightmap. Pure data - no Unity objects - so it can be tested and read back deterministically.
    /// Rows are indexed by z then x, which is what <see cref="TerrainData.SetHeights(int,int,float[,])"/> expects.
    /// </summary>
    public float[,] CreateHeights(int worldSeed)
    {
        if (flatGround)
        {
            var flatHeights = new float[Resolution, Resolution];
            for (var flatZ = 0; flatZ < Resolution; flatZ++)
            {
                for (var flatX = 0; flatX < Resolution; flatX++)
                {
                    flatHeights[flatZ, flatX] = 0.3f;
                }
            }

            return flatHeights;
        }

        var random = new System.Random(worldSeed);

        // The offsets move the noise around without changing its shape, so two runs of the same seed line up and
        // two different seeds share no structure at all.
        var offsetX = random.Next(1000, 100000);
        var offsetZ = random.Next(1000, 100000);
        var heights = new float[Resolution, Resolution];

        for (var z = 0; z < Resolution; z++)
        {
            for (var x = 0; x < Resolution; x++)
            {
                // Dividing by 256, one less than Resolution, puts the last row and column at
                // exactly 1, so u and v span the whole map edge to edge.
                var ux = x / (Resolution - 1f);
                var uz = z / (Resolution - 1f);

                // Low octaves for the landscape itself; one high octave for the roughness.
                var broad = Mathf.PerlinNoise(offsetX + (ux * 3.2f), offsetZ + (uz * 3.2f));
                var fine = Mathf.PerlinNoise(offsetX + (ux * 12f), offsetZ + (uz * 12f));

                // World height as a fraction of the terrain elevation.
                var height = 0.12f + (broad * 0.48f) + (fine * 0.08f);

                // Flatten out toward a plateau in the middle of the map, while keeping the noise outside it.
                var fromCentre = Vector2.Distance(new Vector2(ux, uz), Vector2.one * 0.5f);
                // Zero inside plateauRadius of the centre, rising smoothly to one over the next
                // 0.13 of the map. With the default 0.17 the ground is fully noisy from 0.30 out.
                var plateau = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(plateauRadius, plateauRadius + 0.13f, fromCentre));
                // 0.3 is the plateau height and matches the flat canvas, so turning flatGround on
                // gives the same centre level.
                heights[z, x] = Mathf.Lerp(0.3f, height, plateau);
            }
        }

        return heights;
    }

    public void Generate()
    {
        // Destroys the previous terrain and its assets, so repeated calls never pile up objects.
        Release();

        data = new TerrainData
        {
            name = "Generated terrain",
            heightmapResolution = Resolution,
            size = new Vector3(mapSize, elevation, mapSize)
        };

        data.SetHeights(0, 0, CreateHeights(seed));

        // A two-tone green checker, tiled across the ground as grass.
        texture = new Texture2D(2, 2)
        {
            name = "Prototype grass",
            wrapMode = TextureWrapMode.Repeat
        };
        texture.SetPixels(new Color[]
        {
            new(0.27f, 0.36f, 0.18f, 1f),
            new(0.31f, 0.40f, 0.21f, 1f),
            new(0.31f, 0.40f, 0.21f, 1f),
            new(0.27f, 0.36f, 0.18f, 1f)
        });
        texture.Apply();

        layer = new TerrainLayer
        {
            diffuseTexture = texture,
            tileSize = new Vector2(12f, 12f),
            smoothness = 0f,
            metallic = 0f
        };
        data.terrainLayers = new TerrainLayer[] { layer };

        var go = Terrain.CreateTerrainGameObject(data);
        go.name = "Terrain (generated at runtime)";
        go.transform.SetParent(transform, worldPositionStays: false);
        terrain = go.GetComponent<Terrain>();

        var shader = terrainShader != null
            ? terrainShader
            : Shader.Find("Universal Render Pipeline/Terrain/Lit");
        if (shader != null)
        {
            material = new Material(shader);
            terrain.materialTemplate = material;
        }

        terrain.heightmapPixelError = 4f;
        terrain.Flush();
    }

    /// <summary>The world-space height of the ground at a position, for anything placed on it.</summary>
    public float SurfaceHeight(Vector3 position)
    {
        // SampleHeight is relative to the terrain object, so its own y is added to give a world
        // height.
        return terrain != null ? terrain.SampleHeight(position) + terrain.transform.position.y : transform.position.y;
    }

    private void OnDestroy()
    {
        Release();
    }

    /// <summary>
    /// Only objects created by Generate are destroyed here. Destroy takes effect at the end of the
    /// frame, not at once.
    /// </summary>
    private void Release()
    {
        if (terrain != null)
        {
            Destroy(terrain.gameObject);
        }

        if (data != null)
        {
            Destroy(data);
        }

        if (layer != null)
        {
            Destroy(layer);
        }

        if (texture != null)
        {
            Destroy(texture);
        }

        if (material != null)
        {
            Destroy(material);
        }
    }
}
