using System;
using System.Collections.Generic;

namespace EpochCityBuilder.Population;

/// <summary>
/// Tracks how many people live in each registered house, enforces the maximum
/// population, and settles arrivals and departures either directly or one step at a time.
/// </summary>
/// <remarks>
/// <para>
/// <b>Threading.</b> The registry does no locking. Either confine it to the owning
/// thread or serialise access externally. <see cref="PopulationChanged"/> is raised on
/// whichever thread ran the change.
/// </para>
/// </remarks>
public sealed class HousingRegistry
{
    /// <summary>
    /// Keeps registration order, which decides who leaves first and who fills first in a step; byId
    /// only gives lookup.
    /// </summary>
    private readonly List<House> houses = new();
    private readonly Dictionary<string, House> byId = new(StringComparer.Ordinal);

    /// <summary>Raised after any change that alters the population or the capacity.</summary>
    public event Action<PopulationChange>? PopulationChanged;

    /// <summary>How many houses are registered.</summary>
    public int HouseCount => houses.Count;

    /// <summary>Sum of every registered house's maximum population.</summary>
    public int TotalCapacity { get; private set; }

    /// <summary>Sum of every registered house's current occupants.</summary>
    public int TotalPopulation { get; private set; }

    /// <summary>Free housing across the city; negative while it is over capacity.</summary>
    public int FreeCapacity => TotalCapacity - TotalPopulation;

    /// <summary>
    /// Adds a house.
    /// </summary>
    /// <param name="id">A unique, non-empty house identifier.</param>
    /// <param name="capacity">The house's maximum population; zero or more.</param>
    /// <param name="occupants">Who already lives in it; must be within capacity.</param>
    /// <exception cref="ArgumentException">The id is empty or already registered.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="capacity"/> or <paramref name="occupants"/> is negative.</exception>
    public void Register(string id, int capacity, int occupants = 0)
    {
        RequireValidId(id);
        RequireNonNegative(capacity, nameof(capacity));
        RequireOccupancyInRange(occupants, capacity);

        if (byId.ContainsKey(id))
        {
            throw new ArgumentException($"House '{id}' is already registered.", nameof(id));
        }

        // Both totals are computed checked before any state changes, so an overflow throws and
        // leaves the registry untouched.
        int newCapacity = checked(TotalCapacity + capacity);
        int newPopulation = checked(TotalPopulation + occupants);

        House house = new(id, capacity, occupants);
        houses.Add(house);
        byId.Add(id, house);

        // Totals are updated before raising, so subscribers read the new totals from the event.
        TotalCapacity = newCapacity;
        TotalPopulation = newPopulation;
        Raise(PopulationChangeKind.HouseRegistered, id, populationDelta: occupants, capacityDelta: capacity);
    }

    /// <summary>
    /// Removes a house. Its occupants are forgotten along with it; settle them out
    /// first (see <see cref="ApplyStep"/>) if they should be reported as having left.
    /// </summary>
    /// <returns><c>true</c> if a house with that id was registered.</returns>
    public bool Unregister(string id)
    {
        RequireValidId(id);

        if (!byId.TryGetValue(id, out House? house))
        {
            return false;
        }

        // List removal is a linear search; later houses shift down but keep their relative order.
        houses.Remove(house);
        byId.Remove(id);

        // Capacity and population drop together, so the city's free capacity changes by the
        // house's own free space.
        TotalCapacity -= house.Capacity;
        TotalPopulation -= house.Occupants;

        Raise(
            PopulationChangeKind.HouseUnregistered,
            id,
            populationDelta: -house.Occupants,
            capacityDelta: -house.Capacity);
        return true;
    }

    /// <summary>Whether a house with this id is registered.</summary>
    public bool Contains(string id)
    {
        RequireValidId(id);
        return byId.ContainsKey(id);
    }

    /// <summary>Snapshot of a registered house.</summary>
    /// <exception cref="KeyNotFoundException">No house with that id is registered.</exception>
    public HouseInfo GetHouse(string id)
    {
        return ToInfo(Find(id));
    }

    /// <summary>Snapshot of a house if registered; reports presence rather than throwing.</summary>
    public bool TryGetHouse(string id, out HouseInfo info)
    {
        RequireValidId(id);
        if (byId.TryGetValue(id, out House? house))
        {
            info = ToInfo(house);
            return true;
        }

        info = default;
        return false;
    }

    /// <summary>Snapshots of every house, in registration order.</summary>
    public IReadOnlyList<HouseInfo> GetHouses()
    {
        HouseInfo[] snapshot = new HouseInfo[houses.Count];
        for (int i = 0; i < houses.Count; i++)
        {
            snapshot[i] = ToInfo(houses[i]);
        }

        return snapshot;
    }

    /// <summary>
    /// Changes a house's maximum population. Shrinking below the current occupancy
    /// displaces the surplus, which is reported as a population decrease. Displaced
    /// citizens are removed rather than resettled.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="capacity"/> is negative.</exception>
    /// <exception cref="KeyNotFoundException">No house with that id is registered.</exception>
    public void SetCapacity(string id, int capacity)
    {
        RequireNonNegative(capacity, nameof(capacity));
        House house = Find(id);

        int oldCapacity = house.Capacity;
        int occupantsBefore = house.Occupants;

        // Checked before mutating the house so an overflow leaves the house and totals unchanged.
        int newCapacity = checked(TotalCapacity + (capacity - oldCapacity));

        house.Capacity = capacity;
        // Shrinking below occupancy drops the surplus; example: capacity 5 with 8 occupants set to
        // 3 leaves 3 and reports -5 population, -2 capacity.
        house.Occupants = Math.Min(house.Occupants, capacity);

        TotalCapacity = newCapacity;
        TotalPopulation += house.Occupants - occupantsBefore;

        Raise(
            PopulationChangeKind.CapacityChanged,
            id,
            populationDelta: house.Occupants - occupantsBefore,
            capacityDelta: capacity - oldCapacity);
    }

