namespace EpochCityBuilder.UICore
{
    public sealed class HotbarModel
    {
        public const int SlotCount = 10;
        private const char Separator = ',';

        /// <summary>
        /// Null marks an empty slot, and each identifier sits in at most one slot, since Pin checks
        /// IndexOf and Deserialize checks Contains before storing.
        /// </summary>
        private readonly string[] slots = new string[SlotCount];

        public string IdAt(int slot)
        {
            RequireValidSlot(slot);
            return slots[slot];
        }

        public bool Contains(string id)
        {
            return IndexOf(id) >= 0;
        }

        /// <summary>
        /// Scans slots in order and returns the first match, or -1; null or empty input returns -1
        /// at once, so empty slots are never reported as matches.
        /// </summary>
        public int IndexOf(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return -1;
            }

            for (int index = 0; index < SlotCount; index++)
            {
                if (slots[index] == id)
                {
                    return index;
                }
            }

            return -1;
        }

        /// <summary>
        /// Re-pinning an identifier returns its current slot; otherwise it takes the lowest empty
        /// slot, so with slots 0 and 2 filled it lands in 1, and -1 means all ten are full.
        /// </summary>
        public int Pin(string id)
        {
            RequireValidId(id);

            int existing = IndexOf(id);
            if (existing >= 0)
            {
                return existing;
            }

            for (int index = 0; index < SlotCount; index++)
            {
                if (slots[index] == null)
                {
                    slots[index] = id;
                    return index;
                }
            }

            return -1;
        }

        public bool Unpin(string id)
        {
            int index = IndexOf(id);
            if (index < 0)
            {
                return false;
            }

            slots[index] = null;
            return true;
        }

        public void Clear()
        {
            System.Array.Clear(slots, 0, SlotCount);
        }

        public string Serialize()
        {
            // Empty slots join as empty fields, keeping positions: "a" in slot 0 and "b" in slot 2
            // give "a,,b" followed by seven more commas.
            return string.Join(Separator.ToString(), slots);
        }

        public static HotbarModel Deserialize(string csv)
        {
            HotbarModel model = new HotbarModel();
            if (string.IsNullOrWhiteSpace(csv))
            {
                return model;
            }

            // Each field goes back to its own slot; blank fields stay empty, repeats of an earlier
            // identifier are dropped, and fields past the tenth are ignored.
            string[] parts = csv.Split(Separator);
            for (int index = 0; index < parts.Length && index < SlotCount; index++)
            {
                string id = parts[index].Trim();
                if (id.Length != 0 && !model.Contains(id))
                {
                    model.slots[index] = id;
                }
            }

            return model;
        }

        private static void RequireValidSlot(int slot)
        {
            if (slot < 0 || slot >= SlotCount)
            {
                throw new System.ArgumentOutOfRangeException("slot", slot, "Slot must be within the hotbar.");
            }
        }

        private static void RequireValidId(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new System.ArgumentException("Identifier must not be empty.", "id");
            }

            // An identifier holding the separator would split into extra fields when Deserialize
            // reads back what Serialize wrote.
            if (id.IndexOf(Separator) >= 0)
            {
                throw new System.ArgumentException("Identifier must not contain the separator character.", "id");
            }
        }
    }
}
