/*
 * Shows up to 128 box-built figures that share one cube mesh and six materials, moving them along
 * the road cells of a BuildingPlacement's occupancy grid. Configure stores the sources and sets
 * VisibleLimit, which builds the avatar pool. Each Tick refreshes a sorted copy of the road cells
 * when the road count changes, then activates the first min(limit, population) avatars. Each
 * active avatar's RoadWalker advances or respawns, and the avatar is placed between road surface
 * points with its limbs swinging. OnDestroy frees the generated objects, mesh and materials.
 */
using System.Collections.Generic;
using EpochCityBuilder.Construction;
using EpochCityBuilder.PopulationScene;
using UnityEngine;

namespace EpochCityBuilder.Citizens
{
    /// <summary>Real citizens as primitive "people": box body, head and limbs, clothes colour picked
    /// deterministically per citizen. The figures walk along the road network.</summary>
    public sealed class CityCitizens : MonoBehaviour
    {
        /// <summary>Walking speed along the roads.</summary>
        public float WalkSpeed { get; set; } = 1.4f;

        public Transform VisualRoot { get; private set; }
        public int PoolCount => pool.Count;
        public int ActiveCount { get; private set; }

        /// <summary>
        /// The pool only grows and avatars beyond the limit are hidden rather than removed, so the
        /// indices used by PositionOf and IsActive stay stable.
        /// </summary>
        private readonly List<Avatar> pool = new List<Avatar>();
        /// <summary>
        /// A sorted copy of the occupancy's road cells, rebuilt only when the road count changes.
        /// </summary>
        private readonly List<GridCell> roads = new List<GridCell>();
        /// <summary>
        /// Index 0 is used for heads, 1 for legs and 2–5 for clothes.
        /// </summary>
        private readonly List<Material> materials = new List<Material>();
        private BuildingPlacement placement;
        private CityPopulation population;
        private System.Func<GridCell, bool> isRoad;
        private Mesh cube;
        private int visualLimit;
        /// <summary>
        /// Starts at −1 so the first Tick's comparison with the road count differs and the list
        /// gets built.
        /// </summary>
        private int roadCount = -1;
        private bool hasConnectedRoad;

        public int VisibleLimit
        {
            get => visualLimit;
            set
            {
                // Example: 200 becomes 128 and −3 becomes 0. Before Configure, placement is null,
                // so no pool exists and ActiveCount ends at 0.
                visualLimit = Mathf.Clamp(value, 0, 128);
                // The limit must take effect immediately; otherwise a "0 visuals" ceiling still
                // left the avatars (and their frame cost) alive until the next road refresh.
                if (placement != null) EnsurePool();
                ActiveCount = 0;
                foreach (Avatar avatar in pool)
                    if (avatar.Root.activeSelf) ActiveCount++;
            }
        }

        /// <summary>
        /// The index must be below PoolCount, or the List indexer throws.
        /// </summary>
        public Vector3 PositionOf(int index) => pool[index].Root.transform.position;

        public bool IsActive(int index) => pool[index].Root.activeSelf;

        public void Configure(BuildingPlacement source, CityPopulation residents, int limit)
        {
            placement = source;
            population = residents;
            // Stored once and passed to every RoadWalker call in Tick.
            isRoad = source.Occupancy.IsRoad;
            VisibleLimit = limit;
        }

        private void EnsurePool()
        {
            // A null cube marks the first call: the root object, mesh and materials are created
            // once, and later calls only resize the pool.
            if (cube == null)
            {
                VisualRoot = new GameObject("Mieszkańcy (wizualizacja)").transform;
                VisualRoot.SetParent(transform, false);
                cube = CreateCube();
                var litShader = Shader.Find("Universal Render Pipeline/Lit");
                foreach (Color color in new[]
                {
                    new Color(0.73f, 0.52f, 0.36f), new Color(0.19f, 0.16f, 0.13f),
                    new Color(0.55f, 0.22f, 0.13f), new Color(0.18f, 0.35f, 0.4f),
                    new Color(0.46f, 0.42f, 0.18f), new Color(0.34f, 0.24f, 0.40f)
                })
                {
                    var material = new Material(litShader) { name = "Citizen cloth", color = color };
                    // Instancing lets the many identical parts that share a material be drawn in
                    // batches.
                    material.enableInstancing = true;
                    material.SetFloat("_Smoothness", 0f);
                    materials.Add(material);
                }
            }
            while (pool.Count < visualLimit) pool.Add(CreateAvatar(pool.Count));
            // Lowering the limit hides and stops the surplus avatars but does not shrink the pool.
            for (int index = visualLimit; index < pool.Count; index++)
            {
                pool[index].Walker.Stop();
                pool[index].Root.SetActive(false);
            }
        }

