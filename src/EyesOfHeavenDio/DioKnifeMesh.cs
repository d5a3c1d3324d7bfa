/*
 * Builds a small vertex-coloured throwing-knife mesh pointing along +z, from a diamond blade
 * ending in a tip plus eight boxes for the guard, handle, grip rings and pommel. Every triangle
 * gets its own three vertices, so RecalculateNormals gives flat, faceted shading and each face
 * keeps a single colour. There are 6 × 3 + 8 × 36 = 306 vertices in total.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EyesOfHeavenDio {
    public static class DioKnifeMesh {
        public static Mesh Create() {
            var vertices = new List<Vector3>();
            var colors = new List<Color>();
            var triangles = new List<int>();
            // Vertices are never shared, so each face keeps a flat normal and one colour.
            void Face(Vector3 a, Vector3 b, Vector3 c, Color color) {
                int first = vertices.Count;
                vertices.Add(a); vertices.Add(b); vertices.Add(c); colors.Add(color); colors.Add(color); colors.Add(color);
                triangles.Add(first); triangles.Add(first + 1); triangles.Add(first + 2);
            }
            void Box(Vector3 center, Vector3 half, Color color) {
                var pts = new Vector3[8];
                // The bits of index pick each axis sign: bit 0 sets x, bit 1 sets y, bit 2 sets z.
                // For example, 5 gives (+x, −y, +z).
                for (int index = 0; index < 8; index++) pts[index] = center + new Vector3((index & 1) == 0 ? -half.x : half.x, (index & 2) == 0 ? -half.y : half.y, (index & 4) == 0 ? -half.z : half.z);
                // Twelve triangles, two for each of the box's six sides.
                int[] faces = { 0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
                for (int index = 0; index < faces.Length; index += 3) Face(pts[faces[index]], pts[faces[index + 1]], pts[faces[index + 2]], color);
            }
            // The blade's back edge is a diamond cross-section between z 0.08 and 0.12, all
            // meeting at the tip.
            var tip = new Vector3(0f, 0f, 0.65f); var left = new Vector3(-0.09f, 0f, 0.08f); var right = new Vector3(0.09f, 0f, 0.08f); var top = new Vector3(0f, 0.035f, 0.12f); var bottom = new Vector3(0f, -0.035f, 0.12f);
            Face(tip, left, top, new Color(0.80f, 0.85f, 0.90f));
            Face(tip, top, right, Color.white);
            Face(tip, bottom, left, new Color(0.50f, 0.58f, 0.65f));
            Face(tip, right, bottom, new Color(0.70f, 0.75f, 0.80f));
            // These two faces close the back of the blade.
            Face(left, bottom, top, Color.gray);
            Face(right, top, bottom, Color.gray);
            Box(new Vector3(0f, 0f, 0.065f), new Vector3(0.14f, 0.04f, 0.025f), new Color(0.70f, 0.72f, 0.75f));
            Box(new Vector3(0f, 0f, -0.105f), new Vector3(0.047f, 0.038f, 0.14f), new Color(0.12f, 0.09f, 0.07f));
            // Five thin rings spaced 0.05 apart, from z −0.22 to −0.02, along the handle.
            for (int i = 0; i < 5; i++) Box(new Vector3(0f, 0f, -0.22f + i * 0.05f), new Vector3(0.052f, 0.043f, 0.008f), new Color(0.30f, 0.24f, 0.18f));
            Box(new Vector3(0f, 0f, -0.26f), new Vector3(0.06f, 0.045f, 0.025f), new Color(0.65f, 0.68f, 0.72f));
            Mesh mesh = new Mesh { name = "DioBeveledThrowingKnife" };
            mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
    }
}
