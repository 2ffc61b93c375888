// Stands in for the SharpNeat library, which no registry serves: own code written from FaceDetection's callers.
using System;
using System.Threading;

namespace SharpNeat.Utility
{
    /// <summary>
    /// Random number source, seeded from the clock.
    /// </summary>
    public sealed class FastRandom
    {
        private static int instances;

        private readonly Random random;

        public FastRandom()
        {
            // The instance count keeps sources made within the same clock tick apart.
            this.random = new Random(Environment.TickCount + Interlocked.Increment(ref instances));
        }

        public int Next(int maxValue)
        {
            return this.random.Next(maxValue);
        }

        public double NextDouble()
        {
            return this.random.NextDouble();
        }

        public bool NextBool()
        {
            return this.random.Next(2) == 0;
        }
    }

    /// <summary>
    /// Draws normally distributed samples, here by the Box-Muller transform.
    /// </summary>
    public sealed class ZigguratGaussianSampler
    {
        private readonly FastRandom rng;

        public ZigguratGaussianSampler(FastRandom rng)
        {
            this.rng = rng;
        }

        public double NextSample(double mean, double stdDev)
        {
            // 1 - NextDouble lies in (0, 1], so the logarithm is finite.
            double radius = Math.Sqrt(-2.0 * Math.Log(1.0 - this.rng.NextDouble()));
            return mean + stdDev * radius * Math.Cos(2.0 * Math.PI * this.rng.NextDouble());
        }
    }
}