        private Transform Part(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = position;
            child.localScale = scale;
            child.gameObject.AddComponent<MeshFilter>().sharedMesh = cube;
            child.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
            return child;
        }

        private Avatar CreateAvatar(int index)
        {
            var root = new GameObject("Mieszkaniec " + (index + 1));
            root.transform.SetParent(VisualRoot, false);
            // Clothes cycle through materials 2–5: index 0 gets 2, index 1 gets 3, and index 5
            // gets 3.
            Material clothes = materials[2 + index % 4];
            Part(root.transform, "Tułów", new Vector3(0f, 1.08f, 0f), new Vector3(0.52f, 0.68f, 0.30f), clothes);
            Part(root.transform, "Głowa", new Vector3(0f, 1.64f, 0f), new Vector3(0.32f, 0.34f, 0.32f), materials[0]);
            // Four limb pivots at the shoulders/hips, so they can swing when walking.
            var limbs = new Transform[4];
            for (var i = 0; i < 4; i++)
            {
                bool leg = i >= 2;
                var pivot = new GameObject(leg ? "Noga" : "Ramię").transform;
                pivot.SetParent(root.transform, false);
                // Even i is the left side and odd i the right; arms sit at ±0.35 and height 1.38,
                // legs at ±0.14 and height 0.72. The model hangs below the pivot, so rotation
                // swings the limb from its top.
                pivot.localPosition = new Vector3((i % 2 == 0 ? -1f : 1f) * (leg ? 0.14f : 0.35f), leg ? 0.72f : 1.38f, 0f);
                Part(pivot, "Model", new Vector3(0f, leg ? -0.35f : -0.31f, 0f),
                    new Vector3(leg ? 0.2f : 0.16f, leg ? 0.7f : 0.62f, 0.22f), leg ? materials[1] : clothes);
                limbs[i] = pivot;
            }
            root.SetActive(false);
            // Seeding by index makes each avatar's walk repeatable, and starting Phase at the
            // index offsets the gaits.
            return new Avatar { Root = root, Limbs = limbs, Walker = new RoadWalker((uint)(index * 101)), Phase = index };
        }

