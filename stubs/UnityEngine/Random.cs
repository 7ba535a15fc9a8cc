// Stand-in for UnityEngine.Random: numbers from a fixed seed that UnityHost.Reset sets again, so runs repeat.
namespace UnityEngine {
    public static class Random {
        const int Seed = 12345;
        static System.Random _random = new System.Random(Seed);

        internal static void Reseed() => _random = new System.Random(Seed);

        /// <summary>max is excluded; min when max is not above it.</summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : _random.Next(minInclusive, maxExclusive);

        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)_random.NextDouble() * (maxInclusive - minInclusive);
    }
}
