// Stand-in for the Unity engine's renderers, meshes, materials, shaders, property blocks, cameras and
// command buffers, which these machines lack. Nothing is drawn: each keeps the state the engine would.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] materials = new Material[0];
        // Property blocks by material index; -1 is the renderer-wide block.
        readonly Dictionary<int, MaterialPropertyBlock> blocks = new Dictionary<int, MaterialPropertyBlock>();
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public Material[] sharedMaterials
        {
            get { return (Material[])materials.Clone(); }
            set { materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) { GetPropertyBlock(properties, -1); }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            MaterialPropertyBlock stored;
            properties.Clear();
            if (blocks.TryGetValue(materialIndex, out stored)) properties.CopyFrom(stored);
        }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { SetPropertyBlock(properties, -1); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) { blocks.Remove(materialIndex); return; }
            var copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            blocks[materialIndex] = copy;
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        int[] triangleArray = new int[0];
        bool readable = true;
        public Mesh() { name = ""; }

        public bool isReadable { get { return readable; } }
        public Bounds bounds { get; set; }
        public Vector3[] vertices { get { return Read(vertexArray); } set { vertexArray = (Vector3[])value.Clone(); } }
        public Vector3[] normals { get { return Read(normalArray); } set { normalArray = (Vector3[])value.Clone(); } }
        public Vector2[] uv { get { return Read(uvArray); } set { uvArray = (Vector2[])value.Clone(); } }
        public int[] triangles
        {
            get { return Read(triangleArray); }
            // As in the engine, assigning triangles recalculates the bounds.
            set { triangleArray = (int[])value.Clone(); RecalculateBounds(); }
        }
        // An unreadable mesh hands out empty arrays, as the engine does after logging an error.
        T[] Read<T>(T[] array) { return readable ? (T[])array.Clone() : new T[0]; }

        /// <summary>Uploads the mesh; markNoLongerReadable drops the CPU copy, so the mesh is no longer readable.</summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) readable = false; }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = vertexArray[0], max = vertexArray[0];
            foreach (Vector3 v in vertexArray)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * .5f, max - min);
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly List<string> Names = new List<string>();
        static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        // The shaders a game build carries, by name, with their property names; the last stands for
        // Parallax Continued's scaled-planet shader.
        static readonly Dictionary<string, string[]> Table = new Dictionary<string, string[]>
        {
            { "Standard", new[] { "_Color", "_MainTex", "_Glossiness", "_BumpMap", "_MetallicGlossMap", "_OcclusionMap",
                "_EmissionColor", "_EmissionMap", "_DetailAlbedoMap", "_DetailNormalMap", "_ParallaxMap" } },
            { "Unlit/Texture", new[] { "_MainTex" } },
            { "Legacy Shaders/VertexLit", new[] { "_Color", "_SpecColor", "_Emission", "_Shininess", "_MainTex" } },
            { "Legacy Shaders/Diffuse", new[] { "_Color", "_MainTex" } },
            { "KSP/Unlit", new[] { "_Color", "_MainTex" } },
            { "KSP/Emissive/Diffuse", new[] { "_Color", "_MainTex", "_Emissive", "_EmissiveColor" } },
            { "Terrain/Scaled Planet (RimAerial)", new[] { "_Color", "_MainTex", "_BumpMap", "_SpecColor", "_Shininess" } },
            { "KSP/Atmosphere", new[] { "_Color", "_MainTex" } },
            { "Parallax/Scaled Planet", new[] { "_ColorMap" } },
        };
        readonly HashSet<int> properties = new HashSet<int>();

        /// <summary>
        /// This is always true here, where the engine reports false for a shader the graphics
        /// device cannot run.
        /// </summary>
        public bool isSupported { get { return true; } }

        public static Shader Find(string name)
        {
            Shader shader;
            string[] names;
            if (Found.TryGetValue(name, out shader)) return shader;
            if (!Table.TryGetValue(name, out names)) return null;
            shader = new Shader { name = name };
            foreach (string property in names) shader.properties.Add(PropertyToID(property));
            return Found[name] = shader;
        }

        public static int PropertyToID(string name)
        {
            int id;
            // Ids start above zero, so zero never names a property.
            if (!Ids.TryGetValue(name, out id)) { Names.Add(name); Ids[name] = id = Names.Count; }
            return id;
        }
        internal static string NameOf(int id) { return Names[id - 1]; }

        internal bool Has(int id) { return properties.Contains(id); }
    }

    public class Material : Object
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        readonly HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = ""; }
        public Shader shader { get; set; }
        /// <summary>
        /// A fixed 2000 for every shader; in the engine a material with no queue set reports its
        /// shader's queue, which differs for transparent shaders.
        /// </summary>
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(string name) { return HasProperty(Shader.PropertyToID(name)); }
        public bool HasProperty(int id) { return shader != null && shader.Has(id); }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void SetOverrideTag(string tag, string value) { tags[tag] = value; }

        public void SetColor(string name, Color value) { SetColor(Shader.PropertyToID(name), value); }
        public void SetColor(int id, Color value) { values[id] = value; }
        public Color GetColor(string name) { return Get(Shader.PropertyToID(name), default(Color)); }
        public void SetFloat(string name, float value) { values[Shader.PropertyToID(name)] = value; }
        public void SetTexture(string name, Texture value) { SetTexture(Shader.PropertyToID(name), value); }
        public void SetTexture(int id, Texture value) { values[id] = value; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int id) { return Get<Texture>(id, null); }

        // Tiling and offset live in the texture's _ST vector: scale in x and y, offset in z and w.
        public Vector2 GetTextureScale(int id) { Vector4 st = Transform(id); return new Vector2(st.x, st.y); }
        public Vector2 GetTextureOffset(int id) { Vector4 st = Transform(id); return new Vector2(st.z, st.w); }
        public void SetTextureScale(string name, Vector2 value)
        {
            Vector4 st = Transform(Shader.PropertyToID(name));
            values[TransformId(Shader.PropertyToID(name))] = new Vector4(value.x, value.y, st.z, st.w);
        }
        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = Transform(Shader.PropertyToID(name));
            values[TransformId(Shader.PropertyToID(name))] = new Vector4(st.x, st.y, value.x, value.y);
        }
        Vector4 Transform(int id) { return Get(TransformId(id), new Vector4(1, 1, 0, 0)); }
        static int TransformId(int id) { return Shader.PropertyToID(Shader.NameOf(id) + "_ST"); }

        T Get<T>(int id, T fallback) { object value; return values.TryGetValue(id, out value) && value is T ? (T)value : fallback; }
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<int, object> values = new Dictionary<int, object>();
        public bool isEmpty { get { return values.Count == 0; } }
        public void Clear() { values.Clear(); }
        public void SetTexture(int id, Texture value) { values[id] = value; }
        public Texture GetTexture(int id) { object value; return values.TryGetValue(id, out value) ? value as Texture : null; }
        public void SetVector(int id, Vector4 value) { values[id] = value; }
        public Vector4 GetVector(int id) { object value; return values.TryGetValue(id, out value) ? (Vector4)value : default(Vector4); }
        internal void CopyFrom(MaterialPropertyBlock other) { foreach (var pair in other.values) values[pair.Key] = pair.Value; }
    }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4 }

    public class CommandBuffer
    {
        /// <summary>
        /// Each recorded command counts as 64 bytes for sizeInBytes, a fixed figure here, where the
        /// engine's size depends on what each command holds.
        /// </summary>
        readonly List<Material> recorded = new List<Material>();
        public string name { get; set; }
        /// <summary>Grows with each command recorded.</summary>
        public int sizeInBytes { get { return recorded.Count * 64; } }
        /// <summary>Stand-in only: the materials recorded, in order, readable by the host.</summary>
        public IReadOnlyList<Material> materials { get { return recorded; } }
        public void Clear() { recorded.Clear(); }
        /// <summary>
        /// Source and destination are dropped and only the material is recorded, so nothing is
        /// copied or drawn, where the engine renders source into dest through the material.
        /// </summary>
        public void Blit(Texture source, RenderTexture dest, Material mat) { recorded.Add(mat); }
    }
}
