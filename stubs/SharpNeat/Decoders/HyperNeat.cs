// Stands in for the SharpNeat library, which no registry serves: own code written from FaceDetection's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using SharpNeat.Core;
using SharpNeat.Genomes.Neat;
using SharpNeat.Network;
using SharpNeat.Phenomes;

namespace SharpNeat.Decoders
{
    /// <summary>
    /// How a decoded network is run; every network here is acyclic, fired once in dependency order.
    /// </summary>
    public sealed class NetworkActivationScheme
    {
        private NetworkActivationScheme()
        {
        }

        /// <summary>
        /// Only an acyclic scheme can be made here, and the object carries no settings. SharpNeat's
        /// scheme records whether a network is acyclic and also offers cyclic schemes with their
        /// own activation settings.
        /// </summary>
        public static NetworkActivationScheme CreateAcyclicScheme()
        {
            return new NetworkActivationScheme();
        }
    }
}

namespace SharpNeat.Decoders.HyperNeat
{
    public sealed class SubstrateNode
    {
        public readonly uint _id;

        public readonly double[] _position;

        public SubstrateNode(uint id, double[] position)
        {
            _id = id;
            _position = position;
        }
    }

    public sealed class SubstrateNodeSet
    {
        public SubstrateNodeSet()
        {
            NodeList = new List<SubstrateNode>();
        }

        public List<SubstrateNode> NodeList { get; private set; }
    }

    public sealed class SubstrateConnection
    {
        public readonly SubstrateNode _srcNode;

        public readonly SubstrateNode _tgtNode;

        public SubstrateConnection(SubstrateNode srcNode, SubstrateNode tgtNode)
        {
            _srcNode = srcNode;
            _tgtNode = tgtNode;
        }
    }

    public interface INodeSetMappingFunction
    {
        IEnumerable<SubstrateConnection> GenerateConnections(SubstrateNodeSet srcNodeSet, SubstrateNodeSet tgtNodeSet);

        int GetConnectionCountHint(SubstrateNodeSet srcNodeSet, SubstrateNodeSet tgtNodeSet);
    }

    /// <summary>
    /// The connections a CPPN is asked about between two node sets, given by set index.
    /// </summary>
    public sealed class NodeSetMapping
    {
        private readonly int sourceSetIndex;
        private readonly int targetSetIndex;
        private readonly INodeSetMappingFunction mappingFunction;

        private NodeSetMapping(int sourceSetIndex, int targetSetIndex, INodeSetMappingFunction mappingFunction)
        {
            this.sourceSetIndex = sourceSetIndex;
            this.targetSetIndex = targetSetIndex;
            this.mappingFunction = mappingFunction;
        }

        /// <summary>
        /// Every pair of nodes, or, given a distance, the pairs no farther apart than that.
        /// </summary>
        public static NodeSetMapping Create(int sourceSetIndex, int targetSetIndex, double? maximumConnectionDistance)
        {
            return new NodeSetMapping(sourceSetIndex, targetSetIndex, new DistanceMappingFunction(maximumConnectionDistance));
        }

        public static NodeSetMapping Create(int sourceSetIndex, int targetSetIndex, INodeSetMappingFunction mappingFunction)
        {
            return new NodeSetMapping(sourceSetIndex, targetSetIndex, mappingFunction);
        }

        internal List<SubstrateConnection> GenerateConnections(IList<SubstrateNodeSet> nodeSets)
        {
            var connections = new List<SubstrateConnection>(this.mappingFunction.GetConnectionCountHint(nodeSets[this.sourceSetIndex], nodeSets[this.targetSetIndex]));
            connections.AddRange(this.mappingFunction.GenerateConnections(nodeSets[this.sourceSetIndex], nodeSets[this.targetSetIndex]));
            return connections;
        }

        internal static double Distance(double[] first, double[] second)
        {
            return Math.Sqrt(first.Zip(second, (a, b) => (a - b) * (a - b)).Sum());
        }

        private sealed class DistanceMappingFunction : INodeSetMappingFunction
        {
            private readonly double? maximumDistance;

            public DistanceMappingFunction(double? maximumDistance)
            {
                this.maximumDistance = maximumDistance;
            }

            public IEnumerable<SubstrateConnection> GenerateConnections(SubstrateNodeSet srcNodeSet, SubstrateNodeSet tgtNodeSet)
            {
                return from tgt in tgtNodeSet.NodeList
                       from src in srcNodeSet.NodeList
                       where this.maximumDistance == null || Distance(src._position, tgt._position) <= this.maximumDistance
                       select new SubstrateConnection(src, tgt);
            }

            public int GetConnectionCountHint(SubstrateNodeSet srcNodeSet, SubstrateNodeSet tgtNodeSet)
            {
                return srcNodeSet.NodeList.Count * tgtNodeSet.NodeList.Count;
            }
        }
    }

