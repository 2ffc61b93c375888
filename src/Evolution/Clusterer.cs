/*
 * Groups genomes around centers by k-means: InitClusters picks the requested number of starting
 * centers, each new one chosen with probability proportional to a genome's distance from its
 * nearest existing center, and UpdateClusters then reassigns, recomputes and repairs clusters for
 * up to five passes. Each genome records its cluster, which UpdateClusters compares to detect
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FaceDetection.Evolution
{
    public sealed class Clusterer
    {
        private readonly int clustersCount;
        public Clusterer(int clustersCount)
        {
            this.clustersCount = clustersCount;
        }
        public List<Cluster> InitClusters(List<Genome> genomes, Random random)
        {
            var clusters = new List<Cluster> { new Cluster(genomes.GetRandom(random)) };
            while (clusters.Count != this.clustersCount)
            {
                List<double> distances = genomes.Select(g => clusters.Min(c => Vector.Distance(g, c.Center))).ToList();
                var probabilities = new double[distances.Count];
                probabilities[0] = distances[0];
                for (int i = 1; i < distances.Count; i++)
                    probabilities[i] = probabilities[i - 1] + distances[i];
                // The first genome whose running total exceeds a uniform value in [0, total) is
                // chosen: distances 0, 2, 3 give totals 0, 2, 5, so a value of 1 picks the second
                // and 4 the third; a genome at distance 0 is never picked.
                double value = random.NextDouble() * probabilities[probabilities.Length - 1];
                for (int i = 0; i < distances.Count; i++)
                    if (probabilities[i] > value)
                    {
                        clusters.Add(new Cluster(genomes[i]));
                        break;
                    }
            }
            UpdateClusters(clusters, genomes);
            return clusters;
        }
        public void UpdateClusters(List<Cluster> clusters, List<Genome> genomes)
        {
            for (var iteration = 0; iteration < 5; iteration++)
            {
                var changed = false;
                foreach (Genome genome in genomes)
                {
                    Cluster nearest = clusters.MinBy(c => Vector.Distance(c.Center, genome));
                    changed |= nearest != genome.Cluster;
                    genome.Cluster = nearest;
                }

                // A pass where no genome moves ends the loop early.
                if (!changed)
                    return;

                foreach (var cluster in clusters)
                    cluster.Clear();
                foreach (var genome in genomes)
                    genome.Cluster.Add(genome);
                // Each center moves to the mean of its members, so the next pass refines the split.
                foreach (var cluster in clusters)
                    cluster.CalculateCenter();

                // A cluster left with no members is dropped. When the cluster count falls short,
                // the genome farthest from its own center is split off to start a new cluster.
                clusters.RemoveAll(c => genomes.All(g => g.Cluster != c));
                // Only one cluster is added per pass, so several dropped clusters take several
                // passes to replace.
                if (clusters.Count != this.clustersCount)
                {
                    Genome worst = genomes.MinBy(g => -Vector.Distance(g, g.Cluster.Center));
                    worst.Cluster.Remove(worst);
                    clusters.Add(new Cluster(worst));
                }
            }
        }
    }
}
