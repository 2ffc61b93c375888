// Stands in for the SharpNeat library, which no registry serves: own code written from FaceDetection's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SharpNeat.Core;
using SharpNeat.EvolutionAlgorithms.ComplexityRegulation;
using SharpNeat.Genomes.Neat;
using SharpNeat.SpeciationStrategies;
using SharpNeat.Utility;

namespace SharpNeat.EvolutionAlgorithms
{
    public sealed class NeatEvolutionAlgorithmParameters
    {
        /// <summary>
        /// Only SpecieCount exists here, defaulting to 10 as in SharpNeat. SharpNeat's class also
        /// exposes the elitism, selection and offspring proportions, which this stub fixes as
        /// constants in the algorithm.
        /// </summary>
        public NeatEvolutionAlgorithmParameters()
        {
            SpecieCount = 10;
        }

        public int SpecieCount { get; set; }
    }

    /// <summary>
    /// Figures of the current generation.
    /// </summary>
    public sealed class NeatAlgorithmStats
    {
        public ulong _generation;
        public double _meanFitness;
        public double _meanComplexity;
        public int _minSpecieSize;
        public int _maxSpecieSize;
        public double _meanSpecieChampFitness;
    }

    /// <summary>
    /// NEAT on a background thread. Each generation every specie gets offspring in proportion to its
    /// mean fitness, keeps its best ElitismProportion (its champion at least) and breeds the rest
    /// from its best SelectionProportion, half by crossover and half by mutation.
    /// </summary>
    public sealed class NeatEvolutionAlgorithm<TGenome>
        where TGenome : NeatGenome
    {
        private const double ElitismProportion = 0.2;
        private const double SelectionProportion = 0.2;
        private const double CrossoverProportion = 0.5;

        private readonly NeatEvolutionAlgorithmParameters parameters;
        private readonly ParallelKMeansClusteringStrategy<TGenome> speciationStrategy;
        private readonly DefaultComplexityRegulationStrategy complexityRegulationStrategy;
        private readonly FastRandom rng;
        private IGenomeListEvaluator<TGenome> genomeListEvaluator;
        private IGenomeFactory<TGenome> genomeFactory;
        private List<TGenome> genomeList;
        private volatile RunState runState;

        public NeatEvolutionAlgorithm(NeatEvolutionAlgorithmParameters eaParams, ParallelKMeansClusteringStrategy<TGenome> speciationStrategy,
                                      DefaultComplexityRegulationStrategy complexityRegulationStrategy)
        {
            this.parameters = eaParams;
            this.speciationStrategy = speciationStrategy;
            this.complexityRegulationStrategy = complexityRegulationStrategy;
            this.rng = new FastRandom();
            Statistics = new NeatAlgorithmStats();
            UpdateScheme = new UpdateScheme(1);
        }

        /// <summary>
        /// Raised on the algorithm's thread between generations: for generation 0 once the first
        /// population is scored, then every UpdateScheme generations.
        /// </summary>
        public event EventHandler UpdateEvent;

        public UpdateScheme UpdateScheme { get; set; }

        public RunState RunState
        {
            // Before Initialize this reads Ready, the first value of this stub's enum, whereas
            // SharpNeat starts at NotReady.
            get { return this.runState; }
        }

        public NeatAlgorithmStats Statistics { get; private set; }

        public TGenome CurrentChampGenome { get; private set; }

        public IList<Specie<TGenome>> SpecieList { get; private set; }

        public ComplexityRegulationMode ComplexityRegulationMode { get; private set; }

        /// <summary>
        /// Only the population is created here. SharpNeat's Initialize also evaluates and speciates
        /// it, which this stub leaves to the thread that StartContinue starts.
        /// </summary>
        public void Initialize(IGenomeListEvaluator<TGenome> genomeListEvaluator, IGenomeFactory<TGenome> genomeFactory, int populationSize)
        {
            this.genomeListEvaluator = genomeListEvaluator;
            this.genomeFactory = genomeFactory;
            this.genomeList = genomeFactory.CreateGenomeList(populationSize);
            this.runState = RunState.Ready;
        }

        /// <summary>
        /// Runs until the evaluator's stop condition is satisfied; RunState is Running from the start.
        /// </summary>
        public void StartContinue()
        {
            // Each call starts a new thread whatever the current state. SharpNeat starts one only
            // from Ready, resumes from Paused and ignores the call while running.
            this.runState = RunState.Running;
            new Thread(Run) { IsBackground = true }.Start();
        }

        private void Run()
        {
            EvaluateGeneration();
            while (true)
            {
                if (Statistics._generation % (ulong)UpdateScheme.Generations == 0 && UpdateEvent != null)
                {
                    UpdateEvent(this, EventArgs.Empty);
                }

                if (this.genomeListEvaluator.StopConditionSatisfied)
                {
                    break;
                }

                this.genomeList = CreateNextGeneration();
                Statistics._generation++;
                EvaluateGeneration();
            }

            // Meeting the stop condition ends the run here. SharpNeat instead moves to Paused,
            // raises its PausedEvent and waits to be restarted.
            this.runState = RunState.Terminated;
        }

        private void EvaluateGeneration()
        {
            this.genomeListEvaluator.Evaluate(this.genomeList);
            SpecieList = this.speciationStrategy.SpeciateAll(this.genomeList, this.parameters.SpecieCount, SpecieList);
            foreach (var specie in SpecieList)
            {
                specie.GenomeList.Sort((a, b) => b.EvaluationInfo.Fitness.CompareTo(a.EvaluationInfo.Fitness));
            }

            CurrentChampGenome = SpecieList.Select(s => s.GenomeList[0]).OrderByDescending(g => g.EvaluationInfo.Fitness).First();
            Statistics._meanFitness = this.genomeList.Average(g => g.EvaluationInfo.Fitness);
            Statistics._meanComplexity = this.genomeList.Average(g => g.Complexity);
            Statistics._minSpecieSize = SpecieList.Min(s => s.GenomeList.Count);
            Statistics._maxSpecieSize = SpecieList.Max(s => s.GenomeList.Count);
            Statistics._meanSpecieChampFitness = SpecieList.Average(s => s.GenomeList[0].EvaluationInfo.Fitness);
            ComplexityRegulationMode = this.complexityRegulationStrategy.DetermineMode(Statistics);
        }

        private List<TGenome> CreateNextGeneration()
        {
            int count = this.genomeList.Count;
            var means = SpecieList.Select(s => s.GenomeList.Average(g => g.EvaluationInfo.Fitness)).ToArray();
            double total = means.Sum();
            var shares = means.Select(mean => total > 0 ? mean / total * count : (double)count / means.Length).ToArray();
            var sizes = shares.Select(share => (int)share).ToArray();
            foreach (int k in Enumerable.Range(0, sizes.Length).OrderByDescending(k => shares[k] - sizes[k]).Take(count - sizes.Sum()))
            {
                sizes[k]++;
            }

            // The champion's specie always keeps it, so the best fitness never falls.
            int champSpecie = SpecieList.IndexOf(SpecieList.First(s => s.GenomeList[0] == CurrentChampGenome));
            if (sizes[champSpecie] == 0)
            {
                sizes[Array.IndexOf(sizes, sizes.Max())]--;
                sizes[champSpecie]++;
            }

            bool simplifying = ComplexityRegulationMode == ComplexityRegulationMode.Simplifying;
            var next = new List<TGenome>(count);
            for (int k = 0; k < sizes.Length; k++)
            {
                var members = SpecieList[k].GenomeList;
                int elites = Math.Min(sizes[k], Math.Max(1, (int)Math.Round(members.Count * ElitismProportion)));
                int parents = Math.Max(1, (int)Math.Round(members.Count * SelectionProportion));
                next.AddRange(members.Take(elites));
                for (int i = elites; i < sizes[k]; i++)
                {
                    var parent = members[this.rng.Next(parents)];
                    next.Add(parents > 1 && this.rng.NextDouble() < CrossoverProportion
                        ? this.genomeFactory.CreateOffspring(parent, members[this.rng.Next(parents)])
                        : this.genomeFactory.CreateOffspring(parent, simplifying));
                }
            }

            return next;
        }
    }
}
