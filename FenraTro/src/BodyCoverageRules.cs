/*
 * Decides whether a point, given as x, y and z, lies inside a fixed torso box and is skinned
 * almost entirely to hip, spine and leg bones.
 */
namespace FenraTro;

using System.Collections.Generic;

/// <summary>Pure authored torso gate; skinning weights and finished garments test the rest.</summary>
public static class BodyCoverageRules
{
    private static readonly HashSet<string> CoveredBones = new()
    {
        "Hips", "Spine", "Spine1", "Spine2", "LeftUpLeg", "RightUpLeg",
        "LeftLeg", "RightLeg"
    };

    public static bool EddaCovered(float x, float y, float z,
        IEnumerable<KeyValuePair<string, float>> influences)
    {
        // The box is |x| ≤ 0.26, |z| ≤ 0.2 and 0.32 ≤ y ≤ 1.4; NaN in any coordinate fails.
        if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z) ||
            System.Math.Abs(x) > 0.26f || System.Math.Abs(z) > 0.2f ||
            y < 0.32f || y > 1.4f) return false;
        var total = 0f;
        foreach (var item in influences)
        {
            // Zero and negative weights are ignored, even on bones outside the set.
            if (item.Value <= 0f) continue;
            if (!CoveredBones.Contains(item.Key)) return false;
            total += item.Value;
        }
        // Example: Hips 0.6 plus Spine 0.39 gives 0.99 and passes; a total of exactly 0.98 fails.
        // Empty influences sum to 0 and fail.
        return total > 0.98f;
    }
}
