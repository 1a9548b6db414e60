/*
 * Runs the built executable as a child process and also calls its argument check directly. When
 * given a folder, Run points HOME, XDG_DATA_HOME and CODEX_HOME there, so an uninstall touches
 * only files the test created. The uninstall test seeds a config and installs into that folder,
 * then checks that a quiet uninstall restores the config and removes the programs folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace VeldeRex.Tests
{
    public sealed class ProgramTests
    {
        /// <summary>
        /// The process that runs is the assembly holding Configuration.
        /// </summary>
        static readonly string Exe = typeof(Configuration).Assembly.Location;

        static int Run(string arguments, string home = null)
        {
            var info = new ProcessStartInfo(Exe, arguments) { UseShellExecute = false };
            if (home != null)
            {
                info.EnvironmentVariables["HOME"] = home;
                info.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, "data");
                info.EnvironmentVariables["CODEX_HOME"] = Path.Combine(home, "codex");
            }
            using (Process process = Process.Start(info))
            {
                // Fails the test instead of hanging when the process is still running after 60
                // seconds.
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void ALinkOtherThanOpenExitsBeforeAnyWindow()
        {
            // An unknown link path gives exit code 1.
            Assert.Equal(1, Run("--open ixvelia-codex://other"));
        }

        [Theory]
        [InlineData(true, "--open", "ixvelia-codex://open")]
        [InlineData(true, "--open", "ixvelia-codex://open/")]
        [InlineData(false, "--open", "ixvelia-codex://open/x")]
        [InlineData(false, "--open", "IXVELIA-CODEX://open")]
        [InlineData(false, "--open", "ixvelia-codex://open", "--quiet")]
        [InlineData(false, "--open")]
        public void OnlyTheExactLinkFormsAreValid(bool valid, params string[] args)
        {
            // Accepted forms are --open followed by the exact lowercase link, with at most one
            // trailing slash and nothing after it. A missing link or an extra argument is invalid.
            Assert.Equal(valid, Setup.ValidOpenArguments(args));
        }

        [Fact]
        public void QuietUninstallRestoresConfigAndRemovesTheFiles()
        {
            string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "velderex-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                string programs = Directory.CreateDirectory(Path.Combine(home, "data", "Programs", "VeldeRex")).FullName;
                string config = Path.Combine(home, "codex", "config.toml");
                string other = "model = \"gpt-5\"\r\nmodel_provider = \"openai\"\r\n";
                Configuration.WriteAtomic(config, other);
                Configuration.Install(config, Path.Combine(programs, "configuration-state.json"), Path.Combine(programs, "models.json"));
                File.WriteAllText(Path.Combine(programs, "models.json"), "{}");
                // The executable is copied in beside the state and catalog files, so uninstall
                // finds the full set to remove.
                File.Copy(Exe, Path.Combine(programs, "VeldeRex.exe"));

                Assert.Equal(0, Run("--uninstall --quiet", home));
                // The config was first written with CRLF endings, so the restored text must match
                // it exactly.
                Assert.Equal(other, File.ReadAllText(config));
                Assert.False(Directory.Exists(programs));
            }
            finally { Directory.Delete(home, true); }
        }
    }
}
