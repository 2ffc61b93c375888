// Stands in for the SharpNeat library, which no registry serves: own code written from FaceDetection's callers.
using System.Collections.Generic;
using System.Linq;
using SharpNeat.Phenomes;

namespace SharpNeat.Network
{
    public enum NodeType
    {
        Bias,
        Input,
        Output,
        Hidden
    }

    /// <summary>
    /// A node of a network definition; its function is the library entry ActivationFnId, called with
    /// the node's aux state.
    /// </summary>
    public class NetworkNode
    {
        public NetworkNode(uint id, NodeType nodeType, int activationFnId, double[] auxState = null)
        {
            Id = id;
            NodeType = nodeType;
            ActivationFnId = activationFnId;
            AuxState = auxState;
        }

        public uint Id { get; private set; }

        public NodeType NodeType { get; private set; }

        public int ActivationFnId { get; private set; }

        public double[] AuxState { get; private set; }
    }

    public class NetworkConnection
    {
        public NetworkConnection(uint sourceNodeId, uint targetNodeId, double weight)
        {
            SourceNodeId = sourceNodeId;
            TargetNodeId = targetNodeId;
            Weight = weight;
        }

        public uint SourceNodeId { get; private set; }

        public uint TargetNodeId { get; private set; }

        public double Weight { get; set; }
    }

    public sealed class NodeList : List<NetworkNode>
    {
        public NodeList(int capacity)
            : base(capacity)
        {
        }
    }

    public sealed class ConnectionList : List<NetworkConnection>
    {
        public ConnectionList(int capacity)
            : base(capacity)
        {
        }
    }

    public sealed class NetworkDefinition
    {
        public NetworkDefinition(int inputNodeCount, int outputNodeCount, IActivationFunctionLibrary activationFnLibrary,
                                 IEnumerable<NetworkNode> nodeList, IEnumerable<NetworkConnection> connectionList)
        {
            InputNodeCount = inputNodeCount;
            OutputNodeCount = outputNodeCount;
            ActivationFnLibrary = activationFnLibrary;
            NodeList = nodeList.ToList();
            ConnectionList = connectionList.ToList();
        }

        public int InputNodeCount { get; private set; }

        public int OutputNodeCount { get; private set; }

        public IActivationFunctionLibrary ActivationFnLibrary { get; private set; }

        public List<NetworkNode> NodeList { get; private set; }

        public List<NetworkConnection> ConnectionList { get; private set; }
    }

    public static class FastAcyclicNetworkFactory
    {
        public static IBlackBox CreateFastAcyclicNetwork(NetworkDefinition networkDef)
        {
            return new FastAcyclicNetwork(networkDef);
        }
    }

    /// <summary>
    /// Feed-forward network that fires its nodes in dependency order: the bias node gives 1, an
    /// input node its input signal, and every other node its function of the weighted sum of its
    /// sources. Inputs and outputs are the Input and Output nodes in node list order, as many as the
    /// definition gives.
    /// </summary>
    internal sealed class FastAcyclicNetwork : IBlackBox
    {
        private readonly int[] inputNodes;
        private readonly int[] outputNodes;
        private readonly int[] firingOrder;
        private readonly int[][] sources;
        private readonly double[][] weights;
        private readonly IActivationFunction[] functions;
        private readonly double[][] auxArgs;
        private readonly double[] values;

        public FastAcyclicNetwork(NetworkDefinition definition)
        {
            var nodes = definition.NodeList;
            var indexes = new Dictionary<uint, int>();
            for (int i = 0; i < nodes.Count; i++)
            {
                indexes[nodes[i].Id] = i;
            }

            var incoming = nodes.Select(node => new List<NetworkConnection>()).ToArray();
            foreach (var connection in definition.ConnectionList)
            {
                incoming[indexes[connection.TargetNodeId]].Add(connection);
            }

            this.sources = incoming.Select(list => list.Select(c => indexes[c.SourceNodeId]).ToArray()).ToArray();
            this.weights = incoming.Select(list => list.Select(c => c.Weight).ToArray()).ToArray();
            this.functions = nodes.Select(node => definition.ActivationFnLibrary.GetFunction(node.ActivationFnId).ActivationFunction).ToArray();
            this.auxArgs = nodes.Select(node => node.AuxState).ToArray();
            this.inputNodes = Enumerable.Range(0, nodes.Count).Where(i => nodes[i].NodeType == NodeType.Input).ToArray();
            this.outputNodes = Enumerable.Range(0, nodes.Count).Where(i => nodes[i].NodeType == NodeType.Output).ToArray();
            this.values = new double[nodes.Count];
            InputSignalArray = new double[definition.InputNodeCount];
            OutputSignalArray = new double[definition.OutputNodeCount];

            // Depth-first, every node is placed after all its sources; bias and input nodes are set,
            // not fired.
            var order = new List<int>();
            var visited = new bool[nodes.Count];
            for (int i = 0; i < nodes.Count; i++)
            {
                Visit(i, visited, order);
            }

            this.firingOrder = order.Where(i => nodes[i].NodeType != NodeType.Bias && nodes[i].NodeType != NodeType.Input).ToArray();
            foreach (var i in order.Where(i => nodes[i].NodeType == NodeType.Bias))
            {
                this.values[i] = 1.0;
            }
        }

        /// <summary>
        /// Plain arrays in this stub; the library's black boxes expose their signals as
        /// ISignalArray views instead.
        /// </summary>
        public double[] InputSignalArray { get; private set; }

        public double[] OutputSignalArray { get; private set; }

        public void Activate()
        {
            for (int i = 0; i < this.inputNodes.Length; i++)
            {
                this.values[this.inputNodes[i]] = InputSignalArray[i];
            }

            foreach (int node in this.firingOrder)
            {
                double sum = 0;
                var nodeSources = this.sources[node];
                var nodeWeights = this.weights[node];
                for (int j = 0; j < nodeSources.Length; j++)
                {
                    sum += nodeWeights[j] * this.values[nodeSources[j]];
                }

                this.values[node] = this.functions[node].Calculate(sum, this.auxArgs[node]);
            }

            for (int i = 0; i < this.outputNodes.Length; i++)
            {
                OutputSignalArray[i] = this.values[this.outputNodes[i]];
            }
        }

        /// <summary>
        /// An acyclic network keeps no state from one activation to the next.
        /// </summary>
        public void ResetState()
        {
        }

        private void Visit(int node, bool[] visited, List<int> order)
        {
            if (visited[node])
            {
                return;
            }

            visited[node] = true;
            foreach (int source in this.sources[node])
            {
                Visit(source, visited, order);
            }

            order.Add(node);
        }
    }
}
