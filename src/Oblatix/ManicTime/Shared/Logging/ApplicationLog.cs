/*
 * Writes application messages under the category "Application" through the file logger that
 * Initialize gives; messages written before Initialize are dropped. Formatted messages use the
 * invariant culture, so numbers and time spans read the same on every machine.
 */
using System;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Oblatix.ManicTime.Shared.Logging.LogEntries;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The application's own log, written through the file logger that the start sets.
/// </summary>
public static class ApplicationLog
{
    private static FileLoggerWriter? _writer;

    /// <summary>
    /// A later call replaces the writer, and from then on every write goes to the new one.
    /// </summary>
    public static void Initialize(FileLoggerWriter writer) => _writer = writer;

    public static void WriteInfo(string message) => Write(LogLevel.Information, message);

    public static void WriteInfo(string format, params object[] args) => WriteInfo(string.Format(CultureInfo.InvariantCulture, format, args));

    public static void WriteInfo(ApplicationStopLogEntry entry) => WriteInfo(entry.Message);

    public static void WriteError(Exception exception) => Write(LogLevel.Error, exception.ToString());

    private static void Write(LogLevel logLevel, string message) => _writer?.Write("Application", logLevel, message);
}
