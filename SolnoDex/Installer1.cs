/*
 * Installer hooks for the setup process. Before uninstalling and after installing, it stops
 * running processes whose names match two lowercase fragments. Once installation commits, it opens
 * the installed assembly through Windows Explorer. Stopping processes is best effort, since any
 * exception is swallowed.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;

namespace SolnoDex
{
    /// <summary>
    /// RunInstaller(true) lets installer tools find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class Installer1 : Installer
    {
        private IContainer components;

        public Installer1()
        {
        }

        /// <summary>
        /// Stops at most one process: the first whose lowercased name contains pName, so pName must
        /// itself be lowercase to ever match. A process that is not responding is left running.
        /// </summary>
        private void KillExistingProcess(string pName)
        {
            try
            {
                Process target = null;
                var processes = Process.GetProcesses();
                foreach (Process p in processes)
                {
                    if (p.ProcessName.ToLower().Contains(pName))
                    {
                        target = p;
                        break;
                    }

                }

                if (target != null)
                {
                    if (target.Responding)
                    {
                        target.Kill();
                    }
                }
            }
            catch 
            {
            }
        }

        protected override void OnCommitted(IDictionary savedState)
        {
            base.OnCommitted(savedState);

            Process process = new Process();
            process.StartInfo.FileName = "explorer.exe";
            // Explorer is handed the path of the assembly holding this class, so that assembly is
            // opened once setup commits.
            process.StartInfo.Arguments = Assembly.GetExecutingAssembly().Location;
            process.StartInfo.UseShellExecute = true;
            process.Start();
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);

            KillExistingProcess("setsynctime");
            KillExistingProcess("solnodex");
        }

        protected override void OnBeforeInstall(IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
        }

        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);

            // These are the same two names as before uninstall, and each call stops only the first
            // match.
            KillExistingProcess("setsynctime");
            KillExistingProcess("solnodex");
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }

    }
}
