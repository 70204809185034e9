/*
 * Hooks the retail service into the .NET installer pipeline: [RunInstaller(true)] lets installer
 * tooling find this class, and the base Installer calls the overrides at each stage. Before
 * install and on uninstall it ends any running GateKeeper.Retail.UI processes. On commit it
 * launches the driver installer, starts the "GateKeeper" service, then opens a web page. The
 * helpers find files relative to the folder of the "assemblypath" context parameter. Some helpers
 * rethrow failures as a new exception that carries the original's text, which fails the installer
 * step, while others ignore errors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;

namespace GateKeeper.Retail.Service
{
    [RunInstaller(true)]
    public class GKInstaller : Installer
    {
        private System.ComponentModel.IContainer components;

        public GKInstaller()
        {
            InitializeComponent();
        }

        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {

            base.OnBeforeInstall(savedState);
            // The base step runs first, then any running UI is closed before the install itself
            // proceeds.
            KillUI();
        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);
            // Order matters: an exception from the driver or service step leaves this method
            // before the thank-you page. Process.Start does not wait for DPInst to exit, so the
            // service can start while drivers are still installing.
            InstallDriver(); StartService();
            ShowThankyou();
        }
        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);
            KillUI();
        }

        /// <summary>
        /// Runs the uninstall of the service executable found next to this assembly, in its own
        /// context. Any error is ignored.
        /// </summary>
        private void UninstallService(System.Collections.IDictionary savedState)
        {
            try
            {
                string filepath = Path.Combine(Path.GetDirectoryName(this.Context.Parameters["assemblypath"]), "GateKeeper.Retail.Service.exe");

                AssemblyInstaller installer = new AssemblyInstaller(filepath, null);
                installer.UseNewContext = true;
                installer.Uninstall(savedState);
            }
            catch (System.Exception ex)
            {
            }
        }
        private void StopService()
        {
            try
            {
                ServiceController _controller = new ServiceController("GateKeeper");
                // Stop only sends the request and does not wait for the service to reach the
                // Stopped state.
                _controller.Stop();
            }
            catch (System.Exception ex)
            {
            }
        }
        private void StartUI()
        {
            try
            {
                string workdir = Path.GetDirectoryName(this.Context.Parameters["assemblypath"]);

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.WorkingDirectory = workdir;
                psi.FileName = "GateKeeper.Retail.UI.exe";
                Process.Start(psi);
            }
            catch (System.Exception ex)
            {
                // The whole original exception text is kept in the message, so the installer log
                // shows the cause.
                throw new System.Exception("Failed to start UI: " + ex.ToString());
            }
        }
        private void StartService()
        {
            try
            {
                ServiceController _controller = new ServiceController("GateKeeper");
                // Start returns without waiting for the service to reach the Running state.
                _controller.Start();

            }
            catch (System.Exception ex)
            {
                throw new System.Exception("Failed to start service: " + ex.ToString());
            }
        }

        private void InstallService(System.Collections.IDictionary savedState)
        {
            // set up an installer to install the service
            try
            {
                string filepath = Path.Combine(Path.GetDirectoryName(this.Context.Parameters["assemblypath"]), "GateKeeper.Retail.Service.exe");

                AssemblyInstaller installer = new AssemblyInstaller(filepath, null);
                installer.UseNewContext = true;
                // Install and Commit share the caller's savedState. A failure in either is
                // rethrown, so the calling installer step fails.
                installer.Install(savedState);
                installer.Commit(savedState);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("Failed to install service: " + ex.ToString());
            }
        }

        private void InstallDriver()
        {
            try
            {
                string workdir = Path.GetDirectoryName(this.Context.Parameters["assemblypath"]);

                ProcessStartInfo psi = new ProcessStartInfo();
                // DPInst.exe is resolved from the Drivers subfolder, because FileName is a bare
                // name and UseShellExecute uses the working directory.
                psi.WorkingDirectory = Path.Combine(workdir, @"Drivers\");
                psi.FileName = "DPInst.exe";
                psi.Arguments = "/SW";
                Process.Start(psi);
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("Failed to install device drivers: " + ex.ToString());
            }
        }

        private void KillUI()
        {
            // The process name has no ".exe". Each process is killed and waited on by itself, so
            // one that fails, for example because it already exited, does not stop the rest.
            Process[] _uiprocesses = Process.GetProcessesByName("GateKeeper.Retail.UI");
            foreach (Process process in _uiprocesses)
            {
                try
                {
                    process.Kill();
                    process.WaitForExit();
                }
                catch (Exception ex)
                {

                }
            }
        }

        private void ShowThankyou()
        {
            try
            {
                // Opens the address through the shell. Failures are ignored, so a missing browser
                // does not fail the commit.
                ProcessStartInfo info = new ProcessStartInfo("https://www.vendor.example/thankyou.html");
                Process.Start(info);
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
