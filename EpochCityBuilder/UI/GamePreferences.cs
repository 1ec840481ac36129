/*
 * Stores the player's camera sensitivities, vertical inversion and UI scale as JSON in PlayerPrefs
 * under a single key. Load and Save both run the data through Validate, so values that are read
 * back or written are clamped into range first.
 */
using UnityEngine;

namespace EpochCityBuilder.UI
{
    [System.Serializable]
    public sealed class GamePreferences
    {
        public int Version = 1;
        public float MoveSensitivity = 1f;
        public float RotationSensitivity = 1f;
        public float ZoomSensitivity = 1f;
        public bool InvertVertical;
        public float UIScale = 1f;

        public GamePreferences Copy()
        {
            // Every field is a value type, so this shallow clone shares no state with the
            // original.
            return (GamePreferences)MemberwiseClone();
        }

        /// <summary>
        /// Stored values are clamped as follows: the three sensitivities to 0.25–3, the UI scale to
        /// 0.75–1.5, and the version is reset to 1.
        /// </summary>
        public void Validate()
        {
            MoveSensitivity = Safe(MoveSensitivity, 0.25f, 3f);
            RotationSensitivity = Safe(RotationSensitivity, 0.25f, 3f);
            ZoomSensitivity = Safe(ZoomSensitivity, 0.25f, 3f);
            UIScale = Safe(UIScale, 0.75f, 1.5f);
            Version = 1;
        }

        /// <summary>
        /// Non-finite input falls back to 1 instead of being clamped. For example, NaN gives 1,
        /// while 5 with a range of 0.25 to 3 gives 3.
        /// </summary>
        private static float Safe(float value, float min, float max)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? 1f : Mathf.Clamp(value, min, max);
        }
    }

    public static class PreferencesStore
    {
        private const string Key = "epoch-city-builder.preferences.v1";

        public static GamePreferences Load()
        {
            try
            {
                var data = JsonUtility.FromJson<GamePreferences>(PlayerPrefs.GetString(Key, "{}"));
                // A record with any Version other than 1 is replaced with fresh defaults rather
                // than migrated.
                if (data == null || data.Version != 1) return new GamePreferences();
                data.Validate();
                return data;
            }
            catch (System.ArgumentException)
            {
                return new GamePreferences();
            }
        }

        public static void Save(GamePreferences data)
        {
            data.Validate();
            PlayerPrefs.SetString(Key, JsonUtility.ToJson(data));
            PlayerPrefs.Save();
        }
    }
}
