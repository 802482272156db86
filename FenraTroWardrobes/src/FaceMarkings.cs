/*
 * Builds a separate skinned mesh of flat complexion markings laid over a face mesh. Paint maps the
 * face into the FaceShape frame and keeps the triangles lying wholly in a forehead and cheek zone.
 * Each outline point in shape.Marks is projected along frame z onto the frontmost of those
 * triangles. Frontmost returns the hit triangle and its barycentric weights, which Paint uses to
 * place the point and to interpolate its normal and UV, and which Blend uses to mix its bone
 * weights. Each outline becomes a triangle fan in one skin submesh, and the output reuses the
 * face's bind poses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace FenraTro.Wardrobes
{
    /// <summary>Complexion geometry on the already-fitted forehead/cheek skin.</summary>
    internal static class FaceMarkings
    {
        internal static void Paint(Mesh output, Mesh face, FaceShape shape, int skinCount)
        {
            // The zone test and the projection run in frame space, where the zone bounds and the
            // outline's x and y are expressed. New vertices are mapped back through the inverse
            // frame.
            var fitted = face.vertices.Select(shape.Frame.MultiplyPoint3x4).ToArray();
            var normals = face.normals;
            var uvs = face.uv;
            var source = face.boneWeights;
            var surface = new List<Triangle>();
            // Holds one index list per skin submesh. Only marking triangles go in, so a list stays
            // empty unless some outline lands on that submesh.
            var faces = new List<int>[skinCount];
            for (int submesh = 0; submesh < skinCount; submesh++)
            {
                faces[submesh] = new List<int>();
                int[] triangles = face.GetTriangles(submesh);
                for (int i = 0; i < triangles.Length; i += 3)
                {
                    int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                    // A triangle counts only if all three corners pass the zone test. A point
                    // lying only over triangles that straddle the zone edge finds no hit.
                    if (ForeheadOrCheek(fitted[a]) && ForeheadOrCheek(fitted[b]) && ForeheadOrCheek(fitted[c]))
                    {
                        surface.Add(new Triangle
                        {
                            A = a, B = b, C = c, Submesh = submesh
                        });
                    }
                }
            }
            var vertices = new List<Vector3>();
            var normal = new List<Vector3>();
            var uv = new List<Vector2>();
            var weights = new List<BoneWeight>();
            var rest = shape.Frame.inverse;
            foreach (var mark in shape.Marks)
            {
                // This is the index of the outline's first vertex, which becomes the hub of the
                // fan built below.
                int start = vertices.Count;
                // Ends up holding the submesh of the last point's hit, and the whole outline goes
                // into that one submesh. An empty outline leaves it at 0 and adds nothing.
                int paintedSubmesh = 0;
                foreach (var point in mark)
                {
                    float x = (float)point[0], y = (float)point[1];
                    Triangle hit = Frontmost(surface, fitted, x, y, out var bary, out float depth);
                    paintedSubmesh = hit.Submesh;
                    // Lifting the point by .00065 along frame z sets the marking just in front of
                    // the frontmost skin it was sampled from, so it does not sit exactly on that
                    // surface.
                    vertices.Add(rest.MultiplyPoint3x4(new Vector3(x, y, depth + .00065f)));
                    // Normals, UVs and weights are interpolated from the face's own mesh-space
                    // data, using the same barycentric weights that located the point.
                    normal.Add((bary.x * normals[hit.A] + bary.y * normals[hit.B] + bary.z * normals[hit.C]).normalized);
                    uv.Add(bary.x * uvs[hit.A] + bary.y * uvs[hit.B] + bary.z * uvs[hit.C]);
                    weights.Add(Blend(source, hit, bary));
                }
                // Fans out from the first vertex. An outline of n points gives n - 2 triangles,
                // and one with fewer than three points gives none.
                for (int c = start + 1; c < vertices.Count - 1; c++)
                {
                    var left = shape.Frame.MultiplyVector(vertices[c] - vertices[start]);
                    var right = shape.Frame.MultiplyVector(vertices[c + 1] - vertices[start]);
                    // The winding comes from the frame-space cross product, so every triangle
                    // faces the same way whichever direction the outline runs. For start (0,0), c
                    // (1,0) and c+1 (0,1), cross z is 1 > 0, so the order is start, c, c+1.
                    bool reverse = Vector3.Cross(left, right).z > 0;
                    faces[paintedSubmesh].Add(start);
                    faces[paintedSubmesh].Add(reverse ? c : c + 1);
                    faces[paintedSubmesh].Add(reverse ? c + 1 : c);
                }
            }
            output.SetVertices(vertices);
            output.SetNormals(normal);
            output.SetUVs(0, uv);
            output.boneWeights = weights.ToArray();
            output.bindposes = face.bindposes;
            // Matches the face's skin submesh count so each index list lines up with the face
            // submesh it was hit on.
            output.subMeshCount = skinCount;
            for (int submesh = 0; submesh < skinCount; submesh++)
                output.SetTriangles(faces[submesh], submesh);
        }

        /// <summary>
        /// In frame space, the zone is above y 1.675 and in front of z .048. It has no bound on x.
        /// </summary>
        private static bool ForeheadOrCheek(Vector3 p) => p.y > 1.675f && p.z > .048f;

        /// <summary>
        /// Treats each triangle as a flat shape in the xy plane and computes barycentric weights
        /// for (x, y). Among the triangles containing the point, it keeps the one with the largest
        /// interpolated z.
        /// </summary>
        private static Triangle Frontmost(List<Triangle> surface, Vector3[] rest,
            float x, float y, out Vector3 barycentric, out float depth)
        {
            Triangle selected = default;
            barycentric = Vector3.zero;
            depth = float.NegativeInfinity;
            foreach (var triangle in surface)
            {
                var a = rest[triangle.A];
                var b = rest[triangle.B];
                var c = rest[triangle.C];
                float denominator = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
                // Skip degenerate triangles.
                if (Mathf.Abs(denominator) < 1e-8f) continue;
                // For a = (0,0), b = (1,0), c = (0,1) and point (.25,.25), the denominator is 1,
                // alpha is .5 and beta is .25. That gives gamma .25, which reproduces the point.
                float alpha = ((b.y - c.y) * (x - c.x) + (c.x - b.x) * (y - c.y)) / denominator;
                float beta = ((c.y - a.y) * (x - c.x) + (a.x - c.x) * (y - c.y)) / denominator;
                float gamma = 1 - alpha - beta;
                float z = alpha * a.z + beta * b.z + gamma * c.z;
                // The -.0001 tolerance lets points on shared edges still hit. Because the z test
                // uses <=, a tie keeps the earlier triangle.
                if (Mathf.Min(alpha, Mathf.Min(beta, gamma)) < -.0001f || z <= depth) continue;
                depth = z;
                selected = triangle;
                barycentric = new Vector3(alpha, beta, gamma);
            }
            // Depth is still negative infinity only when no triangle contained the point.
            if (float.IsNegativeInfinity(depth))
            {
                throw new System.IO.InvalidDataException("Complexion outline outside the fitted face");
            }
            return selected;
        }

        /// <summary>
        /// Sums each corner's four bone weights, scaled by that corner's barycentric weight, into
        /// per-bone totals. It then keeps the four largest and rescales them to sum to 1.
        /// </summary>
        private static BoneWeight Blend(BoneWeight[] source, Triangle triangle, Vector3 bary)
        {
            var totals = new Dictionary<int, float>();
            void Add(int bone, float value)
            {
                // Drops zero or negative products, such as those from the slightly negative
                // barycentric weights the edge tolerance allows.
                if (value <= 0) return;
                totals.TryGetValue(bone, out float old);
                totals[bone] = old + value;
            }
            void AddCorner(BoneWeight weight, float portion)
            {
                Add(weight.boneIndex0, weight.weight0 * portion);
                Add(weight.boneIndex1, weight.weight1 * portion);
                Add(weight.boneIndex2, weight.weight2 * portion);
                Add(weight.boneIndex3, weight.weight3 * portion);
            }
            AddCorner(source[triangle.A], bary.x);
            AddCorner(source[triangle.B], bary.y);
            AddCorner(source[triangle.C], bary.z);
            // If A is bone 3 at 1, B is bones 3 and 5 at .5 each, and C is bone 5 at 1, then with
            // weights (.5,.25,.25) the totals are bone 3 .625 and bone 5 .375.
            var best = totals.OrderByDescending(bone => bone.Value).Take(4).ToList();
            float total = best.Sum(bone => bone.Value);
            if (total <= 0) throw new System.IO.InvalidDataException("Unbound complexion marking");
            while (best.Count < 4) best.Add(default);
            return new BoneWeight
            {
                boneIndex0 = best[0].Key, boneIndex1 = best[1].Key, boneIndex2 = best[2].Key, boneIndex3 = best[3].Key,
                weight0 = best[0].Value / total, weight1 = best[1].Value / total,
                weight2 = best[2].Value / total, weight3 = best[3].Value / total
            };
        }

        private struct Triangle { public int A, B, C, Submesh; }
    }
}
