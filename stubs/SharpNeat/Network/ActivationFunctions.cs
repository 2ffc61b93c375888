// Stands in for the SharpNeat library, which no registry serves: own code written from FaceDetection's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using SharpNeat.Utility;

namespace SharpNeat.Network
{
    public interface IActivationFunction
    {
        string FunctionId { get; }

        string FunctionString { get; }

        string FunctionDescription { get; }

        bool AcceptsAuxArgs { get; }

        double Calculate(double x, double[] auxArgs);

        float Calculate(float x, float[] auxArgs);

        double[] GetRandomAuxArgs(FastRandom rng, double connectionWeightRange);

        void MutateAuxArgs(double[] auxArgs, FastRandom rng, ZigguratGaussianSampler gaussian, double connectionWeightRange);
    }

    /// <summary>
    /// A library entry: the function, its id and its chance of being drawn for a new node.
    /// </summary>
    public sealed class ActivationFunctionInfo
    {
        public ActivationFunctionInfo(int id, double selectionProbability, IActivationFunction activationFunction)
        {
            Id = id;
            SelectionProbability = selectionProbability;
            ActivationFunction = activationFunction;
        }

        public int Id { get; private set; }

        public double SelectionProbability { get; private set; }

        public IActivationFunction ActivationFunction { get; private set; }
    }

    public interface IActivationFunctionLibrary
    {
        IList<ActivationFunctionInfo> GetFunctionList();

        ActivationFunctionInfo GetFunction(int id);

        ActivationFunctionInfo GetRandomFunction(FastRandom rng);
    }

    public sealed class DefaultActivationFunctionLibrary : IActivationFunctionLibrary
    {
        private readonly IList<ActivationFunctionInfo> functions;
        private readonly Dictionary<int, ActivationFunctionInfo> functionsById;

        public DefaultActivationFunctionLibrary(IList<ActivationFunctionInfo> functions)
        {
            this.functions = functions;
            this.functionsById = functions.ToDictionary(info => info.Id);
        }

        /// <summary>
        /// The given function alone, id 0.
        /// </summary>
        public static IActivationFunctionLibrary CreateLibraryNeat(IActivationFunction activationFn)
        {
            return new DefaultActivationFunctionLibrary(new List<ActivationFunctionInfo> { new ActivationFunctionInfo(0, 1.0, activationFn) });
        }

        /// <summary>
        /// The given function at id 0 and a Gaussian radial basis function at id 1, whose centre and
        /// radius mutate with the given standard deviations.
        /// </summary>
        public static IActivationFunctionLibrary CreateLibraryRbf(IActivationFunction activationFn, double auxArgsMutationSigmaCenter, double auxArgsMutationSigmaRadius)
        {
            return new DefaultActivationFunctionLibrary(new List<ActivationFunctionInfo>
            {
                new ActivationFunctionInfo(0, 0.5, activationFn),
                new ActivationFunctionInfo(1, 0.5, new RbfGaussian(auxArgsMutationSigmaCenter, auxArgsMutationSigmaRadius))
            });
        }

        /// <summary>
        /// The functions a CPPN draws from: linear, bipolar sigmoid, Gaussian and sine, equally likely.
        /// </summary>
        public static IActivationFunctionLibrary CreateLibraryCppn()
        {
            return new DefaultActivationFunctionLibrary(new List<ActivationFunctionInfo>
            {
                new ActivationFunctionInfo(0, 0.25, new PlainFunction("Linear", x => x)),
                new ActivationFunctionInfo(1, 0.25, new PlainFunction("BipolarSigmoid", x => 2.0 / (1.0 + Math.Exp(-4.9 * x)) - 1.0)),
                new ActivationFunctionInfo(2, 0.25, new PlainFunction("Gaussian", x => Math.Exp(-x * x))),
                new ActivationFunctionInfo(3, 0.25, new PlainFunction("Sine", Math.Sin))
            });
        }

        public IList<ActivationFunctionInfo> GetFunctionList()
        {
            return this.functions;
        }

        public ActivationFunctionInfo GetFunction(int id)
        {
            return this.functionsById[id];
        }

