// Stand-in for SharpLearning's ProbabilityPrediction (SharpLearning is not served on NuGet): a predicted class with
// the probability of every class, written from the calls that GateKeeper.AI makes.
using System.Collections.Generic;

namespace SharpLearning.Containers
{
    /// <summary>
    /// The most likely class and the probability of each class the model was trained on.
    /// </summary>
    public sealed class ProbabilityPrediction
    {
        public ProbabilityPrediction(double prediction, Dictionary<double, double> probabilities)
        {
            Prediction = prediction;
            Probabilities = probabilities;
        }

        public double Prediction { get; }

        public Dictionary<double, double> Probabilities { get; }
    }
}
