using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace GqOcrPack.Tests
{
    public class InstallerTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, so tests running in parallel never share files.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "gq-test-" + Guid.NewGuid().ToString("N"));

        public InstallerTests() { Directory.CreateDirectory(root); }

        /// <summary>
        /// Cleanup is best effort, so a file still held open does not turn a passing test into a
        /// failure.
        /// </summary>
        public void Dispose() { try { Directory.Delete(root, true); } catch { } }

        // Runs the built exe as a user would, with its temp folder (and so its log) in tmp.
        private static int RunExe(string args, string tmp)
        {
            ProcessStartInfo psi = new ProcessStartInfo(typeof(Program).Assembly.Location, args);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["TMPDIR"] = tmp;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void SilentInstallExtractsPackAndExitsOneOnFailure()
        {
            string dir = Path.Combine(root, "desk");
            Directory.CreateDirectory(dir);
            // The quotes keep "/dir=<path>" as one argument even if the temp path has spaces.
            Assert.Equal(0, RunExe("/S \"/dir=" + dir + "\"", root));
            Assert.True(File.Exists(Path.Combine(dir, "ocr", "PaddleOCRSharp.dll")));
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(dir, "ocr", "inference")));
            Assert.StartsWith(Program.Version, File.ReadAllText(Path.Combine(dir, "ocr", ".gqpack")));

            string file = Path.Combine(root, "file.txt");
            File.WriteAllText(file, "x");
            // A plain file as target must fail with exit code 1, and the log lands in root because
            // TMPDIR points there.
            Assert.Equal(1, RunExe("/silent \"/dir=" + file + "\"", root));
            Assert.Contains("FAIL " + file, File.ReadAllText(Path.Combine(root, "gq-ocrpack.log")));
        }

        [Fact]
        public void RerunSkipsSameVersionAndForceOrOtherVersionExtractsAgain()
        {
            string err;
            string extra = Path.Combine(root, "ocr", "extra.txt");
            string mark = Path.Combine(root, "ocr", ".gqpack");
            Assert.True(Program.ExtractTo(root, false, out err), err);
            File.WriteAllText(extra, "x");
            // The marker keeps the current version but gains extra text, so a skip here shows only
            // the leading version is compared.
            File.WriteAllText(mark, Program.Version + " old");

            // Same version: skipped, so neither the marker nor the added file is touched.
            Assert.True(Program.ExtractTo(root, false, out err), err);
            Assert.True(File.Exists(extra));
            Assert.Equal(Program.Version + " old", File.ReadAllText(mark));

            // Another version extracts again without clearing the folder, so the added file
            // survives.
            File.WriteAllText(mark, "0.5.9 2025-01-02 10:30");
            Assert.True(Program.ExtractTo(root, false, out err), err);
            Assert.StartsWith(Program.Version, File.ReadAllText(mark));
            Assert.True(File.Exists(extra));

            // Force clears the folder first, so the added file is gone afterwards.
            Assert.True(Program.ExtractTo(root, true, out err), err);
            Assert.False(File.Exists(extra));
            Assert.True(File.Exists(Path.Combine(root, "ocr", "PaddleOCRSharp.dll")));
        }

        [Fact]
        public void InstalledDirReadsUninstallKeyElseDefault()
        {
            // The key is private, so reflection reads it to write the same key the program reads.
            string key = (string)typeof(Program).GetField("RegKey", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            string def = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "高企工作台");
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key))
            {
                try
                {
                    k.SetValue("InstallLocation", root);
                    Assert.Equal(root, Program.InstalledDir());
                    // A location that does not exist falls back to the default folder.
                    k.SetValue("InstallLocation", Path.Combine(root, "gone"));
                    Assert.Equal(def, Program.InstalledDir());
                }
                finally { k.DeleteValue("InstallLocation", false); }
            }
        }
    }
}
