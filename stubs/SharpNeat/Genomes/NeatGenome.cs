// Stands in for the SharpNeat library, which no registry serves: own code written from FaceDetection's callers.
using System.Collections.Generic;
using System.Linq;
using SharpNeat.Core;
using SharpNeat.Network;

namespace SharpNeat.Genomes.Neat
{
    /// <summary>
    /// A genome's neuron; it is a network node as it stands.
    /// </summary>
    public sealed class NeuronGene : NetworkNode
    {
        public NeuronGene(uint innovationId, NodeType nodeType, int activationFnId, double[] auxState = null)
            : base(innovationId, nodeType, activationFnId, auxState)
        {
        }

        internal NeuronGene CreateCopy(double[] auxState)
        {
            return new NeuronGene(Id, NodeType, ActivationFnId, auxState == null ? null : (double[])auxState.Clone());
        }
    }

    public sealed class ConnectionGene : NetworkConnection
    {
        public ConnectionGene(uint innovationId, uint sourceNodeId, uint targetNodeId, double weight)
            : base(sourceNodeId, targetNodeId, weight)
        {
            InnovationId = innovationId;
        }

        public uint InnovationId { get; private set; }

        internal ConnectionGene CreateCopy(double weight)
        {
            return new ConnectionGene(InnovationId, SourceNodeId, TargetNodeId, weight);
        }
    }

    /// <summary>
    /// Nodes in the order bias (id 0), inputs (input i has id i), outputs, hidden; connections in
    /// ascending innovation id.
    /// </summary>
    public class NeatGenome
    {
        public NeatGenome(IActivationFunctionLibrary activationFnLibrary, List<NeuronGene> nodeList, List<ConnectionGene> connectionList)
        {
            ActivationFnLibrary = activationFnLibrary;
            NodeList = nodeList;
            ConnectionList = connectionList;
            InputNodeCount = nodeList.Count(node => node.NodeType == NodeType.Input);
            OutputNeuronCount = nodeList.Count(node => node.NodeType == NodeType.Output);
            EvaluationInfo = new FitnessInfo(0, null);
        }

        public IActivationFunctionLibrary ActivationFnLibrary { get; private set; }

        public List<NeuronGene> NodeList { get; private set; }

        public List<ConnectionGene> ConnectionList { get; private set; }

        public int InputNodeCount { get; private set; }

        public int OutputNeuronCount { get; private set; }

        public FitnessInfo EvaluationInfo { get; set; }

        /// <summary>
        /// The connection count.
        /// </summary>
        public double Complexity
        {
            get { return ConnectionList.Count; }
        }

        public object CachedPhenome { get; set; }
    }

    public sealed class NeatGenomeParameters
    {
        /// <summary>
        /// Only ConnectionWeightRange gets a default here, and every other property starts at 0 or
        /// false. SharpNeat gives the mutation probabilities and the initial interconnection
        /// proportion nonzero defaults.
        /// </summary>
        public NeatGenomeParameters()
        {
            ConnectionWeightRange = 5;
        }

        public double ConnectionWeightRange { get; set; }

        public double InitialInterconnectionsProportion { get; set; }

        public bool FeedforwardOnly { get; set; }

        public double ConnectionWeightMutationProbability { get; set; }

        public double AddNodeMutationProbability { get; set; }

        public double AddConnectionMutationProbability { get; set; }

        public double DeleteConnectionMutationProbability { get; set; }

        public double NodeAuxStateMutationProbability { get; set; }
    }
}
