// Stands in for the SharpNeat library, which no registry serves: own code written from FaceDetection's callers.
using SharpNeat.Genomes.Neat;
using SharpNeat.Network;

namespace SharpNeat.Genomes.HyperNeat
{
    /// <summary>
    /// Genome factory for CPPNs: hidden nodes take random functions of the library.
    /// </summary>
    public class CppnGenomeFactory : NeatGenomeFactory
    {
        public CppnGenomeFactory(int inputNeuronCount, int outputNeuronCount, IActivationFunctionLibrary activationFnLibrary, NeatGenomeParameters neatGenomeParams)
            : base(inputNeuronCount, outputNeuronCount, activationFnLibrary, neatGenomeParams)
        {
        }

        public override NeuronGene CreateNeuronGene(uint innovationId, NodeType neuronType)
        {
            if (neuronType != NodeType.Hidden)
            {
                return base.CreateNeuronGene(innovationId, neuronType);
            }

            return new NeuronGene(innovationId, neuronType, ActivationFnLibrary.GetRandomFunction(Rng).Id);
        }
    }
}
