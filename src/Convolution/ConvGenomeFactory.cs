/*
 * Builds SharpNEAT genomes whose neurons get activation functions by role, and extends an
 * activation library with a ConvFunction. CreateLibraryConv appends the ConvFunction to a copy of
 * an existing function list. CreateNeuronGene picks from the factory's library by neuron type: the
 * first entry for bias, the last entry for inputs, and a random one for the rest.
 */
using System.Collections.Generic;
using System.Linq;
using SharpNeat;
using SharpNeat.Genomes.Neat;
using SharpNeat.Network;

namespace FaceDetection.Convolution
{
    public class ConvGenomeFactory : NeatGenomeFactory
    {
        public ConvGenomeFactory(int inputNeuronCount, int outputNeuronCount,
				IActivationFunctionLibrary activationFnLibrary, NeatGenomeParameters neatGenomeParams)
			: base(inputNeuronCount, outputNeuronCount, activationFnLibrary, neatGenomeParams)
        {
        }

        public override NeuronGene CreateNeuronGene(uint innovationId, NodeType neuronType)
        {
            ActivationFunctionInfo info;

            // Bias neurons take the first library entry and carry no auxiliary arguments.
            if (NodeType.Bias == neuronType)
            {
                info = _activationFnLibrary.GetFunctionList()[0];
                return new NeuronGene(innovationId, neuronType, info.Id);
            }

            // Input neurons take the last library entry, which in a library from CreateLibraryConv
            // is the appended ConvFunction if the list order is kept. Its auxiliary arguments are
            // drawn at random within the connection weight range.
            if (NodeType.Input == neuronType)
            {
                info = ActivationFnLibrary.GetFunctionList().Last();
                double[] auxArgs = info.ActivationFunction.GetRandomAuxArgs(Rng, NeatGenomeParameters.ConnectionWeightRange);
                return new NeuronGene(innovationId, neuronType, info.Id, auxArgs);
            }

            // Remaining neurons can use any activation function from the library.
            info = ActivationFnLibrary.GetRandomFunction(Rng);
            IActivationFunction fn = info.ActivationFunction;

            double[] args = null;
            if (fn.AcceptsAuxArgs)
            {	// Pick random values for the activation function's auxilliary arguments.
                args = fn.GetRandomAuxArgs(Rng, NeatGenomeParameters.ConnectionWeightRange);
            }
            return new NeuronGene(innovationId, neuronType, info.Id, args);
        }

        public static IActivationFunctionLibrary CreateLibraryConv(IActivationFunctionLibrary library, int inputs)
        {
            var list = new List<ActivationFunctionInfo>(library.GetFunctionList());
            // The new id is one past the largest existing id, so it cannot clash: ids 0, 1 and 3
            // give 4. An empty library makes Max throw.
            int maxId = list.Select(info => info.Id).Max() + 1;
            // A selection probability of 0.0 means random picks through GetRandomFunction are not
            // expected to return it; input neurons reach it by position instead.
            list.Add(new ActivationFunctionInfo(maxId, 0.0, new ConvFunction(inputs)));
            return new DefaultActivationFunctionLibrary(list);
        }
    }
}
