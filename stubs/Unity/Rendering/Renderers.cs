// Stand-in for Unity: renderers, meshes and their enums (they keep what is set; nothing is drawn).
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineAlignment
    {
        View = 0,
        TransformZ = 1
    }

    public enum LineTextureMode
    {
        Stretch = 0,
        Tile = 1,
        DistributePerSegment = 2,
        RepeatPerSegment = 3
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];

        internal override void OnCloned()
        {
            base.OnCloned();
            m_materials = (Material[])m_materials.Clone();
            m_propertyBlock = m_propertyBlock?.Copy();
        }

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        public bool forceRenderingOff { get; set; }

        public bool allowOcclusionWhenDynamic { get; set; } = true;

        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;

        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public int sortingLayerID { get; set; }

        public int sortingOrder { get; set; }

        /// <summary>A unit box at the Transform, scaled by it.</summary>
        public Bounds bounds
        {
            get
            {
                Transform t = transform;
                return t == null ? new Bounds(Vector3.zero, Vector3.zero) : new Bounds(t.position, Collider.Abs(t.lossyScale));
            }
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set
            {
                if (m_materials.Length == 0)
                {
                    m_materials = new Material[1];
                }
                m_materials[0] = value;
            }
        }

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new Il2CppReferenceArray<Material>(m_materials);
            set => m_materials = value == null ? new Material[0] : (Material[])value;
        }

        /// <summary>Like Unity, the first read gives this renderer its own copy of the shared material.</summary>
        public Material material
        {
            get
            {
                MakeMaterialsOwn();
                return sharedMaterial;
            }
            set
            {
                sharedMaterial = value;
                m_ownMaterials = true;
            }
        }

        public Il2CppReferenceArray<Material> materials
        {
            get
            {
                MakeMaterialsOwn();
                return sharedMaterials;
            }
        }

        private bool m_ownMaterials;

        private void MakeMaterialsOwn()
        {
            if (m_ownMaterials)
            {
                return;
            }
            m_ownMaterials = true;
            for (int i = 0; i < m_materials.Length; i++)
            {
                Material shared = m_materials[i];
                if (shared != null)
                {
                    Material own = new Material(shared);
                    own.name = shared.name + " (Instance)";
                    m_materials[i] = own;
                }
            }
        }

        private PropertyStore m_propertyBlock;

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            m_propertyBlock = properties?.Properties.Copy();
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            if (dest == null)
            {
                throw new ArgumentNullException(nameof(dest));
            }
            dest.Properties = m_propertyBlock != null ? m_propertyBlock.Copy() : new PropertyStore();
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public class SpriteRenderer : Renderer
    {
        public Color color { get; set; } = Color.white;

        public Vector2 size { get; set; } = Vector2.one;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];

        internal override void OnCloned()
        {
            base.OnCloned();
            m_positions = (Vector3[])m_positions.Clone();
        }

        public int positionCount
        {
            get => m_positions.Length;
            set
            {
                int n = Math.Max(0, value);
                Vector3[] resized = new Vector3[n];
                Array.Copy(m_positions, resized, Math.Min(n, m_positions.Length));
                m_positions = resized;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_positions.Length)
            {
                throw new IndexOutOfRangeException("LineRenderer.SetPosition index out of bounds");
            }
            m_positions[index] = position;
        }

        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; } = LineAlignment.View;
        public LineTextureMode textureMode { get; set; } = LineTextureMode.Stretch;
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public float widthMultiplier { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;

        /// <summary>The stand-in's trail has no points to drop.</summary>
        public void Clear()
        {
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>Like Unity, the first read gives this filter its own copy of the shared mesh.</summary>
        public Mesh mesh
        {
            get
            {
                if (!m_ownMesh && sharedMesh != null)
                {
                    sharedMesh = Object.Instantiate(sharedMesh);
                }
                m_ownMesh = true;
                if (sharedMesh == null)
                {
                    sharedMesh = new Mesh();
                }
                return sharedMesh;
            }
        }

        private bool m_ownMesh;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private int[] m_triangles = new int[0];
        private Vector2[] m_uv = new Vector2[0];
        private Color[] m_colors = new Color[0];
        private Vector3[] m_normals = new Vector3[0];

        internal override void OnCloned()
        {
            base.OnCloned();
            m_vertices = (Vector3[])m_vertices.Clone();
            m_triangles = (int[])m_triangles.Clone();
            m_uv = (Vector2[])m_uv.Clone();
            m_colors = (Color[])m_colors.Clone();
            m_normals = (Vector3[])m_normals.Clone();
        }

        public Il2CppStructArray<Vector3> vertices
        {
            get => new Il2CppStructArray<Vector3>(m_vertices);
            set => m_vertices = value == null ? new Vector3[0] : (Vector3[])value;
        }

        public Il2CppStructArray<int> triangles
        {
            get => new Il2CppStructArray<int>(m_triangles);
            // The array is stored as given. Unity checks each index against the vertex count and
            // rejects the array when one is out of range, so here RecalculateNormals has to skip
            // such triangles.
            set => m_triangles = value == null ? new int[0] : (int[])value;
        }

        public Il2CppStructArray<Vector2> uv
        {
            get => new Il2CppStructArray<Vector2>(m_uv);
            set => m_uv = value == null ? new Vector2[0] : (Vector2[])value;
        }

        public Il2CppStructArray<Color> colors
        {
            get => new Il2CppStructArray<Color>(m_colors);
            set => m_colors = value == null ? new Color[0] : (Color[])value;
        }

        public int vertexCount => m_vertices.Length;

        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            Bounds b = new Bounds(m_vertices[0], Vector3.zero);
            foreach (Vector3 v in m_vertices)
            {
                b.Encapsulate(v);
            }
            bounds = b;
        }

        /// <summary>Flat per-vertex normals averaged from the triangles.</summary>
        public void RecalculateNormals()
        {
            Vector3[] normals = new Vector3[m_vertices.Length];
            for (int i = 0; i + 2 < m_triangles.Length; i += 3)
            {
                int a = m_triangles[i], b = m_triangles[i + 1], c = m_triangles[i + 2];
                if (a >= normals.Length || b >= normals.Length || c >= normals.Length)
                {
                    continue;
                }
                Vector3 n = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                normals[a] += n;
                normals[b] += n;
                normals[c] += n;
            }
            for (int i = 0; i < normals.Length; i++)
            {
                normals[i] = normals[i].normalized;
            }
            m_normals = normals;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        TwoSided = 2,
        ShadowsOnly = 3
    }

    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    public enum BlendMode
    {
        Zero = 0,
        One = 1,
        DstColor = 2,
        SrcColor = 3,
        OneMinusDstColor = 4,
        SrcAlpha = 5,
        OneMinusSrcColor = 6,
        DstAlpha = 7,
        OneMinusDstAlpha = 8,
        SrcAlphaSaturate = 9,
        OneMinusSrcAlpha = 10
    }

    public enum CullMode
    {
        Off = 0,
        Front = 1,
        Back = 2
    }
}
