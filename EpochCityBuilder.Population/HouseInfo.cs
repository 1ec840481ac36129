/*
 * Immutable snapshot of one house's id, capacity and occupant count, with free space derived from
 * the two counts.
 */
namespace EpochCityBuilder.Population;

/// <summary>Read-only snapshot of one registered house.</summary>
public readonly struct HouseInfo
{
    public HouseInfo(string id, int capacity, int occupants)
    {
        Id = id;
        Capacity = capacity;
        Occupants = occupants;
    }

    public string Id { get; }

    public int Capacity { get; }

    public int Occupants { get; }

    /// <summary>
    /// Nothing is clamped or validated, so this goes negative when occupants exceed capacity:
    /// capacity 4 with 6 occupants gives -2.
    /// </summary>
    public int FreeCapacity => Capacity - Occupants;
}
