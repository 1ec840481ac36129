/*
 * Turns the seeded terrain into a planned world and shows it: Awake finds a SeededTerrain if none
 * is assigned and, when enabled, calls Apply. Apply clears the previous build and hands the
 * terrain's seed, its own heightmap and its settings to WorldGenerator. It writes the plan's
 * heights back into the terrain, then builds the sea, lakes and rivers with one shared water
 * material, and the trees last, so that they sample the reshaped ground. Game objects hang under
 * one root, and meshes and materials go into a list, so Clear can remove both on the next Apply or
 * on destroy.
 */
namespace EpochCityBuilder.World;

using System.Collections.Generic;
using EpochCityBuilder.WorldGen;
using UnityEngine;

/// <summary>
/// Presents the parts of the world <see cref="WorldGenerator"/> plans: the sea, the rivers and the lakes, and
/// the trees.
///
/// Everything here is built from code. The sea is a single quad at its level. Rivers are ribbon meshes that
/// follow the plan and lakes are flat discs. Trees are a procedural mesh with one renderer each, standing in
/// until real tree models exist.
/// </summary>
[DefaultExecutionOrder(-90)]
public sealed class WorldFeatures : MonoBehaviour
{
    /// <summary>
    /// Filled from the scene in Awake when left empty; Apply only warns and returns if it is still
    /// missing.
    /// </summary>
    [SerializeField] private SeededTerrain terrain;
    [SerializeField] private bool generateOnAwake = true;
    [SerializeField] private Shader litShader;

    /// <summary>
    /// Meshes and materials created here. Destroying the root game object does not free these, so
    /// Clear destroys them one by one.
    /// </summary>
    private readonly List<Object> owned = new();
    private GameObject root;
    /// <summary>
    /// Set by Apply on non-flat ground. Clear leaves it as it was.
    /// </summary>
    private WorldPlan plan;

    public WorldPlan Plan => plan;

    /// <summary>
    /// Only sets the reference. Call Apply afterwards to build against the new terrain.
    /// </summary>
    public void Configure(SeededTerrain target)
    {
        terrain = target;
    }

    private void Awake()
    {
        if (terrain == null)
        {
            terrain = FindAnyObjectByType<SeededTerrain>();
        }

        if (generateOnAwake)
        {
            Apply();
        }
    }

    /// <summary>
    /// Reshapes the terrain with the plan, then lays water and trees over it.
    /// </summary>
    public void Apply()
    {
        if (terrain == null)
        {
            Debug.LogWarning($"{nameof(WorldFeatures)}: no {nameof(SeededTerrain)} found.");
            return;
        }

        if (terrain.FlatGround)
        {
            // The flat test canvas gets no water or trees; clearing keeps anything built by an earlier apply
            // from lingering over it.
            Clear();
            return;
        }

        // Clearing first keeps a repeated Apply from stacking a second set of water and trees over
        // the first.
        Clear();

        var parameters = new WorldGenParams
        {
            PlateauRadius = terrain.PlateauRadius,
            MapSize = terrain.MapSize,
            Elevation = terrain.Elevation
        };

        // The plan starts from the same heights the terrain built from its seed, so the planned
        // features line up with the ground that is already there.
        plan = WorldGenerator.Generate(terrain.Seed, terrain.CreateHeights(terrain.Seed), parameters);
        // The reshaped heights must be in the terrain before BuildTrees, which reads the ground
        // height through SurfaceHeight.
        terrain.ApplyHeights(plan.Heights);

        root = new GameObject("World Features (generated)");
        root.transform.SetParent(transform, worldPositionStays: false);

        // One material serves sea, lakes and rivers, so it is created once and registered once in
        // the owned list.
        var water = CreateWaterMaterial();
        BuildSea(water);
        BuildLakes(water);
        BuildRivers(water);
        BuildTrees();
    }

    // --- placement --------------------------------------------------------------------------

    /// <summary>Where a map position and a height fraction sit in the world.</summary>
    private Vector3 ToWorld(float u, float v, float height)
    {
        // u and v are fractions across the map and height is a fraction of the elevation. With
        // mapSize 512 and elevation 48, (0.5, 0.25, 0.3) lands at origin plus (256, 14.4, 128).
        var origin = terrain.Origin;
        return new Vector3(origin.x + (u * terrain.MapSize), origin.y + (height * terrain.Elevation), origin.z + (v * terrain.MapSize));
    }

    // --- materials --------------------------------------------------------------------------

    private Material CreateWaterMaterial()
    {
        // Tries the assigned shader, then URP Lit, then Sprites/Default, so a material is still
        // made when the URP shader cannot be found.
        var shader = litShader != null ? litShader : Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
        {
            shader = Shader.Find("Sprites/Default");
        }

        var material = new Material(shader)
        {
            name = "Generated water"
        };

        // Translucent blue. Without surface type the water draws opaque and reads as a slab.
        var colour = new Color(0.18f, 0.42f, 0.55f, 0.6f);
        // Both colour names are tried, because URP shaders read _BaseColor while older built-in
        // shaders read _Color.
        if (material.HasProperty("_BaseColor"))
        {
            material.SetColor("_BaseColor", colour);
        }

        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", colour);
        }

