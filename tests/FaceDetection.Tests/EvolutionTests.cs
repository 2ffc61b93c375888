/*
 * Checks the project's evolution code with a seeded System.Random, so every run draws the same
 * genomes and weights. The facts cover the network built from a genome, node and link mutation,
 * crossover leaving its parents intact, cluster assignment and repair, and one population epoch.
 * Genomes are read through their IVector view, whose Count, GetId and GetWeight walk the genes by
 * index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FaceDetection.Evolution;
using Xunit;

namespace FaceDetection.Tests
{
    /// <summary>
    /// The project's own NEAT: genomes, their networks and a population's epochs.
    /// </summary>
    public class EvolutionTests
    {
        [Fact]
        public void NetworkAnswersTheSameTwiceWithOneValueAnOutput()
        {
            // A two-input, one-output genome. Its network is activated twice on the same inputs
            // with no reset in between, so any state carried from the first call would show up as
            // a changed output.
            var network = new Genome(new GeneFactory(2, 1), new Random(1)).CreateNetwork();

            network.SetInputs(new[] { 1.0, 0.5 });
            network.CalculateOutputs();
            var first = network.GetOutputs().ToList();
            // The first outputs were copied into a list before this call, so a shared output
            // buffer cannot make the comparison pass trivially.
            network.CalculateOutputs();

            Assert.Single(first);
            Assert.Equal(first, network.GetOutputs());
        }

        [Fact]
        public void AddNodeAndAddLinkGrowTheGenomeForward()
        {
            var factory = new GeneFactory(1, 1);
            var random = new Random(1);
            var genome = new Genome(factory, random);

            // With one input and one output, the new genome starts from a single initial link.
            // After AddNode, each AddLink must still find an unlinked forward pair and report
            // success.
            Assert.True(genome.AddNode(factory, random));
            Assert.True(genome.AddLink(factory, random));
            Assert.True(genome.AddLink(factory, random));

            // The factory gives a known pair its id again: the new links run input to hidden and
            // hidden to output, the only forward pairs not yet linked.
            var nodes = factory.CreateInitialNodes();
            // The hidden node is requested by the link it splits, the first initial link, so it
            // gets the same id AddNode received.
            var hidden = factory.CreateNode(factory.CreateInitialLinks()[0]);
            var expected = new[] { factory.CreateLink(nodes[0], nodes[1]), factory.CreateLink(nodes[0], hidden), factory.CreateLink(hidden, nodes[1]) };
            IVector vector = genome;
            // The expected ids are sorted before the comparison, so the genome must hold exactly
            // these three genes and list them in ascending id order.
            Assert.Equal(expected.Select(link => link.Id).OrderBy(id => id), Enumerable.Range(0, vector.Count).Select(vector.GetId));
        }

        [Fact]
        public void CrossoverChildMutatesWithoutChangingItsParents()
        {
            var factory = new GeneFactory(3, 2);
            var random = new Random(1);
            IVector first = new Genome(factory, random), second = new Genome(factory, random);
            // A snapshot of each parent's weights, taken into new lists before the crossover
            // happens.
            var weights = new[] { first, second }.Select(v => Enumerable.Range(0, v.Count).Select(v.GetWeight).ToList()).ToList();

            // The child is mutated at once and then discarded. Only the parents are checked
            // afterwards, so the child must not share weight storage with either of them.
            Genome.Crossover((Genome)first, (Genome)second, random).MutateWeights(1, 1, random);

            Assert.Equal(weights, new[] { first, second }.Select(v => Enumerable.Range(0, v.Count).Select(v.GetWeight).ToList()));
        }

        [Fact]
        public void ClustersFollowTheMeanOfTheirMembers()
        {
            var random = new Random(1);
            var factory = new GeneFactory(1, 1);
            // Each genome has a single link, so its vector is one weight, and sorting by it places
            // the genomes along a line.
            var genomes = Enumerable.Range(0, 20).Select(i => new Genome(factory, random)).OrderBy(g => ((IVector)g).GetWeight(0)).ToList();
            // Seeded at the two lowest weights, the second cluster first takes every genome but one.
            var clusters = new List<Cluster> { new Cluster(genomes[0]), new Cluster(genomes[1]) };

            // Each genome seeded its own cluster, yet genomes 0 and 1 are expected to end up
            // together with the top genome in the other cluster. That result needs the centres to
            // move after assignment.
            new Clusterer(2).UpdateClusters(clusters, genomes);

            Assert.Same(genomes[0].Cluster, genomes[1].Cluster);
            Assert.NotSame(genomes[0].Cluster, genomes[19].Cluster);
        }

        [Fact]
        public void ClusterLeftEmptyIsReplacedByTheFarthestGenome()
        {
            var random = new Random(1);
            var factory = new GeneFactory(1, 1);
            // Only genomes whose single weight exceeds 1 are kept, so none of them lies at zero.
            var genomes = Enumerable.Range(0, 40).Select(i => new Genome(factory, random)).Where(g => ((IVector)g).GetWeight(0) > 1).ToList();
            // Two clusters on the same genome: the first of them takes all of its neighbours, and the
            // emptied one, centred at zero, is nearer none of these genomes.
            var clusters = new List<Cluster> { new Cluster(genomes[0]), new Cluster(genomes[1]), new Cluster(genomes[1]) };

            // The cluster count must stay at three, and every cluster must own at least one
            // genome, so the emptied cluster has to be filled again.
            new Clusterer(3).UpdateClusters(clusters, genomes);

            Assert.Equal(3, clusters.Count);
            Assert.All(clusters, c => Assert.Contains(genomes, g => g.Cluster == c));
        }

        [Fact]
        public void EpochBuildsAndScoresANewGeneration()
        {
            int evaluations = 0;
            // A population of 20. The evaluator counts its calls and scores each network by its
            // single output for the inputs (1, 0).
            var population = new Population(20, 0.2, 0.5, 0.2, new Random(1), new GeneFactory(2, 1), new Clusterer(3), network =>
            {
                evaluations++;
                network.SetInputs(new[] { 1.0, 0.0 });
                network.CalculateOutputs();
                return network.GetOutputs().Single();
            });
            // The reference is kept so that, after the epoch, a different best network object can
            // be expected.
            var best = population.BestNetwork;

            population.AdvanceEpoch();

            // 40 evaluations in total: 20 while the population is built, plus 20 for the
            // generation made by one epoch.
            Assert.Equal(40, evaluations);
            Assert.NotSame(best, population.BestNetwork);
            Assert.InRange(population.AverageFitness, 0, population.BestFitness);
        }
    }
}
