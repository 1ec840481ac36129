/*
 * Models one family's private house build. TryBuy reserves land plus build cost from the family's
 * savings and credits the land price to the city treasury. Restore rebuilds a saved project only
 * if land, build and remaining savings add back up to the initial savings. AdvanceTo turns elapsed
 * game time into Work, counting only the window from 0.1 to 0.6 of each day (the same window
 * IsWorking tests for one moment), and caps it at RequiredWork.
 */
using System;
using EpochCityBuilder.Economy;

namespace EpochCityBuilder.PrivateHousing
{
    public sealed class FamilyBuild
    {
        public const long ArrivalSavings = 300, PlotPrice = 50;
        public const double RequiredWork = 36, ReferenceDay = 60;
        public int Id { get; } public long InitialSavings { get; }
        public long Savings { get; } public long LandCost { get; } public long BuildCost { get; }
        public double Work { get; private set; }
        public double ObservedTime { get; private set; }
        public bool Complete { get { return Work >= RequiredWork; } }
        /// <summary>
        /// Each stage is a quarter of RequiredWork, 9 units, so Work 20 gives 20 / 9 = stage 2, and
        /// full completion gives stage 4.
        /// </summary>
        public int Stage { get { return Math.Min(4, (int)(Work / (RequiredWork / 4.0))); } }
        private FamilyBuild(int id, long initialSavings, long savings, long landCost, long buildCost, double work, double observedTime) {Id = id; InitialSavings = initialSavings; Savings = savings; LandCost = landCost; BuildCost = buildCost; Work = work; ObservedTime = observedTime;}
        /// <summary>Reserves savings and charges the private land cost to city capital.</summary>
        public static bool TryBuy(int id, long savings, long landCost, long buildCost, double now, Treasury city, out FamilyBuild project)
        {
            project = null;
            if (id < 1 || id == int.MaxValue || savings < 0 || landCost <= 0 || buildCost <= 0 || !Finite(now) || now < 0 || city == null)
                throw new ArgumentException("Invalid private construction purchase.");
            // The checked sum throws OverflowException instead of wrapping, and short savings
            // return false with a null project and nothing charged.
            long total = checked(landCost + buildCost); if (savings < total) return false;
            project = new FamilyBuild(id, savings, savings - total, landCost, buildCost, 0, now);
            // Only the land price goes to the city; the build cost stays reserved as the gap
            // between InitialSavings and Savings.
            city.Add(landCost, "land.family." + id); return true;
        }
        public static FamilyBuild Restore(int id, long initial, long savings, long land, long build, double work, double observed)
        {
            if (id < 1 || id == int.MaxValue || initial < 0 || savings < 0 || land <= 0 || build <= 0 || checked(land + build + savings) != initial || !Finite(work) || work < 0 || work > RequiredWork || !Finite(observed) || observed < 0)
                throw new ArgumentException("Invalid saved family construction.");
            return new FamilyBuild(id, initial, savings, land, build, work, observed);
        }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        public static bool IsWorking(double absoluteSeconds, double secondsPerDay) { double day = absoluteSeconds / secondsPerDay; day -= Math.Floor(day); return day >= 0.1 && day < 0.6; }
        public void AdvanceTo(double now, double secondsPerDay)
        {
            // A backward step of up to 1e-6 is treated as rounding and clamped on the next line;
            // larger steps back throw.
            if (!Finite(now) || now + 1e-6 < ObservedTime || !Finite(secondsPerDay) || secondsPerDay <= 0) throw new ArgumentOutOfRangeException("now");
            now = Math.Max(now, ObservedTime);
            // Taking the difference of cumulative working time lets one call span several days or
            // start mid-window.
            double gained = Accumulated(now, secondsPerDay) - Accumulated(ObservedTime, secondsPerDay);
            Work = Math.Min(RequiredWork, Work + Math.Max(0, gained)); ObservedTime = now;
        }
        private static double Accumulated(double time, double day)
        { double days = Math.Floor(time / day), seconds = time - days * day; return days * day * 0.5 + Math.Max(0, Math.Min(day * 0.5, seconds - day * 0.1)); }
    }
}
