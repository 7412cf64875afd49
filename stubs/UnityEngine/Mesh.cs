// Stand-in for the game engine (UnityEngine): Mesh, its computed normals and bounds, and the primitive shapes, written from how src/ and the other stand-ins call them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0];
        private int[][] submeshes = { new int[0] };

        public Mesh() { name = ""; }

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        /// <summary>
        /// Unity copies the normals array on each set and get, while this stub stores and hands
        /// back the caller's own array.
        /// </summary>
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Bounds bounds { get; set; }

        public int subMeshCount
        {
            get => submeshes.Length;
            set { var s = new int[Math.Max(1, value)][]; for (int i = 0; i < s.Length; i++) s[i] = i < submeshes.Length ? submeshes[i] : new int[0]; submeshes = s; }
        }
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (int[] s in submeshes) all.AddRange(s); return all.ToArray(); }
            // Unity recalculates the bounds when triangles are assigned, while this setter leaves
            // bounds as they were.
            set { submeshes = new[] { (int[])value.Clone() }; }
        }
        public void SetTriangles(int[] tris, int submesh)
        {
            foreach (int i in tris) if (i < 0 || i >= verts.Length) throw new ArgumentException("Mesh.SetTriangles: index " + i + " out of range of " + verts.Length + " vertices");
            submeshes[submesh] = (int[])tris.Clone();
        }

        // Smooth normals: each vertex takes the area-weighted face normals around it.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 face = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                n[t[i]] += face; n[t[i + 1]] += face; n[t[i + 2]] += face;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (Vector3 v in verts) b.Encapsulate(v);
            bounds = b;
        }
    }

    internal static class Primitives
    {
        // Unit shapes centred on the origin: a sphere, or one stretched into capsule and cylinder height.
        internal static Mesh Build(PrimitiveType type)
        {
            var m = new Mesh { name = type.ToString() };
            var v = new List<Vector3>(); var t = new List<int>();
            switch (type)
            {
                default:
                    const int rings = 8, segs = 12;
                    // Every type but Sphere becomes this same sphere stretched to height 2, while
                    // Unity builds each primitive as its own shape.
                    float yScale = type == PrimitiveType.Sphere ? 1f : 2f;
                    for (int r = 0; r <= rings; r++)
                        for (int s = 0; s <= segs; s++)
                        {
                            float th = MathF.PI * r / rings, ph = 2f * MathF.PI * s / segs;
                            v.Add(new Vector3(0.5f * MathF.Sin(th) * MathF.Cos(ph), 0.5f * yScale * MathF.Cos(th), 0.5f * MathF.Sin(th) * MathF.Sin(ph)));
                        }
                    for (int r = 0; r < rings; r++)
                        for (int s = 0; s < segs; s++)
                        {
                            int a = r * (segs + 1) + s, b = a + segs + 1;
                            t.AddRange(new[] { a, a + 1, b, a + 1, b + 1, b });
                        }
                    break;
            }
            m.vertices = v.ToArray();
            m.triangles = t.ToArray();
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }
}
