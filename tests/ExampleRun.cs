using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace BatterySquat.Tests
{
    // Feeds a command script to the example program, as its users do, and returns what it printed.
    internal static class ExampleRun
    {
        // Each config is a player's name and the text of that player's config file.
        public static string Run(string script, params (string Player, string Text)[] configs)
        {
            string folder = Directory.CreateTempSubdirectory("batterysquat").FullName;
            foreach (var config in configs)
            {
                string dir = Path.Combine(folder, config.Player, "BepInEx", "config");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "com.Garranex.batterysquat.cfg"), config.Text);
            }

            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using Process process = Process.Start(start);
            process.StandardInput.Write(script);
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Directory.Delete(folder, true);
            return output;
        }

        public static int Count(string output, string text)
        {
            return Regex.Matches(output, Regex.Escape(text)).Count;
        }
    }
}
