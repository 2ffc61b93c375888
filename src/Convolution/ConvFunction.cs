namespace FaceDetection.Convolution
{
    using System;
    using SharpNeat.Network;
    using SharpNeat.Utility;

    /// <summary>
    /// Activation function used only to hold per-input weights in a node's aux state; its Calculate
    /// methods are never meant to run.
    /// </summary>
    public class ConvFunction : IActivationFunction
    {
        private readonly int inputs;

        public ConvFunction(int inputs)
        {
            this.inputs = inputs;
        }

        public string FunctionId
        {
            get { return GetType().Name; }
        }

        public string FunctionString
        {
            get { return string.Empty; }
        }

        public string FunctionDescription
        {
            get { return string.Empty; }
        }

        public bool AcceptsAuxArgs
        {
            get { return true; }
        }

        public double Calculate(double x, double[] auxArgs)
        {
            throw new NotSupportedException();
        }

        public float Calculate(float x, float[] auxArgs)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns auxiliary arguments/state data for the function: one weight per input.
        /// </summary>
        /// <param name="rng">Random number generator.</param>
        /// <param name="connectionWeightRange">Weight range for auxiliary argument(s).</param>
        /// <returns>Auxiliary arguments/params.</returns>
        public double[] GetRandomAuxArgs(FastRandom rng, double connectionWeightRange)
        {
            double[] auxArgs = new double[this.inputs];
            for (int i = 0; i < auxArgs.Length; i++)
            {
                auxArgs[i] = ((rng.NextDouble() * 2.0) - 1.0) * connectionWeightRange;
            }

            return auxArgs;
        }

        /// <summary>
        /// Mutates the function auxilliary variables (θ).
        /// </summary>
        /// <param name="auxArgs">Auxiliary Arguments (θ).</param>
        /// <param name="rng">Random Number Generator.</param>
        /// <param name="gaussian">Ziggurat Gaussian Sampler.</param>
        /// <param name="weightRange">Weight Range.</param>
        public void MutateAuxArgs(double[] auxArgs, FastRandom rng, ZigguratGaussianSampler gaussian, double weightRange)
        {
            // At least one weight, index i, is always mutated; each other weight also mutates with
            // probability 1/inputs.
            int i = rng.Next(this.inputs);
            for (int j = 0; j < this.inputs; j++)
            {
                if (j == i || rng.Next(this.inputs) == 0)
                {
                    // Add a delta with mean 0 and a standard deviation of either 1 or 0.1.
                    var delta = gaussian.NextSample(0, rng.NextBool() ? 1.0 : 0.1);
                    // Result is clamped to [-weightRange, weightRange].
                    auxArgs[j] = Math.Min(weightRange, Math.Max(-weightRange, auxArgs[j] + delta));
                }
            }
        }
    }
}
