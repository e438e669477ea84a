// Stand-in for the engine's renderers (UnityEngine): Renderer, MeshRenderer, SkinnedMeshRenderer, LineRenderer,
// SpriteRenderer, MeshFilter, LOD, LODGroup. They hold their data (nothing is drawn); bounds and baked meshes are computed.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = new Material[0];
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] private bool m_ReceiveShadows = true;
        private readonly HashSet<Material> _instances = new HashSet<Material>();   // materials this renderer owns
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get => m_CastShadows; set => m_CastShadows = value; }
        public bool receiveShadows { get => m_ReceiveShadows; set => m_ReceiveShadows = value; }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        // Reading gives this renderer its own copy of a shared material, as the engine does.
        public Material material
        {
            get => m_Materials.Length > 0 ? Own(0) : null;
            set { sharedMaterial = value; if (value != null) _instances.Add(value); }
        }

        public Material[] materials
        {
            get { for (int i = 0; i < m_Materials.Length; i++) Own(i); return (Material[])m_Materials.Clone(); }
            set { sharedMaterials = value; foreach (Material m in m_Materials) if (m != null) _instances.Add(m); }
        }

        private Material Own(int i)
        {
            Material m = m_Materials[i];
            if (m == null || _instances.Contains(m)) return m;
            m = new Material(m) { name = m.name + " (Instance)" };
            _instances.Add(m);
            m_Materials[i] = m;
            return m;
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            _block.Clear();
            if (properties != null) properties.CopyTo(_block);
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            _block.CopyTo(dest);
        }

        // World-space box; a renderer without geometry is a point at its position.
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        internal static Bounds ToWorld(Bounds local, Matrix4x4 m)
        {
            Vector3 a = local.min, b = local.max;
            var r = new Bounds(m.MultiplyPoint3x4(a), Vector3.zero);
            for (int i = 1; i < 8; i++)
                r.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) != 0 ? b.x : a.x, (i & 2) != 0 ? b.y : a.y, (i & 4) != 0 ? b.z : a.z)));
            return r;
        }
    }

    public class MeshFilter : Component
    {
        [SerializeField] private Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) return base.bounds;
                return ToWorld(f.sharedMesh.bounds, transform.localToWorldMatrix);
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        [SerializeField] private Mesh m_Mesh;
        [SerializeField] private Transform[] m_Bones = new Transform[0];
        [SerializeField] private Transform m_RootBone;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        public Transform[] bones { get => (Transform[])m_Bones.Clone(); set => m_Bones = value != null ? (Transform[])value.Clone() : new Transform[0]; }
        public Transform rootBone { get => m_RootBone; set => m_RootBone = value; }

        // The current pose in the renderer's space (with or without its scale), by linear blend skinning
        // of sharedMesh's boneWeights and bindposes over the bones' current transforms.
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);

        /// <summary>
        /// Only positions, normals, the first UV set and the submesh triangles reach the baked mesh
        /// here. Unity's bake also applies blend shape weights and carries the other vertex data,
        /// such as tangents, colors and further UV sets.
        /// </summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            mesh.Clear();
            if (m_Mesh == null) return;
            Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix
                : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            Skin(toLocal, out Vector3[] v, out Vector3[] n);
            mesh.vertices = v;
            if (n.Length == v.Length) mesh.normals = n;
            mesh.uv = m_Mesh.uv;
            mesh.subMeshCount = m_Mesh.subMeshCount;
            for (int s = 0; s < m_Mesh.subMeshCount; s++) mesh.SetTriangles(m_Mesh.GetTriangles(s), s);
        }

        /// <summary>
        /// Every read skins all vertices to fit a box around the current pose. Unity instead places
        /// its stored local bounds by the root bone unless it is set to update while off screen, so
        /// the two boxes can differ.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                if (m_Mesh == null) return base.bounds;
                Skin(Matrix4x4.identity, out Vector3[] v, out _);
                if (v.Length == 0) return base.bounds;
                var b = new Bounds(v[0], Vector3.zero);
                foreach (Vector3 p in v) b.Encapsulate(p);
                return b;
            }
        }

        private void Skin(Matrix4x4 toSpace, out Vector3[] verts, out Vector3[] norms)
        {
            verts = m_Mesh.vertices;
            norms = m_Mesh.normals;
            BoneWeight[] w = m_Mesh.boneWeights;
            Matrix4x4[] bind = m_Mesh.bindposes;
            bool skinned = w.Length == verts.Length && verts.Length > 0 && m_Bones.Length > 0 && bind.Length >= m_Bones.Length;
            if (!skinned)
            {
                Matrix4x4 m = toSpace * transform.localToWorldMatrix;
                for (int i = 0; i < verts.Length; i++) verts[i] = m.MultiplyPoint3x4(verts[i]);
                for (int i = 0; i < norms.Length; i++) norms[i] = m.MultiplyVector(norms[i]).normalized;
                return;
            }
            var skin = new Matrix4x4[m_Bones.Length];
            for (int b = 0; b < skin.Length; b++)
                skin[b] = m_Bones[b] != null ? toSpace * m_Bones[b].localToWorldMatrix * bind[b] : toSpace * transform.localToWorldMatrix;
            for (int i = 0; i < verts.Length; i++)
            {
                BoneWeight bw = w[i];
                Vector3 p = verts[i];
                verts[i] = skin[bw.boneIndex0].MultiplyPoint3x4(p) * bw.weight0 + skin[bw.boneIndex1].MultiplyPoint3x4(p) * bw.weight1
                    + skin[bw.boneIndex2].MultiplyPoint3x4(p) * bw.weight2 + skin[bw.boneIndex3].MultiplyPoint3x4(p) * bw.weight3;
                if (i < norms.Length)
                {
                    Vector3 q = norms[i];
                    norms[i] = (skin[bw.boneIndex0].MultiplyVector(q) * bw.weight0 + skin[bw.boneIndex1].MultiplyVector(q) * bw.weight1
                        + skin[bw.boneIndex2].MultiplyVector(q) * bw.weight2 + skin[bw.boneIndex3].MultiplyVector(q) * bw.weight3).normalized;
                }
            }
        }
    }

    public enum LineAlignment { View = 0, TransformZ = 1 }

    public enum LineTextureMode { Stretch = 0, Tile = 1 }

    public class LineRenderer : Renderer
    {
        // A freshly added line has two points, (0,0,0) and (0,0,1), as in the engine.
        [SerializeField] private Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };
        [SerializeField] private bool m_UseWorldSpace = true;
        [SerializeField] private bool m_Loop;
        [SerializeField] private float m_StartWidth = 1f, m_EndWidth = 1f;
        [SerializeField] private Color m_StartColor = Color.white, m_EndColor = Color.white;
        [SerializeField] private int m_NumCapVertices, m_NumCornerVertices;
        [SerializeField] private LineAlignment m_Alignment = LineAlignment.View;
        [SerializeField] private LineTextureMode m_TextureMode = LineTextureMode.Stretch;
        [SerializeField] private Vector2 m_TextureScale = new Vector2(1f, 1f);

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
        public Vector3 GetPosition(int index) => m_Positions[index];

        public bool useWorldSpace { get => m_UseWorldSpace; set => m_UseWorldSpace = value; }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public float startWidth { get => m_StartWidth; set => m_StartWidth = value; }
        public float endWidth { get => m_EndWidth; set => m_EndWidth = value; }
        public Color startColor { get => m_StartColor; set => m_StartColor = value; }
        public Color endColor { get => m_EndColor; set => m_EndColor = value; }
        public int numCapVertices { get => m_NumCapVertices; set => m_NumCapVertices = Math.Max(0, value); }
        public int numCornerVertices { get => m_NumCornerVertices; set => m_NumCornerVertices = Math.Max(0, value); }
        public LineAlignment alignment { get => m_Alignment; set => m_Alignment = value; }
        public LineTextureMode textureMode { get => m_TextureMode; set => m_TextureMode = value; }
        public Vector2 textureScale { get => m_TextureScale; set => m_TextureScale = value; }

        /// <summary>
        /// Only the points are boxed; width, caps and corners add nothing. Unity's bounds cover the
        /// drawn line, width included. For example, a width-1 line from (0,0,0) to (0,0,1) gives a
        /// box of zero width here.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                if (m_Positions.Length == 0) return base.bounds;
                Matrix4x4 m = m_UseWorldSpace ? Matrix4x4.identity : transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(m_Positions[0]), Vector3.zero);
                foreach (Vector3 p in m_Positions) b.Encapsulate(m.MultiplyPoint3x4(p));
                return b;
            }
        }
    }

    public class SpriteRenderer : Renderer
    {
        [SerializeField] private Sprite m_Sprite;
        [SerializeField] private Color m_Color = Color.white;

        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public Color color { get => m_Color; set => m_Color = value; }

        public override Bounds bounds => m_Sprite == null ? base.bounds : ToWorld(m_Sprite.bounds, transform.localToWorldMatrix);
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public class LODGroup : Component
    {
        [SerializeField] private LOD[] m_LODs = new LOD[0];
        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();
        public void SetLODs(LOD[] lods) => m_LODs = lods != null ? (LOD[])lods.Clone() : new LOD[0];
    }
}
