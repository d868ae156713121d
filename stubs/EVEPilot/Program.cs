// Stand-in for the bot EVEPilot.exe and for procdump.exe, which this machine lacks:
// prints the arguments it got and appends them as one line to a log file beside itself (NAME.exe.log).
using System;
using System.IO;
using System.Reflection;

namespace EPLauncher.StandIn
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            var line = string.Join(" ", args);
            Console.WriteLine("Stand-in started. Args: " + line);
            File.AppendAllText(Assembly.GetExecutingAssembly().Location + ".log", line + Environment.NewLine);
        }
    }
}
