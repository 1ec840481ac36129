namespace EpochCityBuilder.Population;

/// <summary>What one settlement step actually did.</summary>
/// <remarks>
/// Arrivals that found no free capacity and departures beyond the remaining population
/// are discarded rather than carried over, so the requested numbers are not simply
/// equal to what happened; the shortfall is reported here. This keeps a single step
/// self-contained.
/// </remarks>
public readonly struct SettlementReport
{
    /// <summary>
    /// Settled never exceeds arrivalsRequested and departed never exceeds departuresRequested, so
    /// Rejected and DeparturesMissing are never negative.
    /// </summary>
    public SettlementReport(int arrivalsRequested, int settled, int departuresRequested, int departed)
    {
        // Example: 10 requested, 7 settled, 5 asked to leave, 5 left gives Rejected 3,
        // DeparturesMissing 0, NetChange 2.
        ArrivalsRequested = arrivalsRequested;
        Settled = settled;
        DeparturesRequested = departuresRequested;
        Departed = departed;
    }

    /// <summary>How many new citizens the step asked for.</summary>
    public int ArrivalsRequested { get; }

    /// <summary>How many of those were actually housed.</summary>
    public int Settled { get; }

    /// <summary>Arrivals turned away because every house was full.</summary>
    public int Rejected => ArrivalsRequested - Settled;

    /// <summary>How many citizens the step asked to leave.</summary>
    public int DeparturesRequested { get; }

    /// <summary>How many citizens actually left.</summary>
    public int Departed { get; }

    /// <summary>Requested departures that could not happen because the city was too empty.</summary>
    public int DeparturesMissing => DeparturesRequested - Departed;

    /// <summary>Net change in the city-wide population, in citizens.</summary>
    public int NetChange => Settled - Departed;
}
