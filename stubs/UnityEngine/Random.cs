// Stand-in for Unity's random numbers (UnityEngine.Random): one seeded generator, seeded anew for every game.
namespace UnityEngine
{
    public static class Random
    {
        /// <summary>
        /// Fixed seed: every run repeats one sequence, unlike Unity's startup seeding.
        /// </summary>
        private static System.Random s_rng = new(12345);
        internal static void Reseed() => s_rng = new(12345);
        public static float value => (float)s_rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : s_rng.Next(minInclusive, maxExclusive);
        public static Vector2 insideUnitCircle { get { float a = Range(0f, Mathf.PI * 2f), r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); } }
    }
}
