/*
 * Pairs a building id with the number of such buildings; BudgetStep.Apply validates both.
 */
namespace EpochCityBuilder.Economy
{
    public readonly struct BuildingGroup
    {
        public BuildingGroup(string id, int count)
        {
            Id = id;
            Count = count;
        }

        public string Id { get; }

        public int Count { get; }
    }
}
