/*
 * Runs a night-time lamp-lighting crew over the lamps that BuildingPlacement reports as needing a
 * lighter. At night each Tick counts unlit, unclaimed lamps and spawns walkers up to a
 * demand-based cap. Idle walkers are routed by breadth-first search over road cells to the nearest
 * such lamp, where they ramp up its lit level. On the switch to day every walker is sent away and
 * lit lamps dim after staggered per-lamp delays. The assigned set is shared state: a lamp joins it
 * when claimed by Spawn or PickTarget and leaves it in Release or BeginDawn, while Animate moves,
 * scales and removes walkers after the logic step.
 */
using System;
using System.Collections.Generic;
using EpochCityBuilder.Construction;
using EpochCityBuilder.World;
using UnityEngine;

namespace EpochCityBuilder.Citizens
{
    /// <summary>
    /// Miejska służba latarników. Gdy robi się ciemno, latarnicy obchodzą latarnie,
    /// które wymagają ręcznego zapalenia, i zapalają je. O świcie latarnie gasną
    /// stopniowo, każda z własnym opóźnieniem.
    /// Trasy idą tylko po drogach (<see cref="BuildingPlacement.RoadSurfacePoint"/>).
    /// Latarnik, który nie znajdzie drogi do kolejnej latarni, odchodzi.
    /// Chodzi, nie teleportuje się.
    /// </summary>
    public sealed class Lamplighters : MonoBehaviour
    {
        [SerializeField, Range(1, 12)] private int maxLighters = 6;
        /// <summary>
        /// Demand is the ceiling of (unlit unclaimed plus claimed lamps) divided by this value.
        /// </summary>
        [SerializeField, Min(1)] private int lampsPerLighter = 10;
        [SerializeField, Min(0.1f)] private float walkSpeed = 2.4f;
        [SerializeField, Min(0.2f)] private float lightingSeconds = 1.8f;
        [SerializeField] private BuildingPlacement placement;
        [SerializeField] private DayNightCycle cycle;
        [SerializeField] private GameObject lighterPrefab;

        /// <summary>
        /// NightGlow above this counts as night; at or below it the lighters leave and dawn dimming
        /// runs.
        /// </summary>
        private const float DuskGlow = 0.05f;
        private readonly List<Lighter> lighters = new List<Lighter>();
        /// <summary>
        /// Lamps claimed by a lighter, so no two lighters head for the same lamp; claimed lamps
        /// still count toward demand.
        /// </summary>
        private readonly HashSet<LampSpot> assigned = new HashSet<LampSpot>();
        /// <summary>
        /// Seconds left before each lamp starts dimming at dawn; an entry is dropped once its glow
        /// reaches zero.
        /// </summary>
        private readonly Dictionary<LampSpot, float> dawnDelays = new Dictionary<LampSpot, float>();
        /// <summary>
        /// Search buffers for PickTarget, cleared at the start of each search: pending lamps by
        /// cell, the breadth-first queue, and each visited road cell's predecessor (the start maps
        /// to itself).
        /// </summary>
        private readonly Dictionary<GridCell, LampSpot> pendingByCell = new Dictionary<GridCell, LampSpot>();
        private readonly Queue<GridCell> frontier = new Queue<GridCell>();
        private readonly Dictionary<GridCell, GridCell> cameFrom = new Dictionary<GridCell, GridCell>();
        private bool night;

        public int ActiveLighters => lighters.Count;

        /// <summary>Wstrzyknięcie po programowym zbudowaniu sceny.</summary>
        public void Configure(BuildingPlacement source, DayNightCycle dayNight, GameObject prefab)
        {
            placement = source;
            cycle = dayNight;
            lighterPrefab = prefab;
        }

        private void Start()
        {
            // Only references still null are looked up in the scene, so ones set by Configure or
            // the inspector are kept.
            if (placement == null) placement = FindAnyObjectByType<BuildingPlacement>();
            if (cycle == null) cycle = FindAnyObjectByType<DayNightCycle>();
            // Manual lighting is switched on only when a prefab and a cycle are present, which
            // Tick also requires before doing any work.
            if (placement != null)
                placement.ManualLampLighting = lighterPrefab != null && cycle != null;
        }

        private void Update() => Tick(Time.deltaTime);

