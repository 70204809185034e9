// Stand-in for SharpLearning's pair of observations and targets (SharpLearning is not served on NuGet), written from
// the calls that GateKeeper.AI makes (TrainingSet/TestSet .Observations and .Targets).
namespace SharpLearning.Containers
{
    /// <summary>
    /// Observations with one target per row.
    /// </summary>
    public sealed class ObservationTargetSet
    {
        public ObservationTargetSet(Matrices.F64Matrix observations, double[] targets)
        {
            Observations = observations;
            Targets = targets;
        }

        public Matrices.F64Matrix Observations { get; }

        public double[] Targets { get; }
    }
}
