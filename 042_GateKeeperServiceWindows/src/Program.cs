namespace GateKeeper.Service.Windows
{
    internal static class Program
    {
        /// <summary>
        /// Runs under the service manager, or from a console with a key loop.
        /// </summary>
        static void Main(string[] args)
        {
            new GKService().Run(args);
        }
    }
}
