/*
 * Custom setup steps run by the Windows installer. Before installing and on uninstall, it ends
 * every running process named GateKeeper.Retail. On commit, it starts the driver setup program
 * shipped in the Drivers folder and opens a thank-you web page.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace GateKeeper.Retail
{
    [RunInstaller(true)]
    public partial class GKInstaller : Installer
    {
        public GKInstaller()
        {
            InitializeComponent();
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
            KillUI();
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
            InstallDriver();
            ShowThankyou();
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            KillUI();
        }

        private void InstallDriver()
        {
            try
            {
                // assemblypath is the installed assembly's full path; its folder locates the
                // Drivers subfolder.
                string parameter = Path.GetDirectoryName(Context.Parameters["assemblypath"]);
                ProcessStartInfo psi = new ProcessStartInfo()
                {
                    WorkingDirectory = Path.Combine(parameter, "Drivers\\"),
                    FileName = "DPInst.exe",
                    Arguments = "/SW"
                };
                // Started without waiting, so Commit returns while driver setup may still run; a
                // failure to start is rethrown and fails the commit.
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception e)
            {
                throw new Exception("Failed to install device drivers: " + e.ToString());
            }
        }


        private void KillUI()
        {
            Process[] ps = Process.GetProcessesByName("GateKeeper.Retail");
            foreach (Process p in ps)
            {
                try
                {
                    p.Kill();
                    // Waiting makes sure each process is gone before the installer goes on;
                    // errors, such as for a process that already exited, are ignored.
                    p.WaitForExit();
                }
                catch (Exception ignore) { }
            }
        }

        private void ShowThankyou()
        {
            try
            {
                System.Diagnostics.Process.Start("http://www.vendor-site.example/thankyou.html");
            }
            catch (Exception ignore) { } // just swallow any exceptions
        }

    }
}
