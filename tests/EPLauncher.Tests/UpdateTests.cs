/*
 * Publishes version texts and zips on the local host and runs the launcher with /u, stopping each
 * run when "Update finished" appears. The first test steps one folder through four states: missing
 * bot, equal version, web older and local older. Only the missing and older cases may extract.
 * Other tests cover the beta file names, the update-only exit and how bad version text or an
 * unreachable proxy is reported.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace EPLauncher.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Reads the version resource, which is what tells the 1.0.0 and 2.0.0 builds apart.
        /// </summary>
        private static string VersionOf(string file) => FileVersionInfo.GetVersionInfo(file).FileVersion;

        [Fact]
        public void ReleaseUpdateFetchesTheZipOnlyWhenTheBotIsMissingOrOlder()
        {
            using (var launcher = new Launcher())
            {
                var bot = Path.Combine(launcher.Folder, "EVEPilot.exe");
                // CRLF lines with an extra key, so the launcher must find the Version line among
                // others.
                launcher.Publish("Info=release\r\nVersion=2.0.0\r\n");

                var output = launcher.Run("Update finished", "/u");
                Assert.Contains("Local file not found: " + bot, output);
                Assert.Contains("Extracted in", output);
                Assert.Contains("File is up to date. Version=2.0.0", output);
                Assert.Equal("2.0.0", VersionOf(bot));

                output = launcher.Run("Update finished", "/u");
                Assert.Contains("File is up to date. Version=2.0.0", output);
                Assert.DoesNotContain("Extracted in", output);

                // Only the text is older; the zip still holds 2.0.0, and no extraction is
                // expected.
                launcher.Publish("Version=1.0.0");
                output = launcher.Run("Update finished", "/u");
                Assert.Contains("Version is newer then on the web", output);
                Assert.DoesNotContain("Extracted in", output);

                // Copying the 1.0.0 build over the bot forces the older path, which must extract
                // and bring the version back to 2.0.0.
                File.Copy(Launcher.Bot("1.0.0"), bot, true);
                launcher.Publish("Version=2.0.0");
                output = launcher.Run("Update finished", "/u");
                Assert.Contains("Existing version: 1.0.0", output);
                Assert.Contains("Version is older", output);
                Assert.Contains("Extracted in", output);
                Assert.Equal("2.0.0", VersionOf(bot));
            }
        }

        [Fact]
        public void BetaUpdateFetchesTheBetaFiles()
        {
            using (var launcher = new Launcher())
            {
                // Only the beta text and beta zip exist, so a successful extraction shows /b reads
                // those names.
                launcher.Publish("Version=2.0.0", beta: true);
                var output = launcher.Run("Update finished", "/b", "/u");
                Assert.Contains("Extracted in", output);
                Assert.Contains("File is up to date. Version=2.0.0", output);
                Assert.Contains("update till beta", output);
            }
        }

        [Fact]
        public void UpdateOnlyCountsDownAndExitsWithoutStartingTheBot()
        {
            using (var launcher = new Launcher())
            {
                launcher.Publish("Version=2.0.0");
                var output = launcher.Run(null, "/u", "/a");
                Assert.Contains("Update finished. Update only, press any key to exit...", output);
                Assert.DoesNotContain("Starting bot", output);
                Assert.True(File.Exists(Path.Combine(launcher.Folder, "EVEPilot.exe")));
                // No log file means the bot never ran despite /a.
                Assert.False(File.Exists(Path.Combine(launcher.Folder, "EVEPilot.exe.log")));
            }
        }

        [Fact]
        public void UpdateErrorsAreReportedAndRetried()
        {
            using (var launcher = new Launcher())
            {
                File.Copy(Launcher.Bot("2.0.0"), Path.Combine(launcher.Folder, "EVEPilot.exe"));
                // Empty text must produce the 60-second delay message; the run is stopped at the
                // message instead of waiting out the delay.
                launcher.Publish("");
                Assert.Contains("60 sec delay. Version detection error", launcher.Run("Version detection error", "/u"));

                launcher.Publish("Maintenance");
                var output = launcher.Run("Extracted in", "/u");
                // Text without a Version line must be echoed on its own line, and the run goes on
                // to extract.
                Assert.Contains("Downloaded data:" + System.Environment.NewLine + "Maintenance", output);

                // Nothing is expected to listen on port 1, so the proxy connection fails and the
                // launcher prints an exception. Dispose still kills the host, which tracks its own
                // process rather than Port.
                launcher.Port = 1;
                Assert.Contains("Exception: ", launcher.Run("Exception: ", "/u"));
            }
        }
    }
}
