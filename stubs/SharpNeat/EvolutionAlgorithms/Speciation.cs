// Stands in for the SharpNeat library, which no registry serves: own code written from FaceDetection's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using SharpNeat.DistanceMetrics;
using SharpNeat.Genomes.Neat;
using SharpNeat.Utility;

namespace SharpNeat
{
    /// <summary>
    /// A species: its genomes, sorted best first by the evolution algorithm, and its centroid.
    /// </summary>
    public sealed class Specie<TGenome>
    {
        internal Specie(List<TGenome> genomeList, IList<ConnectionGene> centroid)
        {
            GenomeList = genomeList;
            Centroid = centroid;
        }

        public List<TGenome> GenomeList { get; private set; }

        internal IList<ConnectionGene> Centroid { get; private set; }
    }
}

namespace SharpNeat.DistanceMetrics
{
    /// <summary>
    /// Distance of two connection lists sorted by innovation id: matchDistanceCoeff times the weight
    /// difference of a connection both hold, and mismatchDistanceCoeff times the weight plus
    /// mismatchDistanceConstant for one that only one holds.
    /// </summary>
    public sealed class ManhattanDistanceMetric
    {
        private readonly double matchDistanceCoeff;
        private readonly double mismatchDistanceCoeff;
        private readonly double mismatchDistanceConstant;

        public ManhattanDistanceMetric(double matchDistanceCoeff, double mismatchDistanceCoeff, double mismatchDistanceConstant)
        {
            this.matchDistanceCoeff = matchDistanceCoeff;
            this.mismatchDistanceCoeff = mismatchDistanceCoeff;
            this.mismatchDistanceConstant = mismatchDistanceConstant;
        }

        internal double MeasureDistance(IList<ConnectionGene> first, IList<ConnectionGene> second)
        {
            double distance = 0;
            int i = 0, j = 0;
            while (i < first.Count || j < second.Count)
            {
                if (j == second.Count || i < first.Count && first[i].InnovationId < second[j].InnovationId)
                {
                    distance += this.mismatchDistanceCoeff * Math.Abs(first[i++].Weight) + this.mismatchDistanceConstant;
                }
                else if (i == first.Count || first[i].InnovationId > second[j].InnovationId)
                {
                    distance += this.mismatchDistanceCoeff * Math.Abs(second[j++].Weight) + this.mismatchDistanceConstant;
                }
                else
                {
                    distance += this.matchDistanceCoeff * Math.Abs(first[i++].Weight - second[j++].Weight);
                }
            }

            return distance;
        }

        /// <summary>
        /// The connections held by at least half of the lists, each with its mean weight.
        /// </summary>
        internal IList<ConnectionGene> CalculateCentroid(IList<IList<ConnectionGene>> connectionLists)
        {
            return connectionLists.SelectMany(list => list)
                .GroupBy(c => c.InnovationId)
                .Where(group => group.Count() * 2 >= connectionLists.Count)
                .OrderBy(group => group.Key)
                .Select(group => group.First().CreateCopy(group.Average(c => c.Weight)))
                .ToList();
        }
    }
}

namespace SharpNeat.SpeciationStrategies
{
    /// <summary>
    /// Divides a population into species by k-means under a distance metric.
    /// </summary>
    public sealed class ParallelKMeansClusteringStrategy<TGenome>
        where TGenome : NeatGenome
    {
        private const int MaxIterations = 5;

        private readonly ManhattanDistanceMetric distanceMetric;
        private readonly FastRandom rng;

        public ParallelKMeansClusteringStrategy(ManhattanDistanceMetric distanceMetric)
        {
            this.distanceMetric = distanceMetric;
            this.rng = new FastRandom();
        }

        /// <summary>
        /// Starts from the previous species' centroids, or from specieCount random genomes; a specie
        /// left empty takes the genome farthest from its own centroid, so none is empty.
        /// </summary>
        internal List<Specie<TGenome>> SpeciateAll(IList<TGenome> genomeList, int specieCount, IList<Specie<TGenome>> previous)
        {
            var centroids = previous != null
                ? previous.Select(specie => specie.Centroid).ToList()
                : genomeList.OrderBy(g => this.rng.NextDouble()).Take(specieCount).Select(g => (IList<ConnectionGene>)g.ConnectionList).ToList();
            int[] assignment = null;
            for (int iteration = 0; iteration < MaxIterations; iteration++)
            {
                var nearest = genomeList.AsParallel().AsOrdered()
                    .Select(g => Enumerable.Range(0, centroids.Count).OrderBy(k => this.distanceMetric.MeasureDistance(g.ConnectionList, centroids[k])).First())
                    .ToArray();
                bool changed = assignment == null || !nearest.SequenceEqual(assignment);
                assignment = nearest;
                for (int k = 0; k < centroids.Count; k++)
                {
                    if (!assignment.Contains(k))
                    {
                        int farthest = Enumerable.Range(0, genomeList.Count)
                            .Where(i => assignment.Count(a => a == assignment[i]) > 1)
                            .OrderByDescending(i => this.distanceMetric.MeasureDistance(genomeList[i].ConnectionList, centroids[assignment[i]]))
                            .First();
                        assignment[farthest] = k;
                    }
                }

                centroids = Enumerable.Range(0, centroids.Count)
                    .Select(k => this.distanceMetric.CalculateCentroid(Members(genomeList, assignment, k).Select(g => (IList<ConnectionGene>)g.ConnectionList).ToList()))
                    .ToList();
                if (!changed)
                {
                    break;
                }
            }

            return Enumerable.Range(0, centroids.Count).Select(k => new Specie<TGenome>(Members(genomeList, assignment, k).ToList(), centroids[k])).ToList();
        }

        private static IEnumerable<TGenome> Members(IList<TGenome> genomeList, int[] assignment, int k)
        {
            return Enumerable.Range(0, genomeList.Count).Where(i => assignment[i] == k).Select(i => genomeList[i]);
        }
    }
}
