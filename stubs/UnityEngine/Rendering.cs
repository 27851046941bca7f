// Stand-in for the Unity engine's rendering types. Nothing is drawn to a screen: these are data holders
// (shaders with their property names, materials with their property values and keywords, meshes with
// their vertex data and bounds, renderers with their material slots, lights, cameras, gradients) that
// behave as Unity's do where code reads them back:
// - Renderer.sharedMaterials returns a copy of the slots; Renderer.materials / .material give the
//   renderer its own copies ("<name> (Instance)") on first use, as Unity does; MeshFilter.mesh likewise.
// - Material.HasProperty answers from the shader's property list (Shader.Find knows Unity's and
//   Valheim's common shaders; Shader.Create registers another); GetColor of a property never set gives
//   the shader's default (white for colours, black for emission colours).
// - Instantiate of a Material, Mesh or Texture2D makes an independent copy named "<name>(Clone)".
// Textures hold real pixels (see Textures.cs); a Camera does real projection maths against Screen.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Shader keeps a static registry, filled with the common shaders on the first Find or Create
    /// call, which materials consult for HasProperty and for colour defaults. Renderer and
    /// MeshFilter mark their slots as their own by storing their instance ID in _instancedBy;
    /// assigning shared values resets it to 0 so that the next material, materials or mesh read
    /// copies again. Camera conversions chain screen to viewport to world through pixelRect and the
    /// transform.
    /// </summary>
    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    /// <summary>A shader: a name and the property names it declares.</summary>
    public sealed class Shader : Object
    {
        internal readonly HashSet<string> Properties = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, Shader> Known = new(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> Ids = new(StringComparer.Ordinal);
        private static readonly List<string> IdNames = new();

        private Shader(string name, IEnumerable<string> properties)
        {
            this.name = name;
            Properties.UnionWith(properties);
        }

        public int renderQueue { get; set; } = 2000;

        /// <summary>A registered shader by name, or null.</summary>
        public static Shader Find(string name)
        {
            EnsureBuiltIns();
            return name != null && Known.TryGetValue(name, out var s) ? s : null;
        }

        /// <summary>Stand-in: registers (or returns) the shader of that name with those properties.</summary>
        public static Shader Create(string name, params string[] properties)
        {
            EnsureBuiltIns();
            if (Known.TryGetValue(name, out var s))
            {
                s.Properties.UnionWith(properties);
                return s;
            }
            s = new Shader(name, properties);
            Known[name] = s;
            return s;
        }

        /// <summary>
        /// IdNames is private to this class and nothing here adds to it, so every id maps to "" in
        /// this stub, unlike Unity, where an id from Shader.PropertyToID stands for its property
        /// name; the int overloads below therefore all read and write the "" entry, and
        /// HasProperty(int) gives false.
        /// </summary>
        internal static string NameOf(int id) => id > 0 && id <= IdNames.Count ? IdNames[id - 1] : "";

        private static readonly Dictionary<string, object> Globals = new(StringComparer.Ordinal);
        public static void EnableKeyword(string k) => Globals["kw:" + k] = true;
        public static void DisableKeyword(string k) => Globals.Remove("kw:" + k);
        public static bool IsKeywordEnabled(string k) => Globals.ContainsKey("kw:" + k);

        /// <summary>
        /// Defaults are guessed from the property name here, while Unity takes them from the values
        /// the shader declares.
        /// </summary>
        internal static object DefaultOf(string property)
        {
            if (property.Contains("Emission", StringComparison.OrdinalIgnoreCase) && property.Contains("Color", StringComparison.OrdinalIgnoreCase))
            {
                return Color.black;
            }
            if (property.Contains("Color", StringComparison.OrdinalIgnoreCase))
            {
                return Color.white;
            }
            return null;
        }

        private static bool _builtIns;

        private static void EnsureBuiltIns()
        {
            if (_builtIns)
            {
                return;
            }
            _builtIns = true;
            void Add(string n, params string[] p) => Known[n] = new Shader(n, p);
            string[] blend = { "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_Mode", "_BlendOp" };
            Add("Standard", new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap", "_BumpScale", "_BumpMap", "_EmissionColor", "_EmissionMap", "_OcclusionMap", "_OcclusionStrength" }.Concat(blend).ToArray());
            Add("Particles/Standard Unlit", new[] { "_MainTex", "_Color", "_Cutoff", "_EmissionColor", "_EmissionMap", "_ColorMode", "_SoftParticlesNearFadeDistance", "_SoftParticlesFarFadeDistance", "_CameraNearFadeDistance", "_CameraFarFadeDistance" }.Concat(blend).ToArray());
            Add("Particles/Standard Surface", new[] { "_MainTex", "_Color", "_Cutoff", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor", "_EmissionMap", "_ColorMode" }.Concat(blend).ToArray());
            Add("Legacy Shaders/Particles/Additive", "_MainTex", "_TintColor", "_InvFade");
            Add("Legacy Shaders/Particles/Alpha Blended", "_MainTex", "_TintColor", "_InvFade");
            Add("Legacy Shaders/Particles/Alpha Blended Premultiply", "_MainTex", "_InvFade");
            Add("Unlit/Color", "_Color");
            Add("Unlit/Texture", "_MainTex");
            Add("Unlit/Transparent", "_MainTex");
            Add("Unlit/Transparent Cutout", "_MainTex", "_Cutoff");
            Add("Sprites/Default", "_MainTex", "_Color", "_RendererColor", "_Flip", "PixelSnap");
            Add("UI/Default", "_MainTex", "_Color", "_StencilComp", "_Stencil", "_StencilOp", "_ColorMask");
            Add("TextMeshPro/Distance Field", "_FaceColor", "_FaceDilate", "_OutlineColor", "_OutlineWidth", "_OutlineSoftness", "_MainTex", "_GradientScale", "_UnderlayColor");
            Add("Hidden/Internal-Colored", "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest");
            string[] lit = { "_Color", "_MainTex", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Glossiness", "_Metallic", "_Cutoff", "_MetallicGlossMap" };
            Add("Custom/Creature", lit.Concat(new[] { "_SkinColor", "_ChestTex", "_LegsTex", "_StyleTex", "_Hue", "_Saturation", "_Value" }).ToArray());
            Add("Custom/Player", lit.Concat(new[] { "_SkinColor", "_ChestTex", "_LegsTex", "_StyleTex", "_SkinBumpMap" }).ToArray());
            Add("Custom/Piece", lit.Concat(new[] { "_RippleDistance", "_ValueNoise", "_TwoSidedNormals" }).ToArray());
            Add("Custom/Lit", lit);
            Add("Custom/Vegetation", lit.Concat(new[] { "_SwaySpeed", "_SwayDistance" }).ToArray());
        }
    }

    /// <summary>A material: a shader, property values, keywords and a render queue.</summary>
    public class Material : Object
    {
        private Shader _shader;
        private int _renderQueue = -1;
        internal readonly Dictionary<string, object> Values = new(StringComparer.Ordinal);
        internal readonly HashSet<string> Keywords = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, string> Tags = new(StringComparer.Ordinal);
        public bool enableInstancing;
        public bool doubleSidedGI;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;

        public Material(Shader shader)
        {
            _shader = shader;
            name = "";
        }

        public Material(Material source)
        {
            CopyFrom(source, true);
            name = source.name;
        }

        public Shader shader { get => _shader; set => _shader = value; }
        /// <summary>The queue set on the material, else the shader's.</summary>
        public int renderQueue { get => _renderQueue >= 0 ? _renderQueue : _shader?.renderQueue ?? 2000; set => _renderQueue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>True when the shader declares the property.</summary>
        public bool HasProperty(string n) => n != null && _shader != null && _shader.Properties.Contains(n);
        public bool HasProperty(int id) => HasProperty(Shader.NameOf(id));

        private T Get<T>(string n, T fallback)
        {
            if (n != null && Values.TryGetValue(n, out var v) && v is T t)
            {
                return t;
            }
            return Shader.DefaultOf(n ?? "") is T d ? d : fallback;
        }

        public Color GetColor(string n) => Get(n, default(Color));
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetColor(string n, Color c) => Values[n] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public float GetFloat(string n) => Values.TryGetValue(n, out var v) ? v switch { float f => f, int i => i, _ => 0f } : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetFloat(string n, float f) => Values[n] = f;
        public void SetFloat(int id, float f) => SetFloat(Shader.NameOf(id), f);
        public int GetInt(string n) => (int)GetFloat(n);
        public void SetInt(string n, int i) => Values[n] = (float)i;
        public void SetInt(int id, int i) => SetInt(Shader.NameOf(id), i);
        public Vector4 GetVector(string n) => Values.TryGetValue(n, out var v) ? v switch { Vector4 x => x, Color c => c, _ => default } : default;
        public Vector4 GetVector(int id) => GetVector(Shader.NameOf(id));
        public void SetVector(string n, Vector4 v) => Values[n] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        public Texture GetTexture(string n) => Values.TryGetValue(n, out var v) ? v as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id));
        public void SetTexture(string n, Texture t) => Values[n] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.NameOf(id), t);

        public void EnableKeyword(string k) => Keywords.Add(k);
        public void DisableKeyword(string k) => Keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => Keywords.Contains(k);
        public void Lerp(Material a, Material b, float t)
        {
            foreach (var k in a.Values.Keys.Union(b.Values.Keys).ToArray())
            {
                var x = a.Values.TryGetValue(k, out var xa) ? xa : null;
                var y = b.Values.TryGetValue(k, out var yb) ? yb : null;
                Values[k] = x is Color c1 && y is Color c2 ? Color.Lerp(c1, c2, t) : x is float f1 && y is float f2 ? Mathf.Lerp(f1, f2, t) : y ?? x;
            }
        }

        private void CopyFrom(Material m, bool all)
        {
            Values.Clear();
            foreach (var kv in m.Values)
            {
                Values[kv.Key] = kv.Value is Array arr ? arr.Clone() : kv.Value;
            }
            Keywords.Clear();
            Keywords.UnionWith(m.Keywords);
            if (all)
            {
                _shader = m._shader;
                _renderQueue = m._renderQueue;
                Tags.Clear();
                foreach (var kv in m.Tags) Tags[kv.Key] = kv.Value;
                enableInstancing = m.enableInstancing;
                doubleSidedGI = m.doubleSidedGI;
                globalIlluminationFlags = m.globalIlluminationFlags;
            }
        }

        internal override Object CloneAsset() => new Material(this) { name = name + "(Clone)", hideFlags = hideFlags };
    }

    [Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    /// <summary>Per-renderer property overrides.</summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> _values = new(StringComparer.Ordinal);
        public void Clear() => _values.Clear();
        public void SetColor(string n, Color c) => _values[n] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public Color GetColor(string n) => _values.TryGetValue(n, out var v) && v is Color c ? c : default;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetFloat(string n, float f) => _values[n] = f;
        public void SetFloat(int id, float f) => SetFloat(Shader.NameOf(id), f);
        public float GetFloat(string n) => _values.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetVector(string n, Vector4 v) => _values[n] = v;
        public Vector4 GetVector(string n) => _values.TryGetValue(n, out var v) && v is Vector4 x ? x : default;
        public void SetTexture(string n, Texture t) => _values[n] = t;
        public Texture GetTexture(string n) => _values.TryGetValue(n, out var v) ? v as Texture : null;
        public bool HasProperty(string n) => _values.ContainsKey(n);
        internal MaterialPropertyBlock Copy()
        {
            var b = new MaterialPropertyBlock();
            foreach (var kv in _values) b._values[kv.Key] = kv.Value;
            return b;
        }
    }

    /// <summary>A mesh's vertex data; bounds come from RecalculateBounds or are set.</summary>
    public class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private Vector3[] _normals = Array.Empty<Vector3>();
        private Vector4[] _tangents = Array.Empty<Vector4>();
        private Vector2[] _uv = Array.Empty<Vector2>();
        private Vector2[] _uv2 = Array.Empty<Vector2>();
        private Color[] _colors = Array.Empty<Color>();
        private readonly List<int[]> _submeshes = new() { Array.Empty<int>() };
        private bool _readable = true;

        public Mesh() { name = ""; }

        public Bounds bounds { get; set; }
        public bool isReadable => _readable;
        public int vertexCount => _vertices.Length;
        public int subMeshCount
        {
            get => _submeshes.Count;
            set
            {
                while (_submeshes.Count < value) _submeshes.Add(Array.Empty<int>());
                while (_submeshes.Count > Math.Max(1, value)) _submeshes.RemoveAt(_submeshes.Count - 1);
            }
        }
        public Vector3[] vertices { get => Read(_vertices); set => _vertices = Copy(value); }
        public Vector3[] normals { get => Read(_normals); set => _normals = Copy(value); }
        public Vector4[] tangents { get => Read(_tangents); set => _tangents = Copy(value); }
        public Vector2[] uv { get => Read(_uv); set => _uv = Copy(value); }
        public Vector2[] uv2 { get => Read(_uv2); set => _uv2 = Copy(value); }
        public Color[] colors { get => Read(_colors); set => _colors = Copy(value); }
        public int[] triangles
        {
            get => Read(_submeshes.SelectMany(s => s).ToArray());
            set
            {
                _submeshes.Clear();
                _submeshes.Add(Copy(value));
                RecalculateBounds();
            }
        }

        private T[] Read<T>(T[] a)
        {
            if (!_readable)
            {
                throw new UnityException($"Not allowed to access vertices on mesh '{name}' (isReadable is false; Read/Write must be enabled in import settings)");
            }
            return (T[])a.Clone();
        }
        private static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();

        public void SetTriangles(int[] tris, int submesh, bool calculateBounds = true)
        {
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            _submeshes[submesh] = Copy(tris);
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> tris, int submesh, bool calculateBounds = true) => SetTriangles(tris.ToArray(), submesh, calculateBounds);
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        /// <summary>
        /// Every channel other than 0 lands in uv2 in this stub, while Unity keeps separate
        /// channels, so channel 2 would be uv3 there.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { if (channel == 0) uv = v.ToArray(); else uv2 = v.ToArray(); }
        public void SetUVs(int channel, Vector2[] v) { if (channel == 0) uv = v; else uv2 = v; }

        public void Clear() => Clear(false);
        /// <summary>
        /// keepVertexLayout is ignored in this stub; every array and all submeshes are reset either
        /// way.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _vertices = Array.Empty<Vector3>();
            _normals = Array.Empty<Vector3>();
            _tangents = Array.Empty<Vector4>();
            _uv = Array.Empty<Vector2>();
            _uv2 = Array.Empty<Vector2>();
            _colors = Array.Empty<Color>();
            _submeshes.Clear();
            _submeshes.Add(Array.Empty<int>());
            bounds = default;
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        /// <summary>Each vertex's normal: the normalised sum of its triangles' face normals.</summary>
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var tris in _submeshes)
            {
                for (var i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    if (a >= n.Length || b >= n.Length || c >= n.Length) continue;
                    var f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                    n[a] += f;
                    n[b] += f;
                    n[c] += f;
                }
            }
            for (var i = 0; i < n.Length; i++)
            {
                n[i] = n[i].normalized;
            }
            _normals = n;
        }

        internal override Object CloneAsset()
        {
            var m = new Mesh
            {
                name = name + "(Clone)", _vertices = Copy(_vertices), _normals = Copy(_normals), _tangents = Copy(_tangents),
                _uv = Copy(_uv), _uv2 = Copy(_uv2), _colors = Copy(_colors), bounds = bounds, _readable = _readable,
            };
            m._submeshes.Clear();
            m._submeshes.AddRange(_submeshes.Select(Copy));
            return m;
        }
    }

    public class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        private int _instancedBy;

        public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; _instancedBy = 0; } }

        /// <summary>This filter's own copy of the mesh, made on first use (Unity's "mesh").</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && _instancedBy != GetInstanceID())
                {
                    var copy = (Mesh)m_Mesh.CloneAsset();
                    copy.name = m_Mesh.name + " Instance";
                    m_Mesh = copy;
                    _instancedBy = GetInstanceID();
                }
                return m_Mesh;
            }
            set { m_Mesh = value; _instancedBy = GetInstanceID(); }
        }
    }

    /// <summary>Base of the renderers: material slots and drawing flags.</summary>
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = Array.Empty<Material>();
        private int _instancedBy;
        private MaterialPropertyBlock _block;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public int sortingOrder;
        public string sortingLayerName = "Default";
        /// <summary>
        /// sortingLayerID and sortingLayerName are separate fields here, so setting one leaves the
        /// other unchanged, unlike Unity, where the two name the same layer.
        /// </summary>
        public int sortingLayerID;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>Whether it would be drawn: enabled on an active object (no culling here).</summary>
        public bool isVisible => m_Enabled && gameObject != null && gameObject.activeInHierarchy;

        /// <summary>A copy of the material slots; assign an array to change them.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set { m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone(); _instancedBy = 0; }
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0)
                {
                    m_Materials = new Material[1];
                }
                else
                {
                    m_Materials = (Material[])m_Materials.Clone();
                }
                m_Materials[0] = value;
                _instancedBy = 0;
            }
        }

        /// <summary>This renderer's own copies of its materials, made on first use.</summary>
        public Material[] materials
        {
            get
            {
                Instance();
                return (Material[])m_Materials.Clone();
            }
            set
            {
                m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
                _instancedBy = GetInstanceID();
            }
        }

        public Material material
        {
            get
            {
                Instance();
                return m_Materials.Length > 0 ? m_Materials[0] : null;
            }
            set
            {
                sharedMaterial = value;
                _instancedBy = GetInstanceID();
            }
        }

        private void Instance()
        {
            if (_instancedBy == GetInstanceID())
            {
                return;
            }
            m_Materials = m_Materials.Select(m =>
            {
                if (m == null)
                {
                    return null;
                }
                var copy = new Material(m) { name = m.name + " (Instance)" };
                return copy;
            }).ToArray();
            _instancedBy = GetInstanceID();
        }

        /// <summary>World box: the mesh's bounds through the transform, or a point at the object.</summary>
        public virtual Bounds bounds
        {
            get
            {
                var mesh = LocalMesh();
                if (mesh == null)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                var lb = mesh.bounds;
                var b = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                var e = lb.extents;
                for (var i = 0; i < 8; i++)
                {
                    b.Encapsulate(transform.TransformPoint(lb.center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return b;
            }
        }

        internal virtual Mesh LocalMesh() => GetComponent<MeshFilter>()?.sharedMesh;
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public SkinQuality quality;
        internal override Mesh LocalMesh() => sharedMesh;
    }

    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

    /// <summary>A polyline with colours and widths (data only).</summary>
    public class LineRenderer : Renderer
    {
        [SerializeField] private Vector3[] m_Positions = Array.Empty<Vector3>();
        /// <summary>
        /// These colours are fields apart from colorGradient in this stub; in Unity, setting
        /// startColor or endColor changes the gradient's first or last key.
        /// </summary>
        public Color startColor = Color.white;
        public Color endColor = Color.white;
        public float startWidth = 1f;
        public float endWidth = 1f;
        public float widthMultiplier = 1f;
        public bool useWorldSpace = true;
        public bool loop;
        public Gradient colorGradient = new();
        public LineAlignment alignment;
        public LineTextureMode textureMode;

        public int positionCount
        {
            get => m_Positions.Length;
            set
            {
                var a = m_Positions;
                Array.Resize(ref a, Math.Max(0, value));
                m_Positions = a;
            }
        }
        public void SetPosition(int i, Vector3 p) => m_Positions[i] = p;
        public Vector3 GetPosition(int i) => m_Positions[i];
        public void SetPositions(Vector3[] ps)
        {
            var n = Math.Min(ps.Length, m_Positions.Length);
            Array.Copy(ps, m_Positions, n);
        }

        public override Bounds bounds
        {
            get
            {
                if (m_Positions.Length == 0)
                {
                    return new Bounds(transform.position, Vector3.zero);
                }
                Vector3 W(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
                var b = new Bounds(W(m_Positions[0]), Vector3.zero);
                foreach (var p in m_Positions) b.Encapsulate(W(p));
                return b;
            }
        }
    }

    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }

    public class TrailRenderer : Renderer
    {
        public float time = 5f;
        public float startWidth = 1f, endWidth = 1f, widthMultiplier = 1f;
        public Color startColor = Color.white, endColor = Color.white;
        public bool emitting = true;
        public float minVertexDistance = 0.1f;
        public Gradient colorGradient = new();
        /// <summary>
        /// The empty body keeps nothing to clear in this stub, while Unity removes all points of
        /// the trail.
        /// </summary>
        public void Clear() { }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public Vector2 size = Vector2.one;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3, Rectangle = 3, Disc = 4 }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows;
        public LightRenderMode renderMode;
        public int cullingMask = -1;
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    /// <summary>A camera: perspective (or orthographic) projection against Screen's size.</summary>
    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float depth;
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new(0.19f, 0.3f, 0.47f, 0);
        public RenderTexture targetTexture;
        public Rect rect = new(0, 0, 1, 1);
        private float _aspect = -1f;

        /// <summary>The first enabled camera on an active object tagged "MainCamera".</summary>
        public static Camera main => allCameras.FirstOrDefault(c => c.CompareTag("MainCamera"));
        /// <summary>
        /// Unity's current is the camera that is rendering right now and null outside rendering;
        /// this stub always answers with main.
        /// </summary>
        public static Camera current => main;
        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();

        public int pixelWidth => targetTexture != null ? targetTexture.width : (int)(Screen.width * rect.width);
        public int pixelHeight => targetTexture != null ? targetTexture.height : (int)(Screen.height * rect.height);
        public Rect pixelRect => new(rect.x * Screen.width, rect.y * Screen.height, pixelWidth, pixelHeight);
        public float aspect { get => _aspect > 0 ? _aspect : pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight; set => _aspect = value; }
        /// <summary>
        /// Always zero in this stub, while Unity reports how fast the camera moves.
        /// </summary>
        public Vector3 velocity => Vector3.zero;

        private Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        private Vector3 ToWorld(Vector3 local) => transform.position + transform.rotation * local;
        private float HalfHeightAt(float z) => orthographic ? orthographicSize : MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z;

        /// <summary>Viewport (0..1 across the view, z = distance along the view) to world.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            var h = HalfHeightAt(v.z);
            return ToWorld(new Vector3((v.x * 2 - 1) * h * aspect, (v.y * 2 - 1) * h, v.z));
        }
        public Vector3 WorldToViewportPoint(Vector3 w)
        {
            var l = ToLocal(w);
            var h = HalfHeightAt(l.z);
            if (MathF.Abs(h) < 1e-12f)
            {
                return new Vector3(0.5f, 0.5f, l.z);
            }
            return new Vector3(l.x / (h * aspect) * 0.5f + 0.5f, l.y / h * 0.5f + 0.5f, l.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 s) => new((s.x - pixelRect.x) / pixelWidth, (s.y - pixelRect.y) / pixelHeight, s.z);
        public Vector3 ViewportToScreenPoint(Vector3 v) => new(v.x * pixelWidth + pixelRect.x, v.y * pixelHeight + pixelRect.y, v.z);
        public Vector3 ScreenToWorldPoint(Vector3 s) => ViewportToWorldPoint(ScreenToViewportPoint(s));
        public Vector3 WorldToScreenPoint(Vector3 w) => ViewportToScreenPoint(WorldToViewportPoint(w));
        /// <summary>
        /// Empty in this stub; Unity draws the camera's view, into targetTexture when one is set.
        /// </summary>
        public void Render() { }
        /// <summary>
        /// Only these fields are copied in this stub. Unity's CopyFrom also matches the transform
        /// and the rest of the camera settings, and targetTexture is left unchanged here.
        /// </summary>
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; depth = other.depth;
            cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor; rect = other.rect;
        }
    }

    // ---- gradients and curves ----
    public enum GradientMode { Blend, Fixed, PerceptualBlend }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Colour and alpha keys over 0..1; Evaluate blends them as Unity does.</summary>
    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] m_ColorKeys = { new(Color.white, 0f), new(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = { new(1f, 0f), new(1f, 1f) };
        public GradientMode mode;

        /// <summary>A copy of the colour keys (assign to change).</summary>
        public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_ColorKeys.Clone(); set => m_ColorKeys = Sorted(value, k => k.time); }
        /// <summary>A copy of the alpha keys (assign to change).</summary>
        public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_AlphaKeys.Clone(); set => m_AlphaKeys = Sorted(value, k => k.time); }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = Sorted(colorKeys, k => k.time);
            m_AlphaKeys = Sorted(alphaKeys, k => k.time);
        }

        private static T[] Sorted<T>(T[] keys, Func<T, float> time) =>
            (keys ?? Array.Empty<T>()).Take(8).OrderBy(time).ToArray();

        public Color Evaluate(float t)
        {
            t = Mathf.Clamp01(t);
            var c = Sample(m_ColorKeys, t, k => k.time, k => k.color, Color.white, (a, b, f) => Color.LerpUnclamped(a, b, f));
            c.a = Sample(m_AlphaKeys, t, k => k.time, k => k.alpha, 1f, Mathf.LerpUnclamped);
            return c;
        }

        private T2 Sample<T, T2>(T[] keys, float t, Func<T, float> time, Func<T, T2> value, T2 none, Func<T2, T2, float, T2> lerp)
        {
            if (keys.Length == 0)
            {
                return none;
            }
            if (t <= time(keys[0]))
            {
                return value(keys[0]);
            }
            for (var i = 1; i < keys.Length; i++)
            {
                if (t <= time(keys[i]))
                {
                    // PerceptualBlend falls through to the same linear blend as Blend in this
                    // stub, while Unity blends that mode in perceptual space.
                    if (mode == GradientMode.Fixed)
                    {
                        return value(keys[i]);
                    }
                    var span = time(keys[i]) - time(keys[i - 1]);
                    return lerp(value(keys[i - 1]), value(keys[i]), span <= 0 ? 1 : (t - time(keys[i - 1])) / span);
                }
            }
            return value(keys[keys.Length - 1]);
        }

        public override bool Equals(object o) => o is Gradient g && g.mode == mode && g.m_ColorKeys.SequenceEqual(m_ColorKeys) && g.m_AlphaKeys.SequenceEqual(m_AlphaKeys);
        public override int GetHashCode() => HashCode.Combine(mode, m_ColorKeys.Length, m_AlphaKeys.Length);
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent, inWeight, outWeight;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = inWeight = outWeight = 0; }
        public Keyframe(float time, float value, float inTangent, float outTangent) : this(time, value) { this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    /// <summary>A curve through keys; Evaluate uses Hermite segments with the keys' tangents.</summary>
    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] m_Keys;
        public AnimationCurve(params Keyframe[] keys) { m_Keys = (keys ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray(); }
        public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set => m_Keys = (value ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray(); }
        public int length => m_Keys.Length;
        public Keyframe this[int i] => m_Keys[i];
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        /// <summary>
        /// A key at a time that is already used is added as a duplicate in this stub, while Unity
        /// adds nothing and returns -1.
        /// </summary>
        public int AddKey(Keyframe k)
        {
            m_Keys = m_Keys.Append(k).OrderBy(x => x.time).ToArray();
            return Array.IndexOf(m_Keys, k);
        }
        public static AnimationCurve Constant(float t0, float t1, float v) => new(new Keyframe(t0, v), new Keyframe(t1, v));
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            var s = t1 == t0 ? 0 : (v1 - v0) / (t1 - t0);
            return new AnimationCurve(new Keyframe(t0, v0, 0, s), new Keyframe(t1, v1, s, 0));
        }
        public float Evaluate(float t)
        {
            if (m_Keys.Length == 0) return 0;
            if (t <= m_Keys[0].time) return m_Keys[0].value;
            var last = m_Keys[m_Keys.Length - 1];
            if (t >= last.time) return last.value;
            for (var i = 1; i < m_Keys.Length; i++)
            {
                var a = m_Keys[i - 1];
                var b = m_Keys[i];
                if (t > b.time) continue;
                var dt = b.time - a.time;
                if (dt <= 0) return b.value;
                var s = (t - a.time) / dt;
                var s2 = s * s;
                var s3 = s2 * s;
                return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
            }
            return last.value;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
}

namespace UnityEngine
{
}
