// Stands in for the SharpNeat library, which no registry serves: own code written from FaceDetection's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using SharpNeat.Network;

namespace SharpNeat.Genomes.Neat
{
    /// <summary>
    /// Genome files: a Root element holding the activation functions and, under Networks, one
    /// Network element a genome with its nodes and connections.
    /// </summary>
    public static class NeatGenomeXmlIO
    {
        public static void WriteComplete(XmlWriter xw, NeatGenome genome, bool nodeFnIds)
        {
            new XElement("Root",
                new XElement("ActivationFunctions", genome.ActivationFnLibrary.GetFunctionList().Select(info =>
                    new XElement("Fn", new XAttribute("id", info.Id), new XAttribute("name", info.ActivationFunction.FunctionId), new XAttribute("prob", info.SelectionProbability)))),
                new XElement("Networks", new XElement("Network",
                    new XElement("Nodes", genome.NodeList.Select(node =>
                        new XElement("Node",
                            new XAttribute("type", node.NodeType),
                            new XAttribute("id", node.Id),
                            nodeFnIds ? new XAttribute("fnId", node.ActivationFnId) : null,
                            node.AuxState == null ? null : new XAttribute("aux", string.Join(" ", node.AuxState.Select(XmlConvert.ToString)))))),
                    new XElement("Connections", genome.ConnectionList.Select(c =>
                        new XElement("Con", new XAttribute("id", c.InnovationId), new XAttribute("src", c.SourceNodeId), new XAttribute("tgt", c.TargetNodeId), new XAttribute("wght", c.Weight)))))))
                .WriteTo(xw);
        }

        /// <summary>
        /// Reads the Network element the reader stands on; the genome has no activation function
        /// library.
        /// </summary>
        public static NeatGenome ReadGenome(XmlReader xr, bool nodeFnIds)
        {
            return ReadGenome((XElement)XNode.ReadFrom(xr), nodeFnIds, null);
        }

        /// <summary>
        /// Reads every genome of a file, each taking the factory's activation function library.
        /// </summary>
        public static List<NeatGenome> ReadCompleteGenomeList(XmlReader xr, bool nodeFnIds, NeatGenomeFactory genomeFactory)
        {
            return XDocument.Load(xr).Descendants("Network").Select(network => ReadGenome(network, nodeFnIds, genomeFactory.ActivationFnLibrary)).ToList();
        }

        private static NeatGenome ReadGenome(XElement network, bool nodeFnIds, IActivationFunctionLibrary library)
        {
            var nodes = network.Element("Nodes").Elements("Node").Select(node => new NeuronGene(
                (uint)node.Attribute("id"),
                (NodeType)Enum.Parse(typeof(NodeType), (string)node.Attribute("type")),
                nodeFnIds ? (int)node.Attribute("fnId") : 0,
                node.Attribute("aux") == null ? null : ((string)node.Attribute("aux")).Split(' ').Select(XmlConvert.ToDouble).ToArray())).ToList();
            var connections = network.Element("Connections").Elements("Con").Select(c => new ConnectionGene(
                (uint)c.Attribute("id"), (uint)c.Attribute("src"), (uint)c.Attribute("tgt"), (double)c.Attribute("wght"))).ToList();
            return new NeatGenome(library, nodes, connections);
        }
    }
}
