/*
 * Turns a genome whose input nodes stand for convolution windows into a network over raw pixels.
 * It adds one input per pixel and shifts every other genome node's id up past them. Each window's
 * pixels are wired to the genome input of the same number, with weights taken from that node's
 * auxiliary state. The genome's own connections are then copied with the shifted ids.
 */
namespace FaceDetection.Convolution
{
    using System.Linq;
    using SharpNeat.Core;
    using SharpNeat.Decoders;
    using SharpNeat.Genomes.Neat;
    using SharpNeat.Network;
    using SharpNeat.Phenomes;

    public class ConvGenomeDecoder : IGenomeDecoder<NeatGenome, IBlackBox>
    {
        private readonly int windowSize;

        private readonly int span;

        private readonly int offset;

        /// <summary>
        /// Holds the input id for pixel (y, x), which is y·windowSize + x + 1, so id 0 stays free
        /// for the genome's first node.
        /// </summary>
        private readonly uint[,] ids;

        public ConvGenomeDecoder(int windowSize, int span, int offset)
        {
            this.windowSize = windowSize;
            this.span = span;
            this.offset = offset;
            this.ids = new uint[windowSize, windowSize];
            uint id = 1;
            for (int y = 0; y < windowSize; y++)
            {
                for (int x = 0; x < windowSize; x++)
                {
                    this.ids[y, x] = id;
                    id++;
                }
            }
        }

        public IBlackBox Decode(NeatGenome genome)
        {
            return Decode(genome, genome.ActivationFnLibrary);
        }

        public IBlackBox Decode(NeatGenome genome, IActivationFunctionLibrary library)
        {
            NodeList nodeList = new NodeList(genome.NodeList.Count + this.windowSize * this.windowSize);
            ConnectionList connectionList = new ConnectionList(genome.ConnectionList.Count + genome.InputNodeCount * this.span * this.span);

            var count = (uint)(this.windowSize * this.windowSize);
            // The genome's first node keeps id 0, matching genome connections from source 0, which
            // are left unshifted below.
            nodeList.Add(genome.NodeList[0]);
            for (int i = 0; i < this.windowSize * this.windowSize; i++)
            {
                nodeList.Add(new NetworkNode((uint)(i + 1), NodeType.Input, 0));
            }

            NodeType type;
            foreach (var node in genome.NodeList.Skip(1))
            {
                // Genome inputs become hidden nodes fed by their window. All ids move up by count
                // so they follow the pixel ids.
                type = node.NodeType == NodeType.Input ? NodeType.Hidden : node.NodeType;
                nodeList.Add(new NetworkNode(node.Id + count, type, 0));
            }

            var cid = 1;
            // Windows go row by row, so window cid pairs with genome node cid. For example, window
            // 20 with span 4 and offset 4 gives starts 0..16: 25 windows of 16 weights each.
            for (int y = 0; y <= this.windowSize - this.span; y += this.offset)
            {
                for (int x = 0; x <= this.windowSize - this.span; x += this.offset)
                {
                    var target = (uint)(this.windowSize * this.windowSize + cid);
                    // The aux state must hold span·span weights, read in the same row-major order
                    // as the pixels.
                    var aux = genome.NodeList[cid].AuxState;
                    var j = 0;
                    for (var k = y; k < y + this.span; k++)
                    {
                        for (var l = x; l < x + this.span; l++)
                        {
                            connectionList.Add(new NetworkConnection(this.ids[k, l], target, aux[j]));
                            j++;
                        }
                    }

                    cid++;
                }
            }

            for (int i = 0; i < genome.ConnectionList.Count; i++)
            {
                var conn = genome.ConnectionList[i];
                var id = conn.SourceNodeId == 0 ? 0 : conn.SourceNodeId + count;
                connectionList.Add(new NetworkConnection(id, conn.TargetNodeId + count, conn.Weight));
            }

            return FastAcyclicNetworkFactory.CreateFastAcyclicNetwork(new NetworkDefinition(this.windowSize * this.windowSize, genome.OutputNeuronCount, library, nodeList, connectionList));
        }
    }
}
