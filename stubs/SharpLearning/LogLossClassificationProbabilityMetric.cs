// Stand-in for SharpLearning's log-loss metric for class probabilities (SharpLearning is not served on NuGet), written
// from the calls that GateKeeper.AI makes.
using System;
using SharpLearning.Containers;

namespace SharpLearning.Metrics.Classification
{
    /// <summary>
    /// Mean negative log of the probability given to each row's true class (clipped away from 0 and 1).
    /// </summary>
    public sealed class LogLossClassificationProbabilityMetric
    {
        private const double Epsilon = 1e-15;

        public double Error(double[] targets, ProbabilityPrediction[] predictions)
        {
            if (targets == null) { throw new ArgumentNullException(nameof(targets)); }
            if (predictions == null) { throw new ArgumentNullException(nameof(predictions)); }
            if (targets.Length != predictions.Length) { throw new ArgumentException("one prediction per target is needed", nameof(predictions)); }
            if (targets.Length == 0) { return 0; }

            double sum = 0;
            for (int i = 0; i < targets.Length; i++)
            {
                predictions[i].Probabilities.TryGetValue(targets[i], out double p);
                p = Math.Min(Math.Max(p, Epsilon), 1 - Epsilon);
                sum -= Math.Log(p);
            }
            return sum / targets.Length;
        }
    }
}
