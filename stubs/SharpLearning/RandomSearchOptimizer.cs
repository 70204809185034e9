// Stand-in for SharpLearning's random-search optimizer and its result (SharpLearning is not served on NuGet), written
// from the calls that GateKeeper.AI makes.
using System;

namespace SharpLearning.Optimization
{
    /// <summary>
    /// Tries parameter sets drawn uniformly from the given [min, max] ranges and keeps the one with the lowest error.
    /// </summary>
    public sealed class RandomSearchOptimizer
    {
        private readonly double[][] parameters;
        private readonly int iterations;
        private readonly int seed;

        /// <param name="parameters">One {min, max} range per parameter.</param>
        /// <param name="iterations">Number of parameter sets to try.</param>
        /// <param name="seed">Seed of the draws.</param>
        public RandomSearchOptimizer(double[][] parameters, int iterations, int seed)
        {
            if (parameters == null) { throw new ArgumentNullException(nameof(parameters)); }
            foreach (double[] range in parameters)
            {
                if (range == null || range.Length != 2 || range[0] > range[1])
                {
                    throw new ArgumentException("each parameter needs a {min, max} range", nameof(parameters));
                }
            }
            if (iterations < 1) { throw new ArgumentException("iterations must be at least 1", nameof(iterations)); }
            this.parameters = parameters;
            this.iterations = iterations;
            this.seed = seed;
        }

        public OptimizerResult OptimizeBest(Func<double[], OptimizerResult> functionToMinimize)
        {
            if (functionToMinimize == null) { throw new ArgumentNullException(nameof(functionToMinimize)); }
            var random = new Random(seed);
            OptimizerResult best = null;
            for (int i = 0; i < iterations; i++)
            {
                double[] set = new double[parameters.Length];
                for (int p = 0; p < set.Length; p++)
                {
                    set[p] = parameters[p][0] + random.NextDouble() * (parameters[p][1] - parameters[p][0]);
                }
                OptimizerResult result = functionToMinimize(set);
                if (best == null || result.Error < best.Error)
                {
                    best = result;
                }
            }
            return best;
        }
    }

    /// <summary>
    /// A parameter set and the error it gave.
    /// </summary>
    public sealed class OptimizerResult
    {
        public OptimizerResult(double[] parameterSet, double error)
        {
            ParameterSet = parameterSet;
            Error = error;
        }

        public double[] ParameterSet { get; }

        public double Error { get; }
    }
}
