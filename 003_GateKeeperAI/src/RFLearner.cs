/*
 * Trains and queries a random-forest classifier that guesses which computer a key is near, from
 * sample buffers each computer collects per sensor and key. DepositTraining stores a snapshot of
 * every computer's sample list for a key. The snapshot is labelled with the unlocking computer's
 * ID, or with 0 when the decision was not an unlock. Train turns all stored snapshots into one
 * matrix, a row per snapshot, with each computer's values concatenated in ascending ID order; the
 * query methods build the same vector for a live key and read the class probabilities. Adding or
 * removing computers and sensors rewrites stored snapshots to keep that column layout, then
 * retrains. Public members lock on the instance, and Save and Load share one stream layout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using GateKeeper.Common;
using SharpLearning.Containers.Matrices;
using SharpLearning.CrossValidation.TrainingTestSplitters;
using SharpLearning.Metrics.Classification;
using SharpLearning.Optimization;
using SharpLearning.RandomForest.Learners;
using SharpLearning.RandomForest.Models;

namespace GateKeeper.AI
{
	public class RFLearner
	{
		/// <summary>
		/// Cap on each training queue; DepositTraining drops the oldest snapshot once a queue grows
		/// past it.
		/// </summary>
		public const int MAX_TRAINING_SETS = 640000;
		/// <summary>
		/// GetNearestComputer reports a computer only when its top probability is strictly above
		/// this.
		/// </summary>
		public const double NEAR_THRESH = 0.6;

		/// <summary>
		/// Stays null until Train finds at least one row with features, and is reset by
		/// RemoveComputer and Load.
		/// </summary>
		private ClassificationForestModel model;

		/// <summary>
		/// Snapshots grouped by class label: key 0 holds non-unlock decisions and each computer ID
		/// holds its unlock decisions, so these keys become the forest's classes.
		/// </summary>
		private SortedDictionary<int, Queue<ComputerSampleData>> training;

		/// <summary>
		/// Keyed by ID; the sorted order fixes where each computer's values sit, both in training
		/// rows and in prediction vectors.
		/// </summary>
		private SortedDictionary<int, Computer> computers;

		public SortedDictionary<int, string> ComputerNames 
		{ 
			get
			{
				// Returns a copy built under the lock, so callers can enumerate it without holding
				// the lock.
				SortedDictionary<int, string> names = new SortedDictionary<int, string>();
				lock (this)
				{
					foreach (var kv in computers)
					{
						names.Add(kv.Value.ID, kv.Value.Name);
					}
				}
				return names;
			}	
		}

		/// <summary>
		/// Tree count used by Train; Optimize may replace it, and Save and Load persist it.
		/// </summary>
		private int trees = 800;

		/// <summary>
		/// Starts at 1 because label 0 is taken by the non-unlock class.
		/// </summary>
		private int idCounter = 1;

		public RFLearner()
		{
			model = null;
			training = new SortedDictionary<int, Queue<ComputerSampleData>>();
			computers = new SortedDictionary<int, Computer>();
			// Queue 0 must exist from the start, because DepositTraining enqueues non-unlock
			// decisions there without checking.
			training.Add(0, new Queue<ComputerSampleData>());
		}

		public RFLearner(RFLearner other)
		{
			// The model reference is shared rather than copied; Train only ever replaces it by
			// assignment.
			model = other.model;
			training = DeepClone(other.training);
			trees = other.trees;
			idCounter = other.idCounter;
			computers = DeepClone(other.computers);
		}

		private static T DeepClone<T>(T obj)
		{
			// Copies by a binary serialize and deserialize round trip, so every type in the graph
			// must be serializable.
			using (var ms = new MemoryStream())
			{
				var formatter = new BinaryFormatter();
				formatter.Serialize(ms, obj);
				ms.Position = 0;
				return (T)formatter.Deserialize(ms);
			}
		}

		public void ClearMotion()
		{
			lock (this)
			{
				foreach (var c in computers)
				{
					foreach (var s in c.Value.Sensors)
					{
						foreach (var kv in s.Value.KeySamples)
						{
							// Clears only the motion part of each key's buffer on every sensor of
							// every computer.
							kv.Value.ClearMotion();
						}
					}
				}
			}
		}

		public int AddComputer(string name)
		{
			lock (this)
			{
				// Check if computer with this name already exists
				foreach (var kv in computers)
				{
					if (kv.Value.Name == name)
					{
						// A duplicate name returns the existing ID without changing data or
						// retraining.
						return kv.Value.ID;
					}
				}
				// Computer with this name doesn't exist, add new computer
				Computer newComputer = new Computer(name, idCounter++);
				computers.Add(newComputer.ID, newComputer);
				// Add training buffer
				if (!training.ContainsKey(newComputer.ID))
				{
					training.Add(newComputer.ID, new Queue<ComputerSampleData>());
				}
				// Add buffers for the new computer to ComputerSampleData of stored samples; it has
				// no sensors yet, so they are empty until AddSensor fills them
				foreach (var kv in training)
				{
					foreach (ComputerSampleData csd in kv.Value)
					{
						if (!csd.ComputerSamples.ContainsKey(newComputer.ID))
						{
							csd.ComputerSamples.Add(newComputer.ID, new List<double>());
						}
					}
				}
				// Train the Gatekeeper
				Train();
				// The new computer has no labelled rows yet, so the retrained model has no class
				// for it and GetUnlockProbability returns 0.0 for it until unlock decisions are
				// deposited.
				return newComputer.ID;
			}
		}

		/// <summary>
		/// Unknown IDs are ignored; otherwise the computer's own unlock rows are dropped with its
		/// queue, and its column block is removed from every remaining snapshot.
		/// </summary>
		public void RemoveComputer(int computerID)
		{
			lock (this)
			{
				if (computers.ContainsKey(computerID))
				{
					computers.Remove(computerID);
					training.Remove(computerID);
					// Remove the buffers for this computer and all the ComputerSampleData
					foreach (var kv in training)
					{
						foreach (ComputerSampleData csd in kv.Value)
						{
							csd.ComputerSamples.Remove(computerID);
						}
					}
					// Retrain unless this was the last computer
					if (computers.Count > 0)
					{
						Train();
					}
					else
					{
						// With no computers left, the model is cleared so queries fall back to
						// their default results.
						model = null;
					}
				}
			}
		}

		public bool AddSensor(int computerID, string name)
		{
			lock (this)
			{
				if (computers.ContainsKey(computerID) && computers[computerID].AddSensor(name))
				{
					// Stored samples get the new sensor's buffer as never seen, at its place among
					// the computer's sensors, so they keep the layout of new samples
					List<double> empty = Computer.EMPTY_BUFFER.GetSamplesList();
					// Insert offset is the sensor's position in the computer's Sensors keys times
					// the buffer length; e.g. with a 10-value buffer and the sensor at position 2,
					// values go in at index 20.
					int at = new List<string>(computers[computerID].Sensors.Keys).IndexOf(name) * empty.Count;
					foreach (var kv in training)
					{
						foreach (ComputerSampleData csd in kv.Value)
						{
							// Relies on every snapshot having an entry for this computer, which
							// AddComputer guarantees.
							csd.ComputerSamples[computerID].InsertRange(at, empty);
						}
					}
					Train();
					return true;
				}
			}
			return false;
		}

		public bool RemoveSensor(int computerID, string name)
		{
			lock (this)
			{
				// The sensor's buffer leaves the stored samples with it
				int count = Computer.EMPTY_BUFFER.GetSamplesList().Count;
				// The offset is taken before removal, since afterwards the name is gone from
				// Sensors; the -1 for an unknown computer is never used because the next check
				// fails.
				int at = computers.ContainsKey(computerID) ? new List<string>(computers[computerID].Sensors.Keys).IndexOf(name) * count : -1;
				if (computers.ContainsKey(computerID) && computers[computerID].RemoveSensor(name))
				{
					foreach (var kv in training)
					{
						foreach (ComputerSampleData csd in kv.Value)
						{
							csd.ComputerSamples[computerID].RemoveRange(at, count);
						}
					}
					Train();
					return true;
				}
			}
			return false;
		}

		public bool DepositSample(int computerID, string sensor, string key, DateTime time, double rssi, int motion)
		{
			lock (this)
			{
				if (computers.ContainsKey(computerID))
				{
					// Only updates the computer's live buffers; stored training data and the model
					// are unchanged.
					computers[computerID].Deposit(sensor, key, time, rssi, motion);
					return true;
				}
			}
			return false;
		}

		public bool RemoveSamples(int computerID, string key)
		{
			lock (this)
			{
				if (computers.ContainsKey(computerID))
				{
					computers[computerID].RemoveSamples(key);
					return true;
				}
			}
			return false;
		}

		public double GetUnlockProbability(int computerID, string key)
		{
			lock (this)
			{
				// Returns 0.0 for an unknown computer but 1.0 when no model is trained yet.
				if (computers.Count == 0 || !computers.ContainsKey(computerID))
				{
					return 0.0;
				}
				if (model == null)
				{
					return 1.0;
				}
				List<double> samples = new List<double>();
				foreach (var kv in computers)
				{
					samples.AddRange(kv.Value.GetSamplesList(key));
				}
				SharpLearning.Containers.ProbabilityPrediction probs = model.PredictProbability(samples.ToArray());
				// A computer with no unlock rows is not a class of the model, so its probability
				// is 0.0.
				if (!probs.Probabilities.ContainsKey(computerID))
				{
					return 0.0;
				}
				return probs.Probabilities[computerID];
			}
		}

		public double? GetUnlockProbability(int computerID, string key, DateTime minSeen)
		{
			lock (this)
			{
				// An unknown computer still gives 0.0 rather than null.
				if (computers.Count == 0 || !computers.ContainsKey(computerID))
				{
					return 0.0;
				}
				foreach (var c in computers)
				{
					foreach(var s in c.Value.Sensors)
					{
						// Gives null unless every sensor on every computer has seen the key at or
						// after minSeen, so a score is only computed from fresh readings.
						if (!s.Value.LastSeen.ContainsKey(key) || s.Value.LastSeen[key] < minSeen)
						{
							return null;
						}
					}
				}
				// The nested lock is re-entrant on the same thread, so this call does not block.
				return GetUnlockProbability(computerID, key);
			}
		}

		public Dictionary<int, double> GetUnlockProbability(string key)
		{
			lock (this)
			{
				if (computers.Count == 0 || model == null)
				{
					return new Dictionary<int, double>();
				}
				List<double> samples = new List<double>();
				foreach (var kv in computers)
				{
					samples.AddRange(kv.Value.GetSamplesList(key));
				}
				SharpLearning.Containers.ProbabilityPrediction probs = model.PredictProbability(samples.ToArray());
				Dictionary<int, double> matches = new Dictionary<int, double>();
				foreach (var kv in probs.Probabilities)
				{
					// Class labels come back as doubles and are cast to computer IDs; the result
					// includes label 0 for the non-unlock class.
					matches.Add((int)kv.Key, kv.Value);
				}
				return matches;
			}
		}

		public List<(string,double)> GetHighestProbabilityKeys(int computerID, DateTime since, double minProbability)
		{
			lock (this)
			{
				if (model == null || computers.Count == 0 || !computers.ContainsKey(computerID))
				{
					return new List<(string,double)>();
				}
				// Only keys this computer has scanned since the given time are scored, each with
				// the full vector from all computers.
				List<string> keys = computers[computerID].GetRecentScans(since);
				List<(string, double)> wiener = new List<(string, double)>();
				foreach (string key in keys)
				{
					List<double> samples = new List<double>();
					foreach (var kv in computers)
					{
						samples.AddRange(kv.Value.GetSamplesList(key));
					}
					SharpLearning.Containers.ProbabilityPrediction probs = model.PredictProbability(samples.ToArray());
					if (probs.Probabilities.ContainsKey(computerID))
					{
						double probability = probs.Probabilities[computerID];
						if (probability >= minProbability)
						{
							// Keys are kept in the order GetRecentScans returns them, with no
							// sorting by probability.
							wiener.Add((key, probability));
						}
					}
				}
				return wiener;
			}
		}

		public List<string> GetTouchingKeys(int computerID, DateTime since, double threshold)
		{
			lock (this)
			{
				if (computers.Count == 0 || !computers.ContainsKey(computerID))
				{
					return new List<string>();
				}
				// Works from the computer's buffers alone, so it answers even when no model
				// exists.
				return computers[computerID].GetTouching(since, threshold);
			}
		}

		// returns false if the computer is unknown or the decision is None (no action)
		public bool DepositTraining(int computerID, string key, DecisionType decision)
		{
			lock (this)
			{
				if (training.ContainsKey(computerID) && decision != DecisionType.None)
				{
					ComputerSampleData csd = new ComputerSampleData();
					csd.ComputerSamples = new SortedDictionary<int, List<double>>();
					foreach (var kv in computers)
					{
						// The snapshot uses the same layout as prediction vectors: one list per
						// computer in ID order.
						csd.ComputerSamples.Add(kv.Key, kv.Value.GetSamplesList(key));
					}
					// Every decision other than None and Unlock is labelled 0.
					int tid = 0;   // Not allowed
					if (decision == DecisionType.Unlock)
					{
						tid = computerID;  // Allowed
					}
					training[tid].Enqueue(csd);
					// After the enqueue a queue can be one over the cap, so a single dequeue keeps
					// it at most MAX_TRAINING_SETS; no retraining happens here.
					if (training[tid].Count > MAX_TRAINING_SETS)
					{
						training[tid].Dequeue();
					}
					return true;
				}
			}
			return false;
		}

		public void Train()
		{
			lock (this)
			{
                // The fixed seed 42 makes training repeatable for the same rows; Optimize uses the
                // same settings apart from the tree count and the last flag.
                var learner = new ClassificationRandomForestLearner(trees, 1, 2000, 0, 0.000001, 1.0, 42, true);
                (F64Matrix observations, double[] targets) = GetTrainingData();
                // With no usable rows the previous model stays in place.
                if (observations != null)
                {
                    model = learner.Learn(observations, targets);
                }
            }
		}

		public Tuple<int, string> GetNearestComputer(string key)
		{
			lock (this)
			{
				if (model == null || computers.Count == 0)
				{
					return null;
				}
				List<double> samples = new List<double>();
				foreach (var kv in computers)
				{
					samples.AddRange(kv.Value.GetSamplesList(key));
				}
				SharpLearning.Containers.ProbabilityPrediction probs = model.PredictProbability(samples.ToArray());
				// The first label with a strictly higher probability wins, starting from 0 and 0;
				// e.g. {0: 0.2, 3: 0.7, 5: 0.1} gives 3, and 0.7 > 0.6 returns it, while {0: 0.7,
				// 3: 0.3} picks label 0 and returns null.
				int computerID = 0;
				double maxProb = 0;
				foreach (var kv in probs.Probabilities)
				{
					if (kv.Value > maxProb)
					{
						computerID = (int)kv.Key;
						maxProb = kv.Value;
					}
				}
				if (computerID == 0)
				{
					return null;
				}
				if (maxProb > NEAR_THRESH)
				{
					return new Tuple<int, string>(computerID, computers[computerID].Name);
				}
				return null;
			}
		}

		public void Save(Stream stream)
		{
			lock (this)
			{
				// Layout is idCounter, computer count, each computer, tree count, then the
				// serialized training queues; Load reads back in exactly this order.
				BinaryWriter writer = new BinaryWriter(stream);
				writer.Write(idCounter);
				writer.Write(computers.Count);
				foreach (var kv in computers)
				{
					kv.Value.Save(writer);
				}
				// Write training data
				writer.Write(trees);
				var formatter = new BinaryFormatter();
				formatter.Serialize(stream, training);
			}
		}

		public void Load(Stream stream)
		{
			lock (this)
			{
				BinaryReader reader = new BinaryReader(stream);
				// Reads in the order Save writes; the model is not stored, so it is rebuilt from
				// the loaded training data.
				idCounter = reader.ReadInt32();
				computers.Clear();
				int iComputers = reader.ReadInt32();
				for (int i = 0; i < iComputers; i++)
				{
					Computer newComputer = new Computer(reader);
					computers.Add(newComputer.ID, newComputer);
				}
				// Load training data
				trees = reader.ReadInt32();
				var formatter = new BinaryFormatter();
				training = (SortedDictionary<int, Queue<ComputerSampleData>>)formatter.Deserialize(stream);
				// Retrain the Gatekeeper
				model = null;
				Train();
			}
		}

		public void Optimize()
		{
			lock (this)
			{
				(F64Matrix observations, double[] targets) = GetTrainingData();
				if (observations == null)
				{
					return;
				}
				var metric = new LogLossClassificationProbabilityMetric();
				// Holds out a stratified 30% of the rows, so each label keeps its share in both
				// parts.
				var splitter = new StratifiedTrainingTestIndexSplitter<double>(trainingPercentage: 0.7, seed: 42);
				TrainingTestSetSplit validationSplit = splitter.SplitSet(observations, targets);
				var learner = new ClassificationRandomForestLearner(trees, 1, 2000, 0, 0.000001, 1.0, 42, true);
				var predictions = learner.Learn(validationSplit.TrainingSet.Observations, validationSplit.TrainingSet.Targets).PredictProbability(validationSplit.TestSet.Observations);
				metric.Error(validationSplit.TestSet.Targets, predictions);
				var parameters = new[]
				{
					//Estimators
					new double[] {100, 2000}
				};
				//Create the optimizer
				var optimizer = new RandomSearchOptimizer(parameters, iterations: 100, seed: 42);
				// Tries 100 random tree counts between 100 and 2000 and keeps the one with the
				// lowest log loss on the held-out rows.
				var optimizerResult = optimizer.OptimizeBest(p =>
				{
					var lnr = new ClassificationRandomForestLearner((int)p[0], 1, 2000, 0, 0.000001, 1.0, 42, false);
					var preds = lnr.Learn(validationSplit.TrainingSet.Observations, validationSplit.TrainingSet.Targets).PredictProbability(validationSplit.TestSet.Observations);
					var error = metric.Error(validationSplit.TestSet.Targets, preds);
					return new OptimizerResult(p, error);
				});
				var bestParameters = optimizerResult.ParameterSet;
				//Train a new model using the optimized parameters
				trees = (int)bestParameters[0];
			}
            // Called after the lock is released; Train takes the lock itself and refits on all
            // rows with the chosen tree count.
            Train();
        }

        public Dictionary<string, double> GetVariableImportance()
        {
            // Importance names come from SampleBuffer's feature map.
            return model.GetVariableImportance(SampleBuffer.GetFeatureMap());
        }

        /// <summary>
        /// Rows run through the queues in label order; for two computers holding 3 and 2 values a
        /// row is [a1 a2 a3 b1 b2] with 5 features, and its target is the queue's label.
        /// </summary>
        private (F64Matrix, double[]) GetTrainingData()
        {
            int rows = 0;
            int features = 0;

            // Find dimesnions
            foreach (var kv1 in training)
            {
                foreach (ComputerSampleData csd in kv1.Value)
                {
                    // The column count is read from the first snapshot only.
                    if (features == 0)  // computers.Count shouldn't be 0
                    {
                        // This is the same for all rows: sensor and computer changes keep
                        // stored samples in the current layout
                        foreach (var kv2 in csd.ComputerSamples)
                        {
                            features += kv2.Value.Count;
                        }
                    }
                    rows++;
                }
            }

            if (rows == 0 || features == 0)
            {
                return (null, null);
            }

            // Initialize training data
            F64Matrix observations = new F64Matrix(rows, features);
            // Writes straight into the matrix's row-major backing array, where a cell sits at row
            // times features plus column.
            double[] data = observations.Data();

            double[] targets = new double[rows];

            int observationCounter = 0;

            foreach (var kv1 in training)
            {
                foreach (ComputerSampleData csd in kv1.Value)
                {
                    int dataCounter = 0;
                    // Copy all computer's samples for this training set
                    foreach (var kv2 in csd.ComputerSamples)
                    {
                        foreach (double sample in kv2.Value)
                        {
                            data[observationCounter * features + dataCounter] = sample;
                            dataCounter++;
                        }
                    }
                    // Set the target data
                    targets[observationCounter] = kv1.Key;
                    observationCounter++;
                }
            }

            return (observations, targets);
        }
    }
}
