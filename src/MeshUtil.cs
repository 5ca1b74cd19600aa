using System.Collections.Generic;
using UnityEngine;

namespace TheEndMod
{
    internal static class MeshUtil
    {
        /// <summary>
        /// Gathers boxes and quads into one mesh. Geometry is taken as given; uvScale is only the
        /// texture tiling, UV = position in the face's plane × uvScale, so neighbouring boxes
        /// continue one texture and 1/16 gives one texture per 16 mesh units.
        /// </summary>
        internal class BoxBuilder
        {
            private readonly float uvScale;
            private readonly List<Vector3> verts = new List<Vector3>();
            private readonly List<Vector3> normals = new List<Vector3>();
            private readonly List<Vector2> uvs = new List<Vector2>();
            private readonly List<int> tris = new List<int>();

            // Outward normals of the six box faces.
            private static readonly Vector3[] Faces =
            {
                Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back
            };

            public BoxBuilder(float uvScale)
            {
                this.uvScale = uvScale;
            }

            public void Box(Vector3 center, Vector3 size) => Box(center, size, Quaternion.identity);

            /// <summary>A box turned by rotation about its own centre.</summary>
            public void Box(Vector3 center, Vector3 size, Quaternion rotation)
            {
                Vector3 h = size * 0.5f;
                foreach (var n in Faces)
                {
                    // The face seen from outside: v is its up (z for the top and bottom faces),
                    // u its right, so the texture is not mirrored.
                    Vector3 v = n.y != 0f ? Vector3.forward : Vector3.up;
                    Vector3 u = Vector3.Cross(v, -n);
                    Vector3 ru = rotation * u, rv = rotation * v;
                    Vector3 p0 = center + rotation * Vector3.Scale(n - u - v, h);
                    Vector3 p1 = center + rotation * Vector3.Scale(n - u + v, h);
                    Vector3 p2 = center + rotation * Vector3.Scale(n + u + v, h);
                    Vector3 p3 = center + rotation * Vector3.Scale(n + u - v, h);
                    Face(p0, p1, p2, p3, rotation * n, ru, rv);
                }
            }

            /// <summary>
            /// A flat four-cornered face, corners in order around its edge, seen from both sides.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                // The cross of the diagonals gives the side from which a, b, c, d run clockwise.
                Vector3 n = Vector3.Cross(c - a, d - b).normalized;
                Vector3 u = (b - a).normalized;
                Vector3 v = Vector3.Cross(u, n);
                Face(a, b, c, d, n, u, v);
                Face(a, d, c, b, -n, u, v);
            }

            // p0..p3 run clockwise seen from the side n points to, which Unity draws as the front.
            private void Face(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 n, Vector3 u, Vector3 v)
            {
                int i = verts.Count;
                foreach (var p in new[] { p0, p1, p2, p3 })
                {
                    verts.Add(p);
                    normals.Add(n);
                    uvs.Add(new Vector2(Vector3.Dot(p, u), Vector3.Dot(p, v)) * uvScale);
                }
                tris.Add(i); tris.Add(i + 1); tris.Add(i + 2);
                tris.Add(i); tris.Add(i + 2); tris.Add(i + 3);
            }

            public Mesh ToMesh(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(verts);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvs);
                mesh.SetTriangles(tris, 0);
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
