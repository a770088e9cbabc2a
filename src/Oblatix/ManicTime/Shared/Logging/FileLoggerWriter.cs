/*
 * Formats each log line with a local timestamp, level and category, and appends it to one file a
 * day in logsDir, creating the folder when needed. The same object is the ILoggerProvider: its
 * loggers pass every entry whose level is not None to Write, and ApplicationLog writes through it
 * directly.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// Writes log lines to one file a day in the logs folder, and serves as the logging provider of
/// the server's loggers.
/// </summary>
public sealed class FileLoggerWriter(string logsDir) : ILoggerProvider
{
    /// <summary>
    /// The lock is static, so the appends of every instance are serialized, not just those of one
    /// instance.
    /// </summary>
    private static readonly object SyncRoot = new();

    public void Write(string category, LogLevel logLevel, string message)
    {
        var now = DateTime.Now;
        var line = now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + logLevel + "] " + category + ": " + message + Environment.NewLine;
        lock (SyncRoot)
        {
            Directory.CreateDirectory(logsDir);
            // The file's date comes from the same now as the line, so a line stamped 23:59:59.999
            // lands in that day's file.
            File.AppendAllText(Path.Combine(logsDir, "Server_" + now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log"), line);
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    private sealed class FileLogger(FileLoggerWriter writer, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel))
            {
                // An exception goes on a new line after the formatted message.
                writer.Write(category, logLevel, exception == null ? formatter(state, exception) : formatter(state, exception) + Environment.NewLine + exception);
            }
        }
    }
}
