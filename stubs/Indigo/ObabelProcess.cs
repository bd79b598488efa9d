// Stand-in for the Indigo toolkit (com.epam.indigo), written from this repo's callers.
// Runs the Open Babel command-line programs (Debian package openbabel: obabel, obgrep), which do the
// chemistry that Indigo would: SMILES, SMARTS matching and 2D depiction.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace com.epam.indigo
{
    internal static class ObabelProcess
    {
        /// <summary>
        /// Runs the program with the arguments as given (no shell), writes the input to its standard
        /// input and returns its exit code and standard output. A program that cannot be started
        /// throws.
        /// </summary>
        internal static (int exitCode, string output) Run(string program, IEnumerable<string> arguments, string input)
        {
            var info = new ProcessStartInfo(program)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            foreach (var argument in arguments)
                info.ArgumentList.Add(argument);

            using var process = Process.Start(info) ?? throw new InvalidOperationException($"{program} could not be started");
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            process.StandardInput.Write(input ?? "");
            process.StandardInput.Close();
            process.WaitForExit();
            error.Wait();
            return (process.ExitCode, output.Result);
        }
    }
}
