// Stand-in for the Unity engine: materials, meshes, renderers, lights and textures. Nothing is
// drawn; these hold the values the game gives them (a mesh also computes its bounds).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly Dictionary<int, float> globalFloats = new Dictionary<int, float>();

        public static Shader Find(string name)
        {
            // Any name yields a shader, made on first request, whereas Unity's Shader.Find returns
            // null for a shader it does not have.
            if (!shaders.TryGetValue(name, out Shader shader) || !shader)
                shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id))
                ids[name] = id = ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(int nameID, float value) => globalFloats[nameID] = value;
    }

    /// <summary>Property values by id, as a material or a property block holds them.</summary>
    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => values[Shader.PropertyToID(name)] = value;
    }

    public sealed class Material : Object
    {
        internal static readonly Material Default = new Material(Shader.Find("Standard")) { name = "Default-Material" };

        readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();
        readonly HashSet<string> keywords = new HashSet<string>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            color = source.color;
            mainTexture = source.mainTexture;
            renderQueue = source.renderQueue;
            enableInstancing = source.enableInstancing;
            foreach (var pair in source.properties.values) properties.values[pair.Key] = pair.Value;
            keywords.UnionWith(source.keywords);
            foreach (var pair in source.tags) tags[pair.Key] = pair.Value;
        }

        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }

        /// <summary>With no shader source to read, a material has the properties it has been given.</summary>
        public bool HasProperty(string name) => properties.values.ContainsKey(Shader.PropertyToID(name));
        public void SetColor(string name, Color value) => properties.values[Shader.PropertyToID(name)] = value;
        public void SetFloat(string name, float value) => properties.SetFloat(Shader.PropertyToID(name), value);
        public void SetVector(string name, Vector4 value) => properties.SetVector(Shader.PropertyToID(name), value);
        public void SetTexture(string name, Texture value) => properties.SetTexture(name, value);
        public void SetOverrideTag(string tag, string value) => tags[tag] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class Mesh : Object
    {
        static Mesh cube;
        readonly List<int[]> submeshes = new List<int[]> { new int[0] };

        internal static Mesh UnitCube
        {
            get
            {
                if (cube)
                    return cube;
                var corners = new List<Vector3>();
                for (int i = 0; i < 8; i++)
                    corners.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
                cube = new Mesh { name = "Cube" };
                cube.SetVertices(corners);
                cube.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
                cube.RecalculateNormals();
                cube.RecalculateBounds();
                return cube;
            }
        }

        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Bounds bounds { get; private set; }

        public int[] triangles
        {
            // Only the first submesh's indices are returned, whereas Unity's getter gives the
            // triangles of all submeshes together.
            get => submeshes[0];
            // Unlike Unity, assigning triangles here does not recalculate the bounds, so
            // RecalculateBounds has to be called afterwards.
            set { submeshes.Clear(); submeshes.Add(value); }
        }

        public int subMeshCount
        {
            get => submeshes.Count;
            set
            {
                while (submeshes.Count < value) submeshes.Add(new int[0]);
                if (submeshes.Count > value) submeshes.RemoveRange(value, submeshes.Count - value);
            }
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Unity recalculates the bounds here by default, but this stub leaves them as they were.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) => submeshes[submesh] = inTriangles.ToArray();

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var box = new Bounds(vertices[0], Vector3.zero);
            foreach (Vector3 vertex in vertices)
                box.Encapsulate(vertex);
            bounds = box;
        }

        public void RecalculateNormals()
        {
            var sums = new Vector3[vertices.Length];
            foreach (int[] list in submeshes)
                for (int i = 0; i + 2 < list.Length; i += 3)
                {
                    Vector3 a = vertices[list[i]], b = vertices[list[i + 1]], c = vertices[list[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    sums[list[i]] += face;
                    sums[list[i + 1]] += face;
                    sums[list[i + 2]] += face;
                }
            for (int i = 0; i < sums.Length; i++)
                sums[i] = sums[i].normalized;
            normals = sums;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        internal override void CopyTo(GameObject target) => target.AddComponent<MeshFilter>().sharedMesh = sharedMesh;
    }

    public class Renderer : Component
    {
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();

        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>The world box around the mesh of this object's <see cref="MeshFilter"/>.</summary>
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                Bounds local = mesh ? mesh.bounds : default;
                var box = new Bounds(transform.TransformPoint(local.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    box.Encapsulate(transform.TransformPoint(new Vector3(
                        (i & 1) == 0 ? local.min.x : local.max.x,
                        (i & 2) == 0 ? local.min.y : local.max.y,
                        (i & 4) == 0 ? local.min.z : local.max.z)));
                return box;
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.values.Clear();
            foreach (var pair in block.values) properties.values[pair.Key] = pair.Value;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            block.values.Clear();
            foreach (var pair in properties.values) block.values[pair.Key] = pair.Value;
        }

        internal override void CopyTo(GameObject target)
        {
            var copy = (Renderer)target.AddComponent(GetType());
            copy.enabled = enabled;
            copy.sharedMaterials = (Material[])sharedMaterials.Clone();
            copy.shadowCastingMode = shadowCastingMode;
            copy.receiveShadows = receiveShadows;
            copy.SetPropertyBlock(block);
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[0];

        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get => positions.Length;
            set => System.Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public enum LightType { Spot, Directional, Point }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; }
        public static Color fogColor { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static Texture customReflectionTexture { get; set; }
        public static float reflectionIntensity { get; set; } = 1f;
    }

    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureFormat { R8 = 63 }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height) { pixels = new Color[width * height]; }

        /// <summary>
        /// The format, mip chain and linear flags are ignored here, and only the size is used.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height) { }

        /// <summary>
        /// The array replaces the pixels at whatever length it has, with no check against width
        /// times height, a check that Unity makes.
        /// </summary>
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();

        public void SetPixels32(Color32[] colors)
        {
            pixels = new Color[colors.Length];
            for (int i = 0; i < colors.Length; i++)
                pixels[i] = new Color(colors[i].r / 255f, colors[i].g / 255f, colors[i].b / 255f, colors[i].a / 255f);
        }

        /// <summary>
        /// Does nothing here, whereas Unity uploads the pixels to the GPU.
        /// </summary>
        public void Apply() { }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable)
                pixels = null;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum AmbientMode { Skybox, Trilight, Flat = 3 }
    public enum DefaultReflectionMode { Skybox, Custom }
}