    /// <summary>
    /// Sets a house's occupancy directly.
    /// </summary>
    /// <exception cref="KeyNotFoundException">No house with that id is registered.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="occupants"/> is negative or exceeds the house's capacity.
    /// </exception>
    public void SetOccupancy(string id, int occupants)
    {
        House house = Find(id);
        // The id is resolved first, so an unknown id throws KeyNotFoundException even when
        // occupants is also out of range.
        RequireOccupancyInRange(occupants, house.Capacity);

        int delta = occupants - house.Occupants;
        house.Occupants = occupants;
        TotalPopulation += delta;

        Raise(PopulationChangeKind.OccupancySet, id, populationDelta: delta, capacityDelta: 0);
    }

    /// <summary>
    /// Processes one settlement step: first the departures, then the arrivals.
    /// </summary>
    /// <param name="arrivals">New citizens asking to settle; zero or more.</param>
    /// <param name="departures">Citizens asking to leave; zero or more.</param>
    /// <remarks>
    /// <para>
    /// Departures drain houses from the last registered to the first (LIFO,
    /// so the first house is the last to empty). Arrivals fill from the first house, in
    /// registration order, until each is full.
    /// </para>
    /// <para>
    /// The fixed order only matters when both are nonzero: departures leave first in
    /// registration order from the last house, then arrivals fill the freed space in
    /// registration order from the first.
    /// </para>
    /// <para>
    /// Neither request is carried over. Arrivals that find no free capacity and
    /// departures beyond the remaining population are discarded; the returned
    /// <see cref="SettlementReport"/> records how many fell short. This keeps a step
    /// self-contained, so a caller never has to remember a remainder.
    /// </para>
    /// </remarks>
    public SettlementReport ApplyStep(int arrivals, int departures = 0)
    {
        RequireNonNegative(arrivals, nameof(arrivals));
        RequireNonNegative(departures, nameof(departures));

        int departureBudget = departures;
        // Walks from the newest house; example: houses of 4 and 3 occupants with 5 departures
        // empty the second and take 2 from the first.
        for (int i = houses.Count - 1; i >= 0 && departureBudget > 0; i--)
        {
            House house = houses[i];
            int leaving = Math.Min(house.Occupants, departureBudget);
            house.Occupants -= leaving;
            departureBudget -= leaving;
        }

        // Whatever budget is left could not leave because every house is empty; it is dropped, not
        // carried over.
        int departed = departures - departureBudget;
        int arrivalBudget = arrivals;

        // Runs after departures, so space freed this step can be refilled in the same step,
        // starting from the oldest house.
        for (int i = 0; i < houses.Count && arrivalBudget > 0; i++)
        {
            House house = houses[i];
            int freeSpace = house.Capacity - house.Occupants;
            int settling = Math.Min(freeSpace, arrivalBudget);
            house.Occupants += settling;
            arrivalBudget -= settling;
        }

        // Example: 6 arrivals with 4 free places settle 4; the other 2 are reported as rejected.
        int settled = arrivals - arrivalBudget;
        int populationDelta = settled - departed;

        // Only the net change is applied and reported, so equal arrivals and departures raise no
        // event even though citizens moved.
        TotalPopulation += populationDelta;

        // Capacity never changes during a step, so none is reported.
        Raise(PopulationChangeKind.Step, houseId: null, populationDelta, capacityDelta: 0);

        return new SettlementReport(arrivals, settled, departures, departed);
    }

    private House Find(string id)
    {
        RequireValidId(id);

        if (!byId.TryGetValue(id, out House? house))
        {
            throw new KeyNotFoundException($"House '{id}' is not registered.");
        }

        return house;
    }

    private void Raise(PopulationChangeKind kind, string? houseId, int populationDelta, int capacityDelta)
    {
        // Suppresses no-op events, such as setting the same occupancy or a step with nothing to
        // do.
        if (populationDelta == 0 && capacityDelta == 0)
        {
            return;
        }

        PopulationChanged?.Invoke(new PopulationChange(
            kind,
            houseId,
            populationDelta,
            capacityDelta,
            TotalPopulation,
            TotalCapacity));
    }

    private static HouseInfo ToInfo(House house) => new(house.Id, house.Capacity, house.Occupants);

    private static void RequireValidId(string? id)
    {
        if (id is null)
        {
            throw new ArgumentNullException(nameof(id));
        }

        // Whitespace-only ids are refused, but ids are stored and compared as given, so leading or
        // trailing spaces make a distinct id.
        if (id.Trim().Length == 0)
        {
            throw new ArgumentException("House id cannot be empty or whitespace.", nameof(id));
        }
    }

    private static void RequireNonNegative(int value, string paramName)
    {
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(paramName, "Value cannot be negative.");
        }
    }

    private static void RequireOccupancyInRange(int occupants, int capacity)
    {
        // Zero capacity allows only zero occupants.
        if (occupants < 0 || occupants > capacity)
        {
            throw new ArgumentOutOfRangeException(
                nameof(occupants),
                "Occupants must be between 0 and the house capacity.");
        }
    }

    /// <summary>Mutable house state; never escapes this class, callers see <see cref="HouseInfo"/>.</summary>
    private sealed class House
    {
        public House(string id, int capacity, int occupants)
        {
            Id = id;
            Capacity = capacity;
            Occupants = occupants;
        }

        public string Id { get; }

        public int Capacity { get; set; }

        public int Occupants { get; set; }
    }
}
