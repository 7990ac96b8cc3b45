using System;
using System.Diagnostics;
using System.IO;

namespace PortalFlare.Tests
{
    /// <summary>
    /// Runs the example, the plug-in's start, as a player would: in a fresh game folder of its
    /// own, with typed commands on standard input, and gives back what it printed.
    /// </summary>
    internal sealed class GameHost
    {
        internal GameHost()
        {
            Folder = Path.Combine(Path.GetTempPath(), "portalflare-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigFolder);
        }

        internal string Folder { get; }

        internal string ConfigFolder
        {
            get { return Path.Combine(Folder, "BepInEx", "config"); }
        }

        internal string ConfigFile
        {
            get { return Path.Combine(ConfigFolder, "PortalFlare.cfg"); }
        }

        internal string Run(params string[] commands)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add(Folder);

            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(string.Join("\n", commands) + "\n");
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>
        /// Runs once so that the settings file is written, then sets the given values in it.
        /// </summary>
        internal void Configure(params string[] settings)
        {
            Run();
            string text = File.ReadAllText(ConfigFile);
            foreach (string setting in settings)
            {
                string key = setting.Substring(0, setting.IndexOf('=')).Trim();
                int start = text.IndexOf("\n" + key + " = ", StringComparison.Ordinal) + 1;
                int end = text.IndexOf('\n', start);
                text = text.Substring(0, start) + setting + text.Substring(end);
            }

            File.WriteAllText(ConfigFile, text);
        }

        /// <summary>
        /// The commands that open the editor on a portal the local player can reach.
        /// </summary>
        internal static string[] Open(string label)
        {
            return new[] { "look " + label, "key B" };
        }

        /// <summary>
        /// The lines that "show" printed for one portal, from its heading to the next portal or
        /// the player.
        /// </summary>
        internal static string PortalBlock(string output, string label, int occurrence = -1)
        {
            string heading = "portal " + label + " at ";
            int start = occurrence < 0 ? output.LastIndexOf(heading, StringComparison.Ordinal) : IndexOf(output, heading, occurrence);
            int next = output.IndexOf("\nportal ", start + 1, StringComparison.Ordinal);
            int player = output.IndexOf("\nplayer ", start + 1, StringComparison.Ordinal);
            int end = next < 0 || (player >= 0 && player < next) ? player : next;
            return output.Substring(start, end - start);
        }

        private static int IndexOf(string output, string text, int occurrence)
        {
            int index = -1;
            for (int i = 0; i <= occurrence; i++)
            {
                index = output.IndexOf(text, index + 1, StringComparison.Ordinal);
            }

            return index;
        }
    }
}
