namespace EpochCityBuilder.Population;

/// <summary>What kind of event a <see cref="PopulationChange"/> records.</summary>
public enum PopulationChangeKind
{
    /// <summary>A house was added to the registry.</summary>
    HouseRegistered,
    /// <summary>A house was removed; its occupants were forgotten along with it.</summary>
    HouseUnregistered,
    /// <summary>A house's maximum capacity changed, possibly evicting occupants.</summary>
    CapacityChanged,
    /// <summary>A house's occupancy was set directly.</summary>
    OccupancySet,
    /// <summary>A settlement step applied arrivals and departures.</summary>
    Step,
}

/// <summary>Describes one population event delivered to subscribers.</summary>
public readonly struct PopulationChange
{
    /// <summary>
    /// Totals are captured after the change is applied, so a subscriber sees the settled state
    /// rather than the state before it.
    /// </summary>
    public PopulationChange(
        PopulationChangeKind kind,
        string? houseId,
        int populationDelta,
        int capacityDelta,
        int totalPopulation,
        int totalCapacity)
    {
        // Built only when at least one delta is nonzero; a change of kind with both deltas zero is
        // never delivered.
        Kind = kind;
        HouseId = houseId;
        PopulationDelta = populationDelta;
        CapacityDelta = capacityDelta;
        TotalPopulation = totalPopulation;
        TotalCapacity = totalCapacity;
    }

    /// <summary>The kind of event.</summary>
    public PopulationChangeKind Kind { get; }

    /// <summary>The house the event concerns, or <c>null</c> for events spanning the whole city.</summary>
    public string? HouseId { get; }

    /// <summary>How much the city-wide population changed (negative when it shrank).</summary>
    public int PopulationDelta { get; }

    /// <summary>How much the city-wide maximum capacity changed (negative when it shrank).</summary>
    public int CapacityDelta { get; }

    /// <summary>The city-wide population after the event.</summary>
    public int TotalPopulation { get; }

    /// <summary>The city-wide maximum capacity after the event.</summary>
    public int TotalCapacity { get; }

    /// <summary>Free housing after the event; negative while the city is over capacity.</summary>
    public int FreeCapacity => TotalCapacity - TotalPopulation;
}