    /// <summary>
    /// Node set 0 holds the inputs, node set 1 the outputs, the others are hidden; every node uses
    /// the library's function activationFnId.
    /// </summary>
    public sealed class Substrate
    {
        private readonly IActivationFunctionLibrary activationFnLibrary;
        private readonly double weightThreshold;
        private readonly double maxWeight;
        private readonly int inputCount;
        private readonly int outputCount;
        private readonly NodeList nodes;
        private readonly List<SubstrateNode> biasedNodes;
        private readonly List<SubstrateConnection> connections;

        public Substrate(IList<SubstrateNodeSet> nodeSetList, IActivationFunctionLibrary activationFnLibrary, int activationFnId,
                         double weightThreshold, double maxWeight, IList<NodeSetMapping> nodeSetMappingList)
        {
            this.activationFnLibrary = activationFnLibrary;
            this.weightThreshold = weightThreshold;
            this.maxWeight = maxWeight;
            this.inputCount = nodeSetList[0].NodeList.Count;
            this.outputCount = nodeSetList[1].NodeList.Count;
            this.nodes = new NodeList(nodeSetList.Sum(set => set.NodeList.Count) + 1) { new NetworkNode(0, NodeType.Bias, activationFnId) };
            for (int i = 0; i < nodeSetList.Count; i++)
            {
                var type = i == 0 ? NodeType.Input : i == 1 ? NodeType.Output : NodeType.Hidden;
                this.nodes.AddRange(nodeSetList[i].NodeList.Select(node => new NetworkNode(node._id, type, activationFnId)));
            }

            this.biasedNodes = nodeSetList.Skip(1).SelectMany(set => set.NodeList).ToList();
            this.connections = nodeSetMappingList.SelectMany(mapping => mapping.GenerateConnections(nodeSetList)).ToList();
        }

        /// <summary>
        /// Asks the CPPN about every mapped connection, from the source's and the target's positions,
        /// and about every hidden and output node's bias, from the origin to the node.
        /// </summary>
        internal IBlackBox CreateNetwork(IBlackBox cppn, bool lengthCppnInput)
        {
            var networkConnections = new ConnectionList(this.connections.Count + this.biasedNodes.Count);
            foreach (var connection in this.connections)
            {
                double weight = Query(cppn, connection._srcNode._position, connection._tgtNode._position, 0, lengthCppnInput);
                if (weight != 0)
                {
                    networkConnections.Add(new NetworkConnection(connection._srcNode._id, connection._tgtNode._id, weight));
                }
            }

            foreach (var node in this.biasedNodes)
            {
                double weight = Query(cppn, new double[node._position.Length], node._position, 1, lengthCppnInput);
                if (weight != 0)
                {
                    networkConnections.Add(new NetworkConnection(0, node._id, weight));
                }
            }

            return FastAcyclicNetworkFactory.CreateFastAcyclicNetwork(new NetworkDefinition(this.inputCount, this.outputCount, this.activationFnLibrary, this.nodes, networkConnections));
        }

        /// <summary>
        /// CPPN output number 'output', clamped to [-1, 1]; under weightThreshold in size it is 0, past
        /// it the rest is scaled into [-maxWeight, maxWeight].
        /// </summary>
        private double Query(IBlackBox cppn, double[] source, double[] target, int output, bool lengthCppnInput)
        {
            var inputs = source.Concat(target).ToList();
            if (lengthCppnInput)
            {
                inputs.Add(NodeSetMapping.Distance(source, target));
            }

            inputs.CopyTo(cppn.InputSignalArray);
            cppn.Activate();
            double value = Math.Max(-1.0, Math.Min(1.0, cppn.OutputSignalArray[output]));
            if (Math.Abs(value) < this.weightThreshold)
            {
                return 0;
            }

            return Math.Sign(value) * (Math.Abs(value) - this.weightThreshold) / (1.0 - this.weightThreshold) * this.maxWeight;
        }
    }

    /// <summary>
    /// Decodes a CPPN genome into the substrate's network.
    /// </summary>
    public sealed class HyperNeatDecoder : IGenomeDecoder<NeatGenome, IBlackBox>
    {
        private readonly Substrate substrate;
        private readonly bool lengthCppnInput;

        /// <summary>
        /// Both activation-scheme arguments are ignored, so Decode always builds fast acyclic
        /// networks. SharpNeat's decoder instead uses them to choose how the CPPN and the substrate
        /// network are built.
        /// </summary>
        public HyperNeatDecoder(Substrate substrate, NetworkActivationScheme activationSchemeCppn, NetworkActivationScheme activationSchemeSubstrate, bool lengthCppnInput)
        {
            this.substrate = substrate;
            this.lengthCppnInput = lengthCppnInput;
        }

        public IBlackBox Decode(NeatGenome genome)
        {
            var cppn = FastAcyclicNetworkFactory.CreateFastAcyclicNetwork(new NetworkDefinition(
                genome.InputNodeCount, genome.OutputNeuronCount, genome.ActivationFnLibrary, genome.NodeList, genome.ConnectionList));
            return this.substrate.CreateNetwork(cppn, this.lengthCppnInput);
        }
    }
}
