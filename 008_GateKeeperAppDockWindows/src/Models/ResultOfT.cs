namespace GateKeeper.AppDock.Windows.Models
{
    /// <summary>
    /// A Result carrying the service's answer; Data is set only when Succeeded.
    /// </summary>
    public class Result<T> : Result
    {
        public T Data { get; set; }
    }
}
