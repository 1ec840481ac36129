/*
 * Maps simulation days to calendar years and years to the four eras, and gives each era a Polish
 * display name.
 */
using System;

namespace EpochCityBuilder.Simulation
{
    public enum Era { Medieval, Renaissance, Industrial, Modern }

    // Skok ery = nowy punkt odniesienia daty, nie retrospektywna zmiana miasta.
    public static class GameCalendar
    {
        public static readonly int[] EraStartYears = { int.MinValue, 1500, 1800, 1950 };

        public static int YearOf(int day, int startYear, int yearsPerDay)
        {
            if (yearsPerDay < 0) throw new ArgumentOutOfRangeException(nameof(yearsPerDay));
            // Days below 1 count as day 1, so day 3 with start 1200 and 5 years per day gives
            // 1210; an int overflow throws instead of wrapping.
            return checked(startYear + (Math.Max(1, day) - 1) * yearsPerDay);
        }

        public static Era EraOf(int year)
        {
            // The scan stops above index 0, so any year below 1500 ends at Medieval; the bound is
            // inclusive, so 1800 is already Industrial.
            for (int era = EraStartYears.Length - 1; era > 0; era--)
                if (year >= EraStartYears[era]) return (Era)era;
            return Era.Medieval;
        }

        public static string NameOf(Era era) => era switch
        {
            Era.Medieval => "Średniowiecze",
            Era.Renaissance => "Renesans",
            Era.Industrial => "Epoka przemysłowa",
            Era.Modern => "Współczesność",
            _ => throw new ArgumentOutOfRangeException(nameof(era))
        };
    }
}