        /// <summary>
        /// Draws a function with a chance in proportion to its selection probability, so a function
        /// of probability 0 is never drawn.
        /// </summary>
        public ActivationFunctionInfo GetRandomFunction(FastRandom rng)
        {
            double value = rng.NextDouble() * this.functions.Sum(info => info.SelectionProbability);
            foreach (var info in this.functions)
            {
                value -= info.SelectionProbability;
                if (value < 0)
                {
                    return info;
                }
            }

            // Rounding can leave the draw a sliver past the end.
            return this.functions.Last(info => info.SelectionProbability > 0);
        }
    }

    /// <summary>
    /// The logistic function of 4.9x.
    /// </summary>
    public static class SteepenedSigmoid
    {
        public static readonly IActivationFunction __DefaultInstance = new PlainFunction("SteepenedSigmoid", x => 1.0 / (1.0 + Math.Exp(-4.9 * x)));
    }

    /// <summary>
    /// A function of the node's input alone, with no auxiliary arguments.
    /// </summary>
    internal sealed class PlainFunction : IActivationFunction
    {
        private readonly string id;
        private readonly Func<double, double> function;

        public PlainFunction(string id, Func<double, double> function)
        {
            this.id = id;
            this.function = function;
        }

        public string FunctionId
        {
            get { return this.id; }
        }

        /// <summary>
        /// The string and the description below give only the function's id in this stub, whereas
        /// the library's own functions give a formula and a prose description.
        /// </summary>
        public string FunctionString
        {
            get { return this.id; }
        }

        public string FunctionDescription
        {
            get { return this.id; }
        }

        public bool AcceptsAuxArgs
        {
            get { return false; }
        }

        public double Calculate(double x, double[] auxArgs)
        {
            return this.function(x);
        }

        public float Calculate(float x, float[] auxArgs)
        {
            return (float)this.function(x);
        }

        /// <summary>
        /// Gives null in this stub, unlike the library's functions without aux args, which throw an
        /// exception when asked for them.
        /// </summary>
        public double[] GetRandomAuxArgs(FastRandom rng, double connectionWeightRange)
        {
            return null;
        }

        /// <summary>
        /// Does nothing in this stub, whereas the library's functions without aux args throw an
        /// exception when asked to mutate them.
        /// </summary>
        public void MutateAuxArgs(double[] auxArgs, FastRandom rng, ZigguratGaussianSampler gaussian, double connectionWeightRange)
        {
        }
    }

    /// <summary>
    /// Gaussian radial basis function exp(-((x - centre) / radius)^2); the aux args are centre and
    /// radius.
    /// </summary>
    internal sealed class RbfGaussian : IActivationFunction
    {
        private const double MinimumRadius = 0.01;

        private readonly double sigmaCenter;
        private readonly double sigmaRadius;

        public RbfGaussian(double sigmaCenter, double sigmaRadius)
        {
            this.sigmaCenter = sigmaCenter;
            this.sigmaRadius = sigmaRadius;
        }

        public string FunctionId
        {
            get { return "RbfGaussian"; }
        }

        public string FunctionString
        {
            get { return "exp(-((x - c) / r)^2)"; }
        }

        public string FunctionDescription
        {
            get { return "Gaussian radial basis function; aux args centre c and radius r."; }
        }

        public bool AcceptsAuxArgs
        {
            get { return true; }
        }

        public double Calculate(double x, double[] auxArgs)
        {
            double d = (x - auxArgs[0]) / auxArgs[1];
            return Math.Exp(-d * d);
        }

        public float Calculate(float x, float[] auxArgs)
        {
            return (float)Calculate(x, new double[] { auxArgs[0], auxArgs[1] });
        }

        public double[] GetRandomAuxArgs(FastRandom rng, double connectionWeightRange)
        {
            return new[] { (rng.NextDouble() * 2.0 - 1.0) * connectionWeightRange, MinimumRadius + rng.NextDouble() };
        }

        public void MutateAuxArgs(double[] auxArgs, FastRandom rng, ZigguratGaussianSampler gaussian, double connectionWeightRange)
        {
            auxArgs[0] = Math.Min(connectionWeightRange, Math.Max(-connectionWeightRange, auxArgs[0] + gaussian.NextSample(0, this.sigmaCenter)));
            auxArgs[1] = Math.Max(MinimumRadius, auxArgs[1] + gaussian.NextSample(0, this.sigmaRadius));
        }
    }
}
