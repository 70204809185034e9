using GateKeeper.Common;
using GateKeeper.Core;
using Serilog;
using System;
using System.IO;
using System.ServiceProcess;

namespace GateKeeper.Service.Windows
{
    /// <summary>
    /// The GateKeeper service: it initialises the Core and starts its servers, and hands session
    /// and power events to it.
    /// </summary>
    public class GKService : GKServiceBase
    {
        private static readonly string LOG_FOLDER = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GateKeeper");

        public GKService()
        {
            ServiceName = "GateKeeper";
            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            Directory.CreateDirectory(LOG_FOLDER);
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(LOG_FOLDER, "gkservice.txt"),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Caller} {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 8388608L,
                    rollOnFileSizeLimit: true,
                    retainedFileCountLimit: 4)
                .CreateLogger();
            LogHelper.Info("GateKeeper service starting");

            Manager.Instance.Initialize();
            Manager.Instance.Start();
            LogHelper.Info("GateKeeper service started");
        }

        protected override void OnStop()
        {
            LogHelper.Info("GateKeeper service stopping");
            Manager.Instance.Stop();
            Manager.Instance.CloseDatabase();
            Log.CloseAndFlush();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            if (changeDescription.Reason == SessionChangeReason.SessionLock)
            {
                Manager.Instance.LastLockTime = DateTime.Now;
                Manager.Instance.ExternalApiManager.UpdateSessionLockEvents();
            }
            else if (changeDescription.Reason == SessionChangeReason.SessionUnlock)
            {
                Manager.Instance.LastUnlockTime = DateTime.Now;
                Manager.Instance.ExternalApiManager.UpdateSessionUnlockEvents();
            }
            base.OnSessionChange(changeDescription);
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            if (powerStatus == PowerBroadcastStatus.Suspend)
            {
                Manager.Instance.BLEManager.StopBLE();
            }
            else if (powerStatus == PowerBroadcastStatus.ResumeSuspend)
            {
                Manager.Instance.StartBLE();
            }
            return base.OnPowerEvent(powerStatus);
        }
    }
}