        /// <summary>Krok symulacji dostępny testom bez klatki Unity.</summary>
        public void Tick(float dt)
        {
            if (placement == null || cycle == null || lighterPrefab == null || dt <= 0f) return;
            // Long frames are capped at half a second so a stall cannot jump walkers or dimming
            // forward in one step.
            dt = Mathf.Min(dt, 0.5f);
            bool isNight = cycle.NightGlow > DuskGlow;
            if (isNight != night)
            {
                night = isNight;
                // Only the night-to-day edge needs setup; at dusk WorkTheNight simply starts
                // finding neglected lamps.
                if (!night) BeginDawn();
            }

            if (night) WorkTheNight(dt);
            else Dawn(dt);

            // Iterates backwards because Animate removes a lighter from the list once it has
            // shrunk away.
            for (int i = lighters.Count - 1; i >= 0; i--) Animate(lighters[i], dt);
        }

        private void WorkTheNight(float dt)
        {
            var neglected = new List<LampSpot>();
            foreach (LampSpot lamp in placement.LampSpots)
                if (placement.NeedsLighter(lamp) && placement.LampLit(lamp) < 1f
                    && !assigned.Contains(lamp))
                    neglected.Add(lamp);
            // Sorting by Z, then X, then slot gives a fixed order, so spawn points do not depend
            // on LampSpots ordering.
            neglected.Sort((a, b) => a.Cell.Z == b.Cell.Z
                ? (a.Cell.X == b.Cell.X ? a.Slot.CompareTo(b.Slot) : a.Cell.X.CompareTo(b.Cell.X))
                : a.Cell.Z.CompareTo(b.Cell.Z));

            // Example: 23 neglected and 2 assigned lamps at 10 per lighter gives ceil(2.5) = 3,
            // then capped by maxLighters.
            int needed = Mathf.Min(maxLighters, Mathf.CeilToInt((float)(neglected.Count + assigned.Count)
                / lampsPerLighter));
            int working = 0;
            foreach (Lighter lighter in lighters) if (lighter.Task != Task.Leaving) working++;
            // Never more new lighters than neglected lamps; a zero or negative result spawns none,
            // which also keeps the index division below from dividing by zero.
            int spawn = Mathf.Min(needed - working, neglected.Count);
            // Spreads spawns evenly along the sorted list: with 23 lamps and 3 spawns the indices
            // are 0, 7 and 15.
            for (int i = 0; i < spawn; i++) Spawn(neglected[i * neglected.Count / spawn]);

            foreach (Lighter lighter in lighters)
            {
                if (lighter.Task == Task.Leaving) continue;
                // Releasing leaves the lighter walking with no target, so the check just below
                // picks a new lamp in the same pass.
                if (lighter.Target is { } done && !placement.NeedsLighter(done)) Release(lighter);
                // If no reachable lamp is found the lighter is sent away rather than left waiting.
                if (lighter.Task == Task.Walking && lighter.Target == null && !PickTarget(lighter))
                    Leave(lighter);
                if (lighter.Task == Task.Lighting) Light(lighter, dt);
            }
        }

        private void Spawn(LampSpot lamp)
        {
            var root = Instantiate(lighterPrefab, transform, false);
            root.name = "Latarnik";
            var lighter = new Lighter
            {
                Root = root,
                Cell = lamp.Cell,
                Target = lamp,
                Task = Task.Walking,
                Scale = 0f,
                LegL = root.transform.Find("LegL"),
                LegR = root.transform.Find("LegR"),
                ArmL = root.transform.Find("ArmL"),
                ArmR = root.transform.Find("ArmR"),
            };
            // Limbs are found by child name and stay null if missing, which Animate tolerates; the
            // right arm's rest position is stored so the lighting lift is added on top of it.
            lighter.ArmRRest = lighter.ArmR != null ? lighter.ArmR.localPosition : Vector3.zero;
            assigned.Add(lamp);
            Vector3 stand = placement.LampStandPoint(lamp);
            // Because the lighter appears at its lamp's stand point, its one-point route finishes
            // on the first Animate and lighting begins.
            root.transform.position = stand;
            lighter.Route.Add(stand);
            lighter.Next = 0;
            lighters.Add(lighter);
        }

