/*
 * Streams square ground tiles around the main camera: each Update builds missing tiles whose
 * centre lies within radius of the camera's XZ position and destroys those beyond radius plus one
 * tile, tracking them by grid coordinate. A new tile is a shared quad with the grass material, an
 * optional water child carrying its own distance-field texture, and seeded trees, none on tiles
 * over the simulated map and none where IsBlocked or the water distance refuses a spot. With flat
 * ground, Awake hides the terrain heightmap and OnDestroy restores it while destroying the
 * generated assets. ProceduralTreeMesh supplies the three tree shapes.
 */
using System;
using System.Collections.Generic;
using EpochCityBuilder.WorldGen;
using UnityEngine;
using UnityEngine.InputSystem;

namespace EpochCityBuilder.World
{
    /// <summary>
    /// Tiles of grass, trees and inland water rolling out past the simulated map in every
    /// direction around the camera. Tiles appear within a radius and are dropped beyond it.
    /// </summary>
    public sealed class InfiniteGrassField : MonoBehaviour
    {
        /// <summary>
        /// Source of the seed, centre, origin, map size and ground height; Update does nothing
        /// while it is null, which lets SpawnTrees and OverlapsMap read it freely.
        /// </summary>
        [SerializeField] private SeededTerrain world;

        /// <summary>
        /// Tile (x, z) is centred at (x·tileSize, z·tileSize), so the grid is anchored at the world
        /// origin rather than at the map.
        /// </summary>
        [SerializeField] [Min(16f)] private float tileSize = 64f;

        [SerializeField] [Min(64f)] private float radius = 700f;

        /// <summary>
        /// When set, Update stops before streaming, so current tiles stay and no new ones appear.
        /// </summary>
        [SerializeField] private bool locked;

        [SerializeField] [Range(0f, 1f)] private float treeChance = 0.45f;

        /// <summary>
        /// Next(maxTreesPerTile) gives 0 to max - 1, so a tile that passes treeChance tries 1 to
        /// max trees; at 0 it still tries one.
        /// </summary>
        [SerializeField] [Range(0, 12)] private int maxTreesPerTile = 5;

        [SerializeField] private Material waterMaterial;

        [SerializeField] private Material grassMaterial;

        // Samples along each tile edge of the water field.
        private const int FieldSamples = 33;

        /// <summary>
        /// Only tiles whose probe found water have an entry; it is destroyed and removed together
        /// with its tile.
        /// </summary>
        private readonly Dictionary<Vector2Int, Texture2D> waterFields = new Dictionary<Vector2Int, Texture2D>();

        private MaterialPropertyBlock waterBlock;

        public bool Locked
        {
            get { return locked; }
            set { locked = value; }
        }

        // World positions that must not grow a tree - roads, buildings, the sea.
        public Func<Vector3, bool> IsBlocked;

        private readonly Dictionary<Vector2Int, GameObject> tiles = new Dictionary<Vector2Int, GameObject>();

        /// <summary>
        /// Scratch list, because the tiles dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<Vector2Int> expired = new List<Vector2Int>();

        private Mesh tileMesh;

        private Material grass;

        private Texture2D texture;

        private Camera view;

        /// <summary>
        /// One mesh per ProceduralTreeMesh variant; their bark and leaf submeshes pair with the
        /// trunk and crown materials set on each tree.
        /// </summary>
        private Mesh[] treeMeshes;

        private Material trunkMaterial;

        private Material[] crownMaterials;

        // The map terrain switched off for flat ground, and its previous draw state.
        private Terrain coveredTerrain;

        private bool previousDrawHeightmap;

        public int TileCount
        {
            get { return tiles.Count; }
        }

        /// <summary>
        /// Update and every water query read the terrain each time, but the flat-ground hiding in
        /// Awake only sees a terrain set before it.
        /// </summary>
        public void Configure(SeededTerrain terrain)
        {
            world = terrain;
        }

        /// <summary>
        /// Also switches water on or off: WaterDistance returns MaxValue and SpawnWater adds
        /// nothing while this is null.
        /// </summary>
        public void ConfigureWater(Material material)
        {
            waterMaterial = material;
        }

