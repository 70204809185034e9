// Stand-in for SharpLearning's stratified training/test splitter (SharpLearning is not served on NuGet), written from
// the calls that GateKeeper.AI makes.
using System;
using System.Collections.Generic;
using System.Linq;
using SharpLearning.Containers;
using SharpLearning.Containers.Matrices;

namespace SharpLearning.CrossValidation.TrainingTestSplitters
{
    /// <summary>
    /// Splits rows into a training and a test set, keeping each target's share the same in both.
    /// </summary>
    public sealed class StratifiedTrainingTestIndexSplitter<T>
    {
        private readonly double trainingPercentage;
        private readonly int seed;

        /// <param name="trainingPercentage">Share of each target's rows that goes to the training set, in (0, 1).</param>
        /// <param name="seed">Seed of the shuffle within each target.</param>
        public StratifiedTrainingTestIndexSplitter(double trainingPercentage, int seed)
        {
            if (trainingPercentage <= 0 || trainingPercentage >= 1)
            {
                throw new ArgumentException("trainingPercentage must be in (0, 1)", nameof(trainingPercentage));
            }
            this.trainingPercentage = trainingPercentage;
            this.seed = seed;
        }

        public TrainingTestSetSplit SplitSet(F64Matrix observations, T[] targets)
        {
            if (observations == null) { throw new ArgumentNullException(nameof(observations)); }
            if (targets == null) { throw new ArgumentNullException(nameof(targets)); }
            if (observations.RowCount != targets.Length) { throw new ArgumentException("one target per observation row is needed", nameof(targets)); }

            var random = new Random(seed);
            var training = new List<int>();
            var test = new List<int>();
            foreach (var group in Enumerable.Range(0, targets.Length).GroupBy(i => targets[i]).OrderBy(g => g.Key))
            {
                int[] rows = group.ToArray();
                for (int i = rows.Length - 1; i > 0; i--)
                {
                    int j = random.Next(i + 1);
                    int swap = rows[i]; rows[i] = rows[j]; rows[j] = swap;
                }
                int trainingCount = (int)Math.Round(rows.Length * trainingPercentage);
                training.AddRange(rows.Take(trainingCount));
                test.AddRange(rows.Skip(trainingCount));
            }
            training.Sort();
            test.Sort();

            return new TrainingTestSetSplit(Set(observations, targets, training.ToArray()), Set(observations, targets, test.ToArray()));
        }

        private static ObservationTargetSet Set(F64Matrix observations, T[] targets, int[] rows)
        {
            return new ObservationTargetSet(observations.Rows(rows), rows.Select(r => Convert.ToDouble(targets[r])).ToArray());
        }
    }

    /// <summary>
    /// A training set and a test set taken from the same rows.
    /// </summary>
    public sealed class TrainingTestSetSplit
    {
        public TrainingTestSetSplit(ObservationTargetSet trainingSet, ObservationTargetSet testSet)
        {
            TrainingSet = trainingSet;
            TestSet = testSet;
        }

        public ObservationTargetSet TrainingSet { get; }

        public ObservationTargetSet TestSet { get; }
    }
}
