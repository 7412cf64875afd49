// Stand-in for the game engine (UnityEngine): MeshFilter, Renderer, MeshRenderer and the colliders, written from how src/ and the other stand-ins call them.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        private Material[] mats = new Material[0];

        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = value == null ? new Material[0] : new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }

        /// <summary>
        /// Here visible only means enabled on an active object; Unity's isVisible is true only
        /// while some camera renders it.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }

    public sealed class MeshRenderer : Renderer { }

    public class Collider : Component
    {
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;
    }

    public sealed class SphereCollider : Collider
    {
    }

    public sealed class CapsuleCollider : Collider
    {
    }
}
