/*
 * Hands out node and link genes with shared ids, so the same structural change gets the same id
 * wherever it happens. Input and output nodes are built once in the constructor. Links are
 * numbered by their (from, to) pair and hidden nodes by the link they split, in the order they are
 * first requested.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FaceDetection.Evolution
{
    public sealed class GeneFactory
    {
        /// <summary>
        /// Holds the hidden node created for each split link, keyed by link id.
        /// </summary>
        private readonly Dictionary<int, NodeGene> nodes;
        /// <summary>
        /// Holds the id given to each endpoint pair.
        /// </summary>
        private readonly Dictionary<Tuple<NodeGene, NodeGene>, int> links;
        private readonly List<NodeGene> inputs, outputs;

        public GeneFactory(int inputsCount, int outputsCount)
        {
            nodes = new Dictionary<int, NodeGene>();
            links = new Dictionary<Tuple<NodeGene, NodeGene>, int>();

            inputs = new List<NodeGene>(inputsCount);
            outputs = new List<NodeGene>(outputsCount);

            // Inputs and outputs get negative ids counting down from -1, so 2 inputs and 1 output
            // give -1, -2 and -3, leaving 0 and up for hidden nodes. Inputs sit at depth 0 and
            // outputs at depth 1.
            int id = 0;
            for (int i = 0; i < inputsCount; i++)
            {
                inputs.Add(new NodeGene(id = id - 1, NodeType.Input, 0));
            }

            for (int o = 0; o < outputsCount; o++)
            {
                outputs.Add(new NodeGene(id = id - 1, NodeType.Output, 1));
            }
        }

        public List<NodeGene> CreateInitialNodes()
        {
            return inputs.Concat(outputs).ToList();
        }

        public List<LinkGene> CreateInitialLinks()
        {
            // Connects every input to every output; each pair goes through CreateLink, so its id
            // is shared.
            return inputs.SelectMany(i => outputs, CreateLink).ToList();
        }

        public NodeGene CreateNode(LinkGene link)
        {
            NodeGene node;
            // Splitting the same link again returns the same node object. New hidden ids run 0, 1,
            // 2 in creation order, at a depth midway between the link's ends.
            if (!nodes.TryGetValue(link.Id, out node))
            {
                node = new NodeGene(nodes.Count, NodeType.Hidden, (link.From.Depth + link.To.Depth) / 2);
                nodes[link.Id] = node;
            }
            return node;
        }

        public LinkGene CreateLink(NodeGene from, NodeGene to)
        {
            int id;
            var pair = Tuple.Create(from, to);
            // A pair seen before keeps its id, and a new pair gets the count so far. Each call
            // still returns a fresh LinkGene, enabled and mutable.
            if (!links.TryGetValue(pair, out id))
            {
                id = links.Count;
                links[pair] = id;
            }

            return new LinkGene(id, from, to) { IsEnabled = true, IsMutable = true };
        }
    }
}
