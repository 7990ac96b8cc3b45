// Stand-in for Unity's lights, particles, materials, textures, sprites and UI images: not Unity's
// code. Nothing is drawn; each holds the colours and sizes that are set on it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        public Color color = Color.white;
    }

    public static class Shader
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            int id;
            if (!Ids.TryGetValue(name, out id))
            {
                id = Ids.Count + 1;
                Ids[name] = id;
            }

            return id;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public Material(string name)
        {
            this.name = name;
        }

        public Material(Material source)
        {
            name = source.name + " (Instance)";
            _colors = new Dictionary<int, Color>(source._colors);
        }

        /// <summary>
        /// True only for colours set here or copied from another material; Unity answers from the
        /// properties of the material's shader.
        /// </summary>
        public bool HasProperty(int nameID)
        {
            return _colors.ContainsKey(nameID);
        }

        public Color GetColor(int nameID)
        {
            Color color;
            return _colors.TryGetValue(nameID, out color) ? color : new Color(0f, 0f, 0f, 0f);
        }

        public void SetColor(int nameID, Color value)
        {
            _colors[nameID] = value;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        private Material _sharedMaterial;
        private bool _instanced;

        public Material sharedMaterial
        {
            get { return _sharedMaterial; }
            set { _sharedMaterial = value; }
        }

        /// <summary>
        /// As in Unity, the first read makes a copy for this renderer alone, which becomes its
        /// shared material from then on.
        /// </summary>
        public Material material
        {
            get
            {
                if (!_instanced && _sharedMaterial != null)
                {
                    _sharedMaterial = new Material(_sharedMaterial);
                    _instanced = true;
                }

                return _sharedMaterial;
            }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class ParticleSystem : Component
    {
        private MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        private bool _colorOverLifetimeEnabled;
        private MinMaxGradient _colorOverLifetime = new MinMaxGradient(Color.white);
        private bool _emissionEnabled = true;

        /// <summary>
        /// Follows whether the object is active in the hierarchy, whereas Unity reports whether the
        /// system itself is playing, which Play, Stop and Pause change.
        /// </summary>
        public bool isPlaying
        {
            get { return gameObject.activeInHierarchy; }
        }

        public MainModule main
        {
            get { return new MainModule(this); }
        }

        public ColorOverLifetimeModule colorOverLifetime
        {
            get { return new ColorOverLifetimeModule(this); }
        }

        public EmissionModule emission
        {
            get { return new EmissionModule(this); }
        }

        // As in Unity, the modules are handles that write through to their particle system.
        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system)
            {
                _system = system;
            }

            public MinMaxGradient startColor
            {
                get { return _system._startColor; }
                set { _system._startColor = value; }
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _system;

            internal ColorOverLifetimeModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get { return _system._colorOverLifetimeEnabled; }
                set { _system._colorOverLifetimeEnabled = value; }
            }

            public MinMaxGradient color
            {
                get { return _system._colorOverLifetime; }
                set { _system._colorOverLifetime = value; }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _system;

            internal EmissionModule(ParticleSystem system)
            {
                _system = system;
            }

            public bool enabled
            {
                get { return _system._emissionEnabled; }
                set { _system._emissionEnabled = value; }
            }
        }

        public struct MinMaxGradient
        {
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color color) : this(color, color)
            {
            }

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                colorMin = Color.white;
                colorMax = Color.white;
                this.gradient = gradient;
            }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }

            public override string ToString()
            {
                return gradient != null ? "gradient " + gradient : colorMin + " .. " + colorMax;
            }
        }
    }

    public enum TextureFormat
    {
        ARGB32 = 5,
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp
    }

    public sealed class Texture2D : Object
    {
        private Color[] _pixels;

        /// <summary>
        /// The format and mip chain arguments are ignored here, unlike Unity, which builds the
        /// texture with them.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>
        /// Coordinates go straight into the array, without the wrap mode that Unity applies to
        /// coordinates outside the texture.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
            _pixels[y * width + x] = color;
        }

        /// <summary>
        /// Empty in this stub: nothing is uploaded, whereas Unity's Apply sends the pixel changes
        /// to the graphics card.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        /// <summary>
        /// Takes the size from a PNG's header; pixels are not decoded. Data that isn't a PNG is
        /// refused and leaves the texture as it was.
        /// </summary>
        public bool LoadImage(byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            if (data == null || data.Length < 24)
            {
                return false;
            }

            for (int i = 0; i < signature.Length; i++)
            {
                if (data[i] != signature[i])
                {
                    return false;
                }
            }

            Resize(ReadBigEndian(data, 16), ReadBigEndian(data, 20));
            return true;
        }

        private static int ReadBigEndian(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }

        private void Resize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            _pixels = new Color[Math.Max(0, newWidth * newHeight)];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot are dropped here; a Unity sprite keeps them.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture };
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Sprite sprite;

        public RectTransform rectTransform
        {
            get { return transform as RectTransform; }
        }
    }
}
