// Stands in for the SharpNeat library, which no registry serves: own code written from FaceDetection's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using SharpNeat.Core;
using SharpNeat.Network;
using SharpNeat.Utility;

namespace SharpNeat.Genomes.Neat
{
    /// <summary>
    /// Makes, mutates and crosses genomes. Innovation ids are shared by nodes and connections and
    /// kept per factory, so the same structure gets the same ids within a run.
    /// </summary>
    public class NeatGenomeFactory : IGenomeFactory<NeatGenome>
    {
        protected readonly IActivationFunctionLibrary _activationFnLibrary;

        private const int AddConnectionAttempts = 5;
        private const double WeightMutationChance = 0.1;

        private readonly int inputNeuronCount;
        private readonly int outputNeuronCount;
        private readonly ZigguratGaussianSampler gaussian;
        /// <summary>
        /// Ids are kept for every connection and split node made during the run, with no limit,
        /// unlike the SharpNeat library, which remembers only recent additions in a fixed-size
        /// circular buffer, so an old structure found again there can get a new id.
        /// </summary>
        private readonly Dictionary<Tuple<uint, uint>, uint> connectionIds;
        private readonly Dictionary<uint, uint> splitNodeIds;
        private uint nextId;

        public NeatGenomeFactory(int inputNeuronCount, int outputNeuronCount, IActivationFunctionLibrary activationFnLibrary, NeatGenomeParameters neatGenomeParams)
        {
            this.inputNeuronCount = inputNeuronCount;
            this.outputNeuronCount = outputNeuronCount;
            _activationFnLibrary = activationFnLibrary;
            NeatGenomeParameters = neatGenomeParams;
            Rng = new FastRandom();
            this.gaussian = new ZigguratGaussianSampler(Rng);
            this.connectionIds = new Dictionary<Tuple<uint, uint>, uint>();
            this.splitNodeIds = new Dictionary<uint, uint>();
            this.nextId = (uint)(inputNeuronCount + outputNeuronCount + 1);
        }

        public FastRandom Rng { get; private set; }

        public IActivationFunctionLibrary ActivationFnLibrary
        {
            get { return _activationFnLibrary; }
        }

        public NeatGenomeParameters NeatGenomeParameters { get; private set; }

        /// <summary>
        /// Every neuron the factory makes passes through here. This one gives the library's first
        /// function.
        /// </summary>
        public virtual NeuronGene CreateNeuronGene(uint innovationId, NodeType neuronType)
        {
            return new NeuronGene(innovationId, neuronType, _activationFnLibrary.GetFunctionList()[0].Id);
        }

        /// <summary>
        /// Genomes of bias, inputs and outputs, each with InitialInterconnectionsProportion of the
        /// input-to-output connections (at least one).
        /// </summary>
        public List<NeatGenome> CreateGenomeList(int count)
        {
            var genomes = new List<NeatGenome>(count);
            while (genomes.Count < count)
            {
                var nodes = new List<NeuronGene> { CreateNeuronGene(0, NodeType.Bias) };
                for (uint id = 1; id <= this.inputNeuronCount + this.outputNeuronCount; id++)
                {
                    nodes.Add(CreateNeuronGene(id, id <= this.inputNeuronCount ? NodeType.Input : NodeType.Output));
                }

                var pairs = nodes.Where(n => n.NodeType == NodeType.Input)
                    .SelectMany(input => nodes.Where(n => n.NodeType == NodeType.Output), Tuple.Create)
                    .ToList();
                var chosen = pairs.Where(pair => Rng.NextDouble() < NeatGenomeParameters.InitialInterconnectionsProportion).ToList();
                if (chosen.Count == 0)
                {
                    chosen.Add(pairs[Rng.Next(pairs.Count)]);
                }

                var connections = chosen.Select(pair => CreateConnection(pair.Item1.Id, pair.Item2.Id, RandomWeight())).ToList();
                genomes.Add(new NeatGenome(_activationFnLibrary, nodes, SortConnections(connections)));
            }

            return genomes;
        }

