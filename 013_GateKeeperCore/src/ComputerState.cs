using System;

namespace GateKeeper.Core
{
	public struct ComputerState
	{
		public readonly DateTime Time;
		public readonly string Username;

		/// <summary>
		/// Indicates if the computer was locked (true) or unlocked (false)
		/// </summary>
		public readonly bool IsLocked;

		/// <summary>
		/// Time is stamped from the local clock when the state is built.
		/// </summary>
		public ComputerState(string username, bool isLocked)
		{
			Time = DateTime.Now;
			Username = username;
			IsLocked = isLocked;
		}
	}
}
