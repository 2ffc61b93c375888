// Stands in for the SharpNeat library, which no registry serves: own code written from FaceDetection's callers.
namespace SharpNeat.EvolutionAlgorithms.ComplexityRegulation
{
    public enum ComplexityCeilingType
    {
        /// <summary>
        /// The ceiling lies the given amount above the mean complexity at the last low.
        /// </summary>
        Relative
    }

    public enum ComplexityRegulationMode
    {
        Complexifying,
        Simplifying
    }

    /// <summary>
    /// Complexifies until the population's mean complexity passes the ceiling above the last low,
    /// then simplifies until the mean complexity has stopped falling for StallGenerations.
    /// </summary>
    public sealed class DefaultComplexityRegulationStrategy
    {
        private const ulong StallGenerations = 10;

        private readonly double relativeCeiling;
        private ComplexityRegulationMode mode;
        private double ceiling = double.NaN;
        private double low;
        private ulong lowGeneration;

        public DefaultComplexityRegulationStrategy(ComplexityCeilingType ceilingType, double complexityCeiling)
        {
            this.relativeCeiling = complexityCeiling;
        }

        internal ComplexityRegulationMode DetermineMode(NeatAlgorithmStats stats)
        {
            if (double.IsNaN(this.ceiling))
            {
                this.ceiling = stats._meanComplexity + this.relativeCeiling;
            }

            if (this.mode == ComplexityRegulationMode.Complexifying)
            {
                if (stats._meanComplexity > this.ceiling)
                {
                    this.mode = ComplexityRegulationMode.Simplifying;
                    this.low = stats._meanComplexity;
                    this.lowGeneration = stats._generation;
                }
            }
            else if (stats._meanComplexity < this.low)
            {
                this.low = stats._meanComplexity;
                this.lowGeneration = stats._generation;
            }
            else if (stats._generation - this.lowGeneration >= StallGenerations)
            {
                this.mode = ComplexityRegulationMode.Complexifying;
                this.ceiling = this.low + this.relativeCeiling;
            }

            return this.mode;
        }
    }
}
