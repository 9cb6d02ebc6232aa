/*
 * A logger provider that writes formatted entries to one file through per-category loggers. Each
 * logger filters by the provider's minimum level, formats a line with a timestamp, short level tag
 * and category, and passes it to the provider's Append. Append serialises every writer on one
 * lock, makes sure the directory exists, rotates when needed and appends, swallowing any
 * exception.
 */
using System.Text;
using Microsoft.Extensions.Logging;

namespace Talvetro.Services;

/// <summary>
/// Appends entries at or above a minimum level (WARN by default) to a log file. Single-generation
/// rotation at <see cref="MaxBytes"/> keeps disk use bounded; a write or rotate failure never
/// propagates into the app.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// 512 KiB, i.e. 524,288 bytes.
    /// </summary>
    public const long MaxBytes = 512 * 1024;

    private readonly string path;
    private readonly LogLevel minLevel;
    private readonly object gate = new();

    public FileLoggerProvider(string path, LogLevel minLevel = LogLevel.Warning)
    {
        this.path = path;
        this.minLevel = minLevel;
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose()
    {
    }

    internal void Append(string line)
    {
        try
        {
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // The size is checked before the write, so the file can pass MaxBytes by one entry
                // before the next append rotates it.
                RotateIfNeeded();
                File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // A failed log write must never itself crash the app.
        }
    }

    private void RotateIfNeeded()
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length < MaxBytes) return;

        var oldPath = path + ".1";
        // Deleting a missing ".1" does not throw, so the first rotation works. At most the current
        // file and one older generation exist.
        File.Delete(oldPath);
        File.Move(path, oldPath);
    }

    private sealed class FileLogger(FileLoggerProvider provider, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        /// <summary>
        /// LogLevel.None is never written; with the default Warning, only warn, fail and crit
        /// entries pass.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) =>
            logLevel != LogLevel.None && logLevel >= provider.minLevel;

        public void Log<TState>(
            LogLevel logLevel,
            EventId eventId,
            TState state,
            Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            // The timestamp is local time with milliseconds and the UTC offset, e.g. "... warn
            // Talvetro.App: message".
            var line = $"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] " +
                       $"{Short(logLevel)} {category}: {formatter(state, exception)}";

            // The exception's ToString, stack trace included, goes on the lines after the message
            // in the same entry.
            if (exception is not null)
                line += Environment.NewLine + exception;

            provider.Append(line);
        }

        /// <summary>
        /// Four-letter tags keep the columns aligned; any other value maps to "none".
        /// </summary>
        private static string Short(LogLevel level) => level switch
        {
            LogLevel.Trace => "trce",
            LogLevel.Debug => "dbug",
            LogLevel.Information => "info",
            LogLevel.Warning => "warn",
            LogLevel.Error => "fail",
            LogLevel.Critical => "crit",
            _ => "none",
        };
    }
}
