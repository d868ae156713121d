/*
 * Runs the launcher with a published version equal to the bot already present, or with no bot, so
 * the run reaches the start step. Both tests check which arguments reach each started executable
 * by reading the .log file that each copy writes beside itself under its own file name.
 */
using System.IO;
using Xunit;

namespace EPLauncher.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartPassesTheBotArgumentsAndStartsProcdump()
        {
            using (var launcher = new Launcher())
            {
                File.Copy(Launcher.Bot("2.0.0"), Path.Combine(launcher.Folder, "EVEPilot.exe"));
                // The same build under a second file name logs to procdump.exe.log, which keeps
                // its arguments apart from the bot's.
                File.Copy(Launcher.Bot("2.0.0"), Path.Combine(launcher.Folder, "procdump.exe"));
                launcher.Publish("Version=2.0.0");
                // /p and /name= are taken by the launcher; the other arguments must reach the bot
                // unchanged and in order.
                var output = launcher.Run(null, "/a", "/p", "/n2", "/name=EVEPilot.exe", "/30", "/t");
                Assert.Contains("Starting bot. Args: /a /n2 /30 /t", output);
                Assert.Equal("/a /n2 /30 /t", launcher.Log("EVEPilot.exe"));
                // The dump target ends with the folder path plus the bot's name without ".exe".
                Assert.Equal("-ma -e -t -o -w EVEPilot.exe " + Path.Combine(launcher.Folder, "EVEPilot"), launcher.Log("procdump.exe"));
            }
        }

        [Fact]
        public void CustomNameIsUpdatedAndStartedWithoutProcdump()
        {
            using (var launcher = new Launcher())
            {
                launcher.Publish("Version=2.0.0");
                // The folder holds no bot and no dump tool. The published zip's file must end up
                // under the custom name, and /p must fall back to a message.
                var output = launcher.Run(null, "/name=Custom.exe", "/p", "/a");
                Assert.Contains("File is up to date. Version=2.0.0", output);
                Assert.Contains("Procdump not found...", output);
                Assert.False(File.Exists(Path.Combine(launcher.Folder, "EVEPilot.exe")));
                Assert.Equal("/a", launcher.Log("Custom.exe"));
            }
        }
    }
}
