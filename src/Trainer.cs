/*
 * Runs repeated SharpNeat evolutions: 30 runs of every factory and decoder pair, each a 500-genome
 * search that stops after generation 1000. RunNeat and the OnNeatUpdate callback share the static
 * loader, algorithm, evaluator, log and extra statistics, so only one run may be active at a time.
 * Each generation appends a tab-separated line to the run's log, and the run's champion genome is
 * then saved as XML beside the log.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;

using SharpNeat.Core;
using SharpNeat.DistanceMetrics;
using SharpNeat.EvolutionAlgorithms;
using SharpNeat.EvolutionAlgorithms.ComplexityRegulation;
using SharpNeat.Genomes.Neat;
using SharpNeat.Phenomes;
using SharpNeat.SpeciationStrategies;

namespace FaceDetection
{
    public static class Trainer
    {
        private static Loader loader;
        private static NeatEvolutionAlgorithm<NeatGenome> neat;
        private static Evaluator evaluator;
        private static string extraStats;
        private static StreamWriter log;

        private static void RunNeat(int alt, int iter, NeatGenomeFactory factory, IGenomeDecoder<NeatGenome, IBlackBox> decoder, double factor)
        {
            // For example, alternative 3 and run 12 give Log/03_0012, a name that Statistics
            // parses back into alternative 3.
            string prefix = Path.Combine("Log", String.Format("{0:00}_{1:0000}", alt, iter));

            // An existing XML file marks a finished run, so restarting Train resumes where it left
            // off.
            if (File.Exists(prefix + ".xml"))
            {
                Console.WriteLine("skipped");
                return;
            }

            try
            {
                // If the log cannot be opened, this run is skipped instead of ending the whole
                // loop.
                log = new StreamWriter(prefix + ".txt");
            }
            catch
            {
                Console.WriteLine("skipped");
                return;
            }

            evaluator = new Evaluator(loader, factor, true);

            var evaluationScheme = new ParallelGenomeListEvaluator<NeatGenome, IBlackBox>(decoder, evaluator);
            var distanceMetric = new ManhattanDistanceMetric(1, 0, 10);
            var speciation = new ParallelKMeansClusteringStrategy<NeatGenome>(distanceMetric);
            var complexRegulation =
                new DefaultComplexityRegulationStrategy(ComplexityCeilingType.Relative, 10);

            var parameters = new NeatEvolutionAlgorithmParameters { SpecieCount = 25 };

            neat = new NeatEvolutionAlgorithm<NeatGenome>(parameters, speciation, complexRegulation);
            
            neat.Initialize(evaluationScheme, factory, 500);
            // An interval of one generation makes the callback fire, and log, every generation.
            neat.UpdateScheme = new UpdateScheme(1);
            neat.UpdateEvent += OnNeatUpdate;
            neat.StartContinue();

            // Waits until the algorithm stops running, which follows the evaluator's stop flag set
            // in OnNeatUpdate.
            while (neat.RunState == RunState.Running)
                Thread.Sleep(TimeSpan.FromSeconds(1));

            // The XML is written last, after the log is closed, so its presence means the run
            // completed.
            log.Close();

            using (XmlWriter writer = XmlWriter.Create(prefix + ".xml", new XmlWriterSettings { Indent = true }))
                NeatGenomeXmlIO.WriteComplete(writer, neat.CurrentChampGenome, true);
        }

        public static void Train()
        {
            Func<NeatGenomeFactory>[] factories = Common.GetFactories();
            Func<IGenomeDecoder<NeatGenome, IBlackBox>>[] decoders = Common.GetDecoders();
            loader = new Loader(true);
            Directory.CreateDirectory("Log");

            Console.WriteLine();

            // Runs are interleaved: run 0 of every alternative comes before run 1 of any.
            for (int iter = 0; iter < 30; iter++)
                for (int alt = 0; alt < factories.Length; alt++)
                {
                    Console.Write("{0,2} : {1,2} | ", iter, alt);
                    // The last argument is 0.5 for runs 0 to 7 and 0.4 from run 8 on.
                    RunNeat(alt, iter, factories[alt]() , decoders[alt](), iter < 8 ? 0.5 : 0.4);
                }
        }

        private static void OnNeatUpdate(object sender, EventArgs e)
        {
            // Once the stop flag is set, later updates write nothing more to the log.
            if (evaluator.StopConditionSatisfied)
                return;

            var stats = neat.Statistics;
            var aux = neat.CurrentChampGenome.EvaluationInfo.AuxFitnessArr;

            // FullyValidate runs only every 50 generations; lines in between repeat its last
            // result.
            if (stats._generation % 50 == 0)
            {
                extraStats =
                    evaluator.FullyValidate(
                        (IBlackBox) neat.CurrentChampGenome.CachedPhenome);
            }

            log.WriteLine(
                "{0}\t{1}\t{2:0.00000}\t{3:0.00000}\t{4:0.00000}\t{5}\t{6}\t{7}\t{8:0.00000}\t{9}\t{10:0.00000}",
                stats._generation, neat.ComplexityRegulationMode ==
                                   ComplexityRegulationMode.Complexifying
                    ? "C"
                    : "S",
                stats._meanFitness,
                stats._meanComplexity,
                neat.CurrentChampGenome.EvaluationInfo.Fitness,
                neat.CurrentChampGenome.Complexity,
                extraStats,
                stats._minSpecieSize,
                neat.SpecieList.Average(s => s.GenomeList.Count),
                stats._maxSpecieSize,
                stats._meanSpecieChampFitness
                );

            log.Flush();

            // Generation 1000 is still logged, then the run is stopped without expanding the sets.
            if (stats._generation >= 1000)
            {
                Console.WriteLine("* |");
                evaluator.StopConditionSatisfied = true;
                return;
            }

            if (stats._generation % 50 == 0 && stats._generation > 0)
            {
                Console.Write("*");
                if (stats._generation % 250 == 0)
                    Console.Write(" ");

                // Takes the first genome of each species, keeps the four fittest and hands their
                // networks to ExpandSets.
                var best =
                    neat.SpecieList.Select(s => s.GenomeList[0])
                        .OrderByDescending(g => g.EvaluationInfo.Fitness)
                        .Take(4)
                        .Select(g => (IBlackBox) g.CachedPhenome)
                        .ToList();

                evaluator.ExpandSets(best);
            }
        }
    }
}
