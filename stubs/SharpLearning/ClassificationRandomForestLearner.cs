// Stand-in for SharpLearning's ClassificationRandomForestLearner (SharpLearning is not served on NuGet), written from
// the calls that GateKeeper.AI makes: bootstrap samples, random feature subsets per split, Gini splits.
using System;
using System.Linq;
using System.Threading.Tasks;
using SharpLearning.Containers.Matrices;
using SharpLearning.RandomForest.Models;

namespace SharpLearning.RandomForest.Learners
{
    /// <summary>
    /// Learns a forest of classification trees, each on its own bootstrap sample of the rows.
    /// </summary>
    public sealed class ClassificationRandomForestLearner
    {
        private readonly int trees;
        private readonly int minimumSplitSize;
        private readonly int maximumTreeDepth;
        private readonly int featuresPerSplit;
        private readonly double minimumInformationGain;
        private readonly double subSampleRatio;
        private readonly int seed;
        private readonly bool runParallel;

        /// <param name="trees">Number of trees.</param>
        /// <param name="minimumSplitSize">Fewest rows each side of a split must keep.</param>
        /// <param name="maximumTreeDepth">Deepest a tree may grow.</param>
        /// <param name="featuresPerSplit">Features looked at per split; 0 means the square root of the feature count.</param>
        /// <param name="minimumInformationGain">Smallest Gini decrease that still splits a node.</param>
        /// <param name="subSampleRatio">Bootstrap sample size as a share of the rows (drawn with replacement).</param>
        /// <param name="seed">Seed for the bootstrap samples and feature choices; equal seeds give equal forests.</param>
        /// <param name="runParallel">Grow trees on several threads.</param>
        public ClassificationRandomForestLearner(int trees, int minimumSplitSize, int maximumTreeDepth, int featuresPerSplit,
            double minimumInformationGain, double subSampleRatio, int seed, bool runParallel)
        {
            if (trees < 1) { throw new ArgumentException("trees must be at least 1", nameof(trees)); }
            if (minimumSplitSize < 1) { throw new ArgumentException("minimumSplitSize must be at least 1", nameof(minimumSplitSize)); }
            if (maximumTreeDepth < 1) { throw new ArgumentException("maximumTreeDepth must be at least 1", nameof(maximumTreeDepth)); }
            if (featuresPerSplit < 0) { throw new ArgumentException("featuresPerSplit must not be negative", nameof(featuresPerSplit)); }
            if (subSampleRatio <= 0 || subSampleRatio > 1) { throw new ArgumentException("subSampleRatio must be in (0, 1]", nameof(subSampleRatio)); }
            this.trees = trees;
            this.minimumSplitSize = minimumSplitSize;
            this.maximumTreeDepth = maximumTreeDepth;
            this.featuresPerSplit = featuresPerSplit;
            this.minimumInformationGain = minimumInformationGain;
            this.subSampleRatio = subSampleRatio;
            this.seed = seed;
            this.runParallel = runParallel;
        }

        public ClassificationForestModel Learn(F64Matrix observations, double[] targets)
        {
            if (observations == null) { throw new ArgumentNullException(nameof(observations)); }
            if (targets == null) { throw new ArgumentNullException(nameof(targets)); }
            if (observations.RowCount != targets.Length) { throw new ArgumentException("one target per observation row is needed", nameof(targets)); }
            if (targets.Length == 0) { throw new ArgumentException("no observations to learn from", nameof(targets)); }

            double[] classes = targets.Distinct().OrderBy(t => t).ToArray();
            int[] classIndices = targets.Select(t => Array.IndexOf(classes, t)).ToArray();
            int featureCount = observations.ColumnCount;
            int perSplit = featuresPerSplit == 0 ? Math.Max(1, (int)Math.Sqrt(featureCount)) : Math.Min(featuresPerSplit, featureCount);
            int sampleSize = Math.Max(1, (int)Math.Round(subSampleRatio * targets.Length));

            // Every tree gets its seed up front so the forest is the same whether or not it is grown in parallel.
            var master = new Random(seed);
            int[] treeSeeds = Enumerable.Range(0, trees).Select(_ => master.Next()).ToArray();
            var forest = new ClassificationTree[trees];

            Action<int> grow = t =>
            {
                var random = new Random(treeSeeds[t]);
                int[] rows = new int[sampleSize];
                for (int i = 0; i < sampleSize; i++) { rows[i] = random.Next(targets.Length); }
                forest[t] = ClassificationTree.Grow(observations, classIndices, classes.Length, rows,
                    minimumSplitSize, maximumTreeDepth, perSplit, minimumInformationGain, random);
            };

            if (runParallel) { Parallel.For(0, trees, grow); }
            else { for (int t = 0; t < trees; t++) { grow(t); } }

            return new ClassificationForestModel(forest, classes, featureCount);
        }
    }
}
