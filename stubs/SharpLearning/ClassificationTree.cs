// Part of the stand-in for SharpLearning's random forest (SharpLearning is not served on NuGet): one classification
// tree grown with Gini splits on a random subset of features at each node.
using System;
using System.Collections.Generic;
using SharpLearning.Containers.Matrices;

namespace SharpLearning.RandomForest.Models
{
    /// <summary>
    /// A binary classification tree. Inner nodes send a row left when its feature value is at most the threshold;
    /// leaves hold the class frequencies of the training rows that reached them.
    /// </summary>
    internal sealed class ClassificationTree
    {
        private readonly List<int> feature = new List<int>();
        private readonly List<double> threshold = new List<double>();
        private readonly List<int> left = new List<int>();
        private readonly List<int> right = new List<int>();
        private readonly List<double[]> leafProbabilities = new List<double[]>();

        /// <summary>
        /// Sum over the inner nodes of (rows in node * Gini decrease), per feature.
        /// </summary>
        internal double[] Importance { get; }

        private ClassificationTree(int featureCount)
        {
            Importance = new double[featureCount];
        }

        internal double[] Probabilities(double[] observation)
        {
            int node = 0;
            while (leafProbabilities[node] == null)
            {
                node = observation[feature[node]] <= threshold[node] ? left[node] : right[node];
            }
            return leafProbabilities[node];
        }

        private int AddNode()
        {
            feature.Add(-1);
            threshold.Add(0);
            left.Add(-1);
            right.Add(-1);
            leafProbabilities.Add(null);
            return feature.Count - 1;
        }

        /// <summary>
        /// Grows a tree on the given rows (a row may appear more than once, as in a bootstrap sample).
        /// </summary>
        internal static ClassificationTree Grow(F64Matrix observations, int[] classIndices, int classCount, int[] rows,
            int minimumSplitSize, int maximumTreeDepth, int featuresPerSplit, double minimumInformationGain, Random random)
        {
            int featureCount = observations.ColumnCount;
            var tree = new ClassificationTree(featureCount);
            int[] features = new int[featureCount];
            for (int i = 0; i < featureCount; i++) { features[i] = i; }

            // Work list instead of recursion: deep trees must not exhaust the stack.
            var pending = new Stack<(int node, int[] rows, int depth)>();
            pending.Push((tree.AddNode(), rows, 0));

            while (pending.Count > 0)
            {
                var (node, nodeRows, depth) = pending.Pop();
                int[] counts = CountClasses(nodeRows, classIndices, classCount);
                double gini = Gini(counts, nodeRows.Length);

                Split best = default;
                if (gini > 0 && depth < maximumTreeDepth && nodeRows.Length >= 2 * minimumSplitSize)
                {
                    best = FindSplit(observations, classIndices, classCount, nodeRows, counts, gini, features,
                        featuresPerSplit, minimumSplitSize, random);
                }

                if (!best.Found || best.Gain < minimumInformationGain)
                {
                    double[] probabilities = new double[classCount];
                    for (int c = 0; c < classCount; c++)
                    {
                        probabilities[c] = counts[c] / (double)nodeRows.Length;
                    }
                    tree.leafProbabilities[node] = probabilities;
                    continue;
                }

                var leftRows = new List<int>();
                var rightRows = new List<int>();
                foreach (int row in nodeRows)
                {
                    if (observations.At(row, best.Feature) <= best.Threshold) { leftRows.Add(row); }
                    else { rightRows.Add(row); }
                }

                tree.Importance[best.Feature] += best.Gain * nodeRows.Length;
                tree.feature[node] = best.Feature;
                tree.threshold[node] = best.Threshold;
                int leftNode = tree.AddNode();
                int rightNode = tree.AddNode();
                tree.left[node] = leftNode;
                tree.right[node] = rightNode;
                pending.Push((leftNode, leftRows.ToArray(), depth + 1));
                pending.Push((rightNode, rightRows.ToArray(), depth + 1));
            }

            return tree;
        }

        private struct Split
        {
            public bool Found;
            public int Feature;
            public double Threshold;
            public double Gain;
        }

        /// <summary>
        /// Looks at featuresPerSplit features in random order, and at further ones only while none of those gave a split.
        /// </summary>
        private static Split FindSplit(F64Matrix observations, int[] classIndices, int classCount, int[] rows, int[] parentCounts,
            double parentGini, int[] features, int featuresPerSplit, int minimumSplitSize, Random random)
        {
            Split best = default;
            int n = rows.Length;
            var values = new double[n];
            var order = new int[n];
            var leftCounts = new int[classCount];
            var rightCounts = new int[classCount];

            for (int i = 0; i < features.Length; i++)
            {
                if (i >= featuresPerSplit && best.Found) { break; }

                // Partial Fisher-Yates: position i gets a feature not yet looked at.
                int pick = i + random.Next(features.Length - i);
                int f = features[pick];
                features[pick] = features[i];
                features[i] = f;

                for (int r = 0; r < n; r++)
                {
                    values[r] = observations.At(rows[r], f);
                    order[r] = rows[r];
                }
                Array.Sort(values, order);
                if (values[0] == values[n - 1]) { continue; }

                Array.Clear(leftCounts, 0, classCount);
                Array.Copy(parentCounts, rightCounts, classCount);
                for (int r = 0; r < n - 1; r++)
                {
                    int c = classIndices[order[r]];
                    leftCounts[c]++;
                    rightCounts[c]--;
                    int leftSize = r + 1;
                    int rightSize = n - leftSize;
                    if (values[r] == values[r + 1] || leftSize < minimumSplitSize || rightSize < minimumSplitSize) { continue; }

                    double weighted = (leftSize * Gini(leftCounts, leftSize) + rightSize * Gini(rightCounts, rightSize)) / n;
                    double gain = parentGini - weighted;
                    if (!best.Found || gain > best.Gain)
                    {
                        best.Found = true;
                        best.Feature = f;
                        best.Threshold = (values[r] + values[r + 1]) / 2.0;
                        best.Gain = gain;
                    }
                }
            }

            return best;
        }

        private static int[] CountClasses(int[] rows, int[] classIndices, int classCount)
        {
            int[] counts = new int[classCount];
            foreach (int row in rows) { counts[classIndices[row]]++; }
            return counts;
        }

        private static double Gini(int[] counts, int total)
        {
            if (total == 0) { return 0; }
            double sum = 0;
            foreach (int count in counts)
            {
                double p = count / (double)total;
                sum += p * p;
            }
            return 1.0 - sum;
        }
    }
}
