// Part of the stand-ins for Windows Installer (stubs/WindowsInstaller, stubs/MsiDb): runs one of
// Debian's msitools or gcab, copies what it prints to output and throws when it fails.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Microsoft.Deployment.WindowsInstaller
{
    internal static class Tool
    {
        public static void Run(string program, Stream output, params string[] args)
        {
            var startInfo = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a.Replace("\"", "\\\"") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(startInfo))
            {
                var errors = process.StandardError.ReadToEndAsync();
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(string.Format("{0} {1} failed ({2}): {3}", program, startInfo.Arguments, process.ExitCode, errors.Result.Trim()));
                }
            }
        }
    }
}
