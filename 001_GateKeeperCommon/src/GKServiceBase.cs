using System.Collections.Concurrent;
using System.ServiceProcess;

namespace GateKeeper.Common
{
    /// <summary>
    /// Exposes the protected ServiceBase lifecycle hooks so the service can be driven outside the
    /// Service Control Manager.
    /// </summary>
    public class GKServiceBase : ServiceBase
    {
        public void ManualStart(string[] args)
        {
            this.OnStart(args);
        }

        public void ManualStop()
        {
            this.OnStop();
        }

        public void ManualPause()
        {
            this.OnPause();
        }

        public void ManualContinue()
        {
            this.OnContinue();
        }
    }
}
