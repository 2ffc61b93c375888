/*
 * Each test picks an encoding by its index into Common.GetFactories and Common.GetDecoders, which
 * are lists of constructors called fresh each time. It feeds the fixed Window through Answer and
 * checks the result. An output that differs between the window and its inverse (1 - v) is taken as
 * not saturated. The save test runs inside a WorkFolder, so the file it writes and
 * Common.LoadNetwork reads are both relative to that temporary working folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using SharpNeat.Genomes.Neat;
using SharpNeat.Network;
using SharpNeat.Phenomes;
using Xunit;

namespace FaceDetection.Tests
{
    /// <summary>
    /// Common's encodings: genomes of its factories, decoded by its decoders, bred, saved as Trainer
    /// saves a champion and loaded back.
    /// </summary>
    public class EncodingTests
    {
        /// <summary>
        /// 400 inputs, one 20x20 window, each in [0, 1]; i = 3 gives 111 % 101 = 10, so 0.10.
        /// </summary>
        private static readonly double[] Window = Enumerable.Range(0, 400).Select(i => i * 37 % 101 / 100.0).ToArray();

        [Fact]
        public void ConvNetworkComputesFiltersThenOutput()
        {
            var decoder = Common.GetDecoders()[0]();
            // Random weights often saturate the output; of fifty genomes, the first whose output
            // follows the window is taken.
            var genome = Common.GetFactories()[0]().CreateGenomeList(50).First(g => Answer(decoder.Decode(g), Window) != Answer(decoder.Decode(g), Window.Select(v => 1 - v).ToArray()));
            var box = decoder.Decode(genome);

            // Filter k (input node k + 1) covers the 4x4 block at row 4 * (k / 5), column 4 * (k % 5);
            // the output takes the filters through their connection weights.
            var sigmoid = SteepenedSigmoid.__DefaultInstance;
            double sum = 0;
            foreach (var connection in genome.ConnectionList)
            {
                // Source node id minus one is the filter index k, and node k + 1 carries that
                // filter's 16 weights in AuxState.
                int k = (int)connection.SourceNodeId - 1;
                var weights = genome.NodeList[k + 1].AuxState;
                // Weight j covers row j / 4 and column j % 4 of the block; for k = 7, j = 5 this
                // reads (4 + 1) * 20 + 8 + 1 = pixel 109.
                double filter = Enumerable.Range(0, 16).Sum(j => weights[j] * Window[(4 * (k / 5) + j / 4) * 20 + 4 * (k % 5) + j % 4]);
                sum += connection.Weight * sigmoid.Calculate(filter, null);
            }

            // The decoded box must match this hand sum to 12 decimal places.
            Assert.Equal(sigmoid.Calculate(sum, null), Answer(box, Window), 12);
        }

        [Fact]
        public void BreedingChangesFilterWeightsOfTheChildOnly()
        {
            var factory = Common.GetFactories()[4]();
            var parent = factory.CreateGenomeList(1)[0];
            var filters = parent.NodeList.Skip(1).Take(25).Select(node => node.AuxState.ToArray()).ToList();

            var children = Enumerable.Range(0, 40).Select(i => factory.CreateOffspring(parent, false)).ToList();

            // At least one of the 40 children differs from the parent in some filter weight.
            Assert.Contains(children, child => Enumerable.Range(0, 25).Any(k => !child.NodeList[k + 1].AuxState.SequenceEqual(filters[k])));
            // Filter weights of every child stay in [-5, 5].
            Assert.All(children.SelectMany(child => child.NodeList.Skip(1).Take(25)), node => Assert.All(node.AuxState, w => Assert.InRange(w, -5, 5)));
            // The parent's filter weights are unchanged after breeding.
            Assert.Equal(filters, parent.NodeList.Skip(1).Take(25).Select(node => node.AuxState));
        }

        [Theory]
        [InlineData(3)]
        [InlineData(7)]
        [InlineData(9)]
        public void SavedChampionLoadsToTheSameNetwork(int alt)
        {
            using (new WorkFolder())
            {
                var genome = Common.GetFactories()[alt]().CreateOffspring(Common.GetFactories()[alt]().CreateGenomeList(1)[0], false);
                // alt 3 gives "03_0000.xml".
                string path = string.Format("{0:00}_0000.xml", alt);
                using (var writer = XmlWriter.Create(path, new XmlWriterSettings { Indent = true }))
                    NeatGenomeXmlIO.WriteComplete(writer, genome, true);

                // The network loaded from the file must answer as the genome decoded directly
                // does.
                Assert.Equal(Answer(Common.GetDecoders()[alt]().Decode(genome), Window), Answer(Common.LoadNetwork(path), Window));
            }
        }

        [Theory]
        [InlineData(8)]
        [InlineData(9)]
        [InlineData(10)]
        [InlineData(11)]
        public void HyperNeatDecodesTheWindowIntoOneOutput(int alt)
        {
            var decoder = Common.GetDecoders()[alt]();
            var boxes = Common.GetFactories()[alt]().CreateGenomeList(50).Select(decoder.Decode).ToList();

            // One input per window pixel.
            Assert.All(boxes, box => Assert.Equal(400, box.InputSignalArray.Length));
            Assert.All(boxes, box => Assert.Single(box.OutputSignalArray));
            // A random CPPN's large weights often saturate the output; most of fifty do not.
            Assert.Contains(boxes, box => Answer(box, Window) != Answer(box, Window.Select(v => 1 - v).ToArray()));
        }

        private static double Answer(IBlackBox box, double[] window)
        {
            // The window fills inputs 0 to 399; CopyTo throws if the input array is shorter.
            window.CopyTo(box.InputSignalArray, 0);
            box.Activate();
            return box.OutputSignalArray[0];
        }
    }
}
