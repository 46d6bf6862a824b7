// Stand-in for Unity: Shader, Material, MaterialPropertyBlock, Texture, Texture2D, Sprite and ImageConversion (they keep what is set; nothing is drawn).
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_propertyIds = new Dictionary<string, int>();

        /// <summary>A shader object with that name (the stand-in has every shader).</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            return new Shader { name = name };
        }

        public static int PropertyToID(string name)
        {
            lock (s_propertyIds)
            {
                if (!s_propertyIds.TryGetValue(name ?? "", out int id))
                {
                    id = s_propertyIds.Count + 1;
                    s_propertyIds[name ?? ""] = id;
                }
                return id;
            }
        }
    }

    /// <summary>Shader property values by id; shared by Material and MaterialPropertyBlock.</summary>
    internal sealed class PropertyStore
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        internal void Set(int id, object value) => Values[id] = value;

        internal T Get<T>(int id)
        {
            return Values.TryGetValue(id, out object v) && v is T t ? t : default(T);
        }

        internal PropertyStore Copy()
        {
            PropertyStore copy = new PropertyStore();
            foreach (KeyValuePair<int, object> p in Values)
            {
                copy.Values[p.Key] = p.Value;
            }
            return copy;
        }
    }

    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        private PropertyStore m_properties = new PropertyStore();
        private HashSet<string> m_keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
            color = Color.white;
        }

        public Material(Material source)
        {
            if (source != null)
            {
                shader = source.shader;
                name = source.name;
                renderQueue = source.renderQueue;
                m_properties = source.m_properties.Copy();
                m_keywords = new HashSet<string>(source.m_keywords);
            }
        }

        internal override void OnCloned()
        {
            base.OnCloned();
            m_properties = m_properties.Copy();
            m_keywords = new HashSet<string>(m_keywords);
        }

        internal Shader shader { get; set; }

        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => GetColor(ColorId);
            set => SetColor(ColorId, value);
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTexId);
            set => SetTexture(MainTexId, value);
        }

        /// <summary>The stand-in's shaders take any property.</summary>
        public bool HasProperty(string name) => !string.IsNullOrEmpty(name);

        /// <summary>
        /// Any nonzero id counts as present, whereas Unity asks the material's shader. Ids from
        /// PropertyToID here start at 1, so every one of them passes.
        /// </summary>
        public bool HasProperty(int nameID) => nameID != 0;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => m_properties.Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_properties.Get<Color>(nameID);

        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => m_properties.Set(nameID, value);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int nameID)
        {
            if (m_properties.Values.TryGetValue(nameID, out object v))
            {
                if (v is float f) return f;
                if (v is int i) return i;
            }
            return 0f;
        }

        public void SetInt(string name, int value) => SetInt(Shader.PropertyToID(name), value);
        public void SetInt(int nameID, int value) => m_properties.Set(nameID, (float)value);

        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => m_properties.Set(nameID, value);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public Vector4 GetVector(int nameID)
        {
            if (m_properties.Values.TryGetValue(nameID, out object v))
            {
                if (v is Vector4 vec) return vec;
                if (v is Color c) return new Vector4(c.r, c.g, c.b, c.a);
            }
            return Vector4.zero;
        }

        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => m_properties.Set(nameID, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_properties.Get<Texture>(nameID);

        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_keywords.Contains(keyword);

        public Il2CppStringArray GetShaderKeywords()
        {
            return new Il2CppStringArray(new List<string>(m_keywords).ToArray());
        }
    }

    public sealed class MaterialPropertyBlock
    {
        internal PropertyStore Properties = new PropertyStore();

        public MaterialPropertyBlock()
        {
        }

        public void Clear() => Properties.Values.Clear();

        public void SetFloat(string name, float value) => Properties.Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Properties.Set(nameID, value);
        public void SetColor(string name, Color value) => Properties.Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Properties.Set(nameID, value);
    }

    public class Texture : Object
    {
        public int width { get; internal set; }

        public int height { get; internal set; }

        public TextureWrapMode wrapMode { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
    }

    public class Texture2D : Texture
    {
        private Color[] m_pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        /// <summary>
        /// textureFormat, mipChain and linear are ignored. Unity uses them for the pixel layout and
        /// mip levels, while this stub keeps one Color per pixel (width times height), and a
        /// negative product gives an empty array.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            isReadable = true;
            m_pixels = new Color[Math.Max(0, width * height)];
        }

        internal override void OnCloned()
        {
            base.OnCloned();
            m_pixels = (Color[])m_pixels.Clone();
        }

        /// <summary>False after Apply(_, makeNoLongerReadable: true).</summary>
        internal bool isReadable { get; private set; }

        public void SetPixels(Il2CppStructArray<Color> colors)
        {
            if (colors == null)
            {
                throw new ArgumentNullException(nameof(colors));
            }
            if (colors.Length != width * height)
            {
                throw new ArgumentException("Array size must be at least width*height");
            }
            m_pixels = colors;
        }

        public void Apply(bool updateMipmaps)
        {
            Apply(updateMipmaps, false);
        }

        /// <summary>
        /// Unity uploads the pixels to the GPU here. This stub only records makeNoLongerReadable
        /// and ignores updateMipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }

        /// <summary>Takes the size of the decoded image; pixels are not decoded (they read as white).</summary>
        internal void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            m_pixels = new Color[Math.Max(0, newWidth * newHeight)];
            for (int i = 0; i < m_pixels.Length; i++)
            {
                m_pixels[i] = Color.white;
            }
        }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Accepts PNG and JPEG bytes: the texture takes the image's width and height from the file header. Returns false
        /// (and leaves the texture as it was) for empty or unrecognised data.
        /// </summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            if (tex == null)
            {
                throw new ArgumentNullException(nameof(tex));
            }
            if (data == null || data.Length == 0)
            {
                return false;
            }
            byte[] bytes = data;
            if (!TryReadSize(bytes, out int w, out int h))
            {
                return false;
            }
            tex.Resize(w, h);
            tex.Apply(true, markNonReadable);
            return true;
        }

        private static bool TryReadSize(byte[] b, out int width, out int height)
        {
            width = 0;
            height = 0;
            // PNG: 8-byte signature, then the IHDR chunk with big-endian width and height.
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G')
            {
                // PNG width and height are 4-byte big-endian values at bytes 16 to 23, so the
                // bytes 00 00 01 00 give 256.
                width = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
                height = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
                return width > 0 && height > 0;
            }
            // JPEG: walk the segments to a start-of-frame marker.
            if (b.Length >= 4 && b[0] == 0xFF && b[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < b.Length)
                {
                    if (b[i] != 0xFF)
                    {
                        return false;
                    }
                    byte marker = b[i + 1];
                    // Each JPEG segment is the FF byte, a marker byte, then a 2-byte big-endian
                    // length that counts itself but not the two marker bytes. A segment at i = 2
                    // with length 16 therefore sends the walk to 2 + 2 + 16 = 20.
                    int length = (b[i + 2] << 8) | b[i + 3];
                    bool isSof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                    if (isSof)
                    {
                        // In a start-of-frame segment the length is followed by one precision
                        // byte, then the height and the width, each 2 bytes big-endian.
                        height = (b[i + 5] << 8) | b[i + 6];
                        width = (b[i + 7] << 8) | b[i + 8];
                        return width > 0 && height > 0;
                    }
                    i += 2 + length;
                }
            }
            return false;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return Create(texture, rect, pivot, pixelsPerUnit, 0u, SpriteMeshType.Tight, Vector4.zero);
        }

        /// <summary>
        /// rect, pivot, pixelsPerUnit, extrude, meshType and border are ignored. Unity uses them to
        /// cut out and place the sprite, while here the Sprite keeps only the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            if (texture == null)
            {
                return null;
            }
            return new Sprite { texture = texture };
        }
    }
}
