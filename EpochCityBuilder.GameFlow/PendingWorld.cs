namespace EpochCityBuilder.GameFlow
{
    // Carries a plan built on the main menu into the gameplay scene, where
    // it is consumed exactly once during world generation.
    public static class PendingWorld
    {
        private static WorldPlan? pending;

        public static bool HasPending => pending.HasValue;

        /// <summary>
        /// Overwrites any plan not yet consumed.
        /// </summary>
        public static void Set(WorldPlan plan) => pending = plan;

        public static void Clear() => pending = null;

        /// <summary>
        /// Returns the plan and clears it in one call, so a second call returns false until Set
        /// runs again.
        /// </summary>
        public static bool TryConsume(out WorldPlan plan)
        {
            if (!pending.HasValue)
            {
                plan = default;
                return false;
            }

            plan    = pending.Value;
            pending = null;
            return true;
        }
    }
}