        /// <summary>
        /// A copy of the parent with one mutation, drawn by the parameters' probabilities; one that
        /// cannot be made falls back to a weight mutation.
        /// </summary>
        public NeatGenome CreateOffspring(NeatGenome parent, bool simplifying)
        {
            var genome = new NeatGenome(_activationFnLibrary,
                                        parent.NodeList.Select(node => node.CreateCopy(node.AuxState)).ToList(),
                                        parent.ConnectionList.Select(c => c.CreateCopy(c.Weight)).ToList());
            var p = NeatGenomeParameters;
            double adding = p.AddNodeMutationProbability + p.AddConnectionMutationProbability;
            double[] probabilities =
            {
                p.ConnectionWeightMutationProbability,
                simplifying ? 0 : p.AddNodeMutationProbability,
                simplifying ? 0 : p.AddConnectionMutationProbability,
                p.DeleteConnectionMutationProbability + (simplifying ? adding : 0),
                p.NodeAuxStateMutationProbability
            };

            double value = Rng.NextDouble() * probabilities.Sum();
            int kind = 0;
            while (kind < probabilities.Length - 1 && (value -= probabilities[kind]) >= 0)
            {
                kind++;
            }

            bool mutated = kind == 1 ? AddNode(genome)
                         : kind == 2 ? AddConnection(genome)
                         : kind == 3 ? DeleteConnection(genome)
                         : kind == 4 && MutateAuxState(genome);
            if (!mutated)
            {
                MutateWeights(genome);
            }

            return genome;
        }

        /// <summary>
        /// The fitter parent's structure; where both parents have a gene, its weight or aux state
        /// comes from either at random.
        /// </summary>
        public NeatGenome CreateOffspring(NeatGenome parent1, NeatGenome parent2)
        {
            var fitter = parent1.EvaluationInfo.Fitness >= parent2.EvaluationInfo.Fitness ? parent1 : parent2;
            var other = fitter == parent1 ? parent2 : parent1;
            var otherNodes = other.NodeList.ToDictionary(node => node.Id);
            var otherConnections = other.ConnectionList.ToDictionary(c => c.InnovationId);

            NeuronGene match;
            ConnectionGene matchConnection;
            var nodes = fitter.NodeList.Select(node => node.CreateCopy(
                node.AuxState != null && otherNodes.TryGetValue(node.Id, out match) && match.AuxState != null && Rng.NextBool() ? match.AuxState : node.AuxState)).ToList();
            var connections = fitter.ConnectionList.Select(c => c.CreateCopy(
                otherConnections.TryGetValue(c.InnovationId, out matchConnection) && Rng.NextBool() ? matchConnection.Weight : c.Weight)).ToList();
            return new NeatGenome(_activationFnLibrary, nodes, connections);
        }

        private void MutateWeights(NeatGenome genome)
        {
            var connections = genome.ConnectionList;
            if (connections.Count == 0)
            {
                return;
            }

            // One connection always changes, every other one by chance.
            int pick = Rng.Next(connections.Count);
            for (int i = 0; i < connections.Count; i++)
            {
                if (i == pick || Rng.NextDouble() < WeightMutationChance)
                {
                    connections[i].Weight = ClampWeight(connections[i].Weight + this.gaussian.NextSample(0, 1));
                }
            }
        }

        /// <summary>
        /// Splits a connection with a new hidden node: weight 1 into the node, the old weight out.
        /// </summary>
        private bool AddNode(NeatGenome genome)
        {
            if (genome.ConnectionList.Count == 0)
            {
                return false;
            }

            var split = genome.ConnectionList[Rng.Next(genome.ConnectionList.Count)];
            uint nodeId;
            if (!this.splitNodeIds.TryGetValue(split.InnovationId, out nodeId))
            {
                nodeId = this.splitNodeIds[split.InnovationId] = this.nextId++;
            }

            if (genome.NodeList.Any(node => node.Id == nodeId))
            {
                return false;
            }

            genome.NodeList.Add(CreateNeuronGene(nodeId, NodeType.Hidden));
            genome.ConnectionList.Remove(split);
            genome.ConnectionList.Add(CreateConnection(split.SourceNodeId, nodeId, 1.0));
            genome.ConnectionList.Add(CreateConnection(nodeId, split.TargetNodeId, split.Weight));
            SortConnections(genome.ConnectionList);
            return true;
        }

