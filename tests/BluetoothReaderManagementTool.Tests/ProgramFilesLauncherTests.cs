/*
 * Tests the launcher's search against a fresh temporary folder, which the constructor creates and
 * Dispose deletes with all its contents. Fake tools are shell scripts named with the prefix plus
 * Setup.exe, marked executable on non-Windows systems so they can run there. Most tests turn off
 * every Program Files search, leaving the temporary folder as the only root. They then check which
 * executables FindMatches returns, or whether LaunchFirstMatch starts one.
 */
using System;
using System.IO;
using BluetoothReaderManagementTool.Components;
using Xunit;

namespace BluetoothReaderManagementTool.Tests
{
    public class ProgramFilesLauncherTests : IDisposable
    {
        private const string Vendor = "Example Vendor";
        private const string Prefix = "ConfigurationTool";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, and the
        /// GUID in N format keeps the folder names apart.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "launcher-" + Guid.NewGuid().ToString("N"));

        public ProgramFilesLauncherTests()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string CreateExe(string folder, string body = "")
        {
            string dir = Path.Combine(root, folder);
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, Prefix + "Setup.exe");
            // The shebang lets the file run as a script where /bin/sh exists; body becomes its
            // single command line and is empty by default.
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            return path;
        }

        private ProgramFilesLauncher.Options OnlyRoot(bool requireVendorFolder = true, int maxDepth = 6)
        {
            return new ProgramFilesLauncher.Options
            {
                SearchProgramFiles64 = false,
                SearchProgramFiles32 = false,
                SearchCurrentProgramFiles = false,
                AdditionalRoots = new[] { root },
                RequireVendorFolderMatch = requireVendorFolder,
                MaxSearchDepth = maxDepth
            };
        }

        [Fact]
        public void LaunchFirstMatch_StartsTheToolFoundUnderTheVendorFolder()
        {
            CreateExe(Path.Combine(Vendor, "bin"), "echo started > started.txt");

            // Only AdditionalRoots is set here, so every other option keeps its default value.
            using var process = ProgramFilesLauncher.LaunchFirstMatch(Vendor, Prefix, new ProgramFilesLauncher.Options { AdditionalRoots = new[] { root } });

            Assert.NotNull(process);
            // The script gets ten seconds to finish; the file check below then shows where its
            // relative output landed.
            Assert.True(process.WaitForExit(10000));
            // The tool runs in its own folder.
            Assert.True(File.Exists(Path.Combine(root, Vendor, "bin", "started.txt")));
        }

        [Fact]
        public void FindMatches_ToolOutsideAVendorFolder_IsFoundOnlyWhenTheVendorFolderIsNotRequired()
        {
            string exe = CreateExe("Other");

            Assert.Empty(ProgramFilesLauncher.FindMatches(Vendor, Prefix, OnlyRoot(requireVendorFolder: true)));
            Assert.Equal(exe, Assert.Single(ProgramFilesLauncher.FindMatches(Vendor, Prefix, OnlyRoot(requireVendorFolder: false))).ExecutablePath);
        }

        [Fact]
        public void FindMatches_LooksNoDeeperThanMaxSearchDepth()
        {
            // The tool sits two folders below the vendor folder, so the expected result flips
            // between MaxSearchDepth 1 and 2.
            string exe = CreateExe(Path.Combine(Vendor, "a", "b"));

            Assert.Empty(ProgramFilesLauncher.FindMatches(Vendor, Prefix, OnlyRoot(maxDepth: 1)));
            Assert.Equal(exe, Assert.Single(ProgramFilesLauncher.FindMatches(Vendor, Prefix, OnlyRoot(maxDepth: 2))).ExecutablePath);
        }

        [Fact]
        public void FindMatches_RefusesAnEmptyVendorOrPrefix()
        {
            // A vendor of a single space is refused just like an empty prefix, so a
            // whitespace-only vendor counts as empty.
            Assert.Throws<ArgumentException>(() => ProgramFilesLauncher.FindMatches(" ", Prefix, OnlyRoot()));
            Assert.Throws<ArgumentException>(() => ProgramFilesLauncher.FindMatches(Vendor, "", OnlyRoot()));
        }

        [Fact]
        public void LaunchFirstMatch_WithNothingFound_ReturnsNull()
        {
            // A vendor folder that holds only an executable without the prefix gives null rather
            // than an exception.
            Directory.CreateDirectory(Path.Combine(root, Vendor));
            File.WriteAllText(Path.Combine(root, Vendor, "OtherTool.exe"), "");

            Assert.Null(ProgramFilesLauncher.LaunchFirstMatch(Vendor, Prefix, OnlyRoot()));
        }
    }
}
