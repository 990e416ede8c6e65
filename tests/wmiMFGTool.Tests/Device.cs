using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The tests share the device file, the working folder and the tool's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace wmiMFGTool.Tests
{
    /// <summary>
    /// Writes the device file that the System.Management stand-in answers from, reads back what
    /// the tool wrote to it, and runs the built wmiMFGTool.exe against it.
    /// </summary>
    static class Device
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "wmiMFGTool.Tests");
        public static readonly string File = Path.Combine(Folder, "device.ini");
        public static int ExitCode;

        /// <summary>
        /// A fresh working folder holding only the device file, which WMI_DEVICE_FILE names.
        /// </summary>
        public static void Write(params string[] lines)
        {
            if (Directory.Exists(Folder))
                Directory.Delete(Folder, true);
            Directory.CreateDirectory(Folder);
            System.IO.File.WriteAllLines(File, lines);
            Environment.SetEnvironmentVariable("WMI_DEVICE_FILE", File);
        }

        public static string Stored(string key)
        {
            foreach (string line in System.IO.File.ReadAllLines(File))
                if (line.StartsWith(key + "="))
                    return line.Substring(key.Length + 1);
            return null;
        }

        /// <summary>
        /// Standard output, then standard error, of wmiMFGTool.exe run under mono in Folder.
        /// </summary>
        public static string Run(params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "wmiMFGTool.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" " + String.Join(" ", args));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WorkingDirectory = Folder;
            start.EnvironmentVariables["WMI_DEVICE_FILE"] = File;
            using (Process process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd() + error.Result;
                process.WaitForExit();
                ExitCode = process.ExitCode;
                return output;
            }
        }
    }
}