        /// <summary>
        /// Read only in Awake, where it is copied; when null, a lit material with a 2×2 two-tone
        /// green texture is built instead.
        /// </summary>
        public void ConfigureGrass(Material material)
        {
            grassMaterial = material;
        }

        // Signed distance to inland water; MaxValue when there is no water to check.
        public float WaterDistance(Vector3 position)
        {
            if (world == null || waterMaterial == null)
            {
                return float.MaxValue;
            }

            // Depends only on the seed, the map centre and the point's X and Z, so a given spot
            // always reads the same distance.
            Vector3 centre = world.Center;
            return (float)InfiniteWater.SignedDistance(
                world.Seed, position.x, position.z, centre.x, centre.z);
        }

        private void Awake()
        {
            if (world == null)
            {
                world = FindAnyObjectByType<SeededTerrain>();
            }

            // With flat ground the map terrain's heightmap is hidden and the field covers
            // the land instead.
            if (world != null && world.FlatGround)
            {
                coveredTerrain = world.GetComponentInChildren<Terrain>();
                if (coveredTerrain != null)
                {
                    previousDrawHeightmap = coveredTerrain.drawHeightmap;
                    coveredTerrain.drawHeightmap = false;
                }
            }

            // With the tile UVs repeating every 12 units, each of the two texel columns spans 6
            // world units.
            texture = new Texture2D(2, 2) { name = "Infinite grass", wrapMode = TextureWrapMode.Repeat };
            texture.SetPixels(new[]
            {
                new Color(0.27f, 0.36f, 0.18f), new Color(0.31f, 0.40f, 0.21f),
                new Color(0.31f, 0.40f, 0.21f), new Color(0.27f, 0.36f, 0.18f)
            });
            texture.Apply();

            // URP's lit shader if present, else the built-in Standard shader; the fallback grass
            // and all tree materials use it.
            Shader shader = Shader.Find("Universal Render Pipeline/Lit");
            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }

            if (grassMaterial != null)
            {
                grass = new Material(grassMaterial) { name = "Infinite grass" };
            }
            else
            {
                grass = new Material(shader) { name = "Infinite grass" };
                if (grass.HasProperty("_BaseMap"))
                {
                    grass.SetTexture("_BaseMap", texture);
                }
                else
                {
                    grass.mainTexture = texture;
                }

                if (grass.HasProperty("_Smoothness"))
                {
                    grass.SetFloat("_Smoothness", 0.05f);
                }
            }

            // Set on both branches so tiles sharing this mesh and material can be drawn instanced.
            grass.enableInstancing = true;

            tileMesh = CreateTileMesh(tileSize);
            treeMeshes = new[]
            {
                ProceduralTreeMesh.Create(0), ProceduralTreeMesh.Create(1), ProceduralTreeMesh.Create(2)
            };

            trunkMaterial = NewMaterial(shader, "Tree trunk", new Color(0.36f, 0.25f, 0.15f));
            crownMaterials = new[]
            {
                NewMaterial(shader, "Tree crown A", new Color(0.16f, 0.34f, 0.15f)),
                NewMaterial(shader, "Tree crown B", new Color(0.21f, 0.40f, 0.17f)),
                NewMaterial(shader, "Tree crown C", new Color(0.27f, 0.44f, 0.19f))
            };
        }

