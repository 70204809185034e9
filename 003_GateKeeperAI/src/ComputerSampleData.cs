using System;
using System.Collections.Generic;

namespace GateKeeper.AI
{
    /// <summary>
    /// A data transfer object for returning samples from multiple computers.
    /// </summary>
    [Serializable]
    internal class ComputerSampleData
    {
        /// <summary>
        /// Dictionary mapping Computer ID to list of traning samples representing individual sample buffers.
        /// </summary>
        public SortedDictionary<int, List<double>> ComputerSamples { get; set; }
    }
}
