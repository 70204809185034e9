/*
 * Declares the kinds of requests an AI client handles and the contract such a client exposes:
 * register or drop sensors, deposit per-key samples and training decisions, query unlock
 * probabilities, touching keys and button state, train, and save or load state.
 */
using System;
using System.Collections.Generic;
using GateKeeper.Common;

namespace GateKeeper.AI
{
	public enum RequestType
	{
		ConnectClient = 0,
		DisconnectClient = 1,
		DepositSample = 2,
		GetDecision = 3,
		Train = 4,
		DepositTraining = 5,
		AddSensor = 6,
		RemoveSensor = 7
	}

	public interface IAIClient : IDisposable
	{
		bool AddSensor(string name);
		bool RemoveSensor(string name);
		bool DepositSample(string sensor, string key, DateTime time, double rssi, int motion, int button);
		bool DepositTraining(string key, DecisionType decision);
		double? GetUnlockProbability(string key);
		List<(string, double)> GetHighestProbabilityKeys(DateTime since, double minProbability);
		List<string> GetTouchingKeys(DateTime since, double threshold);
		int GetButtonState(string key);
		bool Train();
		void Save(string filename);
		void Load(string filename);
	}
}
