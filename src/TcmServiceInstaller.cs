/*
 * Installs, refreshes and removes a Windows service executable during a setup run, using the
 * TargetDir and TempFolder installer parameters. Install unregisters any copy in an older sibling
 * folder, unregisters and deletes an existing copy in the target folder, copies the new executable
 * in and registers it. Commit registers it again, and Uninstall unregisters and deletes it.
 * Registration runs the executable itself with -regserver or -unregserver, after first trying to
 * stop the running service. Paths are joined by plain string concatenation, so TargetDir must end
 * with a separator.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Collections;

namespace ClassLibrary
{
    /// <summary>
    /// This is running as Installer to Microsoft Installation
    /// In installation process, the TCMService will be installed automaticaly as
    /// 'Bramezo Component Manager Service'.
    /// In uninstall process, both service and files will be deleted.
    /// </summary>
    [RunInstaller(true)]
    public class TcmServiceInstaller : Installer
    {       
        #region variables and destructors
        /// <summary>
        /// Created by InitializeComponent and released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        
        protected override void Dispose(bool disposing)
        {
            // The container is released only on an explicit dispose, not from a finalizer.
            if( disposing && components != null) components.Dispose();
            base.Dispose(disposing);
        }
        #endregion

        #region Component Designer generated code
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion

        private string _fileName = "tcmservice.exe";
        /// <summary>
        /// The trailing backslash lets the file name be appended directly to form a full path.
        /// </summary>
        private string _dirName = @"TCMService91\";

        //-------------------------------------------------------------------------
        public TcmServiceInstaller() : base()
        {
            InitializeComponent();

            // Shows a box only when DEBUG_MSI is YES, which holds the setup so a debugger can
            // attach before any install step runs.
            ShowMessage("Please attach debugger!");
        }

        // this one is first
        //-------------------------------------------------------------------------
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // For example, a TargetDir of C:\Apps\ gives C:\Apps\TCMService91\.
            string serviceDir = Context.Parameters["TargetDir"] + _dirName;
            // The old folder's service is only unregistered below; its file is left in place.
            string oldServiceDir = Context.Parameters["TargetDir"] + @"TCMService\";
            // TCMService 9.1 is a migration of old service or refresh of existing one
            if ( File.Exists(oldServiceDir + _fileName) )
            {
                // TCMService 9.1 is migration case
                InstallService(false, oldServiceDir, _fileName);
            }
            
            // uninstall existing service first
            if (File.Exists(serviceDir + _fileName))
            {
                // TCMService 9.1 refresh case
                UninstallAndDeleteService(serviceDir, _fileName);
            }

            // create TCM service directory
            if (!Directory.Exists(serviceDir))
            {
                // The copy that follows does not overwrite, so the existing file must already be
                // deleted by the refresh step above.
                Directory.CreateDirectory(serviceDir);
            }

            // copy service file
            File.Copy(Context.Parameters["TempFolder"] + _fileName, serviceDir + _fileName);

            // install service
            if (File.Exists(serviceDir + _fileName))
            {
                // Registration runs only if the copy actually produced the file.
                InstallService(true, serviceDir, _fileName);
            }
        }

        //-------------------------------------------------------------------------
        public override void Uninstall(IDictionary savedState)
        {
            // set service installation state to base class
            base.Uninstall(savedState);

            // Uses the same folder as Install, so the file found there is the one Install copied.
            string serviceDir = Context.Parameters["TargetDir"] + _dirName;
            UninstallAndDeleteService(serviceDir, _fileName);
        }

        //-------------------------------------------------------------------------
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            string serviceDir = Context.Parameters["TargetDir"] + _dirName;
            if (File.Exists(serviceDir + _fileName))
            {
                // Registers the service again after Install has already done so.
                InstallService(true, serviceDir, _fileName);
            }
        }

        //-------------------------------------------------------------------------
        private void UninstallAndDeleteService(string serviceDir, string fileName)
        {
            // A missing file means nothing is unregistered or deleted.
            if (File.Exists(serviceDir + fileName))
            {
                // uninstall first
                InstallService(false, serviceDir, fileName);

                // delete until succesfull, try maximum 15 times
                for (int i = 0; File.Exists(serviceDir + fileName) && i < 15; i++)
                {
                    // Each attempt waits one second first, so up to 15 attempts span about 15
                    // seconds, giving the stopped process time to release the file.
                    System.Threading.Thread.Sleep(1000);
                    try
                    {
                        File.Delete(serviceDir + fileName);
                    }
                    catch (Exception)
                    {
                        // the last try passes its failure on, so a file that stays is not taken as deleted
                        if (i == 14) throw;
                    }
                }
            }
        }

        //-------------------------------------------------------------------------
        private void InstallService(bool install, string serviceDir, string fileName)
        {
            // The executable registers or unregisters itself according to this argument.
            string cmd = "-regserver";
            if (!install)
                cmd = "-unregserver";

            // first stop the service
            try
            {
                // Stop throws if the service is absent or not running, and the wait throws after
                // one minute; both are swallowed so setup continues.
                using (ServiceController sc = new ServiceController("Bramezo Component Manager Service"))
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                }
            }
            catch (Exception)
            {}

            // then install or uninstall
            using (Process process = new Process())
            {
                try
                {
                    process.StartInfo.FileName = serviceDir + fileName;
                    process.StartInfo.CreateNoWindow = false;
                    process.StartInfo.Arguments = cmd;
                    // With shell execution off, the file is started directly by its full path.
                    process.StartInfo.UseShellExecute = false;

                    process.Start();
                    // Waits with no time limit, and the exit code is not checked.
                    process.WaitForExit();
                }
                catch (Exception exc)
                {
                    // A failure to start the executable propagates to the calling install step.
                    throw exc;
                }
            }
        }


        //-------------------------------------------------------------------------
        private void ShowMessage(string text)
        {
            // Matching is case-insensitive; an unset variable or any other value shows nothing.
            if (System.Environment.GetEnvironmentVariable("DEBUG_MSI") != null && System.Environment.GetEnvironmentVariable("DEBUG_MSI").Equals("YES", StringComparison.CurrentCultureIgnoreCase))
            {
                System.Windows.Forms.MessageBox.Show(text);
            }
        }


    }
}
