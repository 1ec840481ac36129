/*
 * Turns elapsed seconds into game days of fixed length, counts days from 1 and raises DayElapsed
 * once for each completed day.
 */
using System;

namespace EpochCityBuilder.Economy
{
    public sealed class GameClock
    {
        private double elapsedInDay;

        public GameClock(double secondsPerDay)
        {
            if (double.IsNaN(secondsPerDay) || double.IsInfinity(secondsPerDay) || secondsPerDay <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(secondsPerDay),
                    "Day length must be a positive, finite number of seconds.");
            }

            SecondsPerDay = secondsPerDay;
            CurrentDay = 1;
        }

        public double SecondsPerDay { get; }

        public int CurrentDay { get; private set; }

        public double NormalizedTimeOfDay => elapsedInDay / SecondsPerDay;

        public event Action<int>? DayElapsed;

        public void Advance(double deltaSeconds)
        {
            if (double.IsNaN(deltaSeconds) || double.IsInfinity(deltaSeconds) || deltaSeconds < 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(deltaSeconds),
                    "Delta must be a non-negative, finite number of seconds.");
            }

            elapsedInDay += deltaSeconds;

            // One large delta can finish several days: with 10 seconds per day and 25 added, the
            // loop runs twice, reports days 1 and 2, and leaves 5 seconds, so the time of day
            // reads 0.5.
            while (elapsedInDay >= SecondsPerDay)
            {
                elapsedInDay -= SecondsPerDay;
                // Captured before the increment so handlers get the day that ended while
                // CurrentDay already names the new one.
                int finishedDay = CurrentDay;
                CurrentDay = checked(CurrentDay + 1);
                DayElapsed?.Invoke(finishedDay);
            }
        }
    }
}
