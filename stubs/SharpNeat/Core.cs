// Stands in for the SharpNeat library, which no registry serves: own code written from FaceDetection's callers.
using System.Collections.Generic;
using System.Threading.Tasks;
using SharpNeat.Genomes.Neat;

namespace SharpNeat.Core
{
    public enum RunState
    {
        Ready,
        Running,
        Terminated
    }

    public interface IGenomeDecoder<TGenome, TPhenome>
    {
        TPhenome Decode(TGenome genome);
    }

    public interface IPhenomeEvaluator<TPhenome>
    {
        ulong EvaluationCount { get; }

        bool StopConditionSatisfied { get; }

        FitnessInfo Evaluate(TPhenome phenome);

        void Reset();
    }

    /// <summary>
    /// Scores a whole population, storing each genome's fitness in its EvaluationInfo.
    /// </summary>
    public interface IGenomeListEvaluator<TGenome>
    {
        bool StopConditionSatisfied { get; }

        void Evaluate(IList<TGenome> genomeList);
    }

    /// <summary>
    /// Makes the first population and the offspring of the next ones.
    /// </summary>
    public interface IGenomeFactory<TGenome>
    {
        List<TGenome> CreateGenomeList(int count);

        /// <summary>
        /// Asexual offspring: one mutation of the parent; while simplifying, none that adds a node or
        /// a connection.
        /// </summary>
        TGenome CreateOffspring(TGenome parent, bool simplifying);

        TGenome CreateOffspring(TGenome parent1, TGenome parent2);
    }

    public sealed class FitnessInfo
    {
        public FitnessInfo(double fitness, double[] auxFitnessArr)
        {
            Fitness = fitness;
            AuxFitnessArr = auxFitnessArr;
        }

        public double Fitness { get; private set; }

        public double[] AuxFitnessArr { get; private set; }
    }

    /// <summary>
    /// How often, in generations, the evolution algorithm raises its UpdateEvent.
    /// </summary>
    public sealed class UpdateScheme
    {
        public UpdateScheme(int generations)
        {
            Generations = generations;
        }

        public int Generations { get; private set; }
    }

    /// <summary>
    /// Decodes each genome once, keeping the phenome in CachedPhenome, and scores the genomes in
    /// parallel.
    /// </summary>
    public sealed class ParallelGenomeListEvaluator<TGenome, TPhenome> : IGenomeListEvaluator<TGenome>
        where TGenome : NeatGenome
    {
        private readonly IGenomeDecoder<TGenome, TPhenome> genomeDecoder;
        private readonly IPhenomeEvaluator<TPhenome> phenomeEvaluator;

        public ParallelGenomeListEvaluator(IGenomeDecoder<TGenome, TPhenome> genomeDecoder, IPhenomeEvaluator<TPhenome> phenomeEvaluator)
        {
            this.genomeDecoder = genomeDecoder;
            this.phenomeEvaluator = phenomeEvaluator;
        }

        public bool StopConditionSatisfied
        {
            get { return this.phenomeEvaluator.StopConditionSatisfied; }
        }

        public void Evaluate(IList<TGenome> genomeList)
        {
            Parallel.ForEach(genomeList, genome =>
            {
                if (genome.CachedPhenome == null)
                {
                    genome.CachedPhenome = this.genomeDecoder.Decode(genome);
                }

                genome.EvaluationInfo = this.phenomeEvaluator.Evaluate((TPhenome)genome.CachedPhenome);
            });
        }
    }
}
