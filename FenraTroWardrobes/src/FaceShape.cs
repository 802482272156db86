/*
 * Parses a fitting recipe and reshapes a face mesh with it. The constructor reads the frame
 * matrix, skin tint, marking outlines, covered bands and Gaussian displacement regions. Fit maps
 * each vertex into frame space and adds the summed region offsets within a fixed face window. It
 * maps the vertex back and corrects its normal with the Jacobian from Gradient. It then drops
 * triangles inside covered bands, checks and moves eye-box triangles into a new last submesh, and
 * refits their UVs. Frame, Skin and Marks remain readable by FaceMarkings.Paint.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace FenraTro.Wardrobes
{
    /// <summary>The reviewed front-face relief; other mesh groups pass through.</summary>
    internal sealed class FaceShape
    {
        private readonly Region[] regions;
        private readonly bool female;
        private readonly CoveredBand[] coveredBody;
        internal readonly Matrix4x4 Frame;
        internal readonly Color Skin;
        internal readonly JToken Marks;

        internal FaceShape(JObject recipe)
        {
            // Selects which eye box InEye uses. Any other mesh value falls to the second set of
            // bounds.
            female = (string)recipe["mesh"] == "bodyfem";
            // Bands are optional. Without them the array is empty and Fit skips the covered test
            // entirely.
            coveredBody = (recipe["coveredBody"] is JToken covered
                ? covered.Select(band => new CoveredBand
                {
                    Lower = (float)band["lower"], Upper = (float)band["upper"],
                    HalfWidth = (float)band["halfWidth"]
                }).ToArray()
                : Array.Empty<CoveredBand>());
            // Bands must be non-empty, lie within y .26 to 1.47, and have a half-width in (0,
            // .31]. Since 1.47 lies below both eye boxes, culling can never remove eye triangles.
            if (coveredBody.Any(band => band.Lower < 0.26f || band.Upper > 1.47f
                || band.Lower >= band.Upper || band.HalfWidth <= 0 || band.HalfWidth > 0.31f))
            {
                throw new InvalidDataException("Invalid dress coverage");
            }
            var frame = recipe["restFrame"].Values<float>().ToArray();
            if (frame.Length != 16) throw new InvalidDataException("Invalid fitting frame");
            Matrix4x4 matrix = Matrix4x4.identity;
            // Fills the matrix row by row: i / 4 is the row and i % 4 the column, so value 5 lands
            // in row 1, column 0.
            for (int i = 0; i < frame.Length; i++) matrix[i / 4, i % 4] = frame[i];
            Frame = matrix;
            var tint = Vector(recipe["skinTint"]);
            Skin = new Color(tint.x, tint.y, tint.z);
            Marks = recipe["skinAccents"];
            // Offsets are given in offsetMM and scaled by 0.001, so an entry of 5 becomes .005.
            regions = recipe["regions"].Select(region => new Region
            {
                Centre = Vector(region["centre"]), Radius = Vector(region["radius"]),
                Displacement = Vector(region["offsetMM"]) * 0.001f
            }).ToArray();
        }

        private static Vector3 Vector(JToken point) =>
            new Vector3((float)point[0], (float)point[1], (float)point[2]);

        /// <summary>
        /// Returns zero outside the window above y 1.657 with |x| at most .15. Inside it, the
        /// region offsets are summed.
        /// </summary>
        private Vector3 Offset(Vector3 point)
        {
            // One contiguous authored face, never the collar or crown.
            if (point.y <= 1.657f || Mathf.Abs(point.x) > .15f) return Vector3.zero;
            Vector3 offset = Vector3.zero;
            foreach (var region in regions) offset += region.Offset(point);
            // Fades the offset in from y 1.657 to 1.688. At y 1.6725 the inverse lerp is .5, and
            // SmoothStep also gives .5.
            return offset * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(1.657f, 1.688f, point.y));
        }

        /// <summary>
        /// Estimates the Jacobian of p + Offset(p) by central differences with step 1e-4. Column
        /// axis holds the derivative along that axis, and adding 1 on the diagonal accounts for p
        /// itself.
        /// </summary>
        private Matrix4x4 Gradient(Vector3 point)
        {
            const float G = 1e-4f;
            Matrix4x4 gradient = Matrix4x4.identity;
            for (int axis = 0; axis < 3; axis++)
            {
                var step = Vector3.zero;
                step[axis] = G;
                var change = (Offset(point + step) - Offset(point - step)) / (2 * G);
                change[axis] += 1;
                gradient.SetColumn(axis, new Vector4(change.x, change.y, change.z, 0));
            }
            return gradient;
        }

        /// <summary>Both irises lie in this pose-space band; the outer face
        /// skin against which they were fitted lies outside it.</summary>
        private bool InEye(Vector3 p)
        {
            // Using |x| makes one box cover both eyes, one on each side of x = 0.
            float x = Mathf.Abs(p.x);
            return female
                ? (x > .0225f && x < .05f && p.y > 1.782f && p.y < 1.795f && p.z > .122f && p.z < .13f)
                : (x > .025f && x < .0505f && p.y > 1.7895f && p.y < 1.798f && p.z > .122f && p.z < .1325f);
        }

        private bool Covered(Vector3 point)
        {
            foreach (var band in coveredBody)
                if (band.Contains(point)) return true;
            return false;
        }

        /// <summary>
        /// expectedEyeFaces is the number of triangles that must fall wholly inside the eye box.
        /// </summary>
        internal void Fit(Mesh mesh, int expectedEyeFaces)
        {
            var vertices = mesh.vertices;
            var normals = mesh.normals;
            var rest = vertices.Select(Frame.MultiplyPoint3x4).ToArray();
            var transform = Frame.inverse;
            for (int i = 0; i < vertices.Length; i++)
            {
                var offset = Offset(rest[i]);
                // An offset shorter than about 1e-7 leaves both the vertex and its normal
                // untouched.
                if (offset.sqrMagnitude < 1e-14f) continue;
                // Refuses any displacement longer than .017 rather than clamping it.
                if (offset.magnitude > .017f)
                    throw new InvalidDataException("Face offset exceeds fitted bounds");
                vertices[i] = transform.MultiplyPoint3x4(rest[i] + offset);
                // Each stage applies the inverse-transpose of its point map. transform.transpose
                // takes the normal into frame space, the inverted Jacobian follows the
                // deformation, and Frame.transpose returns it.
                Vector3 normal = transform.transpose.MultiplyVector(normals[i]);
                var inverse = Gradient(rest[i]).inverse.transpose;
                normals[i] = Frame.transpose.MultiplyVector(inverse.MultiplyVector(normal)).normalized;
            }
            // Separate eye layers are the sclera boundary.
            var eyes = new System.Collections.Generic.List<int>();
            var body = new System.Collections.Generic.HashSet<int>();
            for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
            {
                int[] triangles = mesh.GetTriangles(submesh);
                var kept = new System.Collections.Generic.List<int>(triangles.Length);
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    // A triangle is culled only when all three corners fall in bands, so triangles
                    // on a band edge survive.
                    if (coveredBody.Length > 0 && Covered(rest[a]) && Covered(rest[b]) && Covered(rest[c]))
                    {
                        continue;
                    }
                    var target = InEye(rest[a]) && InEye(rest[b]) && InEye(rest[c])
                        ? eyes : kept;
                    target.Add(a); target.Add(b); target.Add(c);
                }
                body.UnionWith(kept);
                mesh.SetTriangles(kept, submesh, false);
            }
            // Requires exactly the expected number of eye triangles, and no eye vertex may also be
            // used by a kept triangle.
            if (eyes.Count != 3 * expectedEyeFaces || eyes.Any(body.Contains))
            {
                throw new InvalidDataException("Native eye topology does not match the fitted recipe");
            }
            var uvs = mesh.uv;
            // Groups distinct eye vertices by side. A vertex at exactly x = 0 joins the
            // non-positive group.
            foreach (var side in eyes.Distinct().GroupBy(i => rest[i].x > 0))
            {
                int indices = side.Count();
                // Each side must be a single quad of four distinct vertices.
                if (indices != 4) throw new InvalidDataException("Unexpected eye island");
                float minX = side.Min(i => rest[i].x), maxX = side.Max(i => rest[i].x);
                float minY = side.Min(i => rest[i].y), maxY = side.Max(i => rest[i].y);
                foreach (int i in side)
                {
                    // Maps each quad's bounding box to U .032 to .968 and V .065 to .935. A vertex
                    // at minX gets U .032, and one midway gets .5.
                    uvs[i] = new Vector2(Mathf.Lerp(.032f, .968f, Mathf.InverseLerp(minX, maxX, rest[i].x)),
                        Mathf.Lerp(.065f, .935f, Mathf.InverseLerp(minY, maxY, rest[i].y)));
                }
            }
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            // The eye triangles become a new submesh after all existing ones. Bounds are not
            // recalculated for it.
            int eye = mesh.subMeshCount;
            mesh.subMeshCount = eye + 1;
            mesh.SetTriangles(eyes, eye, false);
        }

        private sealed class Region
        {
            public Vector3 Centre, Radius, Displacement;
            public Vector3 Offset(Vector3 point)
            {
                // Distances are scaled per axis by Radius, and |x| mirrors one region onto both
                // sides. At one radius along a single axis, the weight is e^-1, about .37.
                float x = (Mathf.Abs(point.x) - Centre.x) / Radius.x;
                float y = (point.y - Centre.y) / Radius.y;
                float z = (point.z - Centre.z) / Radius.z;
                Vector3 weighted = Displacement;
                // The exact pose-space centreline stays on its original side.
                weighted.x *= Mathf.Clamp(point.x / .012f, -1, 1);
                return weighted * Mathf.Exp(-(x * x + y * y + z * z));
            }
        }

        private sealed class CoveredBand
        {
            public float Lower, Upper, HalfWidth;
            /// <summary>
            /// Bands are symmetric in x, exclusive at every edge, and place no limit on z.
            /// </summary>
            public bool Contains(Vector3 p) => p.y > Lower && p.y < Upper
                && Mathf.Abs(p.x) < HalfWidth;
        }
    }
}
