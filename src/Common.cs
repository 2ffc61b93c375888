/*
 * Central registry of twelve network layouts, where entry i of the factory table and entry i of
 * the decoder table describe the same layout. LoadNetwork uses the leading number of a saved
 * genome's file name to pick both. Entries 0–3 are convolution genomes with NEAT activation
 * functions, and 4–7 use the same window layouts with RBF functions. Entries 8–11 are HyperNEAT
 * CPPNs decoded onto a pixel substrate. Both tables build new objects on every call.
 */
namespace FaceDetection
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;
    using FaceDetection.Convolution;
    using SharpNeat.Core;
    using SharpNeat.Decoders;
    using SharpNeat.Decoders.HyperNeat;
    using SharpNeat.Genomes.HyperNeat;
    using SharpNeat.Genomes.Neat;
    using SharpNeat.Network;
    using SharpNeat.Phenomes;

    internal static class Common
    {
        public static readonly int WindowSize = 20;

        public static IBlackBox LoadNetwork(string path)
        {
            Console.WriteLine("Loading network {0}", Path.GetFileNameWithoutExtension(path));
            // A file name starting "3_" selects layout 3. A name without a number before the first
            // underscore makes Convert.ToInt32 throw, and a number above 11 falls outside both
            // tables.
            var idx = Convert.ToInt32(Path.GetFileNameWithoutExtension(path).Split('_')[0]);
            
            // Layouts below 8 store one convolution genome under a Network element and decode it
            // with the matching factory's activation library passed explicitly.
            if (idx < 8)
            {
                NeatGenome genome;
                using (XmlReader xr = XmlReader.Create(path))
                {
                    xr.ReadToDescendant("Network");
                    genome = NeatGenomeXmlIO.ReadGenome(xr, true);
                }

                var decoder = (ConvGenomeDecoder)GetDecoders()[idx].Invoke();
                return decoder.Decode(genome, GetFactories()[idx].Invoke().ActivationFnLibrary);
            }
            else
            {
                NeatGenome genome;
                using (XmlReader xr = XmlReader.Create(path))
                {
                    // HyperNEAT files are read as a genome list through the CPPN factory, and only
                    // the first genome is decoded.
                    genome = NeatGenomeXmlIO.ReadCompleteGenomeList(xr, true, GetFactories()[idx].Invoke())[0];
                }

                return GetDecoders()[idx].Invoke().Decode(genome);
            }
        }

        /// <summary>
        /// Counts must agree with the decoder at the same index. For example, a 20-pixel window
        /// with span 5 and offset 3 gives window starts 0, 3, 6, 9, 12, 15, so 6×6 = 36 windows of
        /// 5×5 = 25 pixels, matching (36, 25).
        /// </summary>
        public static Func<NeatGenomeFactory>[] GetFactories()
        {
            return new Func<NeatGenomeFactory>[]
            {
                () => CreateNeatFactory(25, 16),
                () => CreateNeatFactory(16, 25),
                () => CreateNeatFactory(36, 25),
                () => CreateNeatFactory(4, 100),
                () => CreateRbfNeatFactory(25, 16),
                () => CreateRbfNeatFactory(16, 25),
                () => CreateRbfNeatFactory(36, 25),
                () => CreateRbfNeatFactory(4, 100),
                () => CreateHyperNeatFactory(),
                () => CreateHyperNeatFactory(),
                () => CreateHyperNeatFactory(),
                () => CreateHyperNeatFactory()
            };
        }

        /// <summary>
        /// ConvGenomeDecoder takes window size, span and offset. The last entry repeats the third
        /// layout's windows without the second hidden layer.
        /// </summary>
        public static Func<IGenomeDecoder<NeatGenome, IBlackBox>>[] GetDecoders()
        {
            return new Func<IGenomeDecoder<NeatGenome, IBlackBox>>[]
            {
                () => new ConvGenomeDecoder(WindowSize, 4, 4),
                () => new ConvGenomeDecoder(WindowSize, 5, 5),
                () => new ConvGenomeDecoder(WindowSize, 5, 3),
                () => new ConvGenomeDecoder(WindowSize, 10, 10),
                () => new ConvGenomeDecoder(WindowSize, 4, 4),
                () => new ConvGenomeDecoder(WindowSize, 5, 5),
                () => new ConvGenomeDecoder(WindowSize, 5, 3),
                () => new ConvGenomeDecoder(WindowSize, 10, 10),
                () => CreateHyperNeatDecoder(1, 4, 4, true),
                () => CreateHyperNeatDecoder(2, 5, 5, true),
                () => CreateHyperNeatDecoder(2, 5, 3, true),
                () => CreateHyperNeatDecoder(2, 5, 3, false)
            };
        }

        /// <summary>
        /// Connections are never deleted, and genomes stay feedforward.
        /// </summary>
        private static ConvGenomeFactory CreateNeatFactory(int convCount, int area)
        {
            return new ConvGenomeFactory(
                convCount,
                1,
                ConvGenomeFactory.CreateLibraryConv(DefaultActivationFunctionLibrary.CreateLibraryNeat(SteepenedSigmoid.__DefaultInstance), area),
                new NeatGenomeParameters
                {
                    InitialInterconnectionsProportion = 1.0,
                    AddNodeMutationProbability = 0.01,
                    AddConnectionMutationProbability = 0.04,
                    DeleteConnectionMutationProbability = 0,
                    ConnectionWeightMutationProbability = 0.475,
                    NodeAuxStateMutationProbability = 0.475,
                    FeedforwardOnly = true
                });
        }

        private static ConvGenomeFactory CreateRbfNeatFactory(int convCount, int area)
        {
            return new ConvGenomeFactory(
                convCount,
                1,
                ConvGenomeFactory.CreateLibraryConv(DefaultActivationFunctionLibrary.CreateLibraryRbf(SteepenedSigmoid.__DefaultInstance, 0, 0.1), area),
                new NeatGenomeParameters
                {
                    InitialInterconnectionsProportion = 1.0,
                    AddNodeMutationProbability = 0.01,
                    AddConnectionMutationProbability = 0.04,
                    DeleteConnectionMutationProbability = 0,
                    ConnectionWeightMutationProbability = 0.475,
                    NodeAuxStateMutationProbability = 0.475,
                    FeedforwardOnly = true
                });
        }

        /// <summary>
        /// Lays out a substrate with 400 input pixels at z = -1, hidden nodes over window centres,
        /// an optional 3×3 layer, and one output at z = 1.
        /// </summary>
        private static IGenomeDecoder<NeatGenome, IBlackBox> CreateHyperNeatDecoder(int from, int span, int offset, bool withHidden2)
        {
            var nodeSetInput = new SubstrateNodeSet();
            var nodeSetOutput = new SubstrateNodeSet();
            var nodeSetHidden1 = new SubstrateNodeSet();
            var nodeSetHidden2 = new SubstrateNodeSet();
            // Maps pixel indices 0..19 onto -1..1: center is 9.5, so x = 0 gives -1 and x = 19
            // gives 1.
            double center = (WindowSize - 1) / 2.0;
            // Ids run on across all node sets, so every substrate node is unique. Inputs take
            // 1..400 row by row, the same numbering ConvGenomeDecoder uses.
            uint id = 1;
            for (int y = 0; y < WindowSize; y++)
            {
                for (int x = 0; x < WindowSize; x++)
                {   
                    nodeSetInput.NodeList.Add(new SubstrateNode(id++, new[] { (x - center) / center, (y - center) / center, -1.0 }));
                }
            }

            nodeSetOutput.NodeList.Add(new SubstrateNode(id++, new[] { 0.0, 0.0, 1.0 }));

            // With two hidden layers the z values -1, -1/3, 1/3, 1 are evenly spaced. With one
            // hidden layer, its nodes sit midway at 0.
            double hiddenZ = withHidden2 ? -1.0 / 3.0 : 0.0;
            // An even span has its centre between pixels. For example, span 4 starting at pixel 0
            // covers 0..3 with centre 1.5, which is from = 1 plus half.
            double half = span % 2 == 0 ? 0.5 : 0.0;

            // For example, from 2 with offset 3 gives x = 2, 5, ..., 17: six per axis and 36
            // hidden nodes, each at the centre pixel of a 5-wide window.
            for (int y = from; y < WindowSize; y += offset)
            {
                for (int x = from; x < WindowSize; x += offset)
                {
                    nodeSetHidden1.NodeList.Add(new SubstrateNode(id++, new[] { (x + half - center) / center, (y + half - center) / center, hiddenZ }));
                }
            }

            for (int y = -1; y <= 1; y++)
            {
                for (int x = -1; x <= 1; x++)
                {
                    nodeSetHidden2.NodeList.Add(new SubstrateNode(id++, new[] { x, y, 1.0 / 3.0 }));
                }
            }

            // List order fixes the indices the mappings use: 0 input, 1 output, 2 first hidden, 3
            // second hidden.
            var nodeSets = new List<SubstrateNodeSet> { nodeSetInput, nodeSetOutput, nodeSetHidden1 };
            // Pixel spacing in substrate units is 2/19 ≈ 0.105, while span 5 gives a limit of 5/20
            // + 0.001 = 0.251. Offsets up to 2 pixels (0.211) pass and 3 pixels (0.316) fail, so
            // each hidden node sees a 5×5 patch.
            var mappings = new List<NodeSetMapping> { NodeSetMapping.Create(0, 2, new AreaMappingFunction((double)span / WindowSize, (double)span / WindowSize)) };
            if (withHidden2)
            {
                nodeSets.Add(nodeSetHidden2);
                // The cast picks the overload taking a maximum distance, here null.
                mappings.Add(NodeSetMapping.Create(2, 3, (double?)null));
                mappings.Add(NodeSetMapping.Create(3, 1, (double?)null));
            }
            else
            {
                mappings.Add(NodeSetMapping.Create(2, 1, (double?)null));
            }

            var substrate = new Substrate(nodeSets, DefaultActivationFunctionLibrary.CreateLibraryNeat(SteepenedSigmoid.__DefaultInstance), 0, 0.1, 5, mappings);

            return new HyperNeatDecoder(substrate, NetworkActivationScheme.CreateAcyclicScheme(), NetworkActivationScheme.CreateAcyclicScheme(), false);
        }

        /// <summary>
        /// Six CPPN inputs match the two 3-element node positions being queried.
        /// </summary>
        private static CppnGenomeFactory CreateHyperNeatFactory()
        {
            return new CppnGenomeFactory(
                6,
                2,
                DefaultActivationFunctionLibrary.CreateLibraryCppn(),
                new NeatGenomeParameters
                {
                    InitialInterconnectionsProportion = 1.0,
                    AddNodeMutationProbability = 0.01,
                    AddConnectionMutationProbability = 0.02,
                    DeleteConnectionMutationProbability = 0,
                    ConnectionWeightMutationProbability = 0.97,
                    FeedforwardOnly = true 
                });
        }
    }
}
