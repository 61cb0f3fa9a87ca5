/*
 * Writes executable shell scripts for tests. Before each write, it sets windir to the nearest
 * stubs folder found above the test binaries.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace UnifiedTools.Tests
{
    /// <summary>Writes small shell scripts for the tests, and points windir at the cmd.exe stand-in in stubs/.</summary>
    internal static class ToolScript
    {
        public static string Write(string folder, string name, string body)
        {
            UseCmdStandIn();
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // chmod +x lets the script be run directly through its #! line.
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        private static void UseCmdStandIn()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Climbs from the test binaries' folder until a parent holds stubs/sysnative/cmd.exe.
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "sysnative", "cmd.exe")))
            {
                dir = dir.Parent;
            }
            Environment.SetEnvironmentVariable("windir", Path.Combine(dir.FullName, "stubs"));
        }
    }
}
