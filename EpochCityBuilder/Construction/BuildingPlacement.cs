/*
 * Places buildings, draws roads and paints zones on a grid of 8-unit cells laid over the terrain,
 * and keeps the record of everything the city has built. Each frame, Update sends input to exactly
 * one of the zone tool, the road tool, building placement or building inspection. Each tool
 * previews its result with a check (CanPlace, TryRoadQuote or CanPaintZone) and then commits
 * through TryPlace, CommitRoad or TryPaintZone, which reserve cells in the shared GridOccupancy
 * and charge the treasury. When the simulation settles a day, DevelopZones turns painted plots
 * into city buildings or into family house projects, and Update advances those projects from
 * simulation time. On a flat, unbounded world, a build radius grows with the outermost building or
 * road, and cells near generated neighbour towns are refused. The Capture and Restore methods
 * rebuild roads, zones, buildings and family projects; completed family homes are looked up among
 * buildings that were already restored.
 */
using System;
using System.Collections.Generic;
using EpochCityBuilder.Citizens;
using EpochCityBuilder.Economy;
using EpochCityBuilder.PopulationScene;
using EpochCityBuilder.Simulation;
using EpochCityBuilder.World;
using EpochCityBuilder.Zoning;
using EpochCityBuilder.WorldGen;
using EpochCityBuilder.CameraControl;
using EpochCityBuilder.Persistence;
using EpochCityBuilder.PrivateHousing;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace EpochCityBuilder.Construction
{
    /// <summary>
    /// Most paths read world and view without a null check, so both must be assigned in the
    /// inspector or through Configure before the first Update or any placement call.
    /// </summary>
    public sealed class BuildingPlacement : MonoBehaviour
    {
        /// <summary>
        /// Combined with a running Time.timeScale into CanBuild, which gates selection, inspection,
        /// placement, road building, zone painting, zone development and undo; the Restore methods
        /// ignore it.
        /// </summary>
        public bool InputEnabled { get; set; } = true;
        /// <summary>
        /// Status text for the UI; most tool actions overwrite it, so it shows whichever step wrote
        /// last in the frame.
        /// </summary>
        public string Message { get; private set; } = "Wybierz budynek, aby rozpocząć.";
        /// <summary>
        /// Rebuilt on every AdvancePrivateHousing call; each unfinished site overwrites it, so it
        /// holds the line for the last unfinished site in familySites, or stays empty when none is
        /// under construction.
        /// </summary>
        public string PrivateHousingStatus { get; private set; } = "";
        /// <summary>
        /// Default catalogue used until ImportDefinitions replaces it. Index order matters
        /// elsewhere: BuildTown uses entry 0 as its house, the placeholder cube height in
        /// BuildBuilding depends on indices 0 and 1, and ZoneIndex maps zone kinds to entries by
        /// Id.
        /// </summary>
        [SerializeField] PlaceableBuilding[] buildings =
        {
            new PlaceableBuilding { Id = "house", DisplayName = "Dom", FootprintCells = new Vector2Int(2, 2) },
            new PlaceableBuilding { Id = "shop", DisplayName = "Sklep", FootprintCells = new Vector2Int(2, 2) },
            new PlaceableBuilding { Id = "workshop", DisplayName = "Warsztat", FootprintCells = new Vector2Int(3, 2) }
        };
        [SerializeField] SeededTerrain world;
        [SerializeField] Camera view;
        [SerializeField] CityEconomy economy;
        [SerializeField] CityPopulation population;
        [SerializeField] CitySimulation simulation;
        /// <summary>
        /// Building roots in placement order; UndoLast walks it from the end, and PlacedBuildings
        /// reports in this order.
        /// </summary>
        readonly List<GameObject> placed = new();
        /// <summary>
        /// One record per building root: the amount UndoLast refunds (the price at placement, or
        /// the family's build cost for family homes), the catalogue id, the origin cell and the
        /// quarter turns. Membership in this dictionary is what makes an object inspectable and
        /// countable in BuildingCounts.
        /// </summary>
        readonly Dictionary<GameObject, (long refund, string id, Vector2Int cell, int turns)> paid = new();
        /// <summary>
        /// Every family project, both finished and unfinished; a finished one keeps its entry with
        /// Home set, so AdvancePrivateHousing skips it.
        /// </summary>
        readonly List<FamilySite> familySites = new();
        /// <summary>
        /// Maps a finished family home back to its project, so FamilyOwnerOf can tell family houses
        /// from city buildings.
        /// </summary>
        readonly Dictionary<GameObject, FamilySite> familyHomes = new();
        /// <summary>
        /// The next family id starts at 1, so an owner id of 0 from FamilyOwnerOf always means "not
        /// a family home".
        /// </summary>
        int nextFamilyId = 1;
        /// <summary>
        /// Era 0 to 3 recorded for each road cell. It selects the road material and lamp prefab,
        /// and NeedsLighter reads it; a cell with no entry reads as era 0.
        /// </summary>
        readonly Dictionary<GridCell, int> roadEras = new();
        /// <summary>
        /// Lamps currently standing, keyed by cell and slot: the lamp transform and the sidewalk
        /// point from which it is lit. RefreshRoadTile clears and refills a cell's four slots.
        /// </summary>
        readonly Dictionary<LampSpot, (Transform lamp, Vector3 point)> lamps = new();
        /// <summary>
        /// Lighting level from 0 to 1 set through SetLampLit. LampLit only reads it for lamps that
        /// need a lighter; a missing value reads as unlit.
        /// </summary>
        readonly Dictionary<LampSpot, float> lampLit = new();
        /// <summary>
        /// The building and road counts at which buildRadius was last computed; -1 makes the first
        /// BuildRadius read recompute.
        /// </summary>
        int limitsBuildings = -1, limitsRoads = -1;
        /// <summary>
        /// Cached result of BuildRadius, valid while both counts match the values above.
        /// </summary>
        float buildRadius = (float)CityLimits.BaseBuildRadius;
        /// <summary>
        /// Neighbour town centres, filled lazily by Towns; stays null on a bounded map.
        /// </summary>
        IReadOnlyList<(double X, double Z)> towns;
        /// <summary>
        /// Outline of the build radius, created the first time a tool is active on an unbounded
        /// world.
        /// </summary>
        LineRenderer limitRing;
        GridOccupancy occupancy;
        /// <summary>
        /// Found in Awake. When it is absent, tree clearing is skipped and IsWaterAt reports no
        /// water on flat ground.
        /// </summary>
        InfiniteGrassField grassField;
        GameObject preview;
        /// <summary>
        /// Root of the building being inspected, or null. It can point at an object whose record
        /// was removed, which HasInspection detects.
        /// </summary>
        GameObject inspected;
        /// <summary>
        /// selected is an index into buildings, or -1 for no building tool. quarterTurns is a
        /// rotation from 0 to 3 in 90-degree steps, shared by the building and zone tools and reset
        /// when either tool is selected.
        /// </summary>
        int selected = -1, quarterTurns;
        /// <summary>
        /// Origin cell chosen by FitPlot in the latest Update; the left-click placement uses it.
        /// </summary>
        Vector2Int candidate;
        /// <summary>
        /// Optional UI hit test; when unset, the pointer is treated as not over UI.
        /// </summary>
        public System.Func<bool> PointerOverUI;
        /// <summary>
        /// World units per grid cell. Every cell-to-world conversion multiplies by it, and
        /// RoadTileMesh and SlotBase assume the 8-unit size.
        /// </summary>
        public const float CellSize = 8f;
        /// <summary>
        /// Largest height spread that counts as level ground in BuildBuilding; above it, a
        /// foundation slab is added.
        /// </summary>
        const float FlatTolerance = 0.15f;
        [SerializeField] Material validMaterial, invalidMaterial, foundationMaterial;
        [SerializeField] Material[] buildingMaterials;
        [SerializeField] Material[] roadEraMaterials;
        [SerializeField] GameObject[] lampPrefabs;
        /// <summary>
        /// Per-era distance, along the lamp's facing, added when computing the sidewalk stand point
        /// in RefreshRoadTile; indexed by road era.
        /// </summary>
        static readonly float[] LampReach = { 0.7f, 0f, 0f, 1.75f };
        /// <summary>
        /// Pole bases in tile units from 0 to 8 for slots 0 to 3: slot 0 on the low-z edge, slot 1
        /// on the high-z edge, slot 2 on the low-x edge, slot 3 on the high-x edge.
        /// </summary>
        static readonly Vector2[] SlotBase = { new(0f, .5f), new(0f, 7.5f), new(.5f, 0f), new(7.5f, 0f) };
        /// <summary>
        /// Facing for each slot, pointing from its edge toward the tile centre.
        /// </summary>
        static readonly Vector2[] SlotFacing = { Vector2.up, Vector2.down, Vector2.right, Vector2.left };
        Mesh roadTileMesh;
        /// <summary>
        /// Reused property blocks, so tiles and lamps can share materials while carrying their own
        /// edge and lighting values.
        /// </summary>
        MaterialPropertyBlock roadBlock, lampBlock;
        /// <summary>
        /// Cached shader property ids: edge flags, the two lamp-pool vectors and the lamp lit
        /// level.
        /// </summary>
        static readonly int EdgesId = Shader.PropertyToID("_Edges");
        static readonly int LampXId = Shader.PropertyToID("_LampX");
        static readonly int LampZId = Shader.PropertyToID("_LampZ");
        static readonly int LitId = Shader.PropertyToID("_Lit");
        [SerializeField] GameObject roadTilePrefab;
        /// <summary>
        /// Cost per new road cell passed to GridOccupancy; Min(1) keeps any new road from being
        /// free.
        /// </summary>
        [SerializeField, Min(1)] int roadCostPerCell = 10;
        /// <summary>
        /// Pool of preview cubes reused by UpdateRoadTool; it only grows, and surplus tiles are
        /// deactivated.
        /// </summary>
        readonly List<GameObject> roadPreview = new();
        /// <summary>
        /// True between a left press and the release or cancel of a road stroke; roadStart holds
        /// the cell where the stroke began.
        /// </summary>
        bool drawingRoad;
        GridCell roadStart;
        /// <summary>
        /// Era road tiles by cell, used by RefreshRoadTile and ApplyPools; cube and prefab road
        /// tiles are not recorded here.
        /// </summary>
        readonly Dictionary<GridCell, GameObject> roadTiles = new();
        GameObject zonePreview;
        /// <summary>
        /// Painted zone plots; DevelopZones consumes them and building or road placement removes
        /// those it overlaps.
        /// </summary>
        readonly ZoningPlan zones = new();
        readonly List<GameObject> zoneMarkers = new();
        /// <summary>
        /// Marker materials created once by RefreshZoneMarkers, one per ZoneKind in enum order, and
        /// destroyed in OnDestroy.
        /// </summary>
        readonly List<Material> zoneMaterials = new();

        /// <summary>
        /// A family house project: purchase and progress state in Build, the plot position,
        /// household size and the scene objects. Home stays null until construction completes.
        /// Until then, Site owns the reserved cells and carries the staged models and the worker.
        /// </summary>
        sealed class FamilySite
        {
            public FamilyBuild Build;
            public Vector2Int Cell;
            public int Turns;
            public int Members;
            public GameObject Site;
            public GameObject Home;
            public GameObject Worker;
            /// <summary>
            /// Four construction stages in order: foundation, frame, walls, roof.
            /// AdvancePrivateHousing shows every stage up to the current one.
            /// </summary>
            public GameObject[] Stages;
            /// <summary>
            /// Shoulder pivot of the worker's arm; rotating it swings the hammer child.
            /// </summary>
            public Transform Arm;
        }

        /// <summary>
        /// Requires the inspected root to still have a record in paid, so a building removed by
        /// UndoLast stops counting as inspected even before the field is cleared.
        /// </summary>
        public bool HasInspection => inspected != null && paid.ContainsKey(inspected);
        public event Action InspectionChanged;
        /// <summary>
        /// Raises InspectionChanged only when something was inspected, so repeated calls stay
        /// silent.
        /// </summary>
        public void CloseInspection()
        {
            // The `is null` test bypasses Unity's destroyed-object equality, so a reference to a
            // destroyed building still counts as set here and is cleared, with the event raised.
            if (inspected is null)
                return;
            inspected = null;
            InspectionChanged?.Invoke();
        }
        /// <summary>
        /// Refused while any tool is active, while building is disabled or while the pointer is
        /// over UI. A root without a record closes any current inspection. Re-inspecting the same
        /// root returns true without raising the event again.
        /// </summary>
        public bool Inspect(GameObject root)
        {
            if (!CanBuild || HasActiveTool || (PointerOverUI?.Invoke() ?? false))
                return false;
            if (root == null || !paid.ContainsKey(root))
            {
                CloseInspection();
                return false;
            }
            if (inspected == root)
                return true;
            inspected = root;
            InspectionChanged?.Invoke();
            return true;
        }
        /// <summary>
        /// Casts up to 3000 units against every layer, ignoring triggers, then walks up the parents
        /// of the hit because the collider usually belongs to a child of a prefab under the
        /// recorded root. A miss, or a hit on anything unrecorded, closes the inspection.
        /// </summary>
        public bool TryInspectAtScreenPoint(Vector2 point)
        {
            if (!CanBuild || HasActiveTool || (PointerOverUI?.Invoke() ?? false) || view == null)
                return false;
            if (Physics.Raycast(view.ScreenPointToRay(point), out RaycastHit hit, 3000f, -1, QueryTriggerInteraction.Ignore))
            {
                for (Transform origin = hit.transform; origin != null; origin = origin.parent)
                    if (paid.ContainsKey(origin.gameObject))
                        return Inspect(origin.gameObject);
            }
            CloseInspection();
            return false;
        }
        /// <summary>
        /// Fills info from the building's record and its catalogue entry. If the record is gone, or
        /// the catalogue no longer has its id (for example after ImportDefinitions), the inspection
        /// is closed and false is returned.
        /// </summary>
        public bool TryGetInspection(out BuildingInspection info)
        {
            info = default;
            if (!HasInspection)
            {
                CloseInspection();
                return false;
            }
            var record = paid[inspected];
            var type = Array.Find(buildings, b => b.Id == record.id);
            if (type == null)
            {
                CloseInspection();
                return false;
            }
            // Occupancy, capacity and upkeep fall back to 0 when the matching system is not
            // configured.
            int occupants = population != null ? population.OccupantsOf(inspected) : 0;
            int capacity = population != null ? population.CapacityOf(inspected) : 0;
            long upkeep = simulation != null ? simulation.UpkeepFor(record.id) : 0L;
            info = new BuildingInspection(inspected, record.id, inspected.name, type.Category,
                SizeFor(Array.IndexOf(buildings, type), record.turns), occupants, capacity, record.refund, upkeep,
                null, null, FamilyOwnerOf(inspected));
            return true;
        }
        /// <summary>
        /// Computed once from the world seed and centre, and only on an unbounded world. Otherwise
        /// it returns null, which NearTown treats as having no towns.
        /// </summary>
        IReadOnlyList<(double X, double Z)> Towns
        {
            get
            {
                if (towns != null || world == null || !UnboundedGrid)
                    return towns;
                Vector3 center = world.Center;
                towns = CityLimits.NeighbourTowns(world.Seed, center.x, center.z);
                return towns;
            }
        }
        /// <summary>
        /// Recomputed only when the building or road count differs from the last computation. The
        /// new value is the greatest horizontal distance from the world centre to any building root
        /// or road surface point, which CityLimits.BuildRadius turns into the allowed radius.
        /// Example: a single building 30 units east and 40 north of the centre gives an outermost
        /// distance of 50.
        /// </summary>
        public float BuildRadius
        {
            get
            {
                if (limitsBuildings == Count && limitsRoads == RoadCount)
                    return buildRadius;
                limitsBuildings = Count;
                limitsRoads = RoadCount;
                Vector3 center = world.Center;
                float outermost = 0f;
                // Entries in placed can be destroyed objects, which Unity's null check skips.
                foreach (var building in placed)
                    if (building != null)
                        outermost = Mathf.Max(outermost, Flat(building.transform.position - center));
                foreach (var cell in Occupancy.RoadCells)
                    outermost = Mathf.Max(outermost, Flat(RoadSurfacePoint(cell) - center));
                buildRadius = (float)CityLimits.BuildRadius(outermost);
                return buildRadius;
            }
        }
        /// <summary>
        /// Horizontal distance only; height is ignored. (3, 10, 4) gives 5.
        /// </summary>
        static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;
        /// <summary>
        /// Always true on a bounded map. Otherwise, a footprint is refused within 160 units of a
        /// town centre, and must fit inside BuildRadius once half its longer side is added to the
        /// distance of its centre. Example: a 2x2 footprint adds 8 units, so a centre 100 units out
        /// needs a radius of at least 108.
        /// </summary>
        bool WithinCityLimits(Vector2Int cell, Vector2Int size)
        {
            if (!UnboundedGrid)
                return true;
            Vector3 position = CellCenter(cell, size, 0f);
            if (NearTown(position, 160d))
                return false;
            return Flat(position - world.Center) + Mathf.Max(size.x, size.y) * CellSize * 0.5f <= BuildRadius;
        }
        /// <summary>
        /// Strict comparison: a point exactly at the radius is not near.
        /// </summary>
        bool NearTown(Vector3 position, double radius)
        {
            if (Towns == null)
                return false;
            foreach (var (x, z) in Towns)
                if (new Vector2((float)(position.x - x), (float)(position.z - z)).magnitude < radius)
                    return true;
            return false;
        }
        /// <summary>
        /// On an unbounded world, installs a camera focus clamp that asks CityLimits for the
        /// current radius and towns on every call, so the allowed area follows the growing city. It
        /// skips cameras that already clamp to the world. It then builds every neighbour town at
        /// the height of the world centre.
        /// </summary>
        void InitCityLimits()
        {
            if (!UnboundedGrid || world == null)
                return;
            var camera = FindAnyObjectByType<CityCamera>();
            if (camera != null && !camera.ClampToWorld)
                camera.FocusLimit = focus =>
                {
                    Vector3 center = world.Center;
                    var (x, z) = CityLimits.ClampFocus(focus.x, focus.z, center.x, center.z, BuildRadius, Towns);
                    return new Vector3((float)x, focus.y, (float)z);
                };
            foreach (var (x, z) in Towns)
                BuildTown(new Vector3((float)x, world.SurfaceHeight(world.Center), (float)z));
        }
        /// <summary>
        /// The limit ring is created lazily the first time a tool is active and is only toggled
        /// afterwards. While visible, it is redrawn every frame as a 96-point loop at the current
        /// BuildRadius, slightly above the surface at the world centre.
        /// </summary>
        void LateUpdate()
        {
            if (!UnboundedGrid || world == null)
                return;
            bool visible = HasActiveTool || ZoneToolSelected;
            if (limitRing == null)
            {
                if (!visible)
                    return;
                limitRing = new GameObject("Granica miasta").AddComponent<LineRenderer>();
                limitRing.transform.SetParent(transform, false);
                limitRing.loop = true;
                limitRing.positionCount = 96;
                limitRing.widthMultiplier = 1.5f;
                limitRing.sharedMaterial = validMaterial;
                limitRing.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            limitRing.enabled = visible;
            if (!visible)
                return;
            float radius = BuildRadius;
            float ringHeight = world.SurfaceHeight(world.Center) + 0.25f;
            Vector3 center = world.Center;
            for (int i = 0; i < 96; i++)
            {
                // Even spacing around the circle: point 24 of 96 lands at an angle of pi/2.
                float a = i * Mathf.PI * 2f / 96f;
                limitRing.SetPosition(i, new Vector3(center.x + Mathf.Cos(a) * radius, ringHeight,
                    center.z + Mathf.Sin(a) * radius));
            }
        }
        /// <summary>
        /// Builds a decorative town with no gameplay record. Its cross of road cells spans -4 to 4
        /// on both axes (17 cells, since the centre is shared). Up to 16 houses stand 13 units off
        /// the arms at odd offsets from -3 to 3 and face the road. Four lamps use the era-0 prefab.
        /// </summary>
        void BuildTown(Vector3 centre)
        {
            var town = new GameObject("Sąsiednia osada").transform;
            town.SetParent(transform, false);
            town.position = centre;
            // The set lets each town tile test its four neighbours when setting edge flags.
            var cells = new HashSet<Vector2Int>();
            for (int i = -4; i <= 4; i++)
            {
                cells.Add(new Vector2Int(i, 0));
                cells.Add(new Vector2Int(0, i));
            }
            if (UseEraRoads)
                foreach (var cell in cells)
                {
                    var t = new GameObject("Droga osady");
                    t.transform.SetParent(town, false);
                    t.transform.localPosition = new Vector3(cell.x * CellSize, 0.03f, cell.y * CellSize);
                    t.AddComponent<MeshFilter>().sharedMesh = RoadTileMesh;
                    var r = t.AddComponent<MeshRenderer>();
                    r.sharedMaterial = roadEraMaterials[0];
                    var b = new MaterialPropertyBlock();
                    // Edge flags in left, right, down, up order, the same order as
                    // RefreshRoadTile: 1 where no town road continues on that side.
                    b.SetVector(EdgesId, new Vector4(cells.Contains(cell + Vector2Int.left) ? 0 : 1,
                        cells.Contains(cell + Vector2Int.right) ? 0 : 1,
                        cells.Contains(cell + Vector2Int.down) ? 0 : 1,
                        cells.Contains(cell + Vector2Int.up) ? 0 : 1));
                    r.SetPropertyBlock(b);
                }
            PlaceableBuilding house = buildings.Length > 0 ? buildings[0] : null;
            if (house == null)
                return;
            // Seeded from the rounded centre, so a town at the same place always gets the same
            // gaps and variants. A centre at (100, 50) seeds 100 * 7919 + 50 = 791950.
            var rng = new System.Random(Mathf.RoundToInt(centre.x) * 7919 + Mathf.RoundToInt(centre.z));
            for (int i = -3; i <= 3; i += 2)
            {
                if (i == 0) continue;
                foreach (var (local, facing) in new[]
                {
                    (new Vector3(i * CellSize, 0, 13f), Vector3.back),
                    (new Vector3(i * CellSize, 0, -13f), Vector3.forward),
                    (new Vector3(13f, 0, i * CellSize), Vector3.left),
                    (new Vector3(-13f, 0, i * CellSize), Vector3.right)
                })
                {
                    if (rng.NextDouble() < 0.25) continue; // gap between houses
                    // A variant is drawn only when variants exist; otherwise the base prefab is
                    // used, and a null prefab leaves the spot empty.
                    GameObject prefab = house.Variants != null && house.Variants.Length > 0
                        ? house.Variants[rng.Next(house.Variants.Length)] : house.Prefab;
                    if (prefab == null) continue;
                    var instance = Instantiate(prefab, town, false);
                    instance.transform.localPosition = local + Vector3.up * 0.02f;
                    instance.transform.localRotation = Quaternion.LookRotation(facing);
                }
            }
            if (lampPrefabs != null && lampPrefabs.Length > 0 && lampPrefabs[0] != null)
                foreach (var local in new[] {
                    new Vector3(4.5f, 0, 4.5f), new Vector3(-4.5f, 0, -4.5f),
                    new Vector3(4.5f, 0, -20f), new Vector3(-20f, 0, 4.5f) })
                    Instantiate(lampPrefabs[0], town, false).transform.localPosition = local;
        }
        /// <summary>
        /// Simulation days elapsed, counting from the start of day 1, scaled by
        /// FamilyBuild.ReferenceDay. Day 3 at half the day gives 2.5 * ReferenceDay; without a
        /// simulation, time stays at 0.
        /// </summary>
        double PrivateTime => simulation == null ? 0d : (simulation.CurrentDay - 1 + simulation.NormalizedTimeOfDay) * FamilyBuild.ReferenceDay;
        /// <summary>
        /// Returns 0 for city buildings, unknown objects and null; family ids start at 1.
        /// </summary>
        public int FamilyOwnerOf(GameObject home) => home != null && familyHomes.TryGetValue(home, out var family) ? family.Build.Id : 0;
        public int PrivateProjectCount => familySites.Count;

        /// <summary>
        /// Used as the development callback for private housing plots; returning false leaves the
        /// plot for a later day. Order matters: the site object is created before occupancy because
        /// it becomes the owner of the reserved cells, and the purchase runs last. A refused
        /// purchase or an exception releases the cells and destroys the site before returning or
        /// rethrowing.
        /// </summary>
        bool TryStartFamilyBuild(ZonePlot plot)
        {
            // Families are only offered in the medieval era, and only when houses have a capacity
            // of at least one member.
            if (simulation == null || population == null || population.HouseCapacity < 1 || simulation.Era != Era.Medieval)
            {
                Message = "Działka rodzinna: pierwszy wariant jest dostępny w średniowieczu.";
                return false;
            }
            // Rechecks the terrain, road access and house price at development time, since the
            // plot may have changed since it was painted; a failure here leaves Message as it was.
            if (!ZoneTerrain(plot, out _) || !ZoningPlan.HasRoad(plot, Occupancy) || !economy.TryGetPrice("house", out long cost))
                return false;
            // A house priced above 250 is refused before any object or cell is touched.
            if (cost > 250L)
            {
                Message = "Rodziny nie stać na grunt i dom.";
                return false;
            }
            var site = new FamilySite
            {
                Cell = new Vector2Int(plot.Cell.X, plot.Cell.Z),
                Turns = plot.Turns,
                Members = population.HouseCapacity
            };
            CreateFamilySite(site);
            if (!Occupancy.TryOccupyBuilding(BuildingCells(site.Cell, SizeFor(ZoneIndex(ZoneKind.Housing), site.Turns)), site.Site))
            {
                Destroy(site.Site);
                return false;
            }
            try
            {
                // Charges the family's savings for the plot price and prices the house at the
                // current private time, with the city treasury taking part in the sale, as the
                // message below reports.
                if (!FamilyBuild.TryBuy(nextFamilyId, FamilyBuild.ArrivalSavings, FamilyBuild.PlotPrice, cost, PrivateTime, economy.Treasury, out var build))
                {
                    Occupancy.ReleaseBuilding(site.Site);
                    Destroy(site.Site);
                    Message = "Rodziny nie stać na grunt i dom.";
                    return false;
                }
                site.Build = build;
                familySites.Add(site);
                // The id only advances after a successful purchase, so failed attempts use up no
                // ids.
                nextFamilyId++;
                ClearTrees(site.Cell, SizeFor(ZoneIndex(ZoneKind.Housing), site.Turns));
                Message = $"Rodzina {build.Id} kupiła działkę. Miasto otrzymało {build.LandCost} den.";
                return true;
            }
            catch
            {
                Occupancy.ReleaseBuilding(site.Site);
                Destroy(site.Site);
                throw;
            }
        }
        /// <summary>
        /// Builds one unit-cube part of a site. Its collider is removed unless asked for, so only
        /// the foundation keeps one.
        /// </summary>
        GameObject SitePart(Transform parent, string name, Vector3 local, Vector3 scale, Material material, bool collider = false)
        {
            var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = local;
            part.transform.localScale = scale;
            part.GetComponent<Renderer>().sharedMaterial = material;
            if (!collider)
                Destroy(part.GetComponent<Collider>());
            return part;
        }
        /// <summary>
        /// Builds the staged site model at the housing footprint, resting on the lowest sampled
        /// height plus 0.2 and rotated with the plot. The foundation is shown first and the other
        /// stages are hidden. The worker is hidden until AdvancePrivateHousing sees working hours.
        /// </summary>
        void CreateFamilySite(FamilySite site)
        {
            Vector2Int size = SizeFor(ZoneIndex(ZoneKind.Housing), site.Turns);
            SampleHeights(site.Cell, size, out float bottom, out _);
            site.Site = new GameObject("Budowa rodziny");
            site.Site.transform.SetParent(transform, false);
            site.Site.transform.position = CellCenter(site.Cell, size, bottom + 0.2f);
            site.Site.transform.rotation = Quaternion.Euler(0f, site.Turns * 90f, 0f);
            // The first building material serves as wood, so buildingMaterials must hold at least
            // one entry.
            Material wood = buildingMaterials[0];
            site.Stages = new GameObject[4];
            site.Stages[0] = SitePart(site.Site.transform, "Fundamenty", Vector3.zero, new Vector3(13f, .3f, 13f), foundationMaterial, true);
            site.Stages[1] = new GameObject("Konstrukcja");
            site.Stages[1].transform.SetParent(site.Site.transform, false);
            // Four posts at the plus and minus 5 corners form the frame stage.
            foreach (float x in new[] { -5f, 5f })
                foreach (float z in new[] { -5f, 5f })
                    SitePart(site.Stages[1].transform, "Słup", new Vector3(x, 2f, z), new Vector3(.4f, 4f, .4f), wood);
            site.Stages[2] = SitePart(site.Site.transform, "Ściany", new Vector3(0f, 2f, 0f), new Vector3(10f, 4f, 10f), wood);
            site.Stages[3] = SitePart(site.Site.transform, "Dach w budowie", new Vector3(0f, 4.2f, 0f), new Vector3(11f, .4f, 11f), foundationMaterial);
            for (int i = 1; i < site.Stages.Length; i++)
                site.Stages[i].SetActive(false);
            site.Worker = new GameObject("Budowniczy rodziny");
            site.Worker.transform.SetParent(site.Site.transform, false);
            site.Worker.transform.localPosition = new Vector3(6.5f, 0f, 0f);
            SitePart(site.Worker.transform, "Tułów", new Vector3(0f, 1f, 0f), new Vector3(.6f, .8f, .35f), wood);
            SitePart(site.Worker.transform, "Głowa", new Vector3(0f, 1.65f, 0f), new Vector3(.35f, .35f, .35f), wood);
            SitePart(site.Worker.transform, "Nogi", new Vector3(0f, .35f, 0f), new Vector3(.4f, .7f, .3f), foundationMaterial);
            site.Arm = new GameObject("Ramię z młotkiem").transform;
            site.Arm.SetParent(site.Worker.transform, false);
            // The pivot sits at shoulder height, and the arm and hammer hang below it, so rotating
            // the pivot swings the hammer.
            site.Arm.localPosition = new Vector3(-.4f, 1.4f, 0f);
            SitePart(site.Arm, "Ręka", new Vector3(0f, -.3f, 0f), new Vector3(.15f, .6f, .15f), wood);
            SitePart(site.Arm, "Młotek", new Vector3(0f, -.6f, .1f), new Vector3(.4f, .16f, .16f), foundationMaterial);
            site.Worker.SetActive(false);
        }
        /// <summary>
        /// Runs every Update and around save and load. Each unfinished project advances to the
        /// current private time. A completed one gives up the site's cells, which must come first
        /// because RestoreBuilding reserves the same cells for the real house. The house then has
        /// its record rewritten, is linked to the family and gets the household as occupants, and
        /// the site is destroyed. Unfinished projects update their stage models, worker and status
        /// line.
        /// </summary>
        public void AdvancePrivateHousing()
        {
            if (simulation == null)
                return;
            double now = PrivateTime;
            PrivateHousingStatus = "";
            foreach (var site in familySites)
            {
                if (site.Home != null)
                    continue;
                site.Build.AdvanceTo(now, FamilyBuild.ReferenceDay);
                if (site.Build.Complete)
                {
                    Occupancy.ReleaseBuilding(site.Site);
                    // RestoreBuilding also adds the house to placed and paid and notifies
                    // population, so the family home counts like any other building.
                    site.Home = RestoreBuilding("house", site.Cell, site.Turns);
                    var existing = paid[site.Home];
                    // Build money was paid by the family, not by the city.
                    paid[site.Home] = (site.Build.BuildCost, existing.id, existing.cell, existing.turns);
                    // Linking the home here makes UndoLast skip it and lets FamilyOwnerOf report
                    // its family.
                    familyHomes.Add(site.Home, site);
                    population.SetOccupants(site.Home, site.Members);
                    Destroy(site.Site);
                    continue;
                }
                for (int i = 0; i < site.Stages.Length; i++)
                    site.Stages[i].SetActive(i <= site.Build.Stage);
                bool working = FamilyBuild.IsWorking(now, FamilyBuild.ReferenceDay);
                site.Worker.SetActive(working);
                if (working)
                    site.Arm.localRotation = Quaternion.Euler((float)Math.Sin(now * 8d) * 50f, 0f, 0f);
                string stage = site.Build.Stage switch { 0 => "Fundamenty", 1 => "Konstrukcja", 2 => "Ściany", _ => "Dach" };
                // Progress is truncated to a whole percent: work at half of RequiredWork shows 50.
                PrivateHousingStatus = $"Rodzina {site.Build.Id} · {stage} {(int)(site.Build.Work / FamilyBuild.RequiredWork * 100.0)}% · {(working ? "Pracuje" : "Odpoczywa")}";
            }
        }
        /// <summary>
        /// Advances every project first, so the saved work and observed time match the current
        /// moment. HomePlaced tells restore whether to look for a finished house or rebuild a site.
        /// </summary>
        public List<FamilyProjectState> CaptureFamilyProjects()
        {
            AdvancePrivateHousing();
            var states = new List<FamilyProjectState>();
            foreach (var site in familySites)
                states.Add(new FamilyProjectState
                {
                    Id = site.Build.Id, CellX = site.Cell.x, CellY = site.Cell.y, RotationSteps = site.Turns,
                    Members = site.Members, InitialSavings = site.Build.InitialSavings,
                    Savings = site.Build.Savings, LandCost = site.Build.LandCost, BuildCost = site.Build.BuildCost,
                    Work = site.Build.Work, ObservedTime = site.Build.ObservedTime,
                    HomePlaced = site.Home != null
                });
            return states;
        }

        /// <summary>
        /// Must run after buildings are restored. A finished project is matched to the first placed
        /// house with the same cell and turns, and throws FormatException if none exists. An
        /// unfinished one rebuilds its site and reserves its cells, throwing if they are taken.
        /// nextFamilyId ends above the highest restored id, and a final advance brings visuals and
        /// status up to date.
        /// </summary>
        public void RestoreFamilyProjects(IReadOnlyList<FamilyProjectState> states)
        {
            foreach (var state in states)
            {
                var build = FamilyBuild.Restore(state.Id, state.InitialSavings, state.Savings, state.LandCost,
                    state.BuildCost, state.Work, state.ObservedTime);
                var site = new FamilySite
                {
                    Build = build, Cell = new Vector2Int(state.CellX, state.CellY),
                    Turns = state.RotationSteps, Members = state.Members
                };
                if (state.HomePlaced)
                {
                    foreach (var building in placed)
                        if (paid[building].id == "house" && paid[building].cell == site.Cell && paid[building].turns == site.Turns)
                        {
                            site.Home = building;
                            break;
                        }
                    if (site.Home == null)
                        throw new FormatException("Brak domu zapisanej rodziny.");
                    var existing = paid[site.Home];
                    // Reapplies the family's build cost as the recorded amount, as completion
                    // does, since RestoreBuilding recorded the city's price.
                    paid[site.Home] = (site.Build.BuildCost, existing.id, existing.cell, existing.turns);
                    familyHomes.Add(site.Home, site);
                }
                else
                {
                    CreateFamilySite(site);
                    if (!Occupancy.TryOccupyBuilding(BuildingCells(site.Cell, SizeFor(ZoneIndex(ZoneKind.Housing), site.Turns)), site.Site))
                        throw new FormatException("Zajęta działka rodziny.");
                    ClearTrees(site.Cell, SizeFor(ZoneIndex(ZoneKind.Housing), site.Turns));
                }
                familySites.Add(site);
                nextFamilyId = Math.Max(nextFamilyId, state.Id + 1);
            }
            AdvancePrivateHousing();
        }

        public bool ManualLampLighting { get; set; }
        public IReadOnlyCollection<LampSpot> LampSpots => lamps.Keys;
        public int LampCount => lamps.Count;

        /// <summary>
        /// Dictionary lookups: an unknown spot throws, so callers should take spots from LampSpots.
        /// </summary>
        public Vector3 LampStandPoint(LampSpot spot) => lamps[spot].point;
        public Vector3 LampPosition(LampSpot spot) => lamps[spot].lamp.position;
        /// <summary>
        /// Whether someone must light this lamp: only while lamps are lit by hand,
        /// and only in eras without street lighting.
        /// </summary>
        public bool NeedsLighter(LampSpot spot) =>
            ManualLampLighting && lamps.ContainsKey(spot) && RoadEraAt(spot.Cell) < 3;
        /// <summary>
        /// A lamp that does not exist reads 0. A lamp that needs no lighter reads 1. A hand-lit
        /// lamp reads its stored level, or 0 before it was ever set. Example: with manual lighting
        /// on, an era-1 lamp set to 0.4 reads 0.4, and an era-3 lamp reads 1.
        /// </summary>
        public float LampLit(LampSpot spot) =>
            lamps.ContainsKey(spot) ? NeedsLighter(spot) ? (lampLit.TryGetValue(spot, out float lit) ? lit : 0f) : 1f : 0f;
        /// <summary>
        /// Unknown spots are ignored and store nothing. The level is clamped, then pushed to every
        /// renderer of the lamp, reading each existing block first so other per-renderer values
        /// survive.
        /// </summary>
        public void SetLampLit(LampSpot spot, float lit)
        {
            if (!lamps.TryGetValue(spot, out var entry))
                return;
            lampLit[spot] = Mathf.Clamp01(lit);
            lampBlock ??= new MaterialPropertyBlock();
            float value = LampLit(spot);
            foreach (var renderer in entry.lamp.GetComponentsInChildren<MeshRenderer>())
            {
                renderer.GetPropertyBlock(lampBlock);
                lampBlock.SetFloat(LitId, value);
                renderer.SetPropertyBlock(lampBlock);
            }
            // Pools are refreshed on the lamp's own tile and on the one neighbour whose pool
            // vector reads this lamp: slots 0 and 1 are read by the tile to the west (through its
            // east window), slots 2 and 3 by the tile to the south (through its north window).
            ApplyPools(spot.Cell);
            ApplyPools(spot.Slot < 2 ? new GridCell(spot.Cell.X - 1, spot.Cell.Z) : new GridCell(spot.Cell.X, spot.Cell.Z - 1));
        }

        /// <summary>Era road materials and lamp models.</summary>
        public void ConfigureEraRoads(Material[] materials, GameObject[] lamps)
        {
            // Only roads spawned afterwards use the new set; UseEraRoads needs exactly four
            // non-null materials.
            roadEraMaterials = materials;
            lampPrefabs = lamps;
        }

        /// <summary>
        /// Era roads need one material per era 0 to 3, all present. Otherwise, roads fall back to
        /// the configured prefab or to plain cubes, with no edges, lamps or pools.
        /// </summary>
        bool UseEraRoads
        {
            get
            {
                if (roadEraMaterials == null || roadEraMaterials.Length != 4)
                    return false;
                foreach (var material in roadEraMaterials)
                    if (material == null)
                        return false;
                return true;
            }
        }

        /// <summary>
        /// Era as an integer, 0 without a simulation; it indexes roadEraMaterials and lampPrefabs.
        /// </summary>
        public int CurrentEra => simulation != null ? (int)simulation.Era : 0;
        /// <summary>The era a road cell was built in (0 when none is recorded).</summary>
        public int RoadEraAt(GridCell cell) => roadEras.TryGetValue(cell, out int era) ? era : 0;

        /// <summary>
        /// Era values are matched to cells by position. Without eras, every cell takes the current
        /// era; with eras, the list must be at least as long as cells, which RestoreRoads ensures.
        /// Each tile sits 0.03 above the highest sampled height of its cell, even on slopes
        /// RoadHeight would reject.
        /// </summary>
        void SpawnEraRoads(IEnumerable<GridCell> cells, IReadOnlyList<int> eras, Transform parent)
        {
            // Neighbours are collected too, because adding a road changes a neighbour's sidewalk
            // edges and lamp slots.
            var changed = new HashSet<GridCell>();
            int index = 0;
            foreach (var cell in cells)
            {
                // Clamping keeps saved values inside the four-entry material array.
                int era = eras != null ? Mathf.Clamp(eras[index], 0, 3) : CurrentEra;
                index++;
                roadEras[cell] = era;
                var tile = new GameObject($"Droga {cell.X},{cell.Z}");
                tile.transform.SetParent(parent, false);
                // The slope verdict is not needed here; only the top height is used.
                RoadHeight(cell, out float top);
                tile.transform.position = CellCenter(new Vector2Int(cell.X, cell.Z), Vector2Int.one, top + 0.03f);
                tile.AddComponent<MeshFilter>().sharedMesh = RoadTileMesh;
                var renderer = tile.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = roadEraMaterials[era];
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                roadTiles[cell] = tile;
                changed.Add(cell);
                foreach (var side in Neighbours(cell))
                    changed.Add(side);
            }
            // Edges and lamps first, for every changed tile.
            foreach (var cell in changed)
                RefreshRoadTile(cell);
            // Pools last: they read the lamps of neighbouring tiles, so those
            // tiles need their final lamp set.
            var pooled = new HashSet<GridCell>(changed);
            foreach (var cell in changed)
                foreach (var side in Neighbours(cell))
                    pooled.Add(side);
            foreach (var cell in pooled)
                ApplyPools(cell);
        }

        /// <summary>
        /// Any cell that is not road counts as a free side, including building cells and cells
        /// beyond the map.
        /// </summary>
        bool IsFreeSide(GridCell cell, int dx, int dz) => !Occupancy.IsRoad(new GridCell(cell.X + dx, cell.Z + dz));

        /// <summary>
        /// Called after occupancy changes, so edges match current roads. The cell's four lamp spots
        /// are dropped and its lamp children destroyed before rebuilding, so running it again never
        /// duplicates lamps. Lamps stand only on sides with a sidewalk edge. Slots 0 and 1 need an
        /// even X, and slots 2 and 3 an even Z, which puts a lamp on every other tile along a
        /// street.
        /// </summary>
        void RefreshRoadTile(GridCell cell)
        {
            // Sidewalk edges on every side without a neighbouring road
            if (!roadTiles.TryGetValue(cell, out var tile) || tile == null)
                return;
            bool left = IsFreeSide(cell, -1, 0), right = IsFreeSide(cell, 1, 0),
                 down = IsFreeSide(cell, 0, -1), up = IsFreeSide(cell, 0, 1);
            roadBlock ??= new MaterialPropertyBlock();
            var tileRenderer = tile.GetComponent<MeshRenderer>();
            tileRenderer.GetPropertyBlock(roadBlock);
            roadBlock.SetVector(EdgesId, new Vector4(left ? 1 : 0, right ? 1 : 0, down ? 1 : 0, up ? 1 : 0));
            tileRenderer.SetPropertyBlock(roadBlock);
            // Lamp set: rebuild the lamps this tile owns.
            for (int slot = 0; slot < 4; slot++)
                lamps.Remove(new LampSpot(cell, slot));
            // Iterates backwards so removing children does not shift the indices still to visit;
            // DestroyImmediate covers edit-mode calls, where Destroy is not allowed.
            for (int c = tile.transform.childCount - 1; c >= 0; c--)
            {
                var child = tile.transform.GetChild(c);
                if (child.name.StartsWith("Latarnia"))
                {
                    if (Application.isPlaying) Destroy(child.gameObject);
                    else DestroyImmediate(child.gameObject);
                }
            }
            int era = RoadEraAt(cell);
            // Eras without a lamp prefab leave the tile with no lamps.
            if (lampPrefabs == null || era >= lampPrefabs.Length || lampPrefabs[era] == null)
                return;
            bool evenX = (cell.X & 1) == 0, evenZ = (cell.Z & 1) == 0;
            // Slot 2 is skipped when slot 0 already stands, so a corner with edges on both the
            // low-z and low-x sides gets one pole. Example: cell (2, 3) with road to the east and
            // west only has evenX true and evenZ false, so slots 0 and 1 get lamps on both long
            // sidewalks.
            bool[] hasLamp = { evenX && down, evenX && up, evenZ && left && !(evenX && down), evenZ && right };
            for (int slot = 0; slot < 4; slot++)
            {
                if (!hasLamp[slot])
                    continue;
                var basePoint = SlotBase[slot];
                var facing = SlotFacing[slot];
                var lamp = Instantiate(lampPrefabs[era], tile.transform, false);
                lamp.name = $"Latarnia {slot}";
                // SlotBase runs from 0 to 8, and the tile mesh spans -4 to 4, hence the shift by
                // 4.
                lamp.transform.localPosition = new Vector3(basePoint.x - 4f, 0f, basePoint.y - 4f);
                lamp.transform.localRotation = Quaternion.LookRotation(new Vector3(facing.x, 0f, facing.y));
                // A point on the sidewalk between the pole and the road.
                Vector2 onSidewalk = basePoint + facing * (LampReach[era] + 0.55f) + new Vector2(Mathf.Abs(facing.y), Mathf.Abs(facing.x)) * 0.6f;
                // Example for slot 0 in era 0: base (0, 0.5) plus facing (0, 1) times 1.25, plus
                // the sideways offset (0.6, 0), gives (0.6, 1.75), which is (-3.4, 0.01, -2.25) in
                // tile space.
                var contact = tile.transform.TransformPoint(new Vector3(onSidewalk.x - 4f, 0.01f, onSidewalk.y - 4f));
                var spot = new LampSpot(cell, slot);
                lamps[spot] = (lamp.transform, contact);
                lampBlock ??= new MaterialPropertyBlock();
                foreach (var renderer in lamp.GetComponentsInChildren<MeshRenderer>())
                {
                    renderer.GetPropertyBlock(lampBlock);
                    // New lamps start at their current level, so a rebuilt lamp keeps the lighting
                    // set through SetLampLit.
                    lampBlock.SetFloat(LitId, LampLit(spot));
                    renderer.SetPropertyBlock(lampBlock);
                }
            }
        }

        /// <summary>
        /// Gives the road shader the lit levels of nearby lamps as two vectors. Missing lamps
        /// contribute 0 and lamps that need no lighter contribute 1, so a tile lights up only where
        /// neighbouring lamps exist. Tiles without an era road entry are skipped.
        /// </summary>
        void ApplyPools(GridCell cell)
        {
            if (!roadTiles.TryGetValue(cell, out var tile) || tile == null)
                return;
            var east = new GridCell(cell.X + 1, cell.Z);
            // Along-street d, left/right window: slot0@d, slot1@d, slot0@d+1, slot1@d+1
            var x = new Vector4(LampLit(new LampSpot(cell, 0)), LampLit(new LampSpot(cell, 1)),
                LampLit(new LampSpot(east, 0)), LampLit(new LampSpot(east, 1)));
            var north = new GridCell(cell.X, cell.Z + 1);
            var z = new Vector4(LampLit(new LampSpot(cell, 2)), LampLit(new LampSpot(cell, 3)),
                LampLit(new LampSpot(north, 2)), LampLit(new LampSpot(north, 3)));
            roadBlock ??= new MaterialPropertyBlock();
            var renderer = tile.GetComponent<MeshRenderer>();
            renderer.GetPropertyBlock(roadBlock);
            roadBlock.SetVector(LampXId, x);
            roadBlock.SetVector(LampZId, z);
            renderer.SetPropertyBlock(roadBlock);
        }

        /// <summary>
        /// Order is left, right, down, up; callers only collect the results into sets.
        /// </summary>
        static IEnumerable<GridCell> Neighbours(GridCell cell)
        {
            yield return new GridCell(cell.X - 1, cell.Z);
            yield return new GridCell(cell.X + 1, cell.Z);
            yield return new GridCell(cell.X, cell.Z - 1);
            yield return new GridCell(cell.X, cell.Z + 1);
        }

        /// <summary>
        /// Built once and shared by every era tile and town road. It is an 8 by 8 quad at y = 0,
        /// matching CellSize, plus a 1.5-unit skirt hanging from each edge.
        /// </summary>
        Mesh RoadTileMesh
        {
            get
            {
                if (roadTileMesh != null)
                    return roadTileMesh;
                var vertices = new List<Vector3>
                {
                    new(-4f, 0f, -4f), new(-4f, 0f, 4f), new(4f, 0f, 4f), new(4f, 0f, -4f)
                };
                var normals = new List<Vector3> { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
                var triangles = new List<int> { 0, 1, 2, 0, 2, 3 };
                Vector3[] bottom =
                {
                    new(-4f, 0f, -4f), new(-4f, 0f, 4f), new(4f, 0f, 4f), new(4f, 0f, -4f)
                };
                // Skirt down to the terrain so no gap shows beside the tile
                for (int i = 0; i < 4; i++)
                {
                    var a = bottom[i];
                    var b = bottom[(i + 1) % 4];
                    int start = vertices.Count;
                    vertices.AddRange(new[] { a, b, b + Vector3.down * 1.5f, a + Vector3.down * 1.5f });
                    normals.AddRange(new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up });
                    triangles.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
                }
                roadTileMesh = new Mesh { name = "Era road tile" };
                roadTileMesh.SetVertices(vertices);
                roadTileMesh.SetNormals(normals);
                roadTileMesh.SetTriangles(triangles, 0);
                roadTileMesh.RecalculateBounds();
                return roadTileMesh;
            }
        }

        public void ConfigureRoadVisual(GameObject prefab) => roadTilePrefab = prefab;
        public bool RoadToolSelected { get; private set; }
        public int RoadCount => occupancy?.RoadCount ?? 0;
        public int RoadCostPerCell => roadCostPerCell;
        /// <summary>
        /// Centre of a road cell just above its surface: era tiles sit 0.03 up, so 0.04 clears
        /// them; cube tiles are 0.2 thick and sit 0.03 up, so their top is at 0.23 and 0.25 clears
        /// them. BuildRadius uses this point for roads.
        /// </summary>
        public Vector3 RoadSurfacePoint(GridCell cell)
        {
            RoadHeight(cell, out float top);
            return CellCenter(new Vector2Int(cell.X, cell.Z), Vector2Int.one, top + (UseEraRoads ? 0.04f : 0.25f));
        }

        /// <summary>
        /// Select(-1) clears the building tool, the other tools and any inspection first; the road
        /// message then replaces the one Select wrote.
        /// </summary>
        public void SelectRoad()
        {
            if (!CanBuild) return;
            Select(-1);
            RoadToolSelected = true;
            Message = "Drogi: przeciągnij LPM, puść aby zbudować. Esc anuluje.";
        }

        /// <summary>
        /// Turns off every tool without checking CanBuild and without closing an inspection.
        /// </summary>
        public void CancelTool()
        {
            selected = -1;
            if (preview != null) preview.SetActive(false);
            CancelRoadTool();
            CancelZoneTool();
            Message = "Budowanie wyłączone.";
        }

        void CancelRoadTool()
        {
            RoadToolSelected = false;
            CancelRoadStroke();
        }

        /// <summary>
        /// Preview tiles are only hidden, so the pool is reused on the next stroke.
        /// </summary>
        void CancelRoadStroke()
        {
            drawingRoad = false;
            foreach (var tile in roadPreview)
                if (tile != null) tile.SetActive(false);
        }

        /// <summary>
        /// GridOccupancy prices the path first. Each cell that is not yet road must then lie inside
        /// city limits, avoid water and be level enough, in that order, and the first failure
        /// supplies the reason. Cells that are already road skip these checks. The treasury check
        /// comes last so terrain reasons take precedence.
        /// </summary>
        bool TryRoadQuote(List<GridCell> path, out long cost, out string reason)
        {
            if (!Occupancy.TryQuoteRoad(path, roadCostPerCell, out cost, out reason)) return false;
            foreach (var cell in path)
            {
                if (Occupancy.IsRoad(cell))
                    continue;
                if (!WithinCityLimits(new Vector2Int(cell.X, cell.Z), Vector2Int.one))
                {
                    reason = "Poza granicą miasta. Granica rośnie razem z miastem.";
                    return false;
                }
                if (OnWater(new Vector2Int(cell.X, cell.Z), Vector2Int.one))
                {
                    reason = "Droga nie może biec przez wodę.";
                    return false;
                }
                if (!RoadHeight(cell, out _))
                {
                    reason = "Teren jest zbyt nierówny dla drogi.";
                    return false;
                }
            }
            if (economy?.Treasury == null) { reason = "Brak skarbca."; return false; }
            if (!economy.Treasury.CanAfford(cost)) { reason = $"Za mało gotówki. Koszt: {cost}."; return false; }
            return true;
        }

        /// <summary>
        /// Samples a 5 by 5 grid every 2 units, covering both far edges of the cell. The cell
        /// passes when the spread between the highest and lowest sample is at most 2: samples from
        /// 10.9 to 12.4 pass, from 10 to 12.5 fail. top returns the highest sample either way.
        /// </summary>
        bool RoadHeight(GridCell cell, out float top)
        {
            const int samples = 4;
            top = float.MinValue;
            float bottom = float.MaxValue;
            for (int z = 0; z <= samples; z++)
                for (int x = 0; x <= samples; x++)
                {
                    var position = world.transform.position + new Vector3(cell.X * CellSize + x * 2, 0, cell.Z * CellSize + z * 2);
                    float height = world.SurfaceHeight(position);
                    top = Mathf.Max(top, height);
                    bottom = Mathf.Min(bottom, height);
                }
            return top - bottom <= 2f;
        }

        /// <summary>
        /// Tiles start hidden and without a collider, so previews and markers never block the
        /// inspection raycast.
        /// </summary>
        GameObject CreateRoadTile(Transform parent, string label)
        {
            GameObject tile = GameObject.CreatePrimitive(PrimitiveType.Cube);
            tile.name = label;
            tile.transform.SetParent(parent, false);
            tile.SetActive(false);
            Destroy(tile.GetComponent<Collider>());
            return tile;
        }

        /// <summary>
        /// A cube tile is raised by half its thickness because its pivot is centred. A prefab tile
        /// keeps its own scale and has its origin 0.03 above the highest sample.
        /// </summary>
        void PositionRoadTile(GameObject tile, GridCell cell, float thickness, bool usePrefab = false)
        {
            RoadHeight(cell, out float top);
            tile.transform.position = CellCenter(new Vector2Int(cell.X, cell.Z), Vector2Int.one, top + ((usePrefab ? 0f : thickness / 2f) + 0.03f));
            tile.transform.localScale = usePrefab ? Vector3.one : new Vector3(CellSize, thickness, CellSize);
        }

        /// <summary>
        /// The quote is repeated because conditions may have changed since the preview. The new
        /// cells are listed before building, since afterwards every path cell reads as road.
        /// Visuals go under an inactive parent that is shown only after occupancy and payment
        /// succeed, so a failure leaves nothing visible.
        /// </summary>
        void CommitRoad(List<GridCell> path)
        {
            if (!CanBuild || (PointerOverUI?.Invoke() ?? false)) return;
            if (!TryRoadQuote(path, out var cost, out var reason)) { Message = reason; return; }
            // A zero cost means every cell on the path is already road.
            if (cost == 0) { Message = "Droga już istnieje. Koszt: 0."; return; }
            var newTiles = new GameObject("Droga");
            newTiles.SetActive(false);
            newTiles.transform.SetParent(transform, false);
            var newCells = new List<GridCell>();
            foreach (var cell in path)
                if (!Occupancy.IsRoad(cell) && !newCells.Contains(cell))
                    newCells.Add(cell);
            foreach (var cell in path)
            {
                // Era roads are spawned after TryBuildRoad instead, because their edges and lamps
                // read the occupancy this step would precede.
                if (UseEraRoads) break;
                if (Occupancy.IsRoad(cell)) continue;
                bool usePrefab = roadTilePrefab != null;
                GameObject tile = usePrefab ? Instantiate(roadTilePrefab, newTiles.transform, false) : CreateRoadTile(newTiles.transform, $"Droga {cell.X},{cell.Z}");
                tile.name = $"Droga {cell.X},{cell.Z}";
                PositionRoadTile(tile, cell, 0.20f, usePrefab);
                if (!usePrefab)
                    tile.GetComponent<Renderer>().sharedMaterial = foundationMaterial;
                tile.SetActive(true);
            }
            if (!Occupancy.TryBuildRoad(path, roadCostPerCell, economy.Treasury, out reason))
            {
                Destroy(newTiles);
                Message = reason;
                return;
            }
            if (UseEraRoads)
                SpawnEraRoads(newCells, null, newTiles.transform);
            else
                foreach (var cell in newCells)
                    roadEras[cell] = CurrentEra;
            newTiles.SetActive(true);
            // Zones and trees are cleared along the whole path, including cells that were already
            // road.
            foreach (var cell in path) zones.RemoveAt(cell);
            foreach (var cell in path) ClearTrees(new Vector2Int(cell.X, cell.Z), Vector2Int.one);
            Message = $"Zbudowano drogę. Koszt: {cost}.";
        }

        /// <summary>
        /// Rebuilds saved roads with no cost, limit or slope check, and ignores CanBuild. When
        /// given, eras must pair one to one with cells and are clamped to 0 to 3; without them,
        /// every cell takes era 0, both in roadEras and in the era tiles.
        /// </summary>
        public void RestoreRoads(IReadOnlyList<GridCell> cells, IReadOnlyList<int> eras = null)
        {
            if (cells == null || cells.Count == 0)
                return;
            if (eras != null && eras.Count != cells.Count)
                throw new ArgumentException("One era per road cell is required.", nameof(eras));
            // Occupancy is set before spawning because SpawnEraRoads reads it for edges and lamps.
            Occupancy.RestoreRoads(cells);
            for (int i = 0; i < cells.Count; i++)
                roadEras[cells[i]] = eras != null ? Mathf.Clamp(eras[i], 0, 3) : 0;
            foreach (var cell in cells) ClearTrees(new Vector2Int(cell.X, cell.Z), Vector2Int.one);
            var restored = new GameObject("Droga (wczytana)");
            restored.transform.SetParent(transform, false);
            if (UseEraRoads)
            {
                SpawnEraRoads(cells, eras ?? new int[cells.Count], restored.transform);
                return;
            }
            foreach (var cell in cells)
            {
                bool usePrefab = roadTilePrefab != null;
                GameObject tile = usePrefab ? Instantiate(roadTilePrefab, restored.transform, false) : CreateRoadTile(restored.transform, $"Droga {cell.X},{cell.Z}");
                tile.name = $"Droga {cell.X},{cell.Z}";
                PositionRoadTile(tile, cell, 0.20f, usePrefab);
                if (!usePrefab)
                    tile.GetComponent<Renderer>().sharedMaterial = foundationMaterial;
                tile.SetActive(true);
            }
        }

        /// <summary>
        /// A stroke starts on a left press and builds on release. Holding the right button, moving
        /// over UI or leaving the terrain or map cancels it. Without a stroke, the path is just the
        /// hovered cell, so the preview still shows one valid or invalid tile.
        /// </summary>
        void UpdateRoadTool(Mouse mouse)
        {
            if (mouse == null || (PointerOverUI?.Invoke() ?? false) || mouse.rightButton.isPressed)
            {
                CancelRoadStroke();
                return;
            }
            if (!CursorPoint(mouse, out Vector3 point))
            {
                CancelRoadStroke();
                Message = "Wskaż drogę na terenie.";
                return;
            }
            Vector3 local = point - world.transform.position;
            // Floor division maps negative positions correctly: local x = -3 is cell -1.
            var hovered = new GridCell(Mathf.FloorToInt(local.x / CellSize), Mathf.FloorToInt(local.z / CellSize));
            if (!Occupancy.Contains(hovered))
            {
                CancelRoadStroke();
                Message = "Poza granicą mapy.";
                return;
            }
            if (mouse.leftButton.wasPressedThisFrame)
            {
                roadStart = hovered;
                drawingRoad = true;
            }
            // A stroke whose button is no longer held and was not released this frame, for example
            // after releasing over UI, is dropped instead of built.
            if (drawingRoad && !mouse.leftButton.isPressed && !mouse.leftButton.wasReleasedThisFrame)
                CancelRoadStroke();
            var path = Occupancy.CreateRoadPath(drawingRoad ? roadStart : hovered, hovered);
            bool valid = TryRoadQuote(path, out var cost, out var reason);
            for (int i = 0; i < path.Count; i++)
            {
                if (i == roadPreview.Count)
                    roadPreview.Add(CreateRoadTile(transform, "Podgląd drogi"));
                GameObject tile = roadPreview[i];
                PositionRoadTile(tile, path[i], 0.35f);
                tile.GetComponent<Renderer>().sharedMaterial = valid ? validMaterial : invalidMaterial;
                tile.SetActive(true);
            }
            for (int i = path.Count; i < roadPreview.Count; i++) roadPreview[i].SetActive(false);
            // The live preview shows its cost.
            Message = valid ? $"Droga • koszt {cost} • przeciągnij LPM, puść aby zbudować • Esc anuluje" : reason;
            // A release with an invalid path builds nothing; either way, the stroke ends.
            if (drawingRoad && mouse.leftButton.wasReleasedThisFrame) { if (valid) CommitRoad(path); CancelRoadStroke(); }
        }

        /// <summary>
        /// Hides stroke and zone previews so nothing lingers while the component is disabled.
        /// </summary>
        void OnDisable() { CancelRoadStroke(); HideZonePreview(); }

        public bool ZoneToolSelected { get; private set; }
        public ZoneKind SelectedZone { get; private set; }
        public IReadOnlyList<ZonePlot> Zones => zones.Plots;

        public string ZoneDescription => "Malowanie: 0 den. • budowa z budżetu • do 1 budynku typu / dzień";

        /// <summary>
        /// -1 when the catalogue has no building for the zone's id, which disables that zone kind
        /// in SelectZone and CanPaintZone.
        /// </summary>
        int ZoneIndex(ZoneKind kind) => Array.FindIndex(buildings, b => b.Id == ZoningPlan.BuildingId(kind));

        /// <summary>
        /// CancelTool clears building, road and zone state before the new kind is set; rotation
        /// restarts at 0, and markers are rebuilt so they show while the tool is active.
        /// </summary>
        public void SelectZone(ZoneKind kind)
        {
            if (!CanBuild || ZoneIndex(kind) < 0) return;
            CloseInspection();
            CancelTool();
            SelectedZone = kind;
            ZoneToolSelected = true;
            quarterTurns = 0;
            Message = "Strefy: przeciągnij LPM przy drodze. PPM usuwa strefę, R obraca, Esc anuluje.";
            RefreshZoneMarkers();
        }

        /// <summary>
        /// Markers are hidden, not destroyed; RefreshZoneMarkers recreates them when needed.
        /// </summary>
        void CancelZoneTool()
        {
            ZoneToolSelected = false;
            HideZonePreview();
            foreach (var marker in zoneMarkers)
                if (marker != null) marker.SetActive(false);
        }

        void HideZonePreview() { if (zonePreview != null) zonePreview.SetActive(false); }

        /// <summary>
        /// The plot takes the rotated footprint of the zone's building, so a zone reserves exactly
        /// what development will build.
        /// </summary>
        ZonePlot Plot(ZoneKind kind, Vector2Int cell, int turns)
        {
            var size = SizeFor(ZoneIndex(kind), turns);
            return new ZonePlot(kind, new GridCell(cell.x, cell.y), size.x, size.y, turns);
        }

        /// <summary>
        /// Runs the building terrain checks (bounds, occupancy, limits, water sampling, slope)
        /// without any price check. It then tests the world water mask over the plot: floor for the
        /// low corner and ceiling for the high one, so any mask texel the plot touches counts.
        /// Example: mask width 257 and MapSize 1024 put cell x 10 at index floor(80 / 1024 * 256) =
        /// 20.
        /// </summary>
        bool ZoneTerrain(ZonePlot plot, out string reason)
        {
            int index = ZoneIndex(plot.Kind);
            if (!CanPlaceTerrain(index, new Vector2Int(plot.Cell.X, plot.Cell.Z), plot.Turns, out reason, out _, out _))
                return false;
            var features = FindAnyObjectByType<WorldFeatures>();
            var mask = features?.Plan?.WaterMask;
            if (mask == null)
                return true;
            int last = mask.GetLength(0) - 1;
            int minX = Mathf.FloorToInt(plot.Cell.X * CellSize / world.MapSize * last);
            int minZ = Mathf.FloorToInt(plot.Cell.Z * CellSize / world.MapSize * last);
            int maxX = Mathf.CeilToInt((plot.Cell.X + plot.Width) * CellSize / world.MapSize * last);
            int maxZ = Mathf.CeilToInt((plot.Cell.Z + plot.Depth) * CellSize / world.MapSize * last);
            for (int z = minZ; z <= maxZ; z++)
                for (int x = minX; x <= maxX; x++)
                    if (mask[Mathf.Clamp(z, 0, last), Mathf.Clamp(x, 0, last)]) { reason = "Nie można wyznaczyć strefy na wodzie."; return false; }
            return true;
        }

        /// <summary>
        /// Rejects undefined kinds, kinds with no building and turns outside 0 to 3, then checks
        /// the terrain. ZoningPlan.CanPaint has the final say about roads and other zones.
        /// </summary>
        public bool CanPaintZone(ZoneKind kind, Vector2Int cell, int turns, out string reason)
        {
            if (!Enum.IsDefined(typeof(ZoneKind), kind) || ZoneIndex(kind) < 0 || turns < 0 || turns > 3) { reason = "Nieprawidłowy typ strefy."; return false; }
            var plot = Plot(kind, cell, turns);
            if (!ZoneTerrain(plot, out reason))
                return false;
            if (!zones.CanPaint(plot, Occupancy)) { reason = "Strefa wymaga wolnej działki przy drodze, bez innych stref."; return false; }
            return true;
        }

        /// <summary>
        /// Painting costs nothing; building happens later in DevelopZones, and the message explains
        /// that to the player.
        /// </summary>
        public bool TryPaintZone(ZoneKind kind, Vector2Int cell, int turns)
        {
            if (!CanBuild || (PointerOverUI?.Invoke() ?? false)) return false;
            if (!CanPaintZone(kind, cell, turns, out var reason)) { Message = reason; return false; }
            bool painted = zones.TryPaint(Plot(kind, cell, turns), Occupancy);
            if (painted)
            {
                RefreshZoneMarkers();
                Message = kind == ZoneKind.PrivateHousing
                    ? "Działka na sprzedaż. Rodzina podejmie zakup przy rozliczeniu dnia, jeśli wystarczy jej oszczędności."
                    : "Wyznaczono strefę. Rozwój przy następnym rozliczeniu dnia, jeśli wystarczy środków.";
            }
            return painted;
        }

        /// <summary>
        /// Every saved plot is validated first against a scratch plan, which also catches overlaps
        /// between saved plots, and must still match the current footprint size. A bad entry
        /// therefore throws before any plot reaches the live plan.
        /// </summary>
        public void RestoreZones(IReadOnlyList<ZonePlot> plots)
        {
            var restored = new ZoningPlan();
            foreach (var plot in plots)
            {
                if (!CanPaintZone(plot.Kind, new Vector2Int(plot.Cell.X, plot.Cell.Z), plot.Turns, out _) ||
                    SizeFor(ZoneIndex(plot.Kind), plot.Turns) != new Vector2Int(plot.Width, plot.Depth) || !restored.TryPaint(plot, Occupancy))
                    throw new FormatException("Nieprawidłowa zapisana strefa.");
            }
            foreach (var plot in plots)
                zones.TryPaint(plot, Occupancy);
            RefreshZoneMarkers();
        }

        /// <summary>
        /// Subscribed to DaySettled. Each plot rechecks its terrain, then either starts a family
        /// purchase or goes through TryPlace, which charges the treasury; ZoningPlan.Develop
        /// decides which plots are tried and reports how many succeeded.
        /// </summary>
        void DevelopZones(int day, BudgetReport report)
        {
            if (!CanBuild) return;
            int built = zones.Develop(Occupancy, p => ZoneTerrain(p, out _) && (p.Kind == ZoneKind.PrivateHousing ? TryStartFamilyBuild(p) : TryPlace(ZoneIndex(p.Kind), new Vector2Int(p.Cell.X, p.Cell.Z), p.Turns)));
            if (built > 0) { RefreshZoneMarkers(); Message = $"Rozwój stref: {built} nowych budynków."; }
        }

        /// <summary>
        /// Fits the plot around the cursor, shows it and reports why it is invalid. Holding the
        /// right button removes the zone under the cursor every frame; holding the left button
        /// paints every frame while the plot is valid, so dragging paints a row.
        /// </summary>
        void UpdateZoneTool(Mouse mouse)
        {
            if (mouse == null || (PointerOverUI?.Invoke() ?? false)) { HideZonePreview(); return; }
            if (!CursorPoint(mouse, out Vector3 point)) { HideZonePreview(); return; }
            Vector3 local = point - world.transform.position;
            var hovered = new Vector2Int(Mathf.FloorToInt(local.x / CellSize), Mathf.FloorToInt(local.z / CellSize));
            Vector2Int size = SizeFor(ZoneIndex(SelectedZone), quarterTurns);
            var origin = FitPlot(hovered, size, point, o => CanPaintZone(SelectedZone, o, quarterTurns, out _));
            bool valid = CanPaintZone(SelectedZone, origin, quarterTurns, out var reason);
            if (zonePreview == null) zonePreview = CreateRoadTile(transform, "Podgląd strefy");
            SampleHeights(origin, size, out float bottom, out _);
            zonePreview.transform.position = CellCenter(origin, size, bottom + 0.4f);
            zonePreview.transform.localScale = new Vector3(size.x * CellSize - 0.4f, 0.15f, size.y * CellSize - 0.4f);
            zonePreview.GetComponent<Renderer>().sharedMaterial = valid ? validMaterial : invalidMaterial;
            zonePreview.SetActive(true);
            Message = valid ? $"LPM: wyznacz strefę • PPM: usuń • R: obrót • {ZoneDescription}" : reason;
            if (mouse.rightButton.isPressed) { if (zones.RemoveAt(new GridCell(Mathf.FloorToInt(local.x / CellSize), Mathf.FloorToInt(local.z / CellSize)))) RefreshZoneMarkers(); }
            else if (mouse.leftButton.isPressed && valid) TryPaintZone(SelectedZone, origin, quarterTurns);
        }

        /// <summary>
        /// Destroys and recreates every marker on each call. The four materials are copies of the
        /// foundation material, tinted in ZoneKind order. Markers rest 0.22 above the highest
        /// sampled height, inset 0.3 on each side, and are visible only while the zone tool is
        /// active.
        /// </summary>
        void RefreshZoneMarkers()
        {
            foreach (var marker in zoneMarkers) if (marker != null) Destroy(marker);
            zoneMarkers.Clear();
            if (zoneMaterials.Count == 0)
                foreach (var color in new[] { new Color(.25f, .7f, .30f), new Color(.25f, .5f, .85f), new Color(.9f, .65f, .2f), new Color(.55f, .8f, .4f) })
                {
                    var material = new Material(foundationMaterial) { color = color };
                    zoneMaterials.Add(material);
                }
            foreach (var plot in Zones)
            {
                var marker = CreateRoadTile(transform, $"Strefa {plot.Kind}");
                SampleHeights(new Vector2Int(plot.Cell.X, plot.Cell.Z), new Vector2Int(plot.Width, plot.Depth), out float top, out _);
                marker.transform.position = CellCenter(new Vector2Int(plot.Cell.X, plot.Cell.Z), new Vector2Int(plot.Width, plot.Depth), top + 0.22f);
                marker.transform.localScale = new Vector3(plot.Width * CellSize - 0.6f, 0.10f, plot.Depth * CellSize - 0.6f);
                marker.GetComponent<Renderer>().sharedMaterial = zoneMaterials[(int)plot.Kind];
                marker.SetActive(ZoneToolSelected);
                zoneMarkers.Add(marker);
            }
        }

        /// <summary>
        /// The materials were created with new Material, so they are destroyed here rather than
        /// with any GameObject.
        /// </summary>
        void ClearZoneVisuals()
        {
            foreach (var material in zoneMaterials)
                if (material != null) Destroy(material);
        }
        public CityCitizens Citizens { get; private set; }
        [SerializeField, Range(0, 128)] int visibleCitizenLimit = 32;
        /// <summary>
        /// Clamped to 0 to 128, matching the Range attribute, and passed on at once when citizens
        /// exist.
        /// </summary>
        public int VisibleCitizenLimit
        {
            get => visibleCitizenLimit;
            set
            {
                visibleCitizenLimit = Mathf.Clamp(value, 0, 128);
                if (Citizens != null)
                    Citizens.VisibleLimit = visibleCitizenLimit;
            }
        }
        /// <summary>
        /// A flat-ground world is treated as an open grid without map bounds, with city limits and
        /// neighbour towns.
        /// </summary>
        public bool UnboundedGrid => world != null && world.FlatGround;
        /// <summary>
        /// Created on first use and kept. Unbounded on flat ground; otherwise floor(MapSize / 8)
        /// cells per side, so a 1000-unit map gives 125.
        /// </summary>
        public GridOccupancy Occupancy => occupancy ??= UnboundedGrid
            ? GridOccupancy.CreateUnbounded()
            : new GridOccupancy(Mathf.FloorToInt(world.MapSize / CellSize));
        public bool HasActiveTool => selected >= 0 || RoadToolSelected || ZoneToolSelected;
        /// <summary>
        /// A paused game (timeScale 0) blocks every building action.
        /// </summary>
        bool CanBuild => InputEnabled && Time.timeScale > 0f;
        public int Count => placed.Count;
        public int Selected => selected;
        public PlaceableBuilding[] Buildings => buildings;
        public CityEconomy Economy => economy;
        public CityPopulation Population => population;
        public CitySimulation Simulation => simulation;
        public void ConfigureEconomy(CityEconomy cityEconomy) => economy = cityEconomy;
        public void ConfigurePopulation(CityPopulation cityPopulation) => population = cityPopulation;
        public void ConfigureSimulation(CitySimulation citySimulation) => simulation = citySimulation;
        /// <summary>
        /// Binds the simulation to the treasury and to BuildingCounts, and tells the grass field
        /// that positions are blocked where a grid cell is occupied or a neighbour town stands
        /// near.
        /// </summary>
        void Awake()
        {
            if (simulation != null && economy != null)
                simulation.Bind(economy.Treasury, BuildingCounts);
            grassField = FindAnyObjectByType<InfiniteGrassField>();
            if (grassField != null)
                grassField.IsBlocked = position =>
                {
                    Vector3 local = position - world.transform.position;
                    return Occupancy.IsOccupied(new GridCell(Mathf.FloorToInt(local.x / CellSize), Mathf.FloorToInt(local.z / CellSize)))
                        || NearTown(position, CityLimits.TownRadius);
                };
        }

        /// <summary>
        /// Converts the footprint into a world rectangle from its low corner to its far corner:
        /// cell (2, 3) of size (2, 2) with the world at the origin clears (16, 24) to (32, 40).
        /// </summary>
        void ClearTrees(Vector2Int cell, Vector2Int size)
        {
            if (grassField == null)
                return;
            Vector3 origin = world.transform.position;
            grassField.ClearTrees(
                new Vector2(origin.x + cell.x * CellSize, origin.z + cell.y * CellSize),
                new Vector2(origin.x + (cell.x + size.x) * CellSize, origin.z + (cell.y + size.y) * CellSize));
        }

        /// <summary>
        /// Reuses a CityCitizens component on the same object or adds one. It then subscribes zone
        /// development to day settlement and sets up city limits and towns.
        /// </summary>
        void Start()
        {
            Citizens = GetComponent<CityCitizens>();
            if (Citizens == null)
                Citizens = gameObject.AddComponent<CityCitizens>();
            Citizens.Configure(this, population, visibleCitizenLimit);
            if (simulation != null)
                simulation.DaySettled += DevelopZones;
            InitCityLimits();
        }

        /// <summary>
        /// Unsubscribes so the simulation does not call into a destroyed component.
        /// </summary>
        void OnDestroy()
        {
            if (simulation != null)
                simulation.DaySettled -= DevelopZones;
            ClearZoneVisuals();
        }

        /// <summary>
        /// Counts recorded buildings by id, family homes included, and adds a "road" group when any
        /// road cells exist; the simulation receives this method through Bind.
        /// </summary>
        public IReadOnlyList<BuildingGroup> BuildingCounts()
        {
            var counts = new Dictionary<string, int>();
            foreach (var entry in paid.Values)
                counts[entry.id] = counts.TryGetValue(entry.id, out int count) ? count + 1 : 1;
            var groups = new List<BuildingGroup>();
            foreach (var pair in counts)
                groups.Add(new BuildingGroup(pair.Key, pair.Value));
            if (RoadCount > 0)
                groups.Add(new BuildingGroup("road", RoadCount));
            return groups;
        }

        public void Configure(SeededTerrain terrain, Camera cameraView, Material valid, Material invalid, Material foundation, Material[] colors)
        {
            world = terrain;
            view = cameraView;
            validMaterial = valid;
            invalidMaterial = invalid;
            foundationMaterial = foundation;
            buildingMaterials = colors;
        }

        /// <summary>
        /// Replaces the catalogue outright; selected and zone mappings then index into the new
        /// array.
        /// </summary>
        public void ImportDefinitions(PlaceableBuilding[] definitions) => buildings = definitions;

        /// <summary>
        /// An out-of-range index turns the building tool off. Inspection and the other tools are
        /// cleared, and the rotation restarts at 0.
        /// </summary>
        public void Select(int index)
        {
            if (!CanBuild) return;
            CloseInspection();
            CancelZoneTool();
            CancelRoadTool();
            selected = index >= 0 && index < buildings.Length ? index : -1;
            quarterTurns = 0;
            Message = selected < 0 ? "Budowanie wyłączone." : $"{buildings[selected].DisplayName}: wskaż miejsce na mapie.";
            if (preview != null) preview.SetActive(false);
        }

        /// <summary>
        /// Odd turns swap the axes: a 3x2 workshop turned once becomes 2x3. The index must be a
        /// valid catalogue index.
        /// </summary>
        public Vector2Int SizeFor(int index, int turns)
        {
            var foot = buildings[index].FootprintCells;
            return (turns & 1) == 0 ? foot : new Vector2Int(foot.y, foot.x);
        }

        /// <summary>
        /// Terrain checks come first, then the building must have a price and the treasury must
        /// afford it. top and bottom are the sampled height range, used by TryPlace for
        /// positioning.
        /// </summary>
        public bool CanPlace(int index, Vector2Int cell, int turns, out string reason, out float top, out float bottom)
        {
            if (!CanPlaceTerrain(index, cell, turns, out reason, out top, out bottom))
                return false;
            if (economy == null || !economy.TryGetPrice(buildings[index].Id, out long price))
            {
                reason = "Ten budynek jest niedostępny.";
                return false;
            }
            if (!economy.Treasury.CanAfford(price))
            {
                reason = $"Za mało gotówki. Koszt: {price}.";
                return false;
            }
            return true;
        }
        /// <summary>
        /// Checks in order and reports the first failure: catalogue index, map bounds on a bounded
        /// map, every footprint cell free, city limits, water, then a height spread of at most 2
        /// units across the footprint samples.
        /// </summary>
        bool CanPlaceTerrain(int index, Vector2Int cell, int turns, out string reason, out float top, out float bottom)
        {
            reason = "";
            top = bottom = 0f;
            if (index < 0 || index >= buildings.Length || world == null) { reason = "Wybierz budynek."; return false; }
            var size = SizeFor(index, turns);
            if (size.x < 1 || size.y < 1) { reason = "Wybierz budynek."; return false; }
            if (!UnboundedGrid)
            {
                int gridSize = Mathf.FloorToInt(world.MapSize / CellSize);
                if (cell.x < 0 || cell.y < 0 || cell.x + size.x > gridSize || cell.y + size.y > gridSize) { reason = "Poza granicą mapy."; return false; }
            }
            for (int z = 0; z < size.y; z++) for (int x = 0; x < size.x; x++)
                    if (Occupancy.IsOccupied(new GridCell(cell.x + x, cell.y + z))) { reason = "To miejsce jest już zajęte."; return false; }
            if (!WithinCityLimits(cell, size))
            {
                reason = "Poza granicą miasta. Granica rośnie razem z miastem.";
                return false;
            }
            if (OnWater(cell, size))
            {
                reason = "Nie można budować na wodzie.";
                return false;
            }
            SampleHeights(cell, size, out top, out bottom);
            if (top - bottom > 2f) { reason = "Teren jest zbyt nierówny."; return false; }
            return true;
        }

        /// <summary>
        /// Samples every 2 units across the footprint, far edges included, and reports water if any
        /// sample hits; a 2x2 footprint gives 9 by 9 = 81 samples.
        /// </summary>
        public bool OnWater(Vector2Int cell, Vector2Int size)
        {
            const int samples = 4;
            for (int z = 0; z <= size.y * samples; z++)
                for (int x = 0; x <= size.x * samples; x++)
                    if (IsWaterAt(world.transform.position + new Vector3(cell.x * CellSize + x * 2, 0, cell.y * CellSize + z * 2)))
                        return true;
            return false;
        }

        /// <summary>
        /// On flat ground, water is read from the grass field, where a negative distance means
        /// inside water; with no grass field, nothing counts as water. Otherwise the world water
        /// mask is looked up once and cached, even when none is found, and the nearest texel is
        /// read, clamped to the mask.
        /// </summary>
        public bool IsWaterAt(Vector3 position)
        {
            if (world.FlatGround)
                // Water is analytic out here (lakes plus the sea)
                return grassField != null && grassField.WaterDistance(position) < 0f;
            if (!featuresLooked)
            {
                worldFeatures = FindAnyObjectByType<WorldFeatures>();
                featuresLooked = true;
            }
            var mask = worldFeatures != null ? worldFeatures.Plan?.WaterMask : null;
            if (mask == null)
                return false;
            int max = mask.GetLength(0) - 1;
            Vector3 local = position - world.Origin;
            int x = Mathf.Clamp(Mathf.RoundToInt(local.x / world.MapSize * max), 0, max);
            int z = Mathf.Clamp(Mathf.RoundToInt(local.z / world.MapSize * max), 0, max);
            return mask[z, x];
        }

        WorldFeatures worldFeatures;
        bool featuresLooked;
        /// <summary>
        /// The root is built before occupancy because it becomes the owner of the cells. Payment
        /// comes after the reservation, and a refused payment releases the cells and destroys the
        /// root. Success records the building, removes zones under it, refreshes visible markers,
        /// clears trees and notifies population.
        /// </summary>
        public bool TryPlace(int index, Vector2Int cell, int turns)
        {
            if (!CanBuild) return false;
            if (!CanPlace(index, cell, turns, out var reason, out float top, out float bottom))
            {
                Message = reason; return false;
            }
            PlaceableBuilding building = buildings[index];
            // The price was confirmed in CanPlace; it is read again to charge it and record it as
            // the refund.
            economy.TryGetPrice(building.Id, out long cost);
            GameObject root = BuildBuilding(index, cell, turns, top, bottom);
            if (!Occupancy.TryOccupyBuilding(BuildingCells(cell, SizeFor(index, turns)), root))
            {
                Destroy(root);
                Message = "To miejsce jest już zajęte.";
                return false;
            }
            if (!economy.Treasury.TrySpend(cost, "build." + building.Id))
            {
                Occupancy.ReleaseBuilding(root); Destroy(root); Message = "Za mało gotówki."; return false;
            }
            placed.Add(root);
            paid.Add(root, (cost, building.Id, cell, turns));
            foreach (var occupied in BuildingCells(cell, SizeFor(index, turns)))
                zones.RemoveAt(occupied);
            if (ZoneToolSelected) RefreshZoneMarkers();
            ClearTrees(cell, SizeFor(index, turns));
            if (population != null)
                population.OnBuildingPlaced(building.Id, root);
            Message = $"Postawiono: {building.DisplayName}.";
            return true;
        }

        /// <summary>
        /// The root sits at the footprint centre, rotated by the turns. On level ground (a spread
        /// of at most 0.15) it rests 0.02 above the highest sample. Otherwise it sits 0.15 above it
        /// on a foundation slab that reaches 0.2 below the lowest sample: top 11 and bottom 10 give
        /// a root at 11.15 and a slab 1.35 tall, from 11.15 down to 9.8.
        /// </summary>
        GameObject BuildBuilding(int index, Vector2Int cell, int turns, float top, float bottom)
        {
            PlaceableBuilding building = buildings[index];
            Vector2Int footprint = SizeFor(index, turns);
            var root = new GameObject($"{building.DisplayName} #{Count + 1}");
            root.transform.SetParent(transform, false);
            bool levelGround = top - bottom <= FlatTolerance;
            root.transform.position = CellCenter(cell, footprint, levelGround ? top + 0.02f : top + FlatTolerance);
            root.transform.rotation = Quaternion.Euler(0f, turns * 90f, 0f);
            // A building may come in several models; the cell decides which,
            // so a place always looks the same.
            GameObject prefab = building.Prefab;
            // A null entry among the variants falls back to the base prefab.
            if (building.Variants != null && building.Variants.Length > 0)
            {
                GameObject chosen = building.Variants[VariantIndex(cell, building.Variants.Length)];
                if (chosen != null)
                    prefab = chosen;
            }
            if (prefab != null)
            {
                Instantiate(prefab, root.transform, false);
            }
            else
            {
                GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cube);
                body.name = $"{building.DisplayName} (bryła zastępcza)";
                body.transform.SetParent(root.transform, false);
                // The placeholder is sized from the unrotated footprint because the root already
                // carries the rotation; it covers 80% of it.
                float height = index == 1 ? 5f : index == 0 ? 8f : 7f;
                body.transform.localPosition = new Vector3(0, height / 2f, 0);
                body.transform.localScale = new Vector3(building.FootprintCells.x * CellSize * .8f, height,
                    building.FootprintCells.y * CellSize * .8f);
                body.GetComponent<Renderer>().sharedMaterial = buildingMaterials[index % buildingMaterials.Length];
            }
            // Level ground: the model meets the ground itself, a foundation
            // would only stick out around it. Elsewhere the written size is
            // not the mesh: a wall runs a hair past its centre, so the slab
            // is laid from the model's own bounds, or it hangs past the wall.
            if (levelGround) return root;
            // The pad uses the unrotated footprint because the slab is a child of the rotated
            // root. Renderer bounds are world-aligned, so for odd turns their x and z are swapped
            // back before the pad is clamped to the model plus 0.2.
            Vector2 pad = new Vector2(building.FootprintCells.x * CellSize - .3f, building.FootprintCells.y * CellSize - .3f);
            var renderers = root.GetComponentsInChildren<Renderer>();
            if (renderers.Length > 0)
            {
                Bounds bounds = renderers[0].bounds;
                foreach (var body in renderers) bounds.Encapsulate(body.bounds);
                var extent = (turns & 1) == 0
                    ? new Vector2(bounds.size.x, bounds.size.z)
                    : new Vector2(bounds.size.z, bounds.size.x);
                pad = Vector2.Min(pad, extent + Vector2.one * .2f);
            }
            var slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            slab.name = "Fundament";
            slab.transform.SetParent(root.transform, false);
            Destroy(slab.GetComponent<Collider>());
            float slabHeight = top - bottom + .35f;
            slab.transform.localPosition = new Vector3(0f, -slabHeight / 2f, 0f);
            slab.transform.localScale = new Vector3(pad.x, slabHeight, pad.y);
            slab.GetComponent<Renderer>().sharedMaterial = foundationMaterial;
            return root;
        }

        /// <summary>
        /// First tries the footprint centred on the hovered cell: hovered (10, 10) with size (3, 2)
        /// gives origin (9, 9). Failing that, it tries every origin whose footprint still contains
        /// the hovered cell and keeps the valid one whose centre is nearest the cursor. If none is
        /// valid, the centred origin is returned so the preview shows red there.
        /// </summary>
        Vector2Int FitPlot(Vector2Int hovered, Vector2Int size, Vector3 cursor, Func<Vector2Int, bool> valid)
        {
            var centred = new Vector2Int(hovered.x - size.x / 2, hovered.y - size.y / 2);
            if (valid(centred))
                return centred;
            // On a stepped plot the footprint cannot be centred: shift it onto
            // the nearest free, level stretch rather than refusing outright.
            Vector2Int? best = null;
            float bestDistance = float.MaxValue;
            for (int z = hovered.y - size.y + 1; z <= hovered.y; z++)
                for (int x = hovered.x - size.x + 1; x <= hovered.x; x++)
                {
                    var origin = new Vector2Int(x, z);
                    if (!valid(origin)) continue;
                    float distance = (CellCenter(origin, size, cursor.y) - cursor).sqrMagnitude;
                    if (distance < bestDistance) { bestDistance = distance; best = origin; }
                }
            return best ?? centred;
        }

        static int VariantIndex(Vector2Int cell, int count)
        {
            // Integer hash: stable across runs and platforms, unlike float noise.
            int h = cell.x * 73856093 ^ cell.y * 19349663;
            // The result depends only on the cell and the count. Taking the modulo of an unsigned
            // value keeps the index within 0 to count - 1 even when the intermediate hash is
            // negative.
            uint u = (uint)((h ^ (int)((uint)h >> 13)) * unchecked((int)0x9E3779B1));
            return (int)((u ^ (u >> 16)) % (uint)count);
        }

        /// <summary>
        /// Same sample grid as OnWater; top and bottom are the highest and lowest surface heights
        /// over the footprint.
        /// </summary>
        void SampleHeights(Vector2Int cell, Vector2Int size, out float top, out float bottom)
        {
            const int samples = 4;
            top = float.MinValue; bottom = float.MaxValue;
            for (int z = 0; z <= size.y * samples; z++)
                for (int x = 0; x <= size.x * samples; x++)
                {
                    var position = world.transform.position + new Vector3(cell.x * CellSize + x * 2, 0, cell.y * CellSize + z * 2);
                    float height = world.SurfaceHeight(position);
                    top = Mathf.Max(top, height); bottom = Mathf.Min(bottom, height);
                }
        }

        /// <summary>
        /// Reports every recorded building in placement order, family homes included, for saving.
        /// </summary>
        public IReadOnlyList<(string id, Vector2Int cell, int turns, GameObject root)> PlacedBuildings()
        {
            var entries = new List<(string id, Vector2Int cell, int turns, GameObject root)>();
            foreach (var root in placed)
            {
                var data = paid[root];
                entries.Add((data.id, data.cell, data.turns, root));
            }
            return entries;
        }

        /// <summary>
        /// Used by loading and by completed family projects. It skips cost, CanBuild, city limits,
        /// water and slope, and checks only that the cells are free, throwing if they are not. It
        /// records the current price as the refund, clears trees and notifies population, but
        /// leaves zones untouched.
        /// </summary>
        public GameObject RestoreBuilding(string id, Vector2Int cell, int turns)
        {
            int index = Array.FindIndex(buildings, building => building.Id == id);
            if (index < 0)
                throw new ArgumentException($"Unknown building id '{id}'.", nameof(id));
            Vector2Int size = SizeFor(index, turns);
            SampleHeights(cell, size, out float top, out float bottom);
            GameObject root = BuildBuilding(index, cell, turns, top, bottom);
            if (!Occupancy.TryOccupyBuilding(BuildingCells(cell, size), root))
            {
                Destroy(root);
                throw new ArgumentException(
                    $"Saved building '{id}' does not fit at {cell.x},{cell.y}.",
                    nameof(cell));
            }
            economy.TryGetPrice(id, out long cost);
            placed.Add(root);
            paid.Add(root, (cost, id, cell, turns));
            ClearTrees(cell, size);
            if (population != null)
                population.OnBuildingPlaced(id, root);
            return root;
        }

        /// <summary>
        /// Refunds the recorded amount, releases the cells and removes both records. It closes the
        /// inspection if it showed this building and notifies population while the object still
        /// exists, then destroys it.
        /// </summary>
        public void UndoLast()
        {
            if (!CanBuild)
                return;
            if (placed.Count == 0)
            {
                Message = "Nie ma budynku do cofnięcia.";
                return;
            }
            // Newest building the city itself owns: a family's house stays,
            // older city buildings can still be undone.
            int target = placed.Count - 1;
            while (target >= 0 && FamilyOwnerOf(placed[target]) > 0)
                target--;
            if (target < 0)
            {
                Message = "Prywatne domy nie podlegają cofnięciu budowy miejskiej.";
                return;
            }
            GameObject last = placed[target];
            var data = paid[last];
            economy.Treasury.Add(data.refund, "undo." + data.id);
            Occupancy.ReleaseBuilding(last);
            placed.RemoveAt(target);
            paid.Remove(last);
            if (inspected == last)
                CloseInspection();
            if (population != null)
                population.OnBuildingRemoved(last);
            Destroy(last);
            Message = "Cofnięto ostatni budynek.";
        }

        /// <summary>
        /// Row by row from the low corner; it yields exactly size.x * size.y cells.
        /// </summary>
        static IEnumerable<GridCell> BuildingCells(Vector2Int cell, Vector2Int size)
        {
            for (int z = 0; z < size.y; z++) for (int x = 0; x < size.x; x++) yield return new GridCell(cell.x + x, cell.y + z);
        }

        /// <summary>
        /// y is an absolute world height; subtracting the world's y cancels the world offset on
        /// that axis only. Cell (2, 3) with size (2, 2) and the world at the origin centres at (24,
        /// y, 32).
        /// </summary>
        Vector3 CellCenter(Vector2Int cell, Vector2Int size, float y)
        {
            return world.transform.position + new Vector3((cell.x + size.x / 2f) * CellSize, y - world.transform.position.y, (cell.y + size.y / 2f) * CellSize);
        }

        /// <summary>
        /// Family projects advance every frame, even when unfocused or paused, before the input
        /// checks. Without focus or building permission, all previews are hidden. R rotates,
        /// Backspace undoes, and F9 advances the era only in debug builds. Then only one of zone
        /// tool, road tool or building placement runs, in that order of priority.
        /// </summary>
        void Update()
        {
            AdvancePrivateHousing();
            if (!Application.isFocused || !CanBuild)
            {
                if (preview != null) preview.SetActive(false);
                CancelRoadStroke();
                HideZonePreview();
                return;
            }
            var keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard.rKey.wasPressedThisFrame) quarterTurns = (quarterTurns + 1) % 4;
                if (keyboard.backspaceKey.wasPressedThisFrame) UndoLast();
                if (keyboard.f9Key.wasPressedThisFrame && Debug.isDebugBuild && simulation != null)
                    simulation.DebugAdvanceEra();
            }
            var mouse = Mouse.current;
            // A left click outside any active tool inspects the building under the
            // cursor without changing placement mode.
            if (!HasActiveTool)
            {
                // Clears a reference whose record disappeared or whose object was destroyed, which
                // the `is not null` test still sees as set.
                if (inspected is not null && !HasInspection)
                    CloseInspection();
                if (mouse != null && mouse.leftButton.wasPressedThisFrame && !mouse.rightButton.isPressed)
                    TryInspectAtScreenPoint(mouse.position.ReadValue());
            }
            if (ZoneToolSelected)
            {
                UpdateZoneTool(mouse);
                return;
            }
            if (RoadToolSelected)
            {
                UpdateRoadTool(mouse);
                return;
            }
            if (selected < 0 || mouse == null || (PointerOverUI?.Invoke() ?? false))
            {
                if (preview != null) preview.SetActive(false);
                return;
            }
            if (!CursorPoint(mouse, out Vector3 point))
            {
                if (preview != null) preview.SetActive(false);
                Message = "Wskaż miejsce na terenie.";
                return;
            }
            Vector2Int size = SizeFor(selected, quarterTurns);
            Vector3 local = point - world.transform.position;
            var hovered = new Vector2Int(Mathf.FloorToInt(local.x / CellSize), Mathf.FloorToInt(local.z / CellSize));
            // FitPlot searches with the full CanPlace check, so the footprint may slide onto an
            // affordable, level and free spot that still covers the hovered cell.
            candidate = FitPlot(hovered, size, point,
                origin => CanPlace(selected, origin, quarterTurns, out _, out _, out _));
            bool valid = CanPlace(selected, candidate, quarterTurns, out string reason, out float top, out float bottom);
            if (preview == null)
            {
                preview = GameObject.CreatePrimitive(PrimitiveType.Cube); preview.name = "Podgląd działki";
                Destroy(preview.GetComponent<Collider>());
                preview.transform.SetParent(transform, false);
            }
            preview.SetActive(true);
            // An invalid preview floats at the cursor height, since top is only meaningful after
            // the terrain checks have run.
            preview.transform.position = CellCenter(candidate, size, valid ? top + 0.3f : point.y + 0.3f);
            preview.transform.localScale = new Vector3(size.x * CellSize - .2f, .3f, size.y * CellSize - .2f);
            preview.GetComponent<Renderer>().sharedMaterial = valid ? validMaterial : invalidMaterial;
            Message = valid ? $"Kliknij, aby postawić: {buildings[selected].DisplayName}" : reason;
            // Ignored while the right button is held, so a combined press does not place a
            // building.
            if (mouse.leftButton.wasPressedThisFrame && !mouse.rightButton.isPressed)
                TryPlace(selected, candidate, quarterTurns);
        }

        /// <summary>
        /// Hits the terrain collider first, within 3000 units. On flat ground, it falls back to a
        /// horizontal plane at the surface height of the world centre, under the same distance
        /// limit. Otherwise a miss returns false and point stays default.
        /// </summary>
        bool CursorPoint(Mouse mouse, out Vector3 point)
        {
            point = default;
            Ray ray = view.ScreenPointToRay(mouse.position.ReadValue());
            var terrain = world.GetComponentInChildren<Terrain>();
            if (terrain != null && terrain.GetComponent<TerrainCollider>().Raycast(ray, out RaycastHit hit, 3000f))
            {
                point = hit.point;
                return true;
            }
            if (!world.FlatGround)
                return false;
            // No terrain under the open world: meet the horizontal surface,
            // so placement works away from home.
            Plane plane = new(Vector3.up, new Vector3(0f, world.SurfaceHeight(world.Center), 0f));
            if (!plane.Raycast(ray, out float enter) || enter > 3000f)
                return false;
            point = ray.GetPoint(enter);
            return true;
        }
    }
}
