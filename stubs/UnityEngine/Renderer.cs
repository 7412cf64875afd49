// Stand-in for the game engine (UnityEngine): MeshFilter, Renderer, MeshRenderer and the colliders, written from how src/ and the other stand-ins call them.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
        // The first read gives this filter a mesh of its own, as the engine does.
        private bool ownsMesh;
        public Mesh mesh
        {
            get { if (!ownsMesh && sharedMesh != null) { sharedMesh = Object.Instantiate(sharedMesh); ownsMesh = true; } else if (sharedMesh == null) { sharedMesh = new Mesh(); ownsMesh = true; } return sharedMesh; }
            set { sharedMesh = value; ownsMesh = true; }
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        private Material[] mats = new Material[0];

        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = value == null ? new Material[0] : new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }

        // Reading material(s) gives this renderer copies of its own, as the engine does.
        private bool ownsMaterials;
        public Material material { get => materials.Length > 0 ? mats[0] : null; set => sharedMaterial = value; }
        public Material[] materials
        {
            get
            {
                if (!ownsMaterials) { for (int i = 0; i < mats.Length; i++) if (mats[i] != null) mats[i] = new Material(mats[i]); ownsMaterials = true; }
                return (Material[])mats.Clone();
            }
            set { sharedMaterials = value; ownsMaterials = true; }
        }

        public bool isVisible => enabled && gameObject.activeInHierarchy;

        // World-space box around the mesh of this object's MeshFilter.
        public Bounds bounds
        {
            get
            {
                Mesh m = GetComponent<MeshFilter>()?.sharedMesh;
                if (m == null) return new Bounds(transform.position, Vector3.zero);
                Bounds lb = m.bounds, wb = new Bounds(transform.TransformPoint(lb.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    wb.Encapsulate(transform.TransformPoint(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
                return wb;
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
    }

    public sealed class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
    }

    public sealed class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
    }
}
