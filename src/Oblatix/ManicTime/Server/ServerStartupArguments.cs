using System;
using System.Linq;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// The arguments the server is started with.
/// </summary>
public record ServerStartupArguments(params string[] Args)
{
    /// <summary>
    /// Started with --ConsoleOutput=Json, the console gets one JSON object a line.
    /// </summary>
    public bool JsonConsoleOutput => Args.Contains("--ConsoleOutput=Json", StringComparer.OrdinalIgnoreCase);
}
