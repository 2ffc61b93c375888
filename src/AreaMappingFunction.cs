/*
 * Connects substrate nodes by closeness. Each target node gets a connection from every source node
 * whose x and y positions both lie within a set distance of its own. As a result, a target sees
 * only a rectangular patch of the source layer.
 */
namespace FaceDetection
{
    using System;
    using System.Collections.Generic;
    using SharpNeat.Decoders.HyperNeat;

    public class AreaMappingFunction : INodeSetMappingFunction
    {
        private readonly double dx;
        private readonly double dy;

        public AreaMappingFunction(double dx, double dy)
        {
            // The 0.001 margin keeps a source that sits exactly dx away, within rounding, inside
            // the strict less-than test below.
            this.dx = dx + 0.001;
            this.dy = dy + 0.001;
        }

        public IEnumerable<SubstrateConnection> GenerateConnections(SubstrateNodeSet srcNodeSet, SubstrateNodeSet tgtNodeSet)
        {
            foreach (var tgtNode in tgtNodeSet.NodeList)
            {
                foreach (var srcNode in srcNodeSet.NodeList)
                {
                    if (Math.Abs(srcNode._position[0] - tgtNode._position[0]) < this.dx && Math.Abs(srcNode._position[1] - tgtNode._position[1]) < this.dy)
                    {
                        yield return new SubstrateConnection(srcNode, tgtNode);
                    }
                }
            }
        }

        public int GetConnectionCountHint(SubstrateNodeSet srcNodeSet, SubstrateNodeSet tgtNodeSet)
        {
            // This is an estimate only, assuming about dx·dy of all source–target pairs pass the
            // distance test.
            return (int)Math.Round(tgtNodeSet.NodeList.Count * srcNodeSet.NodeList.Count * this.dx * this.dy);
        }
    }

}
