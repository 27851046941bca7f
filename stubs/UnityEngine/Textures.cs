// Stand-in for the Unity engine's textures and the little drawing that code does into them, with real
// pixels so results can be checked:
// - Texture2D keeps its pixels (row 0 at the bottom, as Unity). SetPixel(s)/GetPixel(s) and the 32-bit
//   forms work while the texture is readable; Apply(.., makeNoLongerReadable: true) makes reads throw
//   UnityException, as in Unity, while drawing from it still works. 8-bit formats keep 8-bit values.
// - RenderTexture keeps float pixels; RenderTexture.active is the target of GL.Clear, Graphics.DrawTexture
//   and Texture2D.ReadPixels. GetTemporary/ReleaseTemporary hand out targets.
// - Graphics.Blit resamples a texture into a render texture (bilinear; the material is ignored);
//   Graphics.DrawTexture draws a texture into a rectangle of the active target under the GL matrix set by
//   GL.LoadPixelMatrix (y may run down), sampling the source rectangle, tinted by colour * 2 (Unity's
//   neutral tint is (0.5, 0.5, 0.5, 0.5)) and blended over what is there by its alpha.
// - Sprite.Create keeps texture, rect, pivot, pixels per unit and border.
// - ImageConversion.EncodeToPNG writes a real PNG (handy for looking at an icon).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Texture2D and RenderTexture hold plain Color arrays, and Texture.Sample reads them through
    /// the wrap and filter modes. Blit and DrawTexture use it to write into RenderTexture.active,
    /// mapping rectangles through the matrix GL keeps, and ReadPixels copies that target back into
    /// a Texture2D.
    /// </summary>
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        YUY2 = 21, RGB9e5Float = 22, BC4 = 26, BC5 = 27, BC6H = 24, BC7 = 25, DXT1Crunched = 28, DXT5Crunched = 29,
        ETC_RGB4 = 34, ETC2_RGB = 45, ETC2_RGBA8 = 47, ASTC_4x4 = 48, RG16 = 62, R8 = 63,
    }
    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15,
        R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RGB111110Float = 22, RG32 = 23, RGBAUShort = 24, RG16 = 25,
    }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum SpriteMeshType { FullRect, Tight }
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }

    /// <summary>Base of the textures: size, sampling settings and the pixels drawing reads.</summary>
    public abstract class Texture : Object
    {
        protected Texture() { name = ""; }
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set => wrapModeU = wrapModeV = wrapModeW = value; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapModeW { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public virtual int mipmapCount => 1;
        public virtual bool isReadable => false;
        public TextureDimension dimension => TextureDimension.Tex2D;
        public uint updateCount { get; protected set; }

        /// <summary>The pixels, row 0 at the bottom (null for a texture without any).</summary>
        internal abstract Color[] Data { get; }

        /// <summary>Samples at uv (0..1, v up) with this texture's wrap and filter modes.</summary>
        internal Color Sample(float u, float v)
        {
            var data = Data;
            if (data == null || width <= 0 || height <= 0)
            {
                return Color.white;
            }
            var x = u * width - 0.5f;
            var y = v * height - 0.5f;
            if (filterMode == FilterMode.Point)
            {
                return Texel(data, (int)MathF.Floor(x + 0.5f), (int)MathF.Floor(y + 0.5f));
            }
            var x0 = (int)MathF.Floor(x);
            var y0 = (int)MathF.Floor(y);
            var fx = x - x0;
            var fy = y - y0;
            var a = Color.LerpUnclamped(Texel(data, x0, y0), Texel(data, x0 + 1, y0), fx);
            var b = Color.LerpUnclamped(Texel(data, x0, y0 + 1), Texel(data, x0 + 1, y0 + 1), fx);
            return Color.LerpUnclamped(a, b, fy);
        }

        private Color Texel(Color[] data, int x, int y) => data[Wrap(y, height, wrapModeV) * width + Wrap(x, width, wrapModeU)];

        private static int Wrap(int i, int n, TextureWrapMode mode)
        {
            switch (mode)
            {
                case TextureWrapMode.Repeat:
                    return ((i % n) + n) % n;
                case TextureWrapMode.Mirror:
                    var m = ((i % (2 * n)) + 2 * n) % (2 * n);
                    return m < n ? m : 2 * n - 1 - m;
                default:
                    return Math.Clamp(i, 0, n - 1);
            }
        }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        private bool _readable = true;
        private int _mipCount;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Init(width, height, textureFormat, mipChain);
        }
        /// <summary>
        /// Here mipCount only chooses between one level and a full chain; Unity creates exactly
        /// mipCount levels, with -1 meaning the full chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear)
        {
            Init(width, height, textureFormat, mipCount != 1);
        }

        private void Init(int w, int h, TextureFormat f, bool mipChain)
        {
            base.width = w;
            base.height = h;
            format = f;
            _pixels = new Color[Math.Max(0, w * h)];
            var fill = new Color(0.804f, 0.804f, 0.804f, 1f);  // Unity's grey for a fresh texture
            for (var i = 0; i < _pixels.Length; i++) _pixels[i] = Quantize(fill);
            _mipCount = mipChain ? 1 + (int)MathF.Floor(MathF.Log2(Math.Max(1, Math.Max(w, h)))) : 1;
        }

        public TextureFormat format { get; private set; }
        public override int width { get => base.width; set => throw new UnityException("Can't set the width of a Texture2D; use Reinitialize"); }
        public override int height { get => base.height; set => throw new UnityException("Can't set the height of a Texture2D; use Reinitialize"); }
        public override bool isReadable => _readable;
        public override int mipmapCount => _mipCount;
        internal override Color[] Data => _pixels;

        private bool EightBit => format is TextureFormat.RGBA32 or TextureFormat.ARGB32 or TextureFormat.RGB24 or TextureFormat.BGRA32
            or TextureFormat.Alpha8 or TextureFormat.R8 or TextureFormat.DXT1 or TextureFormat.DXT5;

        private Color Quantize(Color c)
        {
            if (format == TextureFormat.RGB24)
            {
                c.a = 1f;
            }
            if (format == TextureFormat.Alpha8)
            {
                c = new Color(1, 1, 1, c.a);
            }
            // Formats outside the eight-bit list, such as RGB565 or ARGB4444, keep full float
            // precision here, where Unity stores them at the format's own lower precision.
            return EightBit ? (Color)(Color32)c : c;
        }

        private void CheckReadable()
        {
            if (!_readable)
            {
                throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts. You can make the texture readable in the Texture Import Settings.");
            }
        }

        public Color GetPixel(int x, int y)
        {
            CheckReadable();
            // Coordinates outside the texture are always clamped here, whatever the wrap mode;
            // Unity clamps or repeats them according to the texture's wrap mode.
            return _pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        }
        /// <summary>
        /// The mip level is ignored here and in the other mip overloads, which all use the single
        /// full-size level; Unity reads or writes the requested level.
        /// </summary>
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
        public void SetPixel(int x, int y, Color c)
        {
            CheckReadable();
            if (x >= 0 && y >= 0 && x < width && y < height)
            {
                _pixels[y * width + x] = Quantize(c);
            }
        }
        public void SetPixel(int x, int y, Color c, int mipLevel) => SetPixel(x, y, c);
        public Color[] GetPixels()
        {
            CheckReadable();
            return (Color[])_pixels.Clone();
        }
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            var r = new Color[blockWidth * blockHeight];
            for (var j = 0; j < blockHeight; j++)
                for (var i = 0; i < blockWidth; i++)
                    r[j * blockWidth + i] = _pixels[(y + j) * width + x + i];
            return r;
        }
        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length < blockWidth * blockHeight)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            for (var j = 0; j < blockHeight; j++)
                for (var i = 0; i < blockWidth; i++)
                    _pixels[(y + j) * width + x + i] = Quantize(colors[j * blockWidth + i]);
        }
        public Color32[] GetPixels32()
        {
            CheckReadable();
            return _pixels.Select(c => (Color32)c).ToArray();
        }
        public Color32[] GetPixels32(int miplevel) => GetPixels32();
        public void SetPixels32(Color32[] colors) => SetPixels(colors?.Select(c => (Color)c).ToArray());
        public void SetPixels32(Color32[] colors, int miplevel) => SetPixels32(colors);
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors) =>
            SetPixels(x, y, blockWidth, blockHeight, colors.Select(c => (Color)c).ToArray());

        /// <summary>Uploads; with makeNoLongerReadable the pixels can no longer be read or set.</summary>
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            updateCount++;
            if (makeNoLongerReadable)
            {
                _readable = false;
            }
        }

        /// <summary>Copies a rectangle of RenderTexture.active (y up from its bottom) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            CheckReadable();
            var rt = RenderTexture.active;
            if (rt == null)
            {
                throw new UnityException("ReadPixels needs an active render texture (reading the screen isn't possible here)");
            }
            var sx = (int)source.x;
            var sy = (int)source.y;
            for (var j = 0; j < (int)source.height; j++)
            {
                for (var i = 0; i < (int)source.width; i++)
                {
                    int rx = sx + i, ry = sy + j, dx = destX + i, dy = destY + j;
                    if (rx < 0 || ry < 0 || rx >= rt.width || ry >= rt.height || dx < 0 || dy < 0 || dx >= width || dy >= height)
                    {
                        continue;
                    }
                    _pixels[dy * width + dx] = Quantize(rt.Data[ry * rt.width + rx]);
                }
            }
        }

        public bool Reinitialize(int w, int h) => Reinitialize(w, h, format, _mipCount > 1);
        public bool Reinitialize(int w, int h, TextureFormat f, bool hasMipMap)
        {
            Init(w, h, f, hasMipMap);
            return true;
        }
        public bool Resize(int w, int h) => Reinitialize(w, h);

        private static readonly Dictionary<string, Texture2D> Plain = new();
        private static Texture2D PlainTexture(string n, Color c)
        {
            if (!Plain.TryGetValue(n, out var t) || t == null)
            {
                t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = n };
                t.SetPixels(Enumerable.Repeat(c, 16).ToArray());
                t.Apply(false, true);
                Plain[n] = t;
            }
            return t;
        }
        public static Texture2D whiteTexture => PlainTexture("UnityWhite", Color.white);

        internal override Object CloneAsset()
        {
            var t = (Texture2D)MemberwiseClone();
            t._pixels = (Color[])_pixels.Clone();
            Engine.Renumber(t);
            t._destroyed = false;
            t.name = name + "(Clone)";
            Resources.Track(t);
            return t;
        }
    }

    /// <summary>A render target with float pixels (row 0 at the bottom).</summary>
    public class RenderTexture : Texture
    {
        private Color[] _pixels;
        private static readonly List<RenderTexture> Pool = new();

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            base.width = width;
            base.height = height;
            this.depth = depth;
            this.format = format;
            _pixels = new Color[Math.Max(0, width * height)];
        }
        /// <summary>
        /// readWrite is ignored and sRGB always reports true; in Unity sRGB is false for a render
        /// texture made with Linear.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }

        /// <summary>The target that GL.Clear, Graphics.DrawTexture and ReadPixels use.</summary>
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool sRGB => true;
        public override int width
        {
            get => base.width;
            set { base.width = value; _pixels = new Color[Math.Max(0, value * height)]; }
        }
        public override int height
        {
            get => base.height;
            set { base.height = value; _pixels = new Color[Math.Max(0, width * value)]; }
        }
        internal override Color[] Data => _pixels;
        internal bool InPool;

        /// <summary>
        /// Create always reports success and Release frees nothing, so the pixels stay; in Unity
        /// Release discards the contents.
        /// </summary>
        public bool Create() => true;
        public void Release() { }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default, int antiAliasing = 1)
        {
            // Every call makes a new texture; Unity hands back a free pooled texture with matching
            // parameters when it has one, and that texture's content may be left over from earlier
            // use.
            var rt = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer", antiAliasing = antiAliasing };
            rt.InPool = true;
            Pool.Add(rt);
            return rt;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null)
            {
                Pool.Remove(temp);
                temp.InPool = false;
            }
        }

    }

    /// <summary>Drawing into render textures (see the top of this file).</summary>
    public static class Graphics
    {
        /// <summary>Resamples the source into the whole destination (bilinear); a null destination is the screen (nothing happens).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null || source == null)
            {
                return;
            }
            var d = dest.Data;
            for (var y = 0; y < dest.height; y++)
            {
                for (var x = 0; x < dest.width; x++)
                {
                    d[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
                }
            }
            RenderTexture.active = dest;
        }
        public static void Blit(Texture source, RenderTexture dest, Material mat) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) => Blit(source, dest);
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest == null || source == null) return;
            var d = dest.Data;
            for (var y = 0; y < dest.height; y++)
                for (var x = 0; x < dest.width; x++)
                    d[y * dest.width + x] = source.Sample((x + 0.5f) / dest.width * scale.x + offset.x, (y + 0.5f) / dest.height * scale.y + offset.y);
            RenderTexture.active = dest;
        }

        private static readonly Color Neutral = new(0.5f, 0.5f, 0.5f, 0.5f);

        /// <summary>
        /// The material and pass are ignored by every DrawTexture overload; in Unity a given
        /// material's shader does the drawing.
        /// </summary>
        public static void DrawTexture(Rect screenRect, Texture texture, Material mat = null, int pass = -1) =>
            DrawTexture(screenRect, texture, new Rect(0, 0, 1, 1), 0, 0, 0, 0, Neutral, mat, pass);
        public static void DrawTexture(Rect screenRect, Texture texture, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Material mat = null, int pass = -1) =>
            DrawTexture(screenRect, texture, new Rect(0, 0, 1, 1), leftBorder, rightBorder, topBorder, bottomBorder, Neutral, mat, pass);
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Material mat = null, int pass = -1) =>
            DrawTexture(screenRect, texture, sourceRect, leftBorder, rightBorder, topBorder, bottomBorder, Neutral, mat, pass);

        /// <summary>
        /// Draws the source rectangle (uv) of the texture into screenRect (GL matrix coordinates) of the
        /// active target, tinted by color * 2 and alpha-blended. Borders are not sliced.
        /// </summary>
        public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Color color, Material mat = null, int pass = -1)
        {
            var rt = RenderTexture.active;
            if (rt == null || texture == null)
            {
                return;
            }
            var m = GL.Matrix(rt);
            // The rectangle's corners in target pixels (y up).
            float PX(float x) => (x - m.left) / (m.right - m.left) * rt.width;
            float PY(float y) => (y - m.bottom) / (m.top - m.bottom) * rt.height;
            float x0 = PX(screenRect.xMin), x1 = PX(screenRect.xMax), y0 = PY(screenRect.yMin), y1 = PY(screenRect.yMax);
            float minX = MathF.Min(x0, x1), maxX = MathF.Max(x0, x1), minY = MathF.Min(y0, y1), maxY = MathF.Max(y0, y1);
            if (maxX - minX <= 0 || maxY - minY <= 0)
            {
                return;
            }
            var tint = color * 2f;
            var d = rt.Data;
            for (var y = Math.Max(0, (int)MathF.Floor(minY)); y < Math.Min(rt.height, (int)MathF.Ceiling(maxY)); y++)
            {
                var cy = y + 0.5f;
                if (cy < minY || cy >= maxY) continue;
                var v = sourceRect.y + (cy - minY) / (maxY - minY) * sourceRect.height;
                for (var x = Math.Max(0, (int)MathF.Floor(minX)); x < Math.Min(rt.width, (int)MathF.Ceiling(maxX)); x++)
                {
                    var cx = x + 0.5f;
                    if (cx < minX || cx >= maxX) continue;
                    var u = sourceRect.x + (cx - minX) / (maxX - minX) * sourceRect.width;
                    var s = texture.Sample(u, v) * tint;
                    var a = Mathf.Clamp01(s.a);
                    var dst = d[y * rt.width + x];
                    d[y * rt.width + x] = new Color(
                        s.r * a + dst.r * (1 - a), s.g * a + dst.g * (1 - a), s.b * a + dst.b * (1 - a), a + dst.a * (1 - a));
                }
            }
        }

        /// <summary>
        /// Nothing is drawn here; in Unity DrawMesh queues the mesh to be rendered by the cameras.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
    }

    /// <summary>The low-level drawing state: the active target's clear and the pixel matrix.</summary>
    public static class GL
    {
        internal struct Ortho { public float left, right, bottom, top; public bool set; }
        private static Ortho _current;
        private static readonly Stack<Ortho> Stack = new();

        internal static Ortho Matrix(RenderTexture rt) => _current.set ? _current : new Ortho { left = 0, right = rt.width, bottom = 0, top = rt.height, set = true };

        public static void PushMatrix() => Stack.Push(_current);
        public static void PopMatrix() => _current = Stack.Count > 0 ? Stack.Pop() : default;
        /// <summary>The active target's pixels: (0,0) bottom left, (width, height) top right.</summary>
        public static void LoadPixelMatrix() => _current = default;
        public static void LoadPixelMatrix(float left, float right, float bottom, float top) =>
            _current = new Ortho { left = left, right = right, bottom = bottom, top = top, set = true };

        /// <summary>Fills the active render texture with the colour.</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            var rt = RenderTexture.active;
            if (rt != null && clearColor)
            {
                Array.Fill(rt.Data, backgroundColor);
            }
        }

        /// <summary>
        /// These do nothing, so GL immediate-mode primitives leave the target untouched; in Unity
        /// the vertices given between Begin and End are drawn into the active target.
        /// </summary>
        public static void Begin(int mode) { }
        public static void End() { }
        public static void Color(Color c) { }
        public static void Flush() { }
    }

    /// <summary>A 4x4 matrix (column-major as Unity): translation, rotation and scale.</summary>
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
        public static Matrix4x4 identity => new() { m00 = 1, m11 = 1, m22 = 1, m33 = 1 };
        public static Matrix4x4 TRS(Vector3 p, Quaternion q, Vector3 s)
        {
            var x = q * new Vector3(s.x, 0, 0);
            var y = q * new Vector3(0, s.y, 0);
            var z = q * new Vector3(0, 0, s.z);
            return new Matrix4x4
            {
                m00 = x.x, m10 = x.y, m20 = x.z, m01 = y.x, m11 = y.y, m21 = y.z, m02 = z.x, m12 = z.y, m22 = z.z,
                m03 = p.x, m13 = p.y, m23 = p.z, m33 = 1,
            };
        }
        public static Matrix4x4 Translate(Vector3 p) => TRS(p, Quaternion.identity, Vector3.one);
        public static Matrix4x4 Scale(Vector3 s) => TRS(Vector3.zero, Quaternion.identity, s);
        public static Matrix4x4 Rotate(Quaternion q) => TRS(Vector3.zero, q, Vector3.one);
        public Vector3 GetPosition() => new(m03, m13, m23);
        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            float[,] A = a.ToArray(), B = b.ToArray(), C = new float[4, 4];
            for (var r = 0; r < 4; r++)
                for (var c = 0; c < 4; c++)
                    for (var k = 0; k < 4; k++)
                        C[r, c] += A[r, k] * B[k, c];
            return FromArray(C);
        }
        private float[,] ToArray() => new[,] { { m00, m01, m02, m03 }, { m10, m11, m12, m13 }, { m20, m21, m22, m23 }, { m30, m31, m32, m33 } };
        private static Matrix4x4 FromArray(float[,] a) => new()
        {
            m00 = a[0, 0], m01 = a[0, 1], m02 = a[0, 2], m03 = a[0, 3], m10 = a[1, 0], m11 = a[1, 1], m12 = a[1, 2], m13 = a[1, 3],
            m20 = a[2, 0], m21 = a[2, 1], m22 = a[2, 2], m23 = a[2, 3], m30 = a[3, 0], m31 = a[3, 1], m32 = a[3, 2], m33 = a[3, 3],
        };
    }

    /// <summary>A rectangle of a texture with a pivot, as Sprite.Create makes it.</summary>
    public sealed class Sprite : Object
    {
        private Sprite() { }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }
        public Bounds bounds => new(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f));

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default, bool generateFallbackPhysicsShape = false)
        {
            if (texture == null)
            {
                return null;
            }
            if (rect.xMin < 0 || rect.yMin < 0 || rect.xMax > texture.width || rect.yMax > texture.height)
            {
                Debug.LogError($"Could not create sprite ({rect.x}, {rect.y}, {rect.width}, {rect.height}) from a {texture.width}x{texture.height} texture.");
                return null;
            }
            return new Sprite
            {
                name = "", texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit, border = border,
            };
        }
    }

    /// <summary>PNG encoding of a readable texture (8-bit RGBA).</summary>
    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var px = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            var raw = new MemoryStream();
            for (var y = h - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (var x = 0; x < w; x++)
                {
                    var c = px[y * w + x];
                    raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a);
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true))
            {
                raw.Position = 0;
                raw.CopyTo(zs);
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, (uint)w); BE(ihdr, 4, (uint)h);
            // Bit depth 8 and colour type 6 (RGBA) are written for every format here; Unity writes
            // grayscale or RGB for textures whose format has fewer channels.
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void BE(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            var len = new byte[4];
            BE(len, 0, (uint)data.Length);
            s.Write(len);
            var td = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(td);
            var crc = 0xFFFFFFFFu;
            foreach (var b in td)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            var c = new byte[4];
            BE(c, 0, crc ^ 0xFFFFFFFFu);
            s.Write(c);
        }
    }
}