        // These transparency settings only apply to shaders that expose _Surface. Depth writes are
        // turned off so the terrain below shows through.
        if (material.HasProperty("_Surface"))
        {
            material.SetFloat("_Surface", 1f);        // Transparent
            material.SetFloat("_Blend", 0f);          // Alpha
            material.SetFloat("_SrcBlend", 5f);       // SrcAlpha
            material.SetFloat("_DstBlend", 10f);      // OneMinusSrcAlpha
            material.SetFloat("_ZWrite", 0f);
            material.SetOverrideTag("RenderType", "Transparent");
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            material.DisableKeyword("_ALPHATEST_ON");
        }

        if (material.HasProperty("_Smoothness"))
        {
            material.SetFloat("_Smoothness", 0.85f);
        }

        // 3000 is Unity's Transparent queue. It is set for every shader, so water draws after the
        // opaque ground.
        material.renderQueue = 3000;
        owned.Add(material);
        return material;
    }

    /// <summary>Puts a generated mesh in the scene without shadows and keeps it for clean-up.</summary>
    private void AddMeshObject(string objectName, Mesh mesh, Material material, Transform parent)
    {
        // The mesh is owned here, while its holder goes under the parent, so Clear frees each one
        // its own way.
        owned.Add(mesh);
        var holder = new GameObject(objectName);
        holder.transform.SetParent(parent, worldPositionStays: false);
        holder.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = holder.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    // --- water ------------------------------------------------------------------------------

    private void BuildSea(Material water)
    {
        var sea = plan.Sea;
        // Without a sea in the plan, no sea mesh is made.
        if (!sea.Exists)
        {
            return;
        }

        // The band along one edge. Widening it just means moving that edge further in.
        float minU = 0f, maxU = 1f, minV = 0f, maxV = 1f;
        // Band is the sea's width as a map fraction. For example, East with Band 0.2 spans u from
        // 0.8 to 1. Any edge other than West, East or South takes the v = 1 side.
        switch (sea.Edge)
        {
            case Edge.West: maxU = sea.Band; break;
            case Edge.East: minU = 1f - sea.Band; break;
            case Edge.South: maxV = sea.Band; break;
            default: minV = 1f - sea.Band; break;
        }

        // Seen from above the corners run clockwise, so triangles 0-1-2 and 0-2-3 face up, and the
        // normals are set to match.
        var corners = new[]
        {
            ToWorld(minU, minV, sea.Level),
            ToWorld(minU, maxV, sea.Level),
            ToWorld(maxU, maxV, sea.Level),
            ToWorld(maxU, minV, sea.Level)
        };

        var mesh = new Mesh
        {
            name = "Sea",
            vertices = corners,
            triangles = new[] { 0, 1, 2, 0, 2, 3 },
            normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up }
        };
        mesh.RecalculateBounds();

        AddMeshObject("Sea", mesh, water, root.transform);
    }

    private void BuildLakes(Material water)
    {
        // The number of edge points on each lake disc, which sets how round it looks.
        const int Segments = 48;

        for (var index = 0; index < plan.Lakes.Length; index++)
        {
            var lake = plan.Lakes[index];
            // A triangle fan: vertex 0 is the lake centre and vertices 1 to Segments form the
            // ring.
            var vertices = new Vector3[Segments + 1];
            var triangles = new int[Segments * 3];

            vertices[0] = ToWorld(lake.U, lake.V, lake.Level);
            for (var i = 0; i < Segments; i++)
            {
                var angle = (i * Mathf.PI * 2f) / Segments;
                // The disc uses 97% of the planned radius.
                vertices[i + 1] = ToWorld(
                    lake.U + (Mathf.Cos(angle) * lake.Radius * 0.97f),
                    lake.V + (Mathf.Sin(angle) * lake.Radius * 0.97f),
                    lake.Level);

                triangles[i * 3] = 0;
                // The last triangle wraps back to vertex 1 to close the ring. With 48 segments, i
                // = 47 gives (0, 1, 48). The reversed order makes the faces point up.
                triangles[(i * 3) + 1] = i + 1 == Segments ? 1 : i + 2;
                triangles[(i * 3) + 2] = i + 1;
            }

            var mesh = new Mesh { name = "Lake " + index };
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            AddMeshObject("Lake " + index, mesh, water, root.transform);
        }
    }

    private void BuildRivers(Material water)
    {
        for (var index = 0; index < plan.Rivers.Length; index++)
        {
            var points = plan.Rivers[index].Points;
            // Each river point gets two vertices, one on each bank.
            var vertices = new Vector3[points.Length * 2];
            var triangles = new List<int>();

            for (var i = 0; i < points.Length; i++)
            {
                // The end points use themselves as one neighbour, so the direction there comes
                // from a one-sided difference.
                var previous = points[Mathf.Max(0, i - 1)];
                var next = points[Mathf.Min(points.Length - 1, i + 1)];
                var direction = new Vector2(next.U - previous.U, next.V - previous.V);

                // Neighbouring points can coincide, leaving no direction to follow.
                if (direction.sqrMagnitude < 1e-12f)
                {
                    direction = Vector2.right;
                }

                direction.Normalize();
                // The perpendicular is scaled by Width and applied both ways, so the ribbon is
                // twice Width across in map units.
                var across = new Vector2(-direction.y, direction.x) * points[i].Width;

                vertices[i * 2] = ToWorld(points[i].U + across.x, points[i].V + across.y, points[i].WaterLevel);
                vertices[(i * 2) + 1] = ToWorld(points[i].U - across.x, points[i].V - across.y, points[i].WaterLevel);

                // Each step joins point i-1 to point i with two triangles. For i = 1, b = 2 gives
                // (0, 2, 1) and (1, 2, 3). A single-point river gets vertices but no triangles.
                if (i > 0)
                {
                    var b = i * 2;
                    triangles.Add(b - 2);
                    triangles.Add(b);
                    triangles.Add(b - 1);
                    triangles.Add(b - 1);
                    triangles.Add(b);
                    triangles.Add(b + 1);
                }
            }

            var mesh = new Mesh
            {
                name = "River " + index,
                vertices = vertices,
                triangles = triangles.ToArray()
            };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            AddMeshObject("River " + index, mesh, water, root.transform);
        }
    }

    // --- trees ------------------------------------------------------------------------------

    /// <summary>
    /// Trees from three procedural mesh variants, with a trunk material and one of three crown tints.
    /// These are a stand-in until real tree assets exist.
    /// </summary>
    private void BuildTrees()
    {
        // Four materials are shared by every tree rather than made per tree.
        var trunkMaterial = NewMaterial("Tree trunk", new Color(0.36f, 0.25f, 0.15f));
        var crownMaterials = new[]
        {
            NewMaterial("Tree crown A", new Color(0.16f, 0.34f, 0.15f)),
            NewMaterial("Tree crown B", new Color(0.21f, 0.40f, 0.17f)),
            NewMaterial("Tree crown C", new Color(0.27f, 0.44f, 0.19f))
        };

        var meshes = new[]
        {
            ProceduralTreeMesh.Create(0),
            ProceduralTreeMesh.Create(1),
            ProceduralTreeMesh.Create(2)
        };
        // The three variant meshes are shared by every tree and are freed only through the owned
        // list.
        foreach (var mesh in meshes)
        {
            owned.Add(mesh);
        }

        var trees = new GameObject("Trees").transform;
        trees.SetParent(root.transform, worldPositionStays: false);

        // One renderer per tree; the tree's tint picks its crown material.
        foreach (var tree in plan.Trees)
        {
            // The height passed here is a placeholder. The next line replaces it with the sampled
            // terrain surface.
            var position = ToWorld(tree.U, tree.V, 0f);
            position.y = terrain.SurfaceHeight(position);

            var holder = new GameObject("Tree");
            holder.transform.SetParent(trees, worldPositionStays: false);
            holder.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, tree.YawDegrees, 0f));
            holder.transform.localScale = Vector3.one * tree.Scale;

            // Variant indexes the three meshes directly, so it must be 0, 1 or 2.
            holder.AddComponent<MeshFilter>().sharedMesh = meshes[tree.Variant];
            var renderer = holder.AddComponent<MeshRenderer>();
            // Tint is scaled into three bands and capped. For example, 0.5 gives 1 (crown B), and
            // 1.0 gives 3, which is capped to 2 (crown C).
            renderer.sharedMaterials = new[] { trunkMaterial, crownMaterials[Mathf.Min(2, (int)(tree.Tint * 3f))] };
        }
    }

    private Material NewMaterial(string materialName, Color color)
    {
        // Same lookup as for water, except the last fallback is Standard.
        var shader = litShader != null ? litShader : Shader.Find("Universal Render Pipeline/Lit");
        if (shader == null)
        {
            shader = Shader.Find("Standard");
        }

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

        owned.Add(material);
        return material;
    }

    private void Clear()
    {
        // Destroying the root removes every sea, lake, river and tree object beneath it.
        if (root != null)
        {
            Destroy(root);
        }

        foreach (var resource in owned)
        {
            // Entries may already have been destroyed elsewhere, and Unity's null check skips
            // them.
            if (resource != null)
            {
                Destroy(resource);
            }
        }

        owned.Clear();
    }

    /// <summary>
    /// Frees the generated meshes and materials along with the component.
    /// </summary>
    private void OnDestroy()
    {
        Clear();
    }
}
