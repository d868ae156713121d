/*
 * A console launcher that keeps a bot executable up to date and then starts it. Main splits the
 * arguments into its own switches and those forwarded to the bot. It then loops: it compares the
 * local file's version with a Version= line downloaded as text, and when an update is needed it
 * downloads a zip, extracts the executable, renames it to the requested name and checks again.
 * Once no update is needed, it either exits in update-only mode or starts the bot, optionally
 * launching procdump.exe from the same folder. FileManager's retrying delete and copy cope with
 * files that are briefly locked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Ionic.Zip;

namespace EPLauncher
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // With no arguments at all, the launcher only prints usage and exits, so starting the
            // bot needs at least one argument.
            if (args.Length == 0)
            {
                Console.WriteLine("Arguments accepted by EPLauncher:");
                Console.WriteLine("/name=CustomEvePilotName.exe");
                Console.WriteLine("/u - update bot to latest version only");
                Console.WriteLine("/b - update bot to latest beta version");
                Console.WriteLine("/p - start procdump to debug bot");
                Console.WriteLine(" ");
                Console.WriteLine("Arguments passed to evepilot during start:");
                Console.WriteLine("/a - autostart bot");
                Console.WriteLine("/nX - number of clients to load + 1, e.g. /n2 load one client");
                Console.WriteLine("/Y - wait Y seconds before autostarting selected clients");
                Console.WriteLine("/t - using Singularity test server");
                Console.WriteLine(" ");
                Console.WriteLine("EPLauncher will update bot and start it with required parameters");
                Console.WriteLine("To make EPLauncher working move bot's directory outside of write protected C:\\program files (x86)\\");
                Console.WriteLine("Disable eve pilot's autoupdater is menu -> tools");
                Console.WriteLine("Open EPLauncher settings and in compatibility tab set to start EPLauncher as administrator");
                Console.WriteLine(" ");
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
                return;
            }

            // Collects, in order, every argument not recognised below, to be forwarded to the bot.
            var botArgs = new List<string>();
            string name = "EVEPilot.exe";
            var onlyUpdate = false;
            var updateTillBeta = false;
            var procDump = false;
            foreach (var arg in args)
            {
                if (arg.StartsWith("/name=") || arg.StartsWith("/Name="))
                {
                    // Example: /name=Bot2.exe gives the name Bot2.exe; both casings of the prefix
                    // are stripped.
                    name = arg.Replace("/name=", "").Replace("/Name=", "").Trim();
                }
                else if (arg.StartsWith("/u"))
                {
                    // Matching is by prefix, so any argument starting with /u, /b or /p is
                    // consumed here and never reaches the bot.
                    onlyUpdate = true;
                }
                else if (arg.StartsWith("/b"))
                {
                    updateTillBeta = true;
                }
                else if (arg.StartsWith("/p"))
                {
                    procDump = true;
                }
                else if (arg.StartsWith("/?") || arg.StartsWith("-h"))
                {
                    // /? or -h anywhere in the list prints usage and exits before any update or
                    // launch, even if other switches came earlier.
                    Console.WriteLine("Arguments accepted by EPLauncher:");
                    Console.WriteLine("/name=CustomEvePilotName.exe");
                    Console.WriteLine("/u - update bot to latest version only");
                    Console.WriteLine("/b - update bot to latest beta version");
                    Console.WriteLine("/p - start procdump to debug bot");
                    Console.WriteLine(" ");
                    Console.WriteLine("Arguments passed to evepilot during start:");
                    Console.WriteLine("/a - autostart bot");
                    Console.WriteLine("/nX - number of clients to load + 1, e.g. /n2 load one client");
                    Console.WriteLine("/Y - wait Y seconds before autostarting selected clients");
                    Console.WriteLine("/t - using Singularity test server");
                    Console.WriteLine("");
                    Console.WriteLine("To make EPLauncher working move bot's directory outside of write protected C:\\program files (x86)\\");
                    Console.WriteLine("Disable eve pilot's autoupdater is menu -> tools");
                    Console.WriteLine("Open EPLauncher settings and in compatibility tab set to start EPLauncher as administrator");
                    Console.ReadKey();
                    return;
                }
                else
                {
                    // Example: /a, /n2 and /30 all land here and are forwarded unchanged.
                    botArgs.Add(arg);
                }
            }
            // CodeBase is a file URI; LocalPath turns it into a filesystem path, so the bot is
            // looked for and extracted in the running launcher's own folder.
            string currentFolder = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

            Console.WriteLine("DIR: " + currentFolder);
            Console.WriteLine("Name: " + name);
            if (!Directory.Exists(Path.GetTempPath()))
                Directory.CreateDirectory(Path.GetTempPath());
            // update stays true until a version check finds the local file equal to or newer than
            // the web version. The loop ends only then, or through a return.
            bool update = true;

            // Counts downloads started. It is incremented only just before a download, so an empty
            // reply or an exception earlier in a pass does not use up an attempt.
            int attempts = 0;
            while (update)
            {
                try
                {
                    // A missing local file skips the version check and goes straight to the
                    // download.
                    bool fileExist = File.Exists(currentFolder + Path.DirectorySeparatorChar + name);
                    using (WebClient client = new WebClient())
                    {
                        string txt;
                        if (fileExist)
                        {
                            var file =
                                FileVersionInfo.GetVersionInfo(currentFolder + Path.DirectorySeparatorChar + name);
                            Console.WriteLine("Existing version: " + file.FileMajorPart + "." + file.FileMinorPart + "." +
                                              file.FileBuildPart);

                            txt = client.DownloadString(updateTillBeta ? "http://downloads.update-host.example/evepilotbetaupdate.txt" : "http://downloads.update-host.example/evepilotupdate.txt");

                            // An empty reply waits a minute and restarts the pass without touching
                            // attempts, so this can repeat without limit.
                            if (string.IsNullOrWhiteSpace(txt))
                            {
                                Console.WriteLine("60 sec delay. Version detection error");
                                Thread.Sleep(60000);
                                continue;
                            }

                            if (!txt.Contains("Version="))
                            {
                                Console.WriteLine("Downloaded data:");
                                Console.WriteLine(txt);
                            }
                            foreach (string line in txt.Split(new[] { Environment.NewLine },
                                StringSplitOptions.RemoveEmptyEntries))
                            {
                                if (line.StartsWith("Version="))
                                {
                                    Console.WriteLine("Site line: " + line);
                                    // Substring(8) drops the eight characters of "Version=", so
                                    // Version=1.4.7 gives 1.4.7. A malformed value throws and
                                    // lands in the outer catch, which waits a minute.
                                    Version webVersion = new Version(line.Substring(8));
                                    // Only major, minor and build are compared; the revision is
                                    // ignored on both sides.
                                    if ((webVersion.Major == file.FileMajorPart) &&
                                        (webVersion.Minor == file.FileMinorPart) &&
                                        (webVersion.Build == file.FileBuildPart))
                                    {
                                        Console.WriteLine("File is up to date. Version=" + webVersion);
                                        update = false;
                                        break;
                                    }

                                    // Example: a local 1.5.0 against a web 1.4.9 matches the
                                    // second clause (equal major, lower web minor), so no update
                                    // happens. Only a strictly higher web version falls through to
                                    // the download.
                                    if (webVersion.Major < file.FileMajorPart ||
                                        (webVersion.Major == file.FileMajorPart &&
                                         webVersion.Minor < file.FileMinorPart) ||
                                        (webVersion.Major == file.FileMajorPart &&
                                         webVersion.Minor == file.FileMinorPart && webVersion.Build < file.FileBuildPart))
                                    {
                                        Console.WriteLine("Version is newer then on the web. Program: " + file + ", WebVersion=" +
                                                          webVersion);
                                        update = false;
                                        break;
                                    }

                                    Console.WriteLine("Version is older. Program: " + file + ", WebVersion=" + webVersion);
                                }
                            }
                        }
                        else
                        {
                            Console.WriteLine("Local file not found: " + currentFolder + Path.DirectorySeparatorChar +
                                              name);
                        }

                        // update is still true here when the web version is higher, when no
                        // Version= line was found, or when the local file is missing.
                        if (!update)
                        {
                            Console.WriteLine("Update not required. Break command");
                            break;
                        }

                        string tempFile = Path.Combine(Path.GetTempPath(), "evepilotsetup.zip");
                        // A leftover archive from an earlier pass or run is removed before the new
                        // download.
                        if (File.Exists(tempFile))
                        {
                            var file = new FileManager(tempFile);
                            if (file.Delete())
                                Console.WriteLine("Deleted old file: " + tempFile);
                            else
                                Console.WriteLine("Failed to delete old file: " + tempFile);
                        }

                        // Back-off before repeat downloads. Passes with attempts 0 and 1 download
                        // at once; passes with 2, 3, 4 and 5 first wait 4, 9, 16 and 25 minutes
                        // (attempts squared); at 6 the launcher gives up. At most six downloads
                        // happen.
                        if (attempts > 1 && attempts <= 5)
                        {
                            Console.WriteLine("Failed to update bot in " + attempts + " attempts, will restart in " +
                                              (attempts * attempts) + " minutes");
                            Thread.Sleep((60000 * attempts) * attempts);
                        }

                        if (attempts > 5)
                        {
                            Console.WriteLine("Failed to update bot in 5 attempts, press any key to exit...");
                            Console.ReadKey();
                            return;
                        }
                        attempts++;

                        // After extraction the loop does not exit. The next pass checks the
                        // version again, which is how a successful update is confirmed and how a
                        // file that is still older triggers another attempt.
                        client.DownloadFile(updateTillBeta ? "http://downloads.update-host.example/evepilot.zip" : "http://downloads.update-host.example/evepilotsetup.zip", tempFile);
                        if (File.Exists(tempFile))
                        {
                            Stopwatch sw = new Stopwatch();
                            sw.Start();
                            // The default-named executable is deleted first and the result is
                            // ignored; extraction then overwrites anything left behind.
                            var eveFile = new FileManager(currentFolder + Path.DirectorySeparatorChar + "EVEPilot.exe");
                            eveFile.Delete();
                            using (ZipFile zip = new ZipFile(tempFile))
                            {
                                zip.ExtractExistingFile = ExtractExistingFileAction.OverwriteSilently;
                                // Only the archive entry with the default executable name is
                                // extracted, into the launcher's folder.
                                zip.ExtractSelectedEntries("EVEPilot.exe", "", currentFolder);
                            }
                            // For a custom /name, the extracted file is copied over any previous
                            // file of that name without keeping its timestamps, and the
                            // default-named file is deleted. The copy's result is not checked.
                            if (name != "EVEPilot.exe")
                            {
                                var eve = new FileManager(currentFolder + Path.DirectorySeparatorChar + "EVEPilot.exe");
                                eve.CopyTo(currentFolder + Path.DirectorySeparatorChar + name, true, false);
                                eve.Delete();
                            }
                            // The archive is removed once extraction is done.
                            var setupFile = new FileManager(tempFile);
                            setupFile.Delete();
                            sw.Stop();
                            Console.WriteLine("Extracted in " + sw.ElapsedMilliseconds + "ms");
                        }
                        else
                        {
                            Console.WriteLine("Archive file not downloaded: " + tempFile);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception in a pass, such as a failed download, a failed extraction or a
                    // malformed version, is printed and followed by a one-minute wait before the
                    // loop retries.
                    Console.WriteLine("Exception: " + e.Message);
                    Thread.Sleep(60000);
                }
            }

            // Update-only mode exits without starting the bot. It prints a countdown every 5
            // seconds for up to 20 seconds, and a key press ends the wait early.
            if (onlyUpdate)
            {
                DateTime timeToWait = DateTime.Now.AddSeconds(20);
                while (DateTime.Now < timeToWait)
                {
                    if (Console.KeyAvailable)
                    {
                        break;
                    }
                    Console.WriteLine("Update finished. Update only," + (updateTillBeta ? " update till beta," : "") +
                                      " press any key to exit..." + (int)(timeToWait - DateTime.Now).TotalSeconds + "s");
                    Thread.Sleep(5000);
                }

                return;
            }
            // The loop ends only after a version check has found this file, so the else branch
            // runs only when the file is no longer present at this point.
            if (File.Exists(currentFolder + Path.DirectorySeparatorChar + name))
            {
                // Example: forwarded /a and /n2 become "/a /n2 ", and the trailing space is
                // trimmed when the process starts. Arguments are joined with plain spaces and are
                // not quoted.
                var botArgsLine = botArgs.Aggregate("", (current, arg) => current + (arg + " "));
                Console.WriteLine("Starting bot. Args: " + botArgsLine);

                // Beta mode waits up to 120 seconds unless a key is pressed; otherwise a fixed
                // 10-second pause comes before the start.
                if (updateTillBeta)
                {
                    DateTime timeToWait = DateTime.Now.AddSeconds(120);
                    while (DateTime.Now < timeToWait)
                    {
                        if (Console.KeyAvailable)
                        {
                            break;
                        }
                        Console.WriteLine("Press any key to start... " + (int)(timeToWait - DateTime.Now).TotalSeconds +
                                          "s");
                        Thread.Sleep(5000);
                    }
                }
                else
                {
                    Thread.Sleep(10000);
                }

                // Process.Start returns without waiting, so the launcher goes on to the procdump
                // step while the bot runs.
                Process.Start(currentFolder + Path.DirectorySeparatorChar + name, botArgsLine.Trim());
                if (procDump)
                {
                    if (File.Exists(currentFolder + Path.DirectorySeparatorChar + "procdump.exe"))
                    {
                        // Example: the name Bot2.exe in folder C:\Bots gives -ma -e -t -o -w
                        // "Bot2.exe" "C:\Bots\Bot2". Every ".exe" occurrence is removed from the
                        // name for the last argument.
                        string arguments = "-ma -e -t -o -w \"" + name + "\" \"" + currentFolder + Path.DirectorySeparatorChar
                                           + name.Replace(".exe", "") + "\"";
                        Console.WriteLine("Starting procdump... Args: " + arguments);
                        // Waits 5 seconds after starting the bot, then starts procdump.exe with
                        // the launcher's folder as its working directory.
                        Thread.Sleep(5000);
                        Process procDumpStart = new Process();
                        ProcessStartInfo procInfo = new ProcessStartInfo
                        {
                            WindowStyle = ProcessWindowStyle.Normal,
                            FileName = currentFolder + Path.DirectorySeparatorChar + "procdump.exe",
                            WorkingDirectory = currentFolder,
                            Arguments = arguments
                        };

                        procDumpStart.StartInfo = procInfo;
                        procDumpStart.Start();
                    }
                    else
                    {
                        // A missing procdump.exe only prints a note; the bot keeps running either
                        // way.
                        Console.WriteLine("Procdump not found...");
                        Thread.Sleep(5000);
                    }
                }
            }
            else
            {
                Console.WriteLine("File not found: " + currentFolder + Path.DirectorySeparatorChar + name +
                                  ", press any key to exit...");
                Console.ReadKey();
            }
        }
    }
}
