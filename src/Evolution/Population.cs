/*
 * Runs generational evolution over a fixed-size list of genomes split into clusters. The
 * constructor builds random genomes, lets the clusterer form the initial clusters and calls
 * EndEpoch to score them. Each AdvanceEpoch then shares slots among clusters by fitness, keeps
 * elites and breeds children within each cluster, and calls EndEpoch again. EndEpoch reclusters,
 * scores each genome with the evaluate callback, and refreshes cluster centers, cluster fitness
 * and the best and average figures.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FaceDetection.Evolution
{
    public sealed class Population
    {
        private readonly Random random;
        private readonly GeneFactory factory;
        private readonly Clusterer clusterer;
        /// <summary>
        /// Scores one network; higher is better, as BestFitness and the fitness-proportional slot
        /// sharing both assume.
        /// </summary>
        private readonly Func<Neural.Network, double> evaluate;

        private readonly double elitePart;
        private readonly double crossoverRate;
        private readonly double mutateRate;

        private readonly List<Genome> genomes;
        private readonly List<Cluster> clusters;

        public double AverageFitness { get; private set; }

        public double BestFitness { get; private set; }

        public Neural.Network BestNetwork { get; private set; }

        public Population(int size, double elitePart, double crossoverRate, double mutateRate, Random random,
                          GeneFactory factory, Clusterer clusterer, Func<Neural.Network, double> evaluate)
        {
            this.random = random;
            this.factory = factory;
            this.clusterer = clusterer;
            this.evaluate = evaluate;

            this.elitePart = elitePart;
            this.crossoverRate = crossoverRate;
            this.mutateRate = mutateRate;

            genomes = new List<Genome>();
            clusters = new List<Cluster>();

            while (genomes.Count != size)
                genomes.Add(new Genome(factory, random));

            clusters = clusterer.InitClusters(genomes, random);
            EndEpoch();
        }

        /// <summary>
        /// Shares genome slots between clusters in proportion to fitness, using the largest
        /// remainder for leftovers, fills each cluster's slots with its best elitePart and with
        /// children bred from it, then scores the new generation.
        /// </summary>
        public void AdvanceEpoch()
        {
            double totalFitness = clusters.Sum(c => c.Fitness);
            int[] numberOfGenomes = new int[clusters.Count];

            Tuple<double, int>[] remainder = new Tuple<double, int>[clusters.Count];

            for (int i = 0; i < clusters.Count; i++)
            {
                // Example: cluster fitnesses 5, 3 and 2 with 7 genomes give raw shares 3.5, 2.1
                // and 1.4, floored to 3, 2 and 1.
                double raw = clusters[i].Fitness / totalFitness * genomes.Count;

                numberOfGenomes[i] = (int)raw;
                remainder[i] = Tuple.Create(raw - numberOfGenomes[i], i);
            }

            // In that example one slot is left, and it goes to the largest remainder, 0.5, so the
            // shares become 4, 2 and 1 and the total equals the population size.
            int left = genomes.Count - numberOfGenomes.Sum();

            foreach (int index in remainder.OrderByDescending(t => t.Item1).Select(t => t.Item2).Take(left))
                numberOfGenomes[index]++;

            var next = new List<Genome>();
            for (int i = 0; i < clusters.Count; i++)
            {
                // Membership is read from each genome's Cluster reference; sorting by descending
                // fitness lets Take pick the elites.
                List<Genome> members = genomes.Where(g => g.Cluster == clusters[i]).OrderByDescending(g => g.Fitness).ToList();
                // Elites number ceil(members × elitePart), capped at the cluster's slot share; for
                // example, 10 members at 0.2 give 2. They pass into the next generation as the
                // same objects and are not mutated.
                int elites = Math.Min(numberOfGenomes[i], (int)Math.Ceiling(members.Count * elitePart));
                next.AddRange(members.Take(elites));

                // A child is a crossover of two members at crossoverRate, else a copy of one; each
                // mutation then happens at mutateRate.
                for (int n = elites; n < numberOfGenomes[i]; n++)
                {
                    Genome parent = members.GetRandom(random);
                    // Crossing a parent with itself yields a fresh copy of its links, so the
                    // mutations below never touch the parent.
                    Genome child = Genome.Crossover(parent, random.NextDouble() < crossoverRate ? members.GetRandom(random) : parent, random);
                    if (random.NextDouble() < mutateRate)
                        child.AddNode(factory, random);
                    if (random.NextDouble() < mutateRate)
                        child.AddLink(factory, random);
                    child.MutateWeights(mutateRate, 1, random);
                    next.Add(child);
                }
            }

            genomes.Clear();
            genomes.AddRange(next);
            EndEpoch();
        }

        /// <summary>
        /// Reclusters and scores the genomes, then moves each cluster's center and refreshes its
        /// fitness from the new scores.
        /// </summary>
        public void EndEpoch()
        {
            // Clustering runs before scoring, so the cluster fitness computed afterwards reflects
            // the new membership.
            clusterer.UpdateClusters(clusters, genomes);

            // Starting at negative infinity lets any real score become the best; on ties the
            // earliest genome is kept.
            BestFitness = Double.NegativeInfinity;

            foreach (Genome genome in genomes)
            {
                var network = genome.CreateNetwork();

                genome.Fitness = evaluate(network);

                if (genome.Fitness > BestFitness)
                {
                    BestFitness = genome.Fitness;
                    BestNetwork = network;
                }
            }

            foreach (Cluster cluster in clusters)
            {
                cluster.CalculateCenter();
                cluster.CalculateFitness();
            }

            AverageFitness = genomes.Average(g => g.Fitness);
        }
    }
}
