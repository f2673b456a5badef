// Stand-in for Unity's textures (no Unity here), written from the game's calls: a Texture2D keeps its pixels, 8 bits a channel.
namespace UnityEngine.Experimental.Rendering
{
    /// <summary>How a texture's pixels are stored.</summary>
    public enum GraphicsFormat
    {
        R8G8B8A8_SRGB = 4
    }

    /// <summary>Options for making a texture.</summary>
    [System.Flags]
    public enum TextureCreationFlags
    {
        None = 0
    }
}

namespace UnityEngine
{
    using UnityEngine.Experimental.Rendering;

    /// <summary>How a texture's pixels are stored.</summary>
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    /// <summary>What lies past a texture's edge.</summary>
    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    /// <summary>How a texture is sampled between pixels.</summary>
    public enum FilterMode
    {
        Bilinear = 1
    }

    /// <summary>An image with a size and sampling settings.</summary>
    public class Texture : Object
    {
        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }

        public int height { get; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>A picture the game paints pixel by pixel; it keeps them, Apply has nothing to upload.</summary>
    public class Texture2D : Texture
    {
        private static Texture2D _white;
        private readonly byte[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : base(width, height)
        {
            _pixels = new byte[width * height * 4];
        }

        public Texture2D(int width, int height, GraphicsFormat format, TextureCreationFlags flags)
            : base(width, height)
        {
            _pixels = new byte[width * height * 4];
        }

        /// <summary>A 4 x 4 white texture.</summary>
        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                System.Array.Fill(_white._pixels, (byte)255);
                return _white;
            }
        }

        /// <summary>Sets one pixel (x from the left, y from the bottom); coordinates past the edge
        /// wrap or clamp as wrapMode says.</summary>
        public void SetPixel(int x, int y, Color color)
        {
            x = Edge(x, width);
            y = Edge(y, height);
            Store(y * width + x, color);
        }

        /// <summary>Sets every pixel, row by row from the bottom.</summary>
        public void SetPixels(Color[] colors)
        {
            if (colors.Length != width * height)
                throw new System.ArgumentException("SetPixels needs one colour for each pixel of the texture.");
            for (int i = 0; i < colors.Length; i++) Store(i, colors[i]);
        }

        public void Apply()
        {
        }

        /// <summary>A pixel as stored (x from the left, y from the bottom).</summary>
        internal Color GetPixel(int x, int y)
        {
            int i = (Edge(y, height) * width + Edge(x, width)) * 4;
            return new Color(_pixels[i] / 255f, _pixels[i + 1] / 255f, _pixels[i + 2] / 255f, _pixels[i + 3] / 255f);
        }

        private int Edge(int value, int size)
        {
            if (wrapMode == TextureWrapMode.Clamp) return Mathf.Clamp(value, 0, size - 1);
            int wrapped = value % size;
            return wrapped < 0 ? wrapped + size : wrapped;
        }

        private void Store(int index, Color c)
        {
            int i = index * 4;
            _pixels[i] = ToByte(c.r);
            _pixels[i + 1] = ToByte(c.g);
            _pixels[i + 2] = ToByte(c.b);
            _pixels[i + 3] = ToByte(c.a);
        }

        private static byte ToByte(float channel) => (byte)Mathf.RoundToInt(Mathf.Clamp01(channel) * 255f);
    }
}
