// Stand-in for Unity's maths types (no Unity here): Random, written from the game's calls.
using System;

namespace UnityEngine
{
    /// <summary>The engine's shared random numbers.</summary>
    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        /// <summary>A float in 0..1, both ends included.</summary>
        public static float value => Source.Next() / (float)(int.MaxValue - 1);

        /// <summary>A float from min to max, both ends included.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>An int from min up to but not including max; min when they are equal.</summary>
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive > minInclusive)
            {
                return minInclusive + Source.Next(maxExclusive - minInclusive);
            }
            if (maxExclusive < minInclusive)
            {
                return maxExclusive + 1 + Source.Next(minInclusive - maxExclusive);
            }
            return minInclusive;
        }

        /// <summary>A point in the circle of radius 1, spread evenly over its area.</summary>
        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = Source.NextDouble() * 2.0 * Math.PI, radius = Math.Sqrt(Source.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }
    }
}
