// A stand-in for the Unity engine (the host, not rebuilt here): only what src calls.
// Textures, materials, renderers, the camera, blits, PNG encoding, the screen and cursor.
// Textures keep their pixels on the CPU; row 0 is the BOTTOM row, as in Unity.
using System;
using System.IO;
using BigGustave;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB32 = 5,
    }

    public enum FilterMode
    {
        Point = 0,
    }

    public enum TextureWrapMode
    {
        Clamp = 1,
    }

    public enum RenderTextureFormat
    {
        Default = 7,
    }

    public enum RenderTextureReadWrite
    {
        Linear = 1,
    }

    public enum CursorMode
    {
        Auto = 0,
    }

    public class Texture : Object
    {
        int m_Width;
        int m_Height;
        // One colour per pixel, row by row from the bottom.
        internal Color[] m_Pixels;

        internal Texture(int width, int height)
        {
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color[width * height];
        }

        public virtual int width
        {
            get { return m_Width; }
            set { m_Width = value; }
        }

        public virtual int height
        {
            get { return m_Height; }
            set { m_Height = value; }
        }

        public FilterMode filterMode { get; set; }

        public TextureWrapMode wrapMode { get; set; }

        // The colour of a pixel, whatever the texture keeps.
        internal virtual Color PixelInternal(int index)
        {
            return m_Pixels[index];
        }
    }

    public sealed class Texture2D : Texture
    {
        readonly TextureFormat m_Format;
        // Alpha8 textures keep one byte per pixel here instead of colours.
        internal readonly byte[] m_Alpha;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.ARGB32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
            : base(width, height)
        {
            m_Format = textureFormat;
            if (textureFormat == TextureFormat.Alpha8)
            {
                m_Alpha = new byte[width * height];
            }
        }

        internal bool IsAlpha8
        {
            get { return m_Format == TextureFormat.Alpha8; }
        }

        // Alpha8 reads back as white with the byte as alpha.
        internal override Color PixelInternal(int index)
        {
            if (m_Alpha != null)
            {
                return new Color(1f, 1f, 1f, m_Alpha[index] / 255f);
            }
            return m_Pixels[index];
        }

        void SetPixelInternal(int index, Color color)
        {
            if (m_Alpha != null)
            {
                m_Alpha[index] = ImageConversion.ToByte(color.a);
            }
            else
            {
                m_Pixels[index] = color;
            }
        }

        // Nothing is uploaded anywhere: the pixels are already where blits read them.
        public void Apply()
        {
        }

        public Color[] GetPixels()
        {
            Color[] result = new Color[width * height];
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = PixelInternal(i);
            }
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            SetPixels(0, 0, width, height, colors);
        }

        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int row = 0; row < blockHeight; row++)
            {
                for (int column = 0; column < blockWidth; column++)
                {
                    SetPixelInternal((y + row) * width + x + column, colors[row * blockWidth + column]);
                }
            }
        }

        // Alpha8: one byte per pixel. ARGB32: four bytes per pixel, A R G B.
        public void LoadRawTextureData(byte[] data)
        {
            // src loads only Alpha8 textures this way.
            Array.Copy(data, m_Alpha, m_Alpha.Length);
        }

        // Copies the rectangle of RenderTexture.active to (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            if (from == null)
            {
                return;
            }
            int sx = (int)source.x;
            int sy = (int)source.y;
            int w = (int)source.width;
            int h = (int)source.height;
            for (int row = 0; row < h; row++)
            {
                for (int column = 0; column < w; column++)
                {
                    int fx = sx + column;
                    int fy = sy + row;
                    int tx = destX + column;
                    int ty = destY + row;
                    if (fx < 0 || fy < 0 || fx >= from.width || fy >= from.height || tx < 0 || ty < 0 || tx >= width || ty >= height)
                    {
                        continue;
                    }
                    SetPixelInternal(ty * width + tx, from.m_Pixels[fy * from.width + fx]);
                }
            }
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : base(width, height)
        {
        }

        public static RenderTexture active { get; set; }
    }

    public class Sprite : Object
    {
        internal Sprite()
        {
        }

        public Texture2D texture { get; internal set; }

        // Only the texture is kept; rect and pivot are not used here.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture };
        }
    }

    public static class ImageConversion
    {
        // PNG bytes of the texture; the PNG's first row is the texture's top row.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            PngBuilder builder = PngBuilder.Create(tex.width, tex.height, true);
            for (int y = 0; y < tex.height; y++)
            {
                for (int x = 0; x < tex.width; x++)
                {
                    Color c = tex.PixelInternal(y * tex.width + x);
                    builder.SetPixel(new Pixel(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a), false), x, tex.height - 1 - y);
                }
            }
            using (MemoryStream stream = new MemoryStream())
            {
                builder.Save(stream);
                return stream.ToArray();
            }
        }

        // As Unity's Color to Color32.
        internal static byte ToByte(float value)
        {
            return (byte)Math.Round(Mathf.Clamp01(value) * 255f);
        }
    }

    public class Material : Object
    {
        readonly System.Collections.Generic.Dictionary<string, Texture> m_Textures = new System.Collections.Generic.Dictionary<string, Texture>();
        readonly System.Collections.Generic.Dictionary<string, Vector4> m_Vectors = new System.Collections.Generic.Dictionary<string, Vector4>();

        /// <summary>
        /// Stand-in addition for the host (Unity makes materials from shaders): an empty material.
        /// </summary>
        public Material()
        {
        }

        public Color color { get; set; }

        public Texture mainTexture { get; set; }

        public void SetTexture(string name, Texture value)
        {
            m_Textures[name] = value;
        }

        public void SetVector(string name, Vector4 value)
        {
            m_Vectors[name] = value;
        }

        internal Texture GetTextureInternal(string name)
        {
            Texture texture;
            m_Textures.TryGetValue(name, out texture);
            return texture;
        }
    }

    public class Renderer : Component
    {
        Material m_Material;

        // As Unity, a renderer without a material gets one when it is first asked for.
        public Material material
        {
            get
            {
                if (m_Material == null)
                {
                    m_Material = new Material();
                }
                return m_Material;
            }
            set { m_Material = value; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Camera : Behaviour
    {
        public Camera()
        {
            if (main == null)
            {
                main = this;
            }
        }

        /// <summary>
        /// The first Camera created. The setter is a stand-in addition for the host.
        /// </summary>
        public static Camera main { get; set; }

        public float orthographicSize { get; set; }

        // Orthographic projection, rotation ignored: the camera's position is the screen centre
        // and orthographicSize is half the screen height in world units.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 cameraPosition = transform != null ? transform.position : Vector3.zero;
            float aspect = (float)Screen.width / Screen.height;
            Vector3 d = position - cameraPosition;
            float x = (d.x / (orthographicSize * aspect) * 0.5f + 0.5f) * Screen.width;
            float y = (d.y / orthographicSize * 0.5f + 0.5f) * Screen.height;
            return new Vector3(x, y, d.z);
        }
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
    }

    public class Graphics
    {
        /// <summary>
        /// Fills dest from source, scaled by nearest pixel. An Alpha8 source whose material has a
        /// "_LookupTex" texture is mapped through it: the byte is the index into the lookup's row 0.
        /// Anything else is copied as it is, but a render texture is laid over the target by its alpha.
        /// A null dest (the screen) is left alone.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            if (source == null || dest == null)
            {
                return;
            }
            Texture2D source2D = source as Texture2D;
            Texture lookup = mat != null ? mat.GetTextureInternal("_LookupTex") : null;
            bool mapped = source2D != null && source2D.IsAlpha8 && lookup != null && lookup.width > 0;
            for (int y = 0; y < dest.height; y++)
            {
                int sy = y * source.height / dest.height;
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width;
                    int index = sy * source.width + sx;
                    Color color;
                    if (mapped)
                    {
                        int entry = Math.Min(source2D.m_Alpha[index], lookup.width - 1);
                        color = lookup.PixelInternal(entry);
                    }
                    else
                    {
                        color = source.PixelInternal(index);
                        if (source2D == null)
                        {
                            // A render texture (the 3D layer) composites over the target by its alpha.
                            color = Color.Lerp(dest.m_Pixels[y * dest.width + x], color, color.a);
                        }
                    }
                    dest.m_Pixels[y * dest.width + x] = color;
                }
            }
        }
    }

    public class Screen
    {
        /// <summary>
        /// The window size in pixels. The setters are stand-in additions for the host.
        /// </summary>
        public static int width { get; set; } = 640;

        public static int height { get; set; } = 480;
    }

    public class Cursor
    {
        public static bool visible { get; set; } = true;

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            CurrentTexture = texture;
            CurrentHotspot = hotspot;
        }

        /// <summary>
        /// Stand-in addition for the host: the texture last given to SetCursor (null: the system
        /// cursor).
        /// </summary>
        public static Texture2D CurrentTexture { get; private set; }

        /// <summary>
        /// Stand-in addition for the host: the hotspot last given to SetCursor.
        /// </summary>
        public static Vector2 CurrentHotspot { get; private set; }
    }
}