        private bool PickTarget(Lighter lighter)
        {
            GridOccupancy occupancy = placement.Occupancy;
            // The search only starts from a road cell; a lighter standing elsewhere gets false and
            // leaves.
            if (!occupancy.IsRoad(lighter.Cell)) return false;
            pendingByCell.Clear();
            // Lamps sharing a cell overwrite each other here, so only the last one in LampSpots
            // order is a target for that cell.
            foreach (LampSpot lamp in placement.LampSpots)
                if (placement.NeedsLighter(lamp) && placement.LampLit(lamp) < 1f
                    && !assigned.Contains(lamp))
                    pendingByCell[lamp.Cell] = lamp;
            frontier.Clear();
            cameFrom.Clear();
            frontier.Enqueue(lighter.Cell);
            cameFrom[lighter.Cell] = lighter.Cell;

            GridCell? reached = null;
            LampSpot nearest = default;
            // Breadth-first over 4-connected road cells, so the first pending cell dequeued is one
            // with the fewest road steps; the search stops after 8192 visited cells. A lamp on a
            // non-road cell is found only if the lighter already stands on it.
            while (frontier.Count > 0 && cameFrom.Count < 8192)
            {
                GridCell cell = frontier.Dequeue();
                if (pendingByCell.TryGetValue(cell, out nearest))
                {
                    reached = cell;
                    break;
                }
                foreach (GridCell step in new[]
                {
                    new GridCell(cell.X + 1, cell.Z), new GridCell(cell.X - 1, cell.Z),
                    new GridCell(cell.X, cell.Z + 1), new GridCell(cell.X, cell.Z - 1),
                })
                    if (occupancy.IsRoad(step) && !cameFrom.ContainsKey(step))
                    {
                        cameFrom[step] = cell;
                        frontier.Enqueue(step);
                    }
            }
            if (reached is not GridCell target) return false;

            var cells = new List<GridCell>();
            // Walks predecessors back from the lamp cell to the start, excluding the start, then
            // reverses; a lamp in the start cell yields a route of just its stand point.
            for (GridCell at = target; !at.Equals(lighter.Cell); at = cameFrom[at]) cells.Add(at);
            cells.Reverse();
            lighter.Route.Clear();
            foreach (GridCell cell in cells) lighter.Route.Add(placement.RoadSurfacePoint(cell));
            lighter.Route.Add(placement.LampStandPoint(nearest));
            lighter.Next = 0;
            lighter.Target = nearest;
            assigned.Add(nearest);
            return true;
        }

        private void Light(Lighter lighter, float dt)
        {
            lighter.Timer += dt;
            LampSpot lamp = lighter.Target!.Value;
            // With the default 1.8 s, glow rises linearly from 0 at 0.81 s to 1 at 1.35 s; taking
            // the max never dims a lamp that was already brighter.
            float reach = Mathf.InverseLerp(lightingSeconds * 0.45f, lightingSeconds * 0.75f,
                lighter.Timer);
            placement.SetLampLit(lamp, Mathf.Max(placement.LampLit(lamp), reach));
            if (lighter.Timer < lightingSeconds) return;
            // After the full time the lamp is set fully lit and the lighter is freed to search
            // again.
            placement.SetLampLit(lamp, 1f);
            Release(lighter);
        }

        /// <summary>
        /// Unclaims the lamp and clears route and timer, so the lighter only moves again once a new
        /// route is chosen.
        /// </summary>
        private void Release(Lighter lighter)
        {
            if (lighter.Target is LampSpot lamp) assigned.Remove(lamp);
            lighter.Target = null;
            lighter.Task = Task.Walking;
            lighter.Route.Clear();
            lighter.Timer = 0f;
        }

        private void Leave(Lighter lighter)
        {
            Release(lighter);
            lighter.Task = Task.Leaving;
        }

        private void BeginDawn()
        {
            dawnDelays.Clear();
            foreach (LampSpot lamp in placement.LampSpots)
            {
                if (!placement.NeedsLighter(lamp) || placement.LampLit(lamp) <= 0f) continue;
                // Cell and slot are mixed into a hash, giving each lamp its own delay that repeats
                // at every dawn.
                uint hash = unchecked((uint)(lamp.Cell.X * 73856093 ^ lamp.Cell.Z * 19349663
                    ^ lamp.Slot * 83492791));
                // Maps the hash to 0 to 7.992 seconds: a remainder of 250 gives 2 seconds.
                dawnDelays[lamp] = hash % 1000u / 1000f * 8f;
            }
            // All claims are dropped, so the next night starts from an empty assignment.
            foreach (Lighter lighter in lighters) Leave(lighter);
            assigned.Clear();
        }

        private void Dawn(float dt)
        {
            if (dawnDelays.Count == 0) return;
            var extinguished = new List<LampSpot>();
            // Iterates a copy of the keys because the loop writes the reduced delays back into the
            // dictionary.
            foreach (LampSpot lamp in new List<LampSpot>(dawnDelays.Keys))
            {
                float left = dawnDelays[lamp] - dt;
                dawnDelays[lamp] = left;
                if (left > 0f) continue;
                // After its delay a lamp loses 2 units of glow per second, so a fully lit lamp
                // goes dark in half a second.
                float glow = placement.LampLit(lamp) - dt * 2f;
                placement.SetLampLit(lamp, glow);
                if (glow <= 0f) extinguished.Add(lamp);
            }
            foreach (LampSpot lamp in extinguished) dawnDelays.Remove(lamp);
        }

