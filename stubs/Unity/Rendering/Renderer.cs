// Stand-in for Unity's rendering (no Unity here), written from the game's calls: renderers and materials keep values, draw nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A shader, known by name; it also numbers shader property names.</summary>
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        private Shader()
        {
        }

        /// <summary>There are no shader files here, so every name is found.</summary>
        public static Shader Find(string name) => new Shader { name = name };

        /// <summary>The same number every time for the same name.</summary>
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
                return id;
            }
        }
    }

    /// <summary>A surface's colours, keyed by shader property. Whatever its shader, a material has
    /// the lit shader's _BaseColor (white, which color reads and writes) and _EmissionColor (black).</summary>
    public class Material : Object
    {
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        private static Material _default;
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();

        public Material(Shader shader)
        {
            _colors[BaseColorId] = Color.white;
            _colors[EmissionColorId] = Color.black;
        }

        /// <summary>A copy of another material.</summary>
        public Material(Material source)
        {
            name = source.name;
            _colors = new Dictionary<int, Color>(source._colors);
        }

        /// <summary>The material every new renderer starts with, as primitives have.</summary>
        internal static Material Default => _default ??= new Material(Shader.Find("Standard")) { name = "Default-Material" };

        public Color color
        {
            get => GetColor(BaseColorId);
            set => SetColor(BaseColorId, value);
        }

        public bool HasProperty(int nameID) => _colors.ContainsKey(nameID);

        public Color GetColor(int nameID) => _colors.TryGetValue(nameID, out Color c) ? c : Color.clear;

        internal void SetColor(int nameID, Color value) => _colors[nameID] = value;
    }

    /// <summary>Per-renderer values laid over its material.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();

        public MaterialPropertyBlock()
        {
        }

        public void SetColor(int nameID, Color value) => Colors[nameID] = value;
    }

    /// <summary>Shows an object with a material; here it only keeps its settings.</summary>
    public class Renderer : Component
    {
        private Material _material = Material.Default;
        private bool _ownMaterial;
        private Dictionary<int, Color> _block = new Dictionary<int, Color>();

        public bool enabled { get; set; } = true;

        public Material sharedMaterial
        {
            get => _material;
            set
            {
                _material = value;
                _ownMaterial = false;
            }
        }

        /// <summary>This renderer's own copy of its material, made on first read (it then becomes
        /// the shared one too), so changing it changes no other renderer.</summary>
        public Material material
        {
            get
            {
                if (!_ownMaterial)
                {
                    _material = _material != null ? new Material(_material) { name = _material.name + " (Instance)" } : new Material(Material.Default);
                    _ownMaterial = true;
                }
                return _material;
            }
        }

        /// <summary>Fills block with this renderer's values (clearing what it held).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            properties.Colors.Clear();
            foreach (var pair in _block) properties.Colors[pair.Key] = pair.Value;
        }

        /// <summary>Takes a copy of the block's values; null clears them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block = properties != null ? new Dictionary<int, Color>(properties.Colors) : new Dictionary<int, Color>();
        }

        internal override void ResetForCopy(GameObject owner)
        {
            base.ResetForCopy(owner);
            _ownMaterial = false;
            _block = new Dictionary<int, Color>(_block);
        }
    }

    /// <summary>A line through positions; keeps them and draws nothing.</summary>
    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = { Vector3.zero, Vector3.forward };

        public float widthMultiplier { get; set; } = 1f;

        /// <summary>How many positions the line has; growing it adds points at the origin.</summary>
        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, System.Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => _positions[index] = position;

        internal override void ResetForCopy(GameObject owner)
        {
            base.ResetForCopy(owner);
            _positions = (Vector3[])_positions.Clone();
        }
    }
}
