/*
 * Parses command-line arguments into an optional absolute settings path and a diagnostic flag.
 * Flags match case-insensitively, unknown arguments are ignored, and a repeated --settings-path
 * keeps its last value.
 */
using System;
using System.IO;

namespace CapitalFutures.PriceProvider
{
    public sealed record CapitalFuturesRuntimeOptions(string? SettingsPath, bool DiagnosticMode)
    {
        public static CapitalFuturesRuntimeOptions Parse(string[] args)
        {
            string? settingsPath = null;
            var diagnosticMode = false;
            for (var index = 0; index < (args ?? Array.Empty<string>()).Length; index++)
            {
                var argument = args![index];
                if (string.Equals(argument, "--diagnostic", StringComparison.OrdinalIgnoreCase))
                {
                    diagnosticMode = true;
                    continue;
                }

                if (string.Equals(argument, "--settings-path", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing or blank value throws rather than silently using the default file.
                    if (index + 1 >= args!.Length || string.IsNullOrWhiteSpace(args[index + 1]))
                    {
                        throw new ArgumentException("--settings-path requires an existing settings file path.");
                    }

                    // The pre-increment consumes the value so it is not read as a flag. The value
                    // is then trimmed and resolved against the current directory.
                    settingsPath = Path.GetFullPath(args[++index].Trim());
                }
            }

            return new CapitalFuturesRuntimeOptions(settingsPath, diagnosticMode);
        }
    }
}
