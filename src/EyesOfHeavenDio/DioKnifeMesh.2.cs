/*
 * Builds a throwing-knife mesh entirely in code, with a faceted blade, a crossguard, a handle with
 * five wrap rings and a pommel, colored by vertex color. Face adds three fresh vertices for every
 * triangle rather than sharing them, so RecalculateNormals gives each facet its own flat normal
 * and hard edges. Box builds its corners from the bits of the corner index and emits twelve
 * triangles through Face. The knife points along +z, running from the tip at .65 to the back of
 * the pommel at -.285.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EyesOfHeavenDio
{
    public static class DioKnifeMesh
    {
        public static Mesh Create()
        {
            var vertices = new List<Vector3>(); var colors = new List<Color>(); var triangles = new List<int>();
            void Face(Vector3 a, Vector3 b, Vector3 c, Color color)
            {
                int i = vertices.Count; vertices.Add(a); vertices.Add(b); vertices.Add(c);
                colors.Add(color); colors.Add(color); colors.Add(color);
                triangles.Add(i); triangles.Add(i + 1); triangles.Add(i + 2);
            }
            void Box(Vector3 center, Vector3 half, Color color)
            {
                var v = new Vector3[8];
                for (int i = 0; i < 8; i++)
                    v[i] = center + new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                // Each group of six indices forms one box side as two triangles sharing a
                // diagonal.
                var faces = new[]{0,2,3,0,3,1, 4,5,7,4,7,6, 0,4,6,0,6,2, 1,3,7,1,7,5, 0,1,5,0,5,4, 2,6,7,2,7,3};
                for (int i = 0; i < faces.Length; i += 3) Face(v[faces[i]], v[faces[i + 1]], v[faces[i + 2]], color);
            }

            // Blade: four faceted sides meeting at the tip, closed at the base.
            var tip = new Vector3(0f, 0f, .65f);
            var left = new Vector3(-.09f, 0f, .08f);
            var right = new Vector3(.09f, 0f, .08f);
            var top = new Vector3(0f, .035f, .12f);
            var bottom = new Vector3(0f, -.035f, .12f);
            Face(tip, left, top, new Color(.8f, .85f, .9f));
            Face(tip, top, right, Color.white);
            Face(tip, bottom, left, new Color(.5f, .58f, .65f));
            Face(tip, right, bottom, new Color(.7f, .75f, .8f));
            // The two base triangles close the blade at the back, between the side points at z .08
            // and the top and bottom points at z .12.
            Face(left, bottom, top, Color.gray);
            Face(right, top, bottom, Color.gray);

            // Guard, wrapped handle and pommel.
            Box(new Vector3(0f, 0f, .065f), new Vector3(.14f, .04f, .025f), new Color(.7f, .72f, .75f));
            Box(new Vector3(0f, 0f, -.105f), new Vector3(.047f, .038f, .14f), new Color(.12f, .09f, .07f));
            // The rings sit at z -.22, -.17, -.12, -.07 and -.02 and are slightly larger than the
            // handle (half-width .052 against .047), so they stand out from it.
            for (int i = 0; i < 5; i++) Box(new Vector3(0f, 0f, -.22f + i * .05f), new Vector3(.052f, .043f, .008f), new Color(.30f, .24f, .18f));
            Box(new Vector3(0f, 0f, -.26f), new Vector3(.06f, .045f, .025f), new Color(.65f, .68f, .72f));

            var mesh = new Mesh { name = "DioBeveledThrowingKnife" };
            mesh.SetVertices(vertices); mesh.SetColors(colors); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }
    }
}
