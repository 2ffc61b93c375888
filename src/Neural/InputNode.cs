/*
 * Network node whose output is its input value, unchanged.
 */
namespace FaceDetection.Neural
{
    public sealed class InputNode : Node
    {
        protected override double CalculateOutput()
        {
            return Input;
        }
    }
}
