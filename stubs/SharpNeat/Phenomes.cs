// Stands in for the SharpNeat library, which no registry serves: own code written from FaceDetection's callers.
namespace SharpNeat.Phenomes
{
    /// <summary>
    /// A network seen from outside: write the inputs, activate, read the outputs.
    /// </summary>
    public interface IBlackBox
    {
        double[] InputSignalArray { get; }

        double[] OutputSignalArray { get; }

        void Activate();

        void ResetState();
    }
}