        private void Animate(Lighter lighter, float dt)
        {
            Transform self = lighter.Root.transform;
            bool leaving = lighter.Task == Task.Leaving;
            // Scale changes by 2 per second, so appearing or vanishing takes half a second.
            lighter.Scale = Mathf.MoveTowards(lighter.Scale, leaving ? 0f : 1f, dt * 2f);
            self.localScale = Vector3.one * lighter.Scale;
            if (leaving && lighter.Scale <= 0f)
            {
                Destroy(lighter.Root);
                lighters.Remove(lighter);
                return;
            }

            bool moving = false;
            if (lighter.Task == Task.Walking && lighter.Next < lighter.Route.Count)
            {
                Vector3 step = lighter.Route[lighter.Next];
                Vector3 flat = step - self.position;
                flat.y = 0f;
                float reach = walkSpeed * dt;
                // Within this frame's horizontal reach the lighter snaps to the waypoint and
                // advances; otherwise it moves walkSpeed * dt along the ground, eases 20% toward
                // the waypoint's height and turns with a frame-rate independent blend.
                if (flat.magnitude <= reach)
                {
                    self.position = step;
                    lighter.Next++;
                }
                else
                {
                    self.position += flat.normalized * reach;
                    self.position = new Vector3(self.position.x, Mathf.Lerp(self.position.y,
                        step.y, 0.2f), self.position.z);
                    self.rotation = Quaternion.Slerp(self.rotation, Quaternion.LookRotation(flat),
                        1f - Mathf.Exp(-12f * dt));
                    moving = true;
                }
                // The cell is recomputed from the position relative to the placement origin;
                // PickTarget searches from it.
                Vector3 local = self.position - placement.transform.position;
                lighter.Cell = new GridCell(Mathf.FloorToInt(local.x / BuildingPlacement.CellSize),
                    Mathf.FloorToInt(local.z / BuildingPlacement.CellSize));
                // Reaching the last waypoint with a target switches to lighting and faces the
                // lamp; a near-zero horizontal offset keeps the current facing.
                if (lighter.Next >= lighter.Route.Count && lighter.Target is LampSpot lamp)
                {
                    lighter.Task = Task.Lighting;
                    lighter.Timer = 0f;
                    Vector3 toward = placement.LampPosition(lamp) - self.position;
                    toward.y = 0f;
                    if (toward.sqrMagnitude > 1e-4f) self.rotation = Quaternion.LookRotation(toward);
                }
            }

            // Walking advances the phase 7.5 radians per second; when stopped it eases to the
            // nearest multiple of pi, where the sine is zero and the limbs hang straight.
            lighter.Phase = moving
                ? lighter.Phase + dt * 7.5f
                : Mathf.MoveTowards(lighter.Phase, Mathf.Round(lighter.Phase / Mathf.PI) * Mathf.PI,
                    dt * 6f);
            float swing = Mathf.Sin(lighter.Phase) * 28f;
            if (lighter.LegL != null) lighter.LegL.localRotation = Quaternion.Euler(swing, 0f, 0f);
            if (lighter.LegR != null)
                lighter.LegR.localRotation = Quaternion.Euler(-swing, 0f, 0f);
            if (lighter.ArmL != null)
                lighter.ArmL.localRotation = Quaternion.Euler(-swing * 0.8f, 0f, 0f);
            if (lighter.ArmR != null)
            {
                // While lighting, the reach follows a sine over the lighting time, peaking at half
                // time and returning to zero, lifting the arm up to 0.55 units and tilting it
                // toward 22 degrees.
                float reach = lighter.Task == Task.Lighting
                    ? Mathf.Sin(Mathf.Clamp01(lighter.Timer / lightingSeconds) * Mathf.PI) : 0f;
                lighter.ArmR.localPosition = lighter.ArmRRest + Vector3.up * (0.55f * reach);
                lighter.ArmR.localRotation = Quaternion.Euler(Mathf.Lerp(swing * 0.3f, 22f, reach),
                    0f, 0f);
            }
        }

        private void OnDestroy()
        {
            foreach (Lighter lighter in lighters)
                if (lighter.Root != null) Destroy(lighter.Root);
            lighters.Clear();
        }

        private enum Task { Walking, Lighting, Leaving }

        /// <summary>
        /// Per-walker state: Next indexes the Route waypoint being approached, Cell is the search
        /// start, and Target is null while idle or leaving.
        /// </summary>
        private sealed class Lighter
        {
            public GameObject Root;
            public Transform LegL, LegR, ArmL, ArmR;
            public Vector3 ArmRRest;
            public readonly List<Vector3> Route = new List<Vector3>();
            public int Next;
            public GridCell Cell;
            public LampSpot? Target;
            public Task Task;
            public float Timer, Phase, Scale;
        }
    }
}
