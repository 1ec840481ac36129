using System;
using System.IO;
using UnityEngine;

namespace EpochCityBuilder.Persistence
{
    /// <summary>
    /// One JSON file per save slot in a folder. A missing or unreadable file surfaces as
    /// IOException, content that is not a city as ArgumentException or FormatException.
    /// </summary>
    public sealed class SaveFileStore
    {
        private readonly string directory;

        public SaveFileStore(string directory)
        {
            this.directory = directory;
        }

        private string PathOf(string slot) => Path.Combine(directory, slot + ".json");

        public bool Exists(string slot) => File.Exists(PathOf(slot));

        public void Save(string slot, CityState state)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(PathOf(slot), JsonUtility.ToJson(state));
        }

        public CityState Load(string slot)
        {
            var state = JsonUtility.FromJson<CityState>(File.ReadAllText(PathOf(slot)));
            if (state == null || state.Buildings == null || state.Roads == null || state.Zones == null || state.FamilyProjects == null)
                throw new FormatException("Zapis nie zawiera miasta.");
            return state;
        }
    }
}
