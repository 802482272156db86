/*
 * Defines a 6 by 9 grid of survey offsets around an anchor and the rule that every sample must sit
 * within 0.5 m of a target height at or above 31 m before the ground counts as prepared.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenraTro
{
    public static class TerrainPreparationRules
    {
        public const int Columns = 6;
        /// <summary>
        /// Sample order is column-major: index / 9 picks the column and index % 9 picks the depth.
        /// </summary>
        private static readonly IReadOnlyList<int> Depths = Array.AsReadOnly(new[] { -9, -7, -5, -3, 0, 3, 5, 7, 9 });
        public static IEnumerable<int> SurveyDepths { get { return Depths; } }
        /// <summary>
        /// 6 × 9 = 54 samples.
        /// </summary>
        public static int SampleCount { get { return Columns * Depths.Count; } }
        /// <summary>
        /// Columns fall at -5, -3, -1, 1, 3 and 5; index 10 gives East -3 and North -7.
        /// </summary>
        public static int East(int index) { return -5 + 2 * (index / Depths.Count); }
        public static int North(int index) { return Depths[index % Depths.Count]; }
        /// <summary>
        /// Uses the same ±5 east and ±9 north bounds that the grid covers.
        /// </summary>
        public static bool Inside(float east, float north) { return Math.Abs(east) <= 5f && Math.Abs(north) <= 9f; }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        public static bool IsPrepared(float height, float target)
        { return Finite(target) && target >= 31f && Finite(height) && height >= 31f && Math.Abs(height - target) <= .5f; }
        public static int Prepared(IEnumerable<float> heights, float target)
        { return heights.Count(h => IsPrepared(h, target)); }
        public static bool Ready(IReadOnlyCollection<float> heights, float target)
        { return heights.Count == SampleCount && Prepared(heights, target) == heights.Count; }
    }
}
