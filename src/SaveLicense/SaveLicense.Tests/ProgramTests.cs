/*
 * Runs the built SaveLicense.exe as a child process, under mono when not on Windows, and checks
 * its exit code and the files it leaves behind. Each test works inside its own random folder under
 * the system temp path. A temp file holding "new" is passed with a target license path. An
 * accepted target ends up holding "new" and the temp file is gone. A refused target gives exit 1
 * and keeps the temp file; a missing temp file gives exit 2.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SaveLicense.Tests
{
    public class ProgramTests : IDisposable
    {
        private const string companyDirectory = "{08439167-4CA5-48E9-A810-A3A7C0B80B06}";
        private readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        [Fact]
        public void SavesLicenseOverExistingOne()
        {
            string tempPath = TempFile();
            string licensePath = LicensePathIn("data", companyDirectory);
            File.WriteAllText(licensePath, "old");

            // The expected exit code differs by platform, but on both the content is replaced and
            // the temp file removed.
            Assert.Equal(OperatingSystem.IsWindows() ? 0 : 2, Run(tempPath, licensePath));
            Assert.Equal("new", File.ReadAllText(licensePath));
            Assert.False(File.Exists(tempPath));
        }

        [Fact]
        public void AcceptsOnlyPathsInsideCompanyFolders()
        {
            string tempPath = TempFile();
            string licensePath = LicensePathIn("config", "Northwind Labs");
            Run(tempPath, licensePath);
            Assert.True(File.Exists(licensePath));
            Assert.False(File.Exists(tempPath));

            AssertRefused(LicensePathIn("other"));
            // The folder keeps ".." as written, so the target names the company folder but
            // resolves to data itself; it must be refused.
            AssertRefused(LicensePathIn("data", companyDirectory, ".."));
            // A folder that only starts with an accepted name must not count as that folder.
            AssertRefused(LicensePathIn("config", "Northwind Labs2"));
            tempPath = TempFile();
            // With only one argument the call is refused and the temp file stays.
            Assert.Equal(1, Run(tempPath));
            Assert.True(File.Exists(tempPath));
        }

        [Fact]
        public void MissingTempFileGivesExitTwo()
        {
            string licensePath = LicensePathIn("data", companyDirectory);

            Assert.Equal(2, Run(Path.Combine(home, "missing.lic"), licensePath));
            Assert.False(File.Exists(licensePath));
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        private void AssertRefused(string licensePath)
        {
            string tempPath = TempFile();
            Assert.Equal(1, Run(tempPath, licensePath));
            Assert.True(File.Exists(tempPath));
            Assert.False(File.Exists(licensePath));
        }

        private string LicensePathIn(params string[] folders)
        {
            // Path.Combine keeps ".." segments as written, so the returned path is not normalized.
            string folder = Path.Combine(home, Path.Combine(folders));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "license.lic");
        }

        private string TempFile()
        {
            string tempPath = Path.Combine(Directory.CreateDirectory(home).FullName, Path.GetRandomFileName());
            File.WriteAllText(tempPath, "new");
            return tempPath;
        }

        private int Run(params string[] args)
        {
            // The path climbs four levels from the test output, so a Debug net48 build of the main
            // project must already exist.
            string exe = Path.Combine(AppContext.BaseDirectory, "../../../../SaveLicense/bin/Debug/net48/SaveLicense.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo(exe, args);
            if (!OperatingSystem.IsWindows())
            {
                startInfo.FileName = "mono";
                // mono takes the exe as its first argument, ahead of the original arguments.
                startInfo.ArgumentList.Insert(0, exe);
            }
            // These point at the data and config folders that LicensePathIn creates under home.
            startInfo.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
            startInfo.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, "config");
            using (Process process = Process.Start(startInfo))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
