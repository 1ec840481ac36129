/*
 * Runs the city's day cycle. Each tick advances the population and then a lazily built clock, and
 * each day the clock completes is settled: the budget step is applied to the bound treasury with
 * the current resident count and census, and DaySettled is raised. Bind must be called before the
 * first day completes. A restored day is kept as an offset added to the fresh clock's day count,
 * and a separate debug shift moves only the reported year.
 */
using System;
using System.Collections.Generic;
using EpochCityBuilder.Economy;
using EpochCityBuilder.PopulationScene;
using UnityEngine;

namespace EpochCityBuilder.Simulation
{
    [Serializable]
    public sealed class UpkeepRate { public string BuildingId; public long AmountPerDay; }

    public sealed class CitySimulation : MonoBehaviour
    {
        [SerializeField, Min(1f)] private float secondsPerDay = 60f;
        [SerializeField, Min(0)] private long taxPerResidentPerDay = 2;

        /// <summary>
        /// These rates are copied into the budget policy only when the clock is built, and any
        /// building id missing here gets upkeep 0 from UpkeepFor.
        /// </summary>
        [SerializeField] private UpkeepRate[] upkeepPerDay =
        {
            new() { BuildingId = "house", AmountPerDay = 2 },
            new() { BuildingId = "shop", AmountPerDay = 5 },
            new() { BuildingId = "workshop", AmountPerDay = 8 }
        };

        [SerializeField] private int startYear = 1200;
        [SerializeField, Min(0)] private int yearsPerDay = 5;
        [SerializeField] private CityPopulation population;

        private GameClock clock;
        private BudgetStep step;
        private BudgetPolicy budgetPolicy;
        private Treasury treasury;
        private Func<IReadOnlyList<BuildingGroup>> censusSource;
        private int dayOffset; // doliczenia zachowują bieżący okres zamiast przerzucać zegar wstecz
        /// <summary>
        /// Added after the calendar computes the year, so it changes Year and Era but never
        /// CurrentDay or which days settle.
        /// </summary>
        private int debugYearShift;

        /// <summary>
        /// After restoring day 10, the fresh clock reports day 1 and the offset is 9, so this
        /// returns 10.
        /// </summary>
        public int CurrentDay => EnsureClock().CurrentDay + dayOffset;
        public double NormalizedTimeOfDay => EnsureClock().NormalizedTimeOfDay;
        public int Year => GameCalendar.YearOf(CurrentDay, startYear, yearsPerDay) + debugYearShift;
        public Era Era => GameCalendar.EraOf(Year);

        public void DebugAdvanceEra()
        {
            if (Era == Era.Modern) return;
            // With Year 1300 the next era starts at 1500, so the shift grows by 200 and Year
            // becomes exactly 1500, which is Renaissance; the Modern guard keeps the index inside
            // the four start years.
            debugYearShift += GameCalendar.EraStartYears[(int)Era + 1] - Year;
        }

        public int LastSettledDay { get; private set; }
        public BudgetReport LastReport { get; private set; }
        public float SecondsPerDay => secondsPerDay;
        public long TaxPerResident => taxPerResidentPerDay;

        public long UpkeepFor(string buildingId)
        {
            EnsureClock();
            // EnsureClock is called first because it creates budgetPolicy.
            return budgetPolicy.TryGetUpkeep(buildingId, out long amount) ? amount : 0L;
        }

        public event Action<int, BudgetReport> DaySettled;

        public void Configure(CityPopulation cityPopulation) => population = cityPopulation;

        /// <summary>
        /// Both arguments are required; SettleDay throws if a day completes while either is still
        /// unset.
        /// </summary>
        public void Bind(Treasury cityTreasury, Func<IReadOnlyList<BuildingGroup>> census)
        {
            treasury = cityTreasury ?? throw new ArgumentNullException(nameof(cityTreasury));
            censusSource = census ?? throw new ArgumentNullException(nameof(census));
        }

        public void RestoreTime(int currentDay, double normalizedTimeOfDay)
        {
            if (currentDay < 1) throw new ArgumentOutOfRangeException(nameof(currentDay));
            if (normalizedTimeOfDay < 0d || normalizedTimeOfDay >= 1d || double.IsNaN(normalizedTimeOfDay))
                throw new ArgumentOutOfRangeException(nameof(normalizedTimeOfDay));
            // A fresh clock starts at day 1 and time 0, so time that the old one has run is not
            // added to the restored time.
            clock = null;
            EnsureClock();
            // Restoring day 10 onto the fresh clock's day 1 gives an offset of 9, which both
            // CurrentDay and SettleDay add.
            dayOffset = currentDay - clock.CurrentDay;
            // Advancing the fresh clock by a fraction below one day cannot fire DayElapsed, so
            // restoring never settles a day.
            if (normalizedTimeOfDay > 0) clock.Advance(normalizedTimeOfDay * secondsPerDay);
        }

        /// <summary>
        /// Built lazily so serialized fields are read after Unity deserializes them; later edits to
        /// rates or secondsPerDay are picked up only when RestoreTime builds it anew.
        /// </summary>
        private GameClock EnsureClock()
        {
            if (clock != null) return clock;
            clock = new GameClock(secondsPerDay);
            clock.DayElapsed += SettleDay;
            var rates = new List<KeyValuePair<string, long>>();
            foreach (UpkeepRate rate in upkeepPerDay) rates.Add(new KeyValuePair<string, long>(rate.BuildingId, rate.AmountPerDay));
            budgetPolicy = new BudgetPolicy(taxPerResidentPerDay, rates);
            step = new BudgetStep(budgetPolicy);
            return clock;
        }

        private void Update() => Tick(Time.deltaTime); // cykl życia Play Mode

        public void Tick(float deltaSeconds)
        {
            if (deltaSeconds <= 0f) return; // pauza przekazuje dokładnie zero
            EnsureClock();
            // The population advances before the clock so that a day settled during this same tick
            // reads the updated resident count.
            if (population != null) population.Advance(deltaSeconds);
            clock.Advance(deltaSeconds);
        }

        private void SettleDay(int finishedDay)
        {
            if (treasury == null || censusSource == null)
                throw new InvalidOperationException("CitySimulation day elapsed before Bind: no treasury or census source.");
            // The clock counts days from its own start, so the offset turns its day into the
            // restored calendar day.
            int day = finishedDay + dayOffset;
            int residents = population != null ? population.TotalPopulation : 0;
            // The census delegate is called anew for every settlement, so each report reflects the
            // buildings standing at that moment.
            BudgetReport report = step.Apply(treasury, residents, censusSource());
            LastSettledDay = day;
            LastReport = report;
            DaySettled?.Invoke(day, report); // po zapłacie i raporcie, bez zależności od kolejności
        }
    }
}
