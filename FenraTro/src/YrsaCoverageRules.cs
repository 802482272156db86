/*
 * Decides whether a mesh vertex, given its position and bone weights, counts as torso-and-leg
 * clothing or as part of one foot. Both checks first reject positions outside a box. They then
 * require every positively weighted bone to be in the allowed set, with the weights summing above
 * 0.98.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using TMPro;
using ValheimNpc;

namespace FenraTro
{
    public static class YrsaCoverageRules
    {
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        // Arms carry weight but are not clothing coverage.
        private static readonly HashSet<string> Clothing = new HashSet<string> { "Hips", "Spine", "Spine1", "Spine2", "LeftUpLeg", "RightUpLeg", "LeftLeg", "RightLeg" };
        public static bool Clothes(float x, float y, float z, IEnumerable<KeyValuePair<string, float>> weights)
        {
            // Fixed box: |x| at most 0.29, |z| at most 0.22, and y from 0.285 to 1.47; a NaN
            // coordinate fails.
            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || Math.Abs(x) > 0.29f || Math.Abs(z) > 0.22f || y < 0.285f || y > 1.47f) return false;
            var total = 0f;
            foreach (var w in weights)
            {
                if (w.Value <= 0f) continue;
                // Even a small positive weight on any other bone rejects the vertex.
                if (!Clothing.Contains(w.Key)) return false;
                total += w.Value;
            }
            // A fractional residual is tolerated;
            // it is not permission for an unrelated bone to move clothing.
            return total > 0.98f;
        }
        public static bool Foot(float x, float y, float z, IEnumerable<KeyValuePair<string, float>> weights, string side, float minX, float maxX, float minY, float maxY, float minZ, float maxZ)
        {
            // The caller-supplied bounds must all be finite or the vertex is rejected.
            if (!Finite(minX) || !Finite(maxX) || !Finite(minY) || !Finite(maxY) || !Finite(minZ) || !Finite(maxZ)) return false;
            // The caller's box is further capped to y between -0.03 and 0.28, and side must be
            // exactly Left or Right.
            if ((side != "Left" && side != "Right") || float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) || x < minX || x > maxX || z < minZ || z > maxZ || y < minY || y > maxY || y > 0.28f || y < -0.03f) return false;
            var total = 0f;
            foreach (var w in weights)
            {
                if (w.Value <= 0f) continue;
                // Allowed bones are built from the side: Left gives LeftLeg, LeftFoot and
                // LeftToeBase. Weights of 0.6 on LeftFoot and 0.39 on LeftToeBase sum to 0.99 and
                // pass.
                if (w.Key != side + "Leg" && w.Key != side + "Foot" && w.Key != side + "ToeBase") return false;
                total += w.Value;
            }
            return total > 0.98f;
        }
    }
}
