/*
 * Encodes one evolvable network as lists of node and link genes. Structural mutations insert
 * factory-made genes through InsertSorted, and weight mutation nudges link weights. Crossover
 * merges two parents by ascending link Id into a new genome. Through IVector, the link list also
 * serves clustering as Id and weight pairs, and CreateNetwork turns the genes into a runnable
 * network.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FaceDetection.Neural;

namespace FaceDetection.Evolution
{
    public sealed class Genome : IVector
    {
        private readonly List<NodeGene> nodes;
        private readonly List<LinkGene> links;

        public double Fitness { get; set; }

        /// <summary>
        /// Population reads this reference to group genomes by cluster.
        /// </summary>
        public Cluster Cluster { get; set; }

        public Genome(GeneFactory factory, Random random)
        {
            nodes = factory.CreateInitialNodes();
            links = factory.CreateInitialLinks();

            foreach (LinkGene link in links)
                link.Weight = random.NextDouble(2);
        }

        private Genome(List<NodeGene> nodes, List<LinkGene> links)
        {
            this.nodes = nodes;
            this.links = links;
        }

        public bool AddNode(GeneFactory factory, Random random)
        {
            // Makes up to five attempts, each building a node from a randomly chosen link, and
            // returns false if InsertSorted rejects every one of them.
            for (int iter = 0; iter < 5; iter++)
            {
                NodeGene node = factory.CreateNode(links.GetRandom(random));

                if (nodes.InsertSorted(node))
                    return true;
            }

            return false;
        }

        public bool AddLink(GeneFactory factory, Random random)
        {
            int iter = 0;

            // Attempts with to.Depth <= from.Depth do not count toward the 5, so a genome with no
            // valid pair never returns.
            while (iter < 5)
            {
                NodeGene from = nodes.GetRandom(random);
                NodeGene to = nodes.GetRandom(random);

                // Links must go from shallower to deeper depth, so the network has no cycles and
                // fires each link's source before its target.
                if (to.Depth <= from.Depth)
                    continue;

                if (links.InsertSorted(factory.CreateLink(from, to)))
                    return true;

                iter++;
            }

            return false;
        }

        public void MutateWeights(double chance, double range, Random random)
        {
            // Each link independently gets a random offset with probability chance, so a chance of
            // 0 leaves every weight as it is.
            foreach (LinkGene link in links)
                if (random.NextDouble() < chance)
                    link.Weight += random.NextDouble(range);

        }

        public static Genome Crossover(Genome first, Genome second, Random random)
        {
            // Swapping puts the fitter parent first; on equal fitness the order given is kept.
            if (first.Fitness < second.Fitness)
                return Crossover(second, first, random);

            List<LinkGene> links = new List<LinkGene>();
            int a = 0, b = 0;

            // Merges the two Id-ordered link lists. Links only in first are kept, links only in
            // second are dropped, and a shared Id takes either parent's link at random. For Ids
            // 1,2,4 and 2,3,4 the child gets 1, a random 2 and a random 4.
            while (a < first.links.Count)
            {
                if (b >= second.links.Count || first.links[a].Id < second.links[b].Id)
                    links.Add(first.links[a++]);
                else if (first.links[a].Id > second.links[b].Id)
                    b++;
                else
                {
                    if (random.Next(2) == 0)
                        links.Add(first.links[a]);
                    else
                        links.Add(second.links[b]);

                    a++;
                    b++;
                }
            }

            // Nodes come only from the fitter parent; links are copies, so the child's mutations
            // leave its parents alone.
            return new Genome(first.nodes.ToList(), links.Select(l => new LinkGene(l.Id, l.From, l.To) { Weight = l.Weight, IsEnabled = l.IsEnabled, IsMutable = l.IsMutable }).ToList());
        }

        public Network CreateNetwork()
        {
            return new Network(nodes, links);
        }

        /// <summary>
        /// Seen as a vector, the genome has one entry per link, given by that link's Id and weight.
        /// </summary>
        int IVector.Count
        {
            get { return links.Count; }
        }

        int IVector.GetId(int index)
        {
            return links[index].Id;
        }

        double IVector.GetWeight(int index)
        {
            return links[index].Weight;
        }
    }
}
