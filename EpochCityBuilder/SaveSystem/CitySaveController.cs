/*
 * Writes the whole city to one save slot and restores it by reloading the scene. Save reads the
 * live terrain, placement, simulation and treasury into a CityState and hands it to the file
 * store. LoadAndReload reads and validates that state, parks it with the terrain plan in static
 * pending holders, and reloads the active scene. Start in the new scene takes the pending state,
 * validates it again and rebuilds buildings, roads, zones, clock, family projects and treasury
 * through the placement component. Any inconsistent save is rejected with a FormatException before
 * anything is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EpochCityBuilder.Construction;
using EpochCityBuilder.Persistence;
using EpochCityBuilder.PrivateHousing;
using EpochCityBuilder.World;
using EpochCityBuilder.Zoning;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EpochCityBuilder.SaveSystem
{
    /// <summary>
    /// Carries a loaded state across the scene reload, because a static field outlives the scene's
    /// objects.
    /// </summary>
    public static class PendingCityLoad
    {
        static CityState pending;
        public static bool HasPending => pending != null;
        public static void Set(CityState state) => pending = state;
        public static void Clear() => pending = null;

        /// <summary>
        /// Hands out the pending state at most once: reading clears it, so a later Start finds
        /// nothing and returns early.
        /// </summary>
        public static bool TryConsume(out CityState state)
        {
            state = pending;
            pending = null;
            return state != null;
        }
    }

    /// <summary>Saves/loads the whole city (buildings, roads, zones, treasury, clock, family
    /// projects and terrain seed) through CityState.</summary>
    public sealed class CitySaveController : MonoBehaviour
    {
        public const string Slot = "miasto";

        /// <summary>
        /// Must be assigned, in the inspector or through Configure, before the save or load paths
        /// run; Save throws when it is null.
        /// </summary>
        [SerializeField] BuildingPlacement placement;
        SaveFileStore store;

        public void Configure(BuildingPlacement buildingPlacement)
        {
            placement = buildingPlacement;
        }

        /// <summary>
        /// Created lazily on first use, in a saves folder under the platform's persistent data
        /// path.
        /// </summary>
        SaveFileStore Store => store ??= new SaveFileStore(Path.Combine(Application.persistentDataPath, "saves"));
        public bool HasSave => Store.Exists(Slot);
        public string LoadError { get; private set; }

        /// <summary>
        /// Runs in the freshly loaded scene. A rejected save sets LoadError and leaves the scene as
        /// it is. Only FormatException is caught, so any other exception from Validate propagates.
        /// </summary>
        void Start()
        {
            if (!PendingCityLoad.TryConsume(out CityState state)) return;
            try { Validate(state); }
            catch (FormatException e)
            {
                LoadError = e.Message;
                Debug.LogWarning("Save rejected on load: " + e.Message);
                return;
            }
            ApplyLoaded(state);
        }

        /// <summary>
        /// Throws InvalidOperationException and writes nothing when the scene has no SeededTerrain
        /// or no placement.
        /// </summary>
        public void Save()
        {
            var terrain = FindAnyObjectByType<SeededTerrain>();
            if (terrain == null || placement == null)
                throw new InvalidOperationException("No city to save.");

            var familyProjects = placement.CaptureFamilyProjects();
            var simulation = placement.Simulation;
            var population = placement.Population;
            // Without a simulation the clock is saved as day 1 at time 0, which Validate turns
            // into a clock value of 0.
            var state = new CityState
            {
                TerrainSeed = terrain.Seed,
                MapSize = terrain.MapSize,
                TreasuryBalance = placement.Economy.Treasury.Balance,
                CurrentDay = simulation == null ? 1 : simulation.CurrentDay,
                NormalizedTimeOfDay = simulation == null ? 0.0 : simulation.NormalizedTimeOfDay
            };
            state.FamilyProjects = familyProjects;
            // Each building records its id, anchor cell, rotation, occupants (0 when there is no
            // population) and owning family.
            foreach (var (id, cell, rotation, instance) in placement.PlacedBuildings())
                state.Buildings.Add(new PlacedBuildingState
                {
                    BuildingId = id,
                    CellX = cell.x,
                    CellY = cell.y,
                    RotationSteps = rotation,
                    Occupants = population == null ? 0 : population.OccupantsOf(instance),
                    OwnerFamilyId = placement.FamilyOwnerOf(instance)
                });
            // Grid cells use X and Z; Z is stored as CellY, and the load path maps it back the
            // same way.
            foreach (var road in placement.Occupancy.RoadCells)
                state.Roads.Add(new RoadCellState { CellX = road.X, CellY = road.Z, Era = placement.RoadEraAt(road) });
            foreach (var plot in placement.Zones)
                state.Zones.Add(new ZonePlotState { Kind = (int)plot.Kind, CellX = plot.Cell.X, CellY = plot.Cell.Z, RotationSteps = plot.Turns });

            Store.Save(Slot, state);
        }

        /// <summary>
        /// Validation runs before any pending state is set, so a bad save throws to the caller and
        /// leaves nothing queued. The time scale is reset to 1 so the reloaded scene runs at normal
        /// speed.
        /// </summary>
        public void LoadAndReload()
        {
            var state = Store.Load(Slot);
            Validate(state);
            GameFlow.PendingWorld.Set(new GameFlow.WorldPlan(state.TerrainSeed, state.MapSize));
            PendingCityLoad.Set(state);
            Time.timeScale = 1f;
            SceneManager.LoadScene(gameObject.scene.name);
        }

        /// <summary>
        /// Checks the saved state against the current building catalogue and grid rules without
        /// touching the scene, and throws FormatException at the first problem. Buildings, roads,
        /// zones and unplaced family plots all claim cells in one shared set, so any overlap
        /// between them is rejected whatever their kinds.
        /// </summary>
        void Validate(CityState state)
        {
            bool unbounded = placement.UnboundedGrid;
            // Side of the bounded grid in cells. Map sizes below 64 are raised to 64 before the
            // division by the cell size.
            int boundedGridSize = Mathf.FloorToInt(Mathf.Max(64f, state.MapSize) / BuildingPlacement.CellSize);
            var occupied = new HashSet<(int X, int Z)>();
            // With no population component, the occupant and family-member limits are effectively
            // unbounded.
            int capacity = placement.Population == null ? int.MaxValue : placement.Population.HouseCapacity;
            foreach (PlacedBuildingState building in state.Buildings)
            {
                int buildingIndex = Array.FindIndex(placement.Buildings, b => b.Id == building.BuildingId);
                if (buildingIndex < 0) throw new FormatException("Zapis zawiera nieznany budynek: " + building.BuildingId + ".");
                if (building.RotationSteps < 0 || building.RotationSteps > 3) throw new FormatException("Zapis zawiera nieprawidłowy obrót budynku.");
                var size = placement.SizeFor(buildingIndex, building.RotationSteps);
                // The footprint must end inside the grid. On a 32-cell grid, a 3-wide building at
                // CellX 29 ends at 32 and passes, while one at CellX 30 ends at 33 and is
                // rejected.
                if (!unbounded && (building.CellX < 0 || building.CellY < 0 || building.CellX + size.x > boundedGridSize || building.CellY + size.y > boundedGridSize))
                    throw new FormatException("Zapis zawiera budynek poza mapą.");
                for (int dz = 0; dz < size.y; dz++)
                for (int dx = 0; dx < size.x; dx++)
                    if (!occupied.Add((building.CellX + dx, building.CellY + dz))) throw new FormatException("Zapis zawiera nakładające się obiekty.");
                // Only the building with id house may hold occupants, up to the house capacity;
                // every other building must have exactly 0.
                bool residential = building.BuildingId == "house";
                if (building.Occupants < 0 || (residential && building.Occupants > capacity) || (!residential && building.Occupants != 0))
                    throw new FormatException("Zapis zawiera nieprawidłową liczbę mieszkańców.");
            }
            foreach (RoadCellState road in state.Roads)
            {
                // Roads are single cells, so the valid indices run from 0 to boundedGridSize-1.
                if (!unbounded && (road.CellX < 0 || road.CellY < 0 || road.CellX >= boundedGridSize || road.CellY >= boundedGridSize))
                    throw new FormatException("Zapis zawiera drogę poza mapą.");
                if (!occupied.Add((road.CellX, road.CellY)))
                    throw new FormatException("Zapis zawiera nakładające się obiekty.");
                // Road eras are accepted only in the range 0 to 3.
                if (road.Era < 0 || road.Era > 3)
                    throw new FormatException("Zapis zawiera drogę z nieznanej epoki.");
            }

            // This occupancy holds only the saved roads, so each zone is checked against the save
            // rather than the live grid.
            var restoredOccupancy = unbounded ? GridOccupancy.CreateUnbounded() : new GridOccupancy(boundedGridSize);
            var roadCells = new List<GridCell>();
            foreach (RoadCellState road in state.Roads) roadCells.Add(new GridCell(road.CellX, road.CellY));
            restoredOccupancy.RestoreRoads(roadCells);
            var restoredPlan = new ZoningPlan();
            foreach (ZonePlotState zone in state.Zones)
            {
                // Null entries, and kinds or rotations outside 0 to 3, are rejected before the
                // cast to ZoneKind.
                if (zone == null || zone.Kind is < 0 or > 3
                                 || zone.RotationSteps < 0 || zone.RotationSteps > 3)
                    throw new FormatException("Zapis zawiera nieprawidłowy typ lub obrót strefy.");
                var kind = (ZoneKind)zone.Kind;
                int buildingIndex = Array.FindIndex(placement.Buildings,
                    b => b.Id == ZoningPlan.BuildingId(kind));
                if (buildingIndex < 0) throw new FormatException("Brak budynku dla zapisanej strefy.");
                // A zone's size comes from the building its kind maps to, turned by the zone's
                // rotation.
                var size = placement.SizeFor(buildingIndex, zone.RotationSteps);
                var restoredZone = new ZonePlot(kind, new GridCell(zone.CellX, zone.CellY), size.x, size.y, zone.RotationSteps);
                if (!restoredPlan.TryPaint(restoredZone, restoredOccupancy))
                    throw new FormatException("Zapis zawiera nieprawidłową lub nakładającą się strefę bez drogi.");
                // The zone's cells are then claimed in the shared set, which catches overlap with
                // buildings and roads.
                foreach (GridCell cell in restoredZone.Cells())
                    if (!occupied.Add((cell.X, cell.Z)))
                        throw new FormatException("Zapis zawiera strefę na zajętym terenie.");
            }

            var projectIds = new HashSet<int>();
            // City clock in elapsed reference-day units: day 3 at time of day 0.5 gives 2.5 ×
            // ReferenceDay.
            double now = ((state.CurrentDay - 1) + state.NormalizedTimeOfDay) * FamilyBuild.ReferenceDay;
            foreach (FamilyProjectState project in state.FamilyProjects)
            {
                // Project ids must be unique, member counts must lie between 1 and the house
                // capacity, and rotation must be 0 to 3.
                if (project == null || !projectIds.Add(project.Id)
                    || project.Members < 1 || project.Members > capacity
                    || project.RotationSteps < 0 || project.RotationSteps > 3)
                    throw new FormatException("Nieprawidłowa rodzina w zapisie.");
                FamilyBuild restoredBuild;
                // Argument and overflow errors from rebuilding the finances become
                // FormatException, so Start treats them as a rejected save. Any other exception
                // type passes through.
                try
                {
                    restoredBuild = FamilyBuild.Restore(
                        project.Id, project.InitialSavings,
                        project.Savings, project.LandCost, project.BuildCost, project.Work,
                        project.ObservedTime);
                }
                catch (Exception ex) when (ex is ArgumentException || ex is OverflowException)
                {
                    throw new FormatException("Nieprawidłowe finanse lub postęp rodziny.", ex);
                }
                // A project may not be observed later than the saved clock, allowing 0.001 of
                // slack for rounding.
                if (project.ObservedTime > now + 0.001)
                    throw new FormatException("Budowa rodziny wyprzedza zegar miasta.");
                int houseIndex = Array.FindIndex(placement.Buildings, b => b.Id == "house");
                if (houseIndex < 0) throw new FormatException("Brak domu dla rodziny.");
                var size = placement.SizeFor(houseIndex, project.RotationSteps);
                if (!unbounded && (project.CellX < 0 || project.CellY < 0
                    || project.CellX + size.x > boundedGridSize || project.CellY + size.y > boundedGridSize))
                    throw new FormatException("Działka rodziny poza mapą.");
                // A placed family home is a saved building. Exactly one building must name this
                // family as owner, and it must be a house at the project's cell and rotation with
                // the build complete. That building has already claimed these cells, so the plot
                // is not claimed again.
                if (project.HomePlaced)
                {
                    int residences = 0;
                    foreach (PlacedBuildingState building in state.Buildings)
                    {
                        if (building.OwnerFamilyId != project.Id) continue;
                        residences++;
                        if (!restoredBuild.Complete || building.BuildingId != "house"
                            || building.CellX != project.CellX || building.CellY != project.CellY
                            || building.RotationSteps != project.RotationSteps)
                            throw new FormatException("Dom nie odpowiada właścicielowi lub postępowi budowy.");
                    }
                    if (residences != 1) throw new FormatException("Rodzina nie ma dokładnie jednego zapisanego domu.");
                    continue;
                }
                // A home that is not yet placed still reserves its plot, so nothing else may stand
                // there.
                for (int dz = 0; dz < size.y; dz++)
                for (int dx = 0; dx < size.x; dx++)
                    if (!occupied.Add((project.CellX + dx, project.CellY + dz)))
                        throw new FormatException("Budowa rodziny na zajętej działce.");
            }
            // Runs after all projects so owners can be checked against the full id set. Owner 0
            // means no family and negative ids are rejected. A positive id must belong to a
            // project whose home is placed.
            foreach (PlacedBuildingState building in state.Buildings)
            {
                if (building.OwnerFamilyId < 0 || (building.OwnerFamilyId > 0 && !projectIds.Contains(building.OwnerFamilyId)))
                    throw new FormatException("Nieznany właściciel domu.");
                if (building.OwnerFamilyId > 0
                    && !state.FamilyProjects.Exists(f => f.Id == building.OwnerFamilyId && f.HomePlaced))
                    throw new FormatException("Dom wskazuje niedokończoną budowę rodziny.");
            }
        }

        /// <summary>
        /// Rebuilds the scene from a state Validate has accepted, so the zone building lookups here
        /// are not checked again. The order is buildings, roads, zones, clock, family projects,
        /// then treasury.
        /// </summary>
        void ApplyLoaded(CityState state)
        {
            var population = placement.Population;
            foreach (PlacedBuildingState building in state.Buildings)
            {
                var instance = placement.RestoreBuilding(building.BuildingId,
                    new Vector2Int(building.CellX, building.CellY), building.RotationSteps);
                // Occupants are set only for houses with a positive count.
                if (population != null && building.BuildingId == "house" && building.Occupants > 0)
                    population.SetOccupants(instance, building.Occupants);
            }
            var cells = new List<GridCell>();
            var eras = new List<int>();
            // Cells and eras are kept as parallel lists, matched index for index.
            foreach (RoadCellState road in state.Roads) { cells.Add(new GridCell(road.CellX, road.CellY)); eras.Add(road.Era); }
            placement.RestoreRoads(cells, eras);

            var plots = new List<ZonePlot>();
            foreach (ZonePlotState zone in state.Zones)
            {
                var kind = (ZoneKind)zone.Kind;
                int buildingIndex = Array.FindIndex(placement.Buildings, b => b.Id == ZoningPlan.BuildingId(kind));
                var size = placement.SizeFor(buildingIndex, zone.RotationSteps);
                plots.Add(new ZonePlot(kind, new GridCell(zone.CellX, zone.CellY), size.x, size.y, zone.RotationSteps));
            }
            placement.RestoreZones(plots);

            if (placement.Simulation != null)
                placement.Simulation.RestoreTime(state.CurrentDay, state.NormalizedTimeOfDay);
            placement.RestoreFamilyProjects(state.FamilyProjects);

            var treasury = placement.Economy.Treasury;
            // The treasury moves by the difference through its normal add and spend calls rather
            // than being assigned. A live balance of 500 with 1200 saved adds 700, and with 300
            // saved it spends 200. Equal balances change nothing, and a failed spend throws.
            long delta = state.TreasuryBalance - treasury.Balance;
            if (delta > 0) treasury.Add(delta, "load.city");
            else if (delta < 0 && !treasury.TrySpend(-delta, "load.city"))
                throw new InvalidOperationException("Loaded balance adjustment failed.");
        }
    }
}
