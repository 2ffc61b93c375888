/*
 * Logistic activation: any input maps into (0, 1), and 0 gives 0.5.
 */
using System;

namespace FaceDetection.Neural
{
    public sealed class SigmoidNode : Node
    {
        protected override double CalculateOutput()
        {
            return 1d / (1d + Math.Exp(-this.Input));
        }
    }
}