        /// <summary>
        /// Joins two unjoined nodes; with FeedforwardOnly, never so as to close a cycle.
        /// </summary>
        private bool AddConnection(NeatGenome genome)
        {
            var targets = genome.NodeList.Where(n => n.NodeType == NodeType.Output || n.NodeType == NodeType.Hidden).ToList();
            for (int attempt = 0; attempt < AddConnectionAttempts; attempt++)
            {
                uint source = genome.NodeList[Rng.Next(genome.NodeList.Count)].Id;
                uint target = targets[Rng.Next(targets.Count)].Id;
                if (source == target || genome.ConnectionList.Any(c => c.SourceNodeId == source && c.TargetNodeId == target) ||
                    NeatGenomeParameters.FeedforwardOnly && Reaches(genome, target, source))
                {
                    continue;
                }

                genome.ConnectionList.Add(CreateConnection(source, target, RandomWeight()));
                SortConnections(genome.ConnectionList);
                return true;
            }

            return false;
        }

        private bool DeleteConnection(NeatGenome genome)
        {
            if (genome.ConnectionList.Count < 2)
            {
                return false;
            }

            genome.ConnectionList.RemoveAt(Rng.Next(genome.ConnectionList.Count));
            return true;
        }

        /// <summary>
        /// Mutates the aux state of one node whose function accepts aux args, through that function.
        /// </summary>
        private bool MutateAuxState(NeatGenome genome)
        {
            var nodes = genome.NodeList.Where(n => n.AuxState != null && _activationFnLibrary.GetFunction(n.ActivationFnId).ActivationFunction.AcceptsAuxArgs).ToList();
            if (nodes.Count == 0)
            {
                return false;
            }

            var node = nodes[Rng.Next(nodes.Count)];
            _activationFnLibrary.GetFunction(node.ActivationFnId).ActivationFunction.MutateAuxArgs(node.AuxState, Rng, this.gaussian, NeatGenomeParameters.ConnectionWeightRange);
            return true;
        }

        private static bool Reaches(NeatGenome genome, uint from, uint to)
        {
            var reached = new HashSet<uint> { from };
            var pending = new Stack<uint>(reached);
            while (pending.Count > 0)
            {
                uint node = pending.Pop();
                if (node == to)
                {
                    return true;
                }

                foreach (var c in genome.ConnectionList.Where(c => c.SourceNodeId == node && reached.Add(c.TargetNodeId)))
                {
                    pending.Push(c.TargetNodeId);
                }
            }

            return false;
        }

        private ConnectionGene CreateConnection(uint source, uint target, double weight)
        {
            uint id;
            var pair = Tuple.Create(source, target);
            if (!this.connectionIds.TryGetValue(pair, out id))
            {
                id = this.connectionIds[pair] = this.nextId++;
            }

            return new ConnectionGene(id, source, target, weight);
        }

        private static List<ConnectionGene> SortConnections(List<ConnectionGene> connections)
        {
            connections.Sort((a, b) => a.InnovationId.CompareTo(b.InnovationId));
            return connections;
        }

        private double RandomWeight()
        {
            return (Rng.NextDouble() * 2.0 - 1.0) * NeatGenomeParameters.ConnectionWeightRange;
        }

        private double ClampWeight(double weight)
        {
            return Math.Max(-NeatGenomeParameters.ConnectionWeightRange, Math.Min(NeatGenomeParameters.ConnectionWeightRange, weight));
        }
    }
}
