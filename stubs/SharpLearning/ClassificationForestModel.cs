// Stand-in for SharpLearning's ClassificationForestModel (SharpLearning is not served on NuGet), written from the calls
// that GateKeeper.AI makes: class probabilities averaged over the trees, and variable importance.
using System;
using System.Collections.Generic;
using System.Linq;
using SharpLearning.Containers;
using SharpLearning.Containers.Matrices;

namespace SharpLearning.RandomForest.Models
{
    /// <summary>
    /// A trained forest. Immutable, so it may be shared and asked from several threads.
    /// </summary>
    public sealed class ClassificationForestModel
    {
        private readonly ClassificationTree[] trees;
        private readonly double[] classes;
        private readonly int featureCount;

        internal ClassificationForestModel(ClassificationTree[] trees, double[] classes, int featureCount)
        {
            this.trees = trees;
            this.classes = classes;
            this.featureCount = featureCount;
        }

        /// <summary>
        /// The mean over the trees of the class frequencies in the leaf the observation reaches.
        /// </summary>
        public ProbabilityPrediction PredictProbability(double[] observation)
        {
            if (observation == null) { throw new ArgumentNullException(nameof(observation)); }
            if (observation.Length != featureCount)
            {
                throw new ArgumentException($"observation has {observation.Length} features, the model {featureCount}", nameof(observation));
            }

            double[] sum = new double[classes.Length];
            foreach (ClassificationTree tree in trees)
            {
                double[] leaf = tree.Probabilities(observation);
                for (int c = 0; c < sum.Length; c++) { sum[c] += leaf[c]; }
            }

            var probabilities = new Dictionary<double, double>();
            int best = 0;
            for (int c = 0; c < sum.Length; c++)
            {
                probabilities.Add(classes[c], sum[c] / trees.Length);
                if (sum[c] > sum[best]) { best = c; }
            }
            return new ProbabilityPrediction(classes[best], probabilities);
        }

        public ProbabilityPrediction[] PredictProbability(F64Matrix observations)
        {
            if (observations == null) { throw new ArgumentNullException(nameof(observations)); }
            var predictions = new ProbabilityPrediction[observations.RowCount];
            for (int r = 0; r < predictions.Length; r++)
            {
                predictions[r] = PredictProbability(observations.Row(r));
            }
            return predictions;
        }

        /// <summary>
        /// Each named feature's share of the total Gini decrease, scaled so the most important feature is 100.
        /// </summary>
        public Dictionary<string, double> GetVariableImportance(Dictionary<string, int> featureNameToIndex)
        {
            if (featureNameToIndex == null) { throw new ArgumentNullException(nameof(featureNameToIndex)); }
            double[] total = new double[featureCount];
            foreach (ClassificationTree tree in trees)
            {
                for (int f = 0; f < featureCount; f++) { total[f] += tree.Importance[f]; }
            }
            double max = total.Length == 0 ? 0 : total.Max();

            var importance = new Dictionary<string, double>();
            foreach (var pair in featureNameToIndex)
            {
                double value = pair.Value >= 0 && pair.Value < featureCount ? total[pair.Value] : 0;
                importance.Add(pair.Key, max > 0 ? value / max * 100.0 : 0);
            }
            return importance;
        }
    }
}
