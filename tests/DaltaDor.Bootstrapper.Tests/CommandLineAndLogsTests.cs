/*
 * Checks that ReadCommandLine turns switches written with a slash, one or two dashes, or as
 * name=value into BsArguments, and that BsOptions exposes them. It also checks that a malformed
 * value throws with the parse errors followed by the help text, and how Exists matches a switch
 * name. The log test checks that InitializeLogs starts a named log file whose first line is the
 * deployment banner, then resets the NLog configuration and deletes the file.
 */
using System;
using System.IO;
using DaltaDor.Bootstrapper.Models;
using NLog;
using Xunit;

namespace DaltaDor.Bootstrapper.Tests
{
    public class CommandLineAndLogsTests
    {
        [Fact]
        public void SwitchesInEachFormBecomeTheOptions()
        {
            var cid = Guid.NewGuid();
            // Long and short names appear here in mixed forms, and AutoStart stays false with none
            // of these switches.
            var options = new BsOptions(new[] { "/u", "/open", "cid=" + cid, "--gid", "g1", "-a", "123456", "/e" }.ReadCommandLine(), true);

            Assert.True(options.IsAnUninstall);
            Assert.True(options.OpenAfterInstall);
            Assert.True(options.IsElevating);
            Assert.True(options.IsRunningElevated);
            Assert.Equal(cid, options.CompanyId);
            Assert.Equal("g1", options.GroupsIds);
            Assert.Equal(123456, options.AccessId);
            Assert.False(options.AutoStart);
        }

        [Fact]
        public void MalformedValueEndsInTheHelpText()
        {
            var ex = Assert.Throws<InvalidOperationException>(() => new[] { "cid=not-a-guid" }.ReadCommandLine());

            Assert.StartsWith("Parsing errors:", ex.Message);
            Assert.Contains("Option 'cid' is defined with a bad format", ex.Message);
            Assert.Contains("--uninstall", ex.Message);
        }

        [Fact]
        public void NormalizeAndExistsEdgeCases()
        {
            // A path such as "/a/b" is a value, not a switch.
            Assert.Equal("/a/b", new[] { "--gid", "/a/b" }.ReadCommandLine().GroupsIds);
            // Only the first '=' splits.
            Assert.Equal("x=y", new[] { "gid=x=y" }.ReadCommandLine().GroupsIds);
            // A blank name is dropped with its value.
            Assert.False(new[] { "=--uninstall", " =-u" }.ReadCommandLine().Uninstall);

            // Exists ignores case, a leading slash or dashes, and dashes inside the name, so
            // 'q-uiet' matches 'QUIET'. It still needs the whole name, so 'quieter' does not
            // match.
            Assert.True(new[] { "a", "--Quiet" }.Exists("quiet"));
            Assert.True(new[] { "/quiet" }.Exists("quiet"));
            Assert.True(new[] { "q-uiet" }.Exists("QUIET"));
            Assert.False(new[] { "quieter" }.Exists("quiet"));
        }

        [Fact]
        public void InitializeLogsWritesTheNamedLogWithItsLayout()
        {
            string name = "t" + Guid.NewGuid().ToString("N");
            // With false as the second argument, the log is expected in the per-user
            // ApplicationData folder.
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "IT Remote", "Logs", name + "-bs.log");
            try
            {
                ProgramHelper.InitializeLogs(name, false);
                Log.Warning("Disk {Disk} is full", "C:");
                Log.Error(new IOException("boom"), "Copy failed");
                // Flushing makes the file targets write out before the file is read.
                LogManager.Flush();

                var lines = File.ReadAllLines(file);
                // InitializeLogs writes this Info banner itself, so the test's own messages start
                // on the second line.
                Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{4} \[INFO\]  \*\*\* IT Remote " + name + @" : Deployment started \*\*\*$", lines[0]);
                Assert.EndsWith(" [WARN] Disk C: is full", lines[1]);
                Assert.EndsWith(" [ERROR] Copy failed", lines[2]);
                Assert.StartsWith("System.IO.IOException: boom", lines[3]);
            }
            finally
            {
                LogManager.Configuration = null;
                File.Delete(file);
            }
        }
    }
}