        /// <summary>
        /// Builds a unit cube centred on the origin, so a Part's scale equals its size in metres.
        /// Each face has its own four vertices, 24 in all, so RecalculateNormals gives flat faces.
        /// </summary>
        private static Mesh CreateCube()
        {
            var mesh = new Mesh { name = "Shared citizen box" };
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            void Face(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                int start = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
                triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }
            var p = new Vector3(-0.5f, -0.5f, -0.5f); var q = new Vector3(0.5f, -0.5f, -0.5f);
            var r = new Vector3(0.5f, 0.5f, -0.5f); var s = new Vector3(-0.5f, 0.5f, -0.5f);
            var t = new Vector3(-0.5f, -0.5f, 0.5f); var u = new Vector3(0.5f, -0.5f, 0.5f);
            var v = new Vector3(0.5f, 0.5f, 0.5f); var w = new Vector3(-0.5f, 0.5f, 0.5f);
            Face(p, s, r, q); Face(u, v, w, t); Face(t, w, s, p);
            Face(q, r, v, u); Face(s, w, v, r); Face(t, p, q, u);
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Uses scaled time, so a time scale of 0 hits the non-positive guard in Tick and freezes
        /// the walkers.
        /// </summary>
        private void Update() => Tick(Time.deltaTime);

        /// <summary>Advance the pedestrians by one rendered frame. Kept separate from <see cref="Update"/>
        /// so callers can drive the exact same code path with a synthetic delta.</summary>
        public void Tick(float scaledSeconds)
        {
            if (placement == null || population == null || scaledSeconds <= 0f) return;
            GridOccupancy occupancy = placement.Occupancy;
            if (occupancy.RoadCount != roadCount)
            {
                roadCount = occupancy.RoadCount;
                roads.Clear();
                roads.AddRange(occupancy.RoadCells);
                // Sorting by Z then X makes the order independent of how RoadCells enumerates, so
                // spawn offsets pick the same cells each time.
                roads.Sort((a, b) => a.Z == b.Z ? a.X.CompareTo(b.X) : a.Z.CompareTo(b.Z));
                hasConnectedRoad = false;
                // Checking only the +X and +Z neighbours is enough: in any adjacent pair of roads,
                // one cell has the other in one of those two directions.
                foreach (GridCell road in roads)
                    if (occupancy.IsRoad(new GridCell(road.X + 1, road.Z)) || occupancy.IsRoad(new GridCell(road.X, road.Z + 1)))
                    { hasConnectedRoad = true; break; }
            }
            // Deterministic epochs may represent days or seconds of simulated time in one rendered frame.
            float seconds = Mathf.Min(scaledSeconds, 1f);
            // Only the first wanted pool entries are shown, so the visible count follows the
            // population up to the limit.
            int wanted = Mathf.Min(visualLimit, population.TotalPopulation);
            ActiveCount = 0;
            for (var index = 0; index < pool.Count; index++)
            {
                Avatar avatar = pool[index];
                var walker = avatar.Walker;
                // Without a single pair of adjacent road cells, walkers have nowhere to go, so
                // every avatar is hidden.
                if (index >= wanted || !hasConnectedRoad)
                {
                    walker.Stop();
                    avatar.Root.SetActive(false);
                    continue;
                }

                bool fresh = !walker.Active;
                if (walker.Active && !walker.Advance(seconds * Mathf.Max(0f, WalkSpeed), isRoad))
                    fresh = true; // reached a dead end → respawn on the road network
                // The index * 7 offset spreads the avatars' spawn searches across the sorted road
                // list; an avatar that cannot spawn stays hidden this frame and retries next Tick.
                if (fresh && !walker.TrySpawn(roads, index * 7, isRoad))
                {
                    avatar.Root.SetActive(false);
                    continue;
                }

                // Surface points are re-sampled only when the walker moves onto a new segment, not
                // every frame.
                if (fresh || !avatar.From.Equals(walker.From) || !avatar.To.Equals(walker.To))
                {
                    avatar.From = walker.From; avatar.To = walker.To;
                    avatar.Start = placement.RoadSurfacePoint(walker.From);
                    avatar.End = placement.RoadSurfacePoint(walker.To);
                }
                avatar.Root.SetActive(true);
                ActiveCount++;
                avatar.Root.transform.position = Vector3.Lerp(avatar.Start, avatar.End, walker.Fraction);
                Vector3 heading = avatar.End - avatar.Start;
                heading.y = 0f;
                // For a near-zero heading, the last facing is kept rather than calling
                // LookRotation with an empty vector.
                if (heading.sqrMagnitude > 0.001f) avatar.Root.transform.rotation = Quaternion.LookRotation(heading);
                // The phase advances at 7 radians per simulated second and the limbs swing ±24°.
                // The signs put the left arm against the left leg and in step with the right leg.
                avatar.Phase += seconds * 7f;
                float swing = Mathf.Sin(avatar.Phase) * 24f;
                for (var limb = 0; limb < 4; limb++)
                    avatar.Limbs[limb].localRotation = Quaternion.Euler(swing * (limb % 2 == 0 ? 1f : -1f) * (limb < 2 ? -1f : 1f), 0f, 0f);
            }
        }

        /// <summary>
        /// Avatar objects are children of VisualRoot and go with it; the runtime-created mesh and
        /// materials are not scene objects, so they are destroyed explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (VisualRoot != null) Destroy(VisualRoot.gameObject);
            if (cube != null) Destroy(cube);
            foreach (Material material in materials) if (material != null) Destroy(material);
        }

        /// <summary>
        /// From and To cache the walker's current segment so Tick can tell when it changes; Start
        /// and End are that segment's world-space surface points.
        /// </summary>
        private sealed class Avatar
        {
            public GameObject Root;
            public Transform[] Limbs;
            public RoadWalker Walker;
            public GridCell From, To;
            public Vector3 Start, End;
            public float Phase;
        }
    }
}
