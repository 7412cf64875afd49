/*
 * Builds a station deck procedurally and returns its root GameObject. The root gets a slab mesh
 * with three materials and a flat collider on its X=0 face. It also gets two children: a green
 * landing pad and a semi-transparent line grid, which starts hidden. Every object goes on layer 9,
 * and the root is left at the world origin with identity rotation and no parent. CreateMaterial
 * picks whichever shader it can find, so the look depends on which shader lookup succeeds.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace PelleRex.Starport.World
{
    // 程序化桁架甲板 mesh。
    // 坐标约定：+X = 甲板法线方向；甲板沿 Y、Z 展开，半宽 half（米）。
    public static class DeckMesh
    {
        /// <summary>
        /// The thickness extends toward -X so that the walkable X=0 face stays at the local origin.
        /// </summary>
        private const float Thickness = 4f;                   // 本地 -X 方向厚度（着地点仍是 X=0）
        /// <summary>
        /// Line spacing for the grid. With half = 50 this gives floor(100 / 1.3333333) + 1 = 76
        /// lines in each direction, running from -50 to about +50.
        /// </summary>
        private const float GridCellM = 1.3333333f;           // 方格边长（米）

        public static GameObject Build(PlanetData planet, float half)
        {
            var go = new GameObject("StarportDeck");
            go.layer = 9;
            // Puts the deck at the scene root, so its world pose is just what is set here until it
            // is moved.
            go.transform.SetParent(null, false);
            go.transform.position = Vector3.zero;
            go.transform.rotation = Quaternion.identity;

            // ---- 主体 mesh：片状甲板（X 厚 4 m，±half×±half）
            var mesh = BuildSlab(half, half, Thickness);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            var matMain = CreateMaterial(new Color(0.55f, 0.62f, 0.72f, 1f), false);
            var matTop = CreateMaterial(new Color(0.78f, 0.78f, 0.8f, 1f), false);
            var matSide = CreateMaterial(new Color(0.32f, 0.34f, 0.38f, 1f), false);
            // The material order matches the submesh indices from BuildSlab: index 0 is the X=0
            // face, 1 is the X=-thickness face and 2 is the four sides.
            mr.sharedMaterials = new Material[] { matMain, matTop, matSide };
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;

            // ---- 碰撞件：X=0 面矩形
            var colliderMesh = BuildFrontQuad(half, half);
            // Only the X=0 face gets a collider; the back face and the sides have none. The
            // collider is a single flat quad, not a closed volume.
            var mc = go.AddComponent<MeshCollider>();
            mc.sharedMesh = colliderMesh;
            mc.convex = false;

            // ---- 着陆点（甲板子对象，沿 +X 微偏 0.02 m）
            var padGo = new GameObject("LandingPad") { layer = 9 };
            padGo.transform.SetParent(go.transform, false);
            // The pad's quad is also built at x = 0.02, so its surface sits at X = 0.04 in deck
            // space, just in front of the slab face.
            padGo.transform.localPosition = new Vector3(0.02f, 0f, 0f);
            // The pad spans 30% of the half width in each direction; with half = 50 it is a 30 m ×
            // 30 m square centred on the deck.
            var padMesh = BuildQuad(half * 0.3f, half * 0.3f, 0.02f);
            padGo.AddComponent<MeshFilter>().sharedMesh = padMesh;
            var padMr = padGo.AddComponent<MeshRenderer>();
            var padMat = CreateMaterial(new Color(0.25f, 0.85f, 0.45f, 1f), false);
            padMr.sharedMaterial = padMat;
            padMr.shadowCastingMode = ShadowCastingMode.Off;
            padMr.receiveShadows = false;

            // ---- 甲板方格（默认隐藏）
            BuildGrid(go, half);

            return go;
        }

        // 方格：+X 面，半透明。
        private static void BuildGrid(GameObject deck, float half)
        {
            var gridGo = new GameObject("StarportDeckGrid");
            gridGo.layer = 9;
            gridGo.transform.SetParent(deck.transform, false);
            gridGo.transform.localPosition = Vector3.zero;
            gridGo.transform.localRotation = Quaternion.identity;

            var mesh = new Mesh();
            mesh.name = "StarportDeckGridMesh";
            // One more line than whole cells, so both edges get a line. For example, half = 50
            // gives 76 lines.
            int cells = Mathf.FloorToInt(half * 2f / GridCellM) + 1;
            // 垂直线 cells 条 + 水平线 cells 条，每条 4 顶点 6 索引
            int lineCount = cells * 2;
            // Each line is a separate quad with 4 vertices and 6 indices, so both arrays are sized
            // exactly and vi/ti fill them completely.
            var verts = new Vector3[lineCount * 4];
            var tris = new int[lineCount * 6];
            float lineHalfWidth = 0.5f * 0.03f;   // 线宽 3cm（半宽 1.5cm）
            float epsilon = 0.04f;                 // 沿 +X 微偏，避免 Z-fighting
            int vi = 0;
            int ti = 0;
            for (int i = 0; i < cells; i++)
            {
                // One line runs along Z at Y=u and the other along Y at Z=u, so one pass draws one
                // line in each direction; both are wound to face +X.
                float u = -half + i * GridCellM;
                verts[vi++] = new Vector3(epsilon, u - lineHalfWidth, -half);
                verts[vi++] = new Vector3(epsilon, u + lineHalfWidth, -half);
                verts[vi++] = new Vector3(epsilon, u + lineHalfWidth, half);
                verts[vi++] = new Vector3(epsilon, u - lineHalfWidth, half);
                tris[ti++] = vi - 4; tris[ti++] = vi - 3; tris[ti++] = vi - 2;
                tris[ti++] = vi - 4; tris[ti++] = vi - 2; tris[ti++] = vi - 1;
                verts[vi++] = new Vector3(epsilon, -half, u - lineHalfWidth);
                verts[vi++] = new Vector3(epsilon, -half, u + lineHalfWidth);
                verts[vi++] = new Vector3(epsilon, half, u + lineHalfWidth);
                verts[vi++] = new Vector3(epsilon, half, u - lineHalfWidth);
                // This quad lists its vertices in the opposite orientation to the first one, so
                // its index order is swapped to keep the same facing.
                tris[ti++] = vi - 4; tris[ti++] = vi - 2; tris[ti++] = vi - 3;
                tris[ti++] = vi - 4; tris[ti++] = vi - 1; tris[ti++] = vi - 2;
            }
            mesh.vertices = verts;
            mesh.triangles = tris;
            // No normals are set on the grid mesh; only the bounds are computed, so culling uses
            // the grid's full extent.
            mesh.RecalculateBounds();
            gridGo.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = gridGo.AddComponent<MeshRenderer>();
            // 浅色半透
            var mat = CreateMaterial(new Color(0.85f, 0.92f, 1f, 0.28f), true);
            mr.sharedMaterial = mat;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // 默认 hidden
            gridGo.SetActive(false);
        }

        // 8 顶点长方体：[0..3] = X=0 面，[4..7] = X=-thickness 面。
        // submesh 0: X=0 面
        // submesh 1: X=-thickness 面
        // submesh 2: 其余 4 个侧面
        private static Mesh BuildSlab(float halfY, float halfZ, float thickness)
        {
            var mesh = new Mesh();
            mesh.name = "StarportDeckSlab";

            // 顶点：法线沿 X，跨 (Y, Z)
            var v = new Vector3[8];
            // X=0
            v[0] = new Vector3(0f, -halfY, -halfZ);
            v[1] = new Vector3(0f, -halfY, halfZ);
            v[2] = new Vector3(0f, halfY, halfZ);
            v[3] = new Vector3(0f, halfY, -halfZ);
            // X=-thickness
            v[4] = new Vector3(-thickness, -halfY, -halfZ);
            v[5] = new Vector3(-thickness, -halfY, halfZ);
            v[6] = new Vector3(-thickness, halfY, halfZ);
            v[7] = new Vector3(-thickness, halfY, -halfZ);

            mesh.vertices = v;
            mesh.subMeshCount = 3;

            // submesh 0: X=0 面
            mesh.SetTriangles(new int[] { 0, 3, 2, 0, 2, 1 }, 0);
            // submesh 1: X=-thickness 面
            mesh.SetTriangles(new int[] { 4, 5, 6, 4, 6, 7 }, 1);
            // submesh 2: 4 个侧面
            var side = new int[] {
                0, 1, 5, 0, 5, 4,   // -Y 侧
                2, 3, 7, 2, 7, 6,   // +Y 侧
                0, 4, 7, 0, 7, 3,   // -Z 侧
                1, 2, 6, 1, 6, 5    // +Z 侧
            };
            mesh.SetTriangles(side, 2);

            // The 8 corners are shared by all faces, so the computed normals are averaged at each
            // corner instead of being flat per face.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // X=0 面矩形（沿 Y、Z，法线 +X）。用作碰撞件（非 convex）。
        private static Mesh BuildFrontQuad(float halfY, float halfZ)
        {
            // Built at x = 0 so the collider lies exactly on the slab's X=0 face.
            return BuildQuad(halfY, halfZ, 0f);
        }

        private static Mesh BuildQuad(float halfY, float halfZ, float x)
        {
            // Used for both the collider and the pad. The x parameter shifts the quad along the
            // deck normal, and the index order 0,3,2 / 0,2,1 makes the face point +X, matching the
            // slab's front face.
            var mesh = new Mesh();
            mesh.name = "StarportDeckQuad";
            mesh.vertices = new Vector3[] {
                new Vector3(x, -halfY, -halfZ),
                new Vector3(x, -halfY,  halfZ),
                new Vector3(x,  halfY,  halfZ),
                new Vector3(x,  halfY, -halfZ),
            };
            mesh.normals = new Vector3[] {
                Vector3.right, Vector3.right, Vector3.right, Vector3.right,
            };
            mesh.uv = new Vector2[] {
                new Vector2(0f, 0f), new Vector2(0f, 1f),
                new Vector2(1f, 1f), new Vector2(1f, 0f),
            };
            mesh.triangles = new int[] { 0, 3, 2, 0, 2, 1 };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Tries shaders in order until one is found; only the transparent case tries
        /// Sprites/Default first, which blends by the colour's alpha. If every lookup fails, Diffuse
        /// is tried last after the error is logged.
        /// </summary>
        private static Material CreateMaterial(Color color, bool transparent)
        {
            Shader s = null;
            if (transparent) s = Shader.Find("Sprites/Default");
            if (s == null) s = Shader.Find("Unlit/Color");
            // For opaque materials, Sprites/Default is tried only after Unlit/Color fails.
            if (s == null) s = Shader.Find("Sprites/Default");
            if (s == null) s = Shader.Find("Standard");
            if (s == null)
            {
                Plugin.Log.LogError("[Starport] 找不到可用 shader，甲板将不可见");
                s = Shader.Find("Diffuse");
            }
            var m = new Material(s);
            m.color = color;
            // Turns culling off on shaders that read _Cull, so faces show from both sides whatever
            // their winding.
            m.SetInt("_Cull", (int)CullMode.Off);
            if (transparent)
            {
                // The transparent queue draws after opaque geometry, so the grid's 0.28 alpha
                // blends over the deck face.
                m.renderQueue = (int)RenderQueue.Transparent;
            }
            return m;
        }
    }
}
