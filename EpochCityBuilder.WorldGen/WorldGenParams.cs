namespace EpochCityBuilder.WorldGen
{
    /// <summary>
    /// Everything that shapes a generated start: regardless of seed, the
    /// city footprint on the plateau is always kept flat and clear.
    /// </summary>
    public sealed class WorldGenParams
    {
        /// <summary>Radius of the ring around the map centre that lakes,
        /// rivers and trees keep out of.</summary>
        public float KeepOutRadius => PlateauRadius + KeepOutMargin;

        /// <summary>Radius of the plateau's flat, city-buildable top, as a
        /// fraction of the map (0–1).</summary>
        public float PlateauRadius = 0.17f;

        /// <summary>Extra width of the keep-out ring around the plateau,
        /// beyond its radius, as a fraction of the map.</summary>
        public float KeepOutMargin = 0.06f;
        /// <summary>Width/depth of the square world in world units; the
        /// plateau sits dead centre.</summary>
        public float MapSize = 512;
        /// <summary>Full vertical range of the heightmap.</summary>
        public float Elevation = 48;

        /// <summary>Chance the map has a sea on one side.</summary>
        public float SeaChance = 0.45f;
        /// <summary>Sea surface level range, normalised (like the plateau).</summary>
        public float SeaLevelMin = 0.16f;
        /// <summary>
        /// Sea level is drawn uniformly between the minimum and this maximum for each seed.
        /// </summary>
        public float SeaLevelMax = 0.22f;
        /// <summary>How far inland from the sea edge the land is lowered,
        /// as a fraction of the map.</summary>
        public float SeaBand = 0.2f;

        /// <summary>
        /// Upper bound of a random count that may come out as 0; without a sea at least one lake is
        /// always placed.
        /// </summary>
        public int MaxLakes = 3;
        /// <summary>
        /// Lake radius is drawn per lake between these, as a fraction of the map.
        /// </summary>
        public float LakeRadiusMin = 0.03f, LakeRadiusMax = 0.065f;

        /// <summary>
        /// At least one river is attempted; fewer may come out if no valid course is found.
        /// </summary>
        public int MaxRivers = 3;
        /// <summary>
        /// River half-width grows linearly from the minimum at the source to the maximum at the
        /// mouth.
        /// </summary>
        public float RiverWidthMin = 0.01f, RiverWidthMax = 0.02f;
        /// <summary>How far below its surroundings a river runs (the banks
        /// it cuts).</summary>
        public float RiverDepth = 0.006f;
        /// <summary>How strongly rivers are drawn towards the sea edge, or
        /// the nearest map edge when there is no sea.</summary>
        public float RiverTilt = 0.35f;

        /// <summary>Tree grid spacing in cells (jittered per tree).</summary>
        public int TreeSpacing = 6;
        /// <summary>Clumpiness of the tree-cover noise (cycles per map).</summary>
        public float TreeNoiseFrequency = 5;
        /// <summary>No trees on ground steeper than this vs map height.</summary>
        public float MaxTreeSlope = 0.55f;
    }
}
