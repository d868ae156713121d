/*
 * Checks the help path: with no arguments, or with /? or -h among others, the launcher must print
 * its argument list and stop there.
 */
using System.IO;
using Xunit;

namespace EPLauncher.Tests
{
    public class UsageTests
    {
        [Fact]
        public void NoArgumentsPrintsTheUsageAndExits()
        {
            using (var launcher = new Launcher())
            {
                var output = launcher.Run(null);
                Assert.StartsWith("Arguments accepted by EPLauncher:", output);
                Assert.Contains("/p - start procdump to debug bot", output);
                Assert.Contains("Press any key to exit...", output);
            }
        }

        [Fact]
        public void HelpPrintsTheTextAndNeitherDownloadsNorStarts()
        {
            using (var launcher = new Launcher())
            {
                // A bot is present so that, if help wrongly started it, its log file would appear.
                File.Copy(Launcher.Bot("2.0.0"), Path.Combine(launcher.Folder, "EVEPilot.exe"));
                foreach (var help in new[] { "/?", "-h" })
                {
                    // The help switch follows /a, so help must win even when a start argument
                    // comes first.
                    var output = launcher.Run(null, "/a", help);
                    Assert.StartsWith("Arguments accepted by EPLauncher:", output);
                    // Together with the missing log below, the absent DIR: text checks the test's
                    // claim that help neither downloads nor starts.
                    Assert.DoesNotContain("DIR:", output);
                }
                Assert.False(File.Exists(Path.Combine(launcher.Folder, "EVEPilot.exe.log")));
            }
        }
    }
}