        /// <summary>
        /// Sets both the URP (_BaseColor) and built-in (_Color) colour names so whichever shader
        /// was found shows the colour.
        /// </summary>
        private static Material NewMaterial(Shader shader, string materialName, Color color)
        {
            var material = new Material(shader) { name = materialName };
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }

            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }

            if (material.HasProperty("_Smoothness"))
            {
                material.SetFloat("_Smoothness", 0.05f);
            }

            material.enableInstancing = true;
            return material;
        }

        private void Update()
        {
            // L freezes the field wherever it is, so these can be walked through and studied.
            Keyboard keyboard = Keyboard.current;
            // Checked before the locked test so the same key can also unlock.
            if (keyboard != null && keyboard.lKey.wasPressedThisFrame)
            {
                locked = !locked;
            }

            if (locked || world == null)
            {
                return;
            }

            if (view == null)
            {
                view = Camera.main;
            }

            if (view == null)
            {
                return;
            }

            var position = new Vector2(view.transform.position.x, view.transform.position.z);

            // The ground is flat now, so tiles sit at that one level too.
            float ground = world.SurfaceHeight(world.Center) - 0.05f;

            // Nearest grid cell to the camera; e.g. with tileSize 64, x = 100 gives 100 / 64 ≈
            // 1.56, rounded to 2.
            int centreX = Mathf.RoundToInt(position.x / tileSize);
            int centreZ = Mathf.RoundToInt(position.y / tileSize);
            // e.g. 700 / 64 ≈ 10.9 rounds up to 11, so a 23 × 23 block of cells is scanned and
            // then trimmed to the circle.
            int span = Mathf.CeilToInt(radius / tileSize);

            for (int z = centreZ - span; z <= centreZ + span; z++)
            {
                for (int x = centreX - span; x <= centreX + span; x++)
                {
                    var coord = new Vector2Int(x, z);
                    // Existing tiles are skipped, so each coordinate is built once and kept while
                    // it stays in range.
                    if (tiles.ContainsKey(coord) ||
                        Vector2.Distance(new Vector2(x, z) * tileSize, position) > radius)
                    {
                        continue;
                    }

                    tiles.Add(coord, CreateTile(coord, ground));
                }
            }

            expired.Clear();
            foreach (KeyValuePair<Vector2Int, GameObject> entry in tiles)
            {
                // Removal waits until the centre is beyond radius + tileSize, wider than the build
                // radius, so a tile on the edge isn't rebuilt and destroyed back and forth as the
                // camera moves slightly.
                if (Vector2.Distance((Vector2)entry.Key * tileSize, position) > radius + tileSize)
                {
                    expired.Add(entry.Key);
                }
            }

            foreach (Vector2Int coord in expired)
            {
                // Destroying the tile takes its water and tree children with it; the water texture
                // is a separate asset and is destroyed here explicitly.
                Destroy(tiles[coord]);
                tiles.Remove(coord);
                if (waterFields.TryGetValue(coord, out Texture2D field))
                {
                    Destroy(field);
                    waterFields.Remove(coord);
                }
            }
        }

        private GameObject CreateTile(Vector2Int coord, float ground)
        {
            var parent = new GameObject("Grass " + coord.x + "," + coord.y);
            parent.transform.SetParent(transform, false);
            // World position set after parenting, so the tile sits at its grid centre whatever
            // this object's transform is.
            parent.transform.position = new Vector3(coord.x * tileSize, ground, coord.y * tileSize);

            parent.AddComponent<MeshFilter>().sharedMesh = tileMesh;
            var renderer = parent.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = grass;

            // Nothing up here throws a shadow worth the cost.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // SpawnTrees needs world, which Update guarantees is set before any tile is built.
            SpawnWater(parent.transform, coord);
            SpawnTrees(parent.transform, coord);
            return renderer.gameObject;
        }

        // Each tile builds a signed distance field of the inland water for its own footprint
        // and hands it to the shared water material through a property block.
        private void SpawnWater(Transform tile, Vector2Int coord)
        {
            if (waterMaterial == null)
            {
                return;
            }

            float half = tileSize / 2f;
            // 33 samples span the edge exactly; e.g. a 64-unit tile gives a 2-unit spacing from
            // -32 to +32.
            float step = tileSize / (FieldSamples - 1f);
            Vector3 centre = tile.position;

            // Most tiles hold no water - probe the footprint before paying for a texture.
            bool anyWater = false;
            // A coarse 9 × 9 probe every tileSize / 8; any point within 6 units, where the field's
            // ramp begins, creates the texture, and the loops stop at the first hit.
            for (int z = 0; z <= 8 && !anyWater; z++)
            {
                for (int x = 0; x <= 8 && !anyWater; x++)
                {
                    float along = -half + (x * tileSize / 8f);
                    float across = -half + (z * tileSize / 8f);
                    anyWater = WaterDistance(centre + new Vector3(along, 0f, across)) < 6f;
                }
            }

            if (!anyWater)
            {
                return;
            }

            // One linear 8-bit channel without mipmaps; Clamp stops bilinear sampling at an edge
            // from pulling in the opposite edge.
            var field = new Texture2D(FieldSamples, FieldSamples, TextureFormat.R8, false, true)
            {
                name = "Water field " + coord.x + "," + coord.y,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };

            var pixels = new Color32[FieldSamples * FieldSamples];
            for (int z = 0; z < FieldSamples; z++)
            {
                for (int x = 0; x < FieldSamples; x++)
                {
                    float along = -half + (x * step);
                    float across = -half + (z * step);
                    float depth = WaterDistance(centre + new Vector3(along, 0f, across));
                    // Signed distance -6 to +6 maps onto 0 to 1: -6 or less gives 0, distance 0
                    // gives 128, +6 or more gives 255.
                    float ramp = Mathf.Clamp01((depth + 6f) / 12f);
                    pixels[(z * FieldSamples) + x] =
                        new Color32((byte)Mathf.RoundToInt(ramp * 255f), 0, 0, 255);
                }
            }

            field.SetPixels32(pixels);
            // Uploads to the GPU and drops the CPU copy, so the pixels cannot be read back
            // afterwards.
            field.Apply(false, makeNoLongerReadable: true);

            waterFields[coord] = field;

            var water = new GameObject("Woda");
            water.transform.SetParent(tile, false);
            // Raised 0.03 above the grass quad, which shares its mesh, so the two surfaces don't
            // z-fight.
            water.transform.localPosition = new Vector3(0f, 0.03f, 0f);
            water.AddComponent<MeshFilter>().sharedMesh = tileMesh;
            var meshRenderer = water.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = waterMaterial;
            meshRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            if (waterBlock == null)
            {
                waterBlock = new MaterialPropertyBlock();
            }

            // The per-renderer _Field lets one water material serve every tile with its own
            // distance field.
            waterBlock.SetTexture("_Field", field);
            meshRenderer.SetPropertyBlock(waterBlock);
        }

        private void SpawnTrees(Transform tile, Vector2Int coord)
        {
            if (OverlapsMap(coord))
            {
                return;
            }

            // Same seed and coordinate give the same draws, so a rebuilt tile gets the same
            // candidate spots; + binds tighter than ^, giving (Seed·31 + x·73856093) ^
            // (y·19349663).
            var random = new System.Random(world.Seed * 31 + (coord.x * 73856093) ^ coord.y * 19349663);
            // The first draw decides whether the tile has trees at all; every later draw follows
            // from it, so reordering draws reshuffles all tiles.
            if (random.NextDouble() > treeChance)
            {
                return;
            }

            int count = 1 + random.Next(maxTreesPerTile);
            for (int i = 0; i < count; i++)
            {
                // Keeps trunk centres 3 units inside the tile edge; e.g. a 64-unit tile gives
                // offsets within ±29.
                float spread = tileSize / 2f - 3f;

                var tree = new GameObject("Tree");
                tree.transform.SetParent(tile, false);

                // The tile already sits on the ground, so the offset only lifts the trunk's foot
                // slightly.
                var offset = new Vector3(
                    ((float)random.NextDouble() * 2f - 1f) * spread,
                    0.05f,
                    ((float)random.NextDouble() * 2f - 1f) * spread);

                // Roads, buildings and the sea are off limits, so a rejected spot is removed
                // rather than replaced.
                if (IsBlocked != null && IsBlocked(tile.position + offset))
                {
                    // A rejected tree skips its rotation, scale, mesh and crown draws, so the
                    // trees after it depend on which spots were refused.
                    Destroy(tree);
                    continue;
                }

                // Ground that reads wet keeps no tree either.
                if (WaterDistance(tile.position + offset) < 3f)
                {
                    Destroy(tree);
                    continue;
                }

                tree.transform.localPosition = offset;
                tree.transform.localRotation = Quaternion.Euler(0f, (float)random.NextDouble() * 360f, 0f);
                tree.transform.localScale = Vector3.one * (0.8f + (float)random.NextDouble() * 0.6f);

                // Mesh and crown colour are drawn separately, giving nine combinations; the trunk
                // material is shared by all.
                tree.AddComponent<MeshFilter>().sharedMesh = treeMeshes[random.Next(treeMeshes.Length)];
                tree.AddComponent<MeshRenderer>().sharedMaterials =
                    new[] { trunkMaterial, crownMaterials[random.Next(crownMaterials.Length)] };
            }
        }

        // Removes the tile children standing inside the given rectangle, with a small margin.
        public void ClearTrees(Vector2 min, Vector2 max)
        {
            foreach (GameObject tile in tiles.Values)
            {
                for (int i = tile.transform.childCount - 1; i >= 0; i--)
                {
                    Transform child = tile.transform.GetChild(i);
                    Vector3 position = child.position;
                    // Compares every child's world position, a tile's water quad at its centre
                    // included, against the rectangle widened by 3.4 on each side; tiles built
                    // later are not affected.
                    if (position.x > min.x - 3.4f && position.x < max.x + 3.4f &&
                        position.z > min.y - 3.4f && position.z < max.y + 3.4f)
                    {
                        Destroy(child.gameObject);
                    }
                }
            }
        }

        // Trees stay off tiles that overlap the simulated map.
        private bool OverlapsMap(Vector2Int coord)
        {
            Vector3 origin = world.Origin;
            float half = tileSize / 2f;
            float centreX = coord.x * tileSize;
            float centreZ = coord.y * tileSize;
            // Strict comparisons, so a tile that only touches the map's edge doesn't count as
            // overlapping.
            return centreX + half > origin.x && centreX - half < origin.x + world.MapSize &&
                   centreZ + half > origin.z && centreZ - half < origin.z + world.MapSize;
        }

        // A flat quad whose texture repeats every 12 units.
        private static Mesh CreateTileMesh(float size)
        {
            float half = size / 2f;
            // e.g. a 64-unit tile gets UVs from 0 to 5.33, so a repeating texture wraps every 12
            // units regardless of tile size.
            float repeats = size / 12f;

            var mesh = new Mesh { name = "Grass tile" };
            mesh.vertices = new[]
            {
                new Vector3(-half, 0f, -half), new Vector3(-half, 0f, half),
                new Vector3(half, 0f, half), new Vector3(half, 0f, -half)
            };
            mesh.uv = new[]
            {
                Vector2.zero, new Vector2(0f, repeats), new Vector2(repeats, repeats), new Vector2(repeats, 0f)
            };
            // Clockwise seen from above, which Unity treats as the front, so the quad faces up.
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            mesh.RecalculateBounds();
            return mesh;
        }

        private void OnDestroy()
        {
            // Tidied up so the scene leaves nothing behind.
            if (coveredTerrain != null)
            {
                // Restores the draw state only where Awake hid the heightmap.
                coveredTerrain.drawHeightmap = previousDrawHeightmap;
            }

            // The generated textures, meshes and materials aren't destroyed with any GameObject,
            // so each is destroyed here.
            foreach (Texture2D field in waterFields.Values)
            {
                if (field != null)
                {
                    Destroy(field);
                }
            }

            waterFields.Clear();

            if (grass != null)
            {
                Destroy(grass);
            }

            if (texture != null)
            {
                Destroy(texture);
            }

            if (tileMesh != null)
            {
                Destroy(tileMesh);
            }

            if (trunkMaterial != null)
            {
                Destroy(trunkMaterial);
            }

            if (treeMeshes != null)
            {
                foreach (Mesh mesh in treeMeshes)
                {
                    Destroy(mesh);
                }
            }

            if (crownMaterials != null)
            {
                foreach (Material material in crownMaterials)
                {
                    Destroy(material);
                }
            }
        }
    }

    /// <summary>
    /// Combines a box trunk and cones into one mesh, with bark in submesh 0 and leaves in submesh
    /// 1.
    /// </summary>
    public static class ProceduralTreeMesh
    {
        public static Mesh Create(int variant)
        {
            var vertices = new List<Vector3>();
            var barkTris = new List<int>();
            var leafTris = new List<int>();

            // Variant 0 is one tall six-sided cone, 1 two stacked seven-sided cones, and any other
            // value a squat four-sided cone.
            switch (variant)
            {
                case 0:
                    AddBox(vertices, barkTris, 0.35f, 2.2f);
                    AddCone(vertices, leafTris, 2.0f, 6, 1.6f, 5.5f);
                    break;
                case 1:
                    AddBox(vertices, barkTris, 0.30f, 1.8f);
                    AddCone(vertices, leafTris, 1.4f, 7, 1.9f, 3.4f);
                    AddCone(vertices, leafTris, 3.0f, 7, 1.4f, 3.2f);
                    break;
                default:
                    AddBox(vertices, barkTris, 0.45f, 2.6f);
                    AddCone(vertices, leafTris, 2.2f, 4, 2.4f, 3.6f);
                    break;
            }

            var mesh = new Mesh { name = "Tree variant " + variant };
            mesh.subMeshCount = 2;
            mesh.SetVertices(vertices);
            mesh.SetTriangles(barkTris, 0);
            mesh.SetTriangles(leafTris, 1);
            // No vertex is shared between faces, so recalculated normals give flat, faceted
            // shading.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Four sides and a top over a square of half-width half; no bottom face is added.
        /// </summary>
        private static void AddBox(List<Vector3> verts, List<int> tris, float half, float height)
        {
            var p = new[]
            {
                new Vector3(-half, 0f, -half), new Vector3(half, 0f, -half),
                new Vector3(half, 0f, half), new Vector3(-half, 0f, half),
                new Vector3(-half, height, -half), new Vector3(half, height, -half),
                new Vector3(half, height, half), new Vector3(-half, height, half)
            };

            AddQuad(verts, tris, p[0], p[1], p[5], p[4]);
            AddQuad(verts, tris, p[1], p[2], p[6], p[5]);
            AddQuad(verts, tris, p[2], p[3], p[7], p[6]);
            AddQuad(verts, tris, p[3], p[0], p[4], p[7]);
            AddQuad(verts, tris, p[4], p[5], p[6], p[7]);
        }

        private static void AddQuad(List<Vector3> verts, List<int> tris, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int i = verts.Count;
            verts.Add(a);
            verts.Add(b);
            verts.Add(c);
            verts.Add(d);

            // Each face gets four fresh vertices; triangles a-c-b and a-d-c wind so the box faces
            // point outward.
            tris.Add(i);
            tris.Add(i + 2);
            tris.Add(i + 1);
            tris.Add(i);
            tris.Add(i + 3);
            tris.Add(i + 2);
        }

        /// <summary>
        /// Adds only the slanted sides, one triangle with three fresh vertices per side; no base
        /// disc closes the cone.
        /// </summary>
        private static void AddCone(List<Vector3> verts, List<int> tris, float baseY, int sides, float radius, float height)
        {
            var apex = new Vector3(0f, baseY + height, 0f);

            for (int i = 0; i < sides; i++)
            {
                float a0 = (i * Mathf.PI * 2f) / sides;
                float a1 = ((i + 1) * Mathf.PI * 2f) / sides;
                var b0 = new Vector3(Mathf.Cos(a0) * radius, baseY, Mathf.Sin(a0) * radius);
                var b1 = new Vector3(Mathf.Cos(a1) * radius, baseY, Mathf.Sin(a1) * radius);

                int i0 = verts.Count;
                verts.Add(b0);
                verts.Add(b1);
                verts.Add(apex);

                tris.Add(i0);
                tris.Add(i0 + 2);
                tris.Add(i0 + 1);
            }
        }
    }
}
