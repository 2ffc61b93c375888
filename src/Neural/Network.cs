/*
 * Builds a runnable network from node and link genes and evaluates it in one forward sweep. Nodes
 * are stored in ascending depth, so inputs come first and outputs last, which SetInputs and
 * GetOutputs rely on. Call SetInputs, then CalculateOutputs, then read GetOutputs.
 */
namespace FaceDetection.Neural
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Evolution;

    public sealed class Network
    {
        private readonly int inputsCount;
        private readonly int outputsCount;
        private readonly List<Node> nodes;
        private readonly List<Link> links;

        public Network(IEnumerable<NodeGene> nodeGenes, IEnumerable<LinkGene> linkGenes)
        {
            this.inputsCount = 0;
            this.outputsCount = 0;
            this.nodes = new List<Node>();
            this.links = new List<Link>();
            var nodeMap = new Dictionary<int, Node>();

            Node newNode;
            // Sorting by depth gives the activation order. OrderBy is stable, so genes of equal
            // depth keep their given order.
            foreach (var nodeGene in nodeGenes.OrderBy(g => g.Depth))
            {
                if (nodeGene.Type == NodeType.Input)
                {
                    newNode = new InputNode();
                    this.inputsCount++;
                }
                else
                {
                    newNode = new SigmoidNode();
                    if (nodeGene.Type == NodeType.Output)
                    {
                        this.outputsCount++;
                    }
                }

                nodeMap[nodeGene.Id] = newNode;
                this.nodes.Add(newNode);
            }

            // Disabled genes are skipped. A link naming a node id absent from the genes throws
            // from the dictionary lookup.
            foreach (var link in linkGenes.Where(g => g.IsEnabled))
            {
                nodeMap[link.From.Id].AddLink(nodeMap[link.To.Id], link.Weight);
            }
        }
        
        public void SetInputs(IList<double> source)
        {
            // The source needs at least inputsCount values, and any extra values are ignored.
            for (int i = 0; i < this.inputsCount; i++)
            {
                this.nodes[i].Input = source[i];
            }
        }

        public void CalculateOutputs()
        {
            // Inputs come first; every later node's sum starts afresh each pass.
            foreach (var node in this.nodes.Skip(this.inputsCount))
            {
                node.Input = 0;
            }

            // Nodes are activated in ascending depth order.
            foreach (var node in this.nodes)
            {
                node.Activate();
            }
        }

        public IEnumerable<double> GetOutputs()
        {
            // Outputs are the deepest nodes, so they are the last outputsCount nodes.
            for (int i = nodes.Count - this.outputsCount; i < this.nodes.Count; i++)
            {
                yield return this.nodes[i].Output;
            }
        }
    }
}
