using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ClassLibrary.Tests
{
    // Drives the installer as stubs/InstallHost does. The tests share one class, so they run one at a
    // time: each points TMPDIR at its own folder, where the stand-in tcmservice.exe logs.
    public class TcmServiceInstallerTests : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps tests from seeing each other's files or log.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "tcm-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved so Dispose can put back whatever TMPDIR held before, including null.
        /// </summary>
        private readonly string _oldTmp = Environment.GetEnvironmentVariable("TMPDIR");
        private readonly string _target, _tempFolder, _service91;
        private readonly byte[] _service;

        public TcmServiceInstallerTests()
        {
            // Trailing separators match what InstallHost expects for TARGETDIR and TEMPFOLDER.
            _target = Path.Combine(_root, "App") + "/";
            _tempFolder = Path.Combine(_root, "Setup") + "/";
            _service91 = _target + "TCMService91/tcmservice.exe";
            _service = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tcmservice.exe"));
            Place(_tempFolder + "tcmservice.exe", _service);
            Directory.CreateDirectory(_target);
            Environment.SetEnvironmentVariable("TMPDIR", _root);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("TMPDIR", _oldTmp);
            // Clears the value the theory test sets, so later tests never pause.
            Environment.SetEnvironmentVariable("DEBUG_MSI", null);
            Directory.Delete(_root, true);
        }

        private static void Place(string path, byte[] content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, content);
        }

        private TcmServiceInstaller Create(string tempFolder = null)
        {
            TcmServiceInstaller installer = new TcmServiceInstaller { Context = new InstallContext() };
            installer.Context.Parameters["TargetDir"] = _target;
            // Null means the prepared Setup folder; a test passes another folder to simulate a
            // missing source.
            installer.Context.Parameters["TempFolder"] = tempFolder ?? _tempFolder;
            return installer;
        }

        private void InstallAndCommit()
        {
            TcmServiceInstaller installer = Create();
            Hashtable state = new Hashtable();
            installer.Install(state);
            installer.Commit(state);
        }

        private string[] Log()
        {
            string log = Path.Combine(_root, "tcmservice.log");
            // An absent log means no registration ran, reported as an empty array.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        private string Line(string cmd, string dir)
        {
            // Example: "-regserver " + _root + "/App/TCMService91\tcmservice.exe".
            return cmd + " " + _target + dir + @"\tcmservice.exe";
        }

        [Fact]
        public void FreshInstallCopiesAndRegistersInInstallAndCommit()
        {
            InstallAndCommit();

            Assert.Equal(_service, File.ReadAllBytes(_service91));
            Assert.Equal(new[] { Line("-regserver", "TCMService91"), Line("-regserver", "TCMService91") }, Log());
        }

        [Fact]
        public void RefreshUnregistersAndReplacesExistingCopy()
        {
            // One extra trailing zero byte makes the old copy differ, so a replaced file is
            // detectable by byte comparison.
            Place(_service91, _service.Concat(new byte[] { 0 }).ToArray());

            InstallAndCommit();

            Assert.Equal(_service, File.ReadAllBytes(_service91));
            Assert.Equal(Line("-unregserver", "TCMService91"), Log()[0]);
            // Three lines in all: the unregister first, then two more from Install and Commit.
            Assert.Equal(3, Log().Length);
        }

        [Fact]
        public void MigrationUnregistersOldServiceAndKeepsItsFile()
        {
            Place(_target + "TCMService/tcmservice.exe", _service);

            InstallAndCommit();

            Assert.True(File.Exists(_target + "TCMService/tcmservice.exe"));
            Assert.True(File.Exists(_service91));
            Assert.Equal(Line("-unregserver", "TCMService"), Log()[0]);
            Assert.Equal(3, Log().Length);
        }

        [Fact]
        public void CommitWithoutInstalledCopyRegistersNothing()
        {
            Create().Commit(new Hashtable());

            Assert.Empty(Log());
        }

        [Fact]
        public void UninstallUnregistersAndDeletesFileButKeepsFolder()
        {
            Create().Uninstall(new Hashtable());
            Assert.Empty(Log());

            Place(_service91, _service);
            Create().Uninstall(new Hashtable());

            Assert.Equal(new[] { Line("-unregserver", "TCMService91") }, Log());
            Assert.False(File.Exists(_service91));
            Assert.True(Directory.Exists(_target + "TCMService91"));
        }

        [Fact]
        public void InstallWithoutServiceFileInTempFolderThrows()
        {
            // _root holds only App and Setup, so no tcmservice.exe is found there.
            Assert.Throws<FileNotFoundException>(() => Create(_root + "/").Install(new Hashtable()));
        }

        [Theory]
        [InlineData("yes", true)]
        [InlineData("no", false)]
        [InlineData(null, false)]
        public void DebugPauseShowsMessageBoxOnlyForYes(string debugMsi, bool expected)
        {
            Environment.SetEnvironmentVariable("DEBUG_MSI", debugMsi);
            bool shown = false;
            using (Timer timer = new Timer { Interval = 500 })
            {
                // A Forms timer only ticks while messages are pumped, which happens only while a
                // box is open; otherwise Dispose returns and shown stays false.
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault();
                    shown = box != null;
                    // Closing the box lets Dispose return so the test can finish.
                    box?.Close();
                };
                timer.Start();
                new TcmServiceInstaller().Dispose();
            }

            Assert.Equal(expected, shown);
        }
    }
}
