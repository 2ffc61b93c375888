/*
 * Holds one cluster of genomes together with a center vector and the mean fitness of its members.
 * The constructor seeds the center with the founding genome and links that genome back to the
 * cluster. The Calculate methods then recompute both values from the current members.
 */
using System.Collections.Generic;
using System.Linq;

namespace FaceDetection.Evolution
{
    public sealed class Cluster
    {
        private readonly List<Genome> genomes;

        public IVector Center { get; private set; }

        public double Fitness { get; private set; }

        public Cluster(Genome genome)
        {
            genomes = new List<Genome> { genome, };

            Center = genome;
            genome.Cluster = this;
        }

        public void Add(Genome genome)
        {
            genomes.Add(genome);
        }

        public void Remove(Genome genome)
        {
            genomes.Remove(genome);
        }

        public void Clear()
        {
            genomes.Clear();
        }

        public void CalculateCenter()
        {
            Center = Vector.Center(genomes);
        }

        public void CalculateFitness()
        {
            // Average throws InvalidOperationException when the cluster has no genomes.
            Fitness = genomes.Average(g => g.Fitness);
        }
    }
}
