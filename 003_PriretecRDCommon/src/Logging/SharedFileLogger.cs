/*
 * Timestamped lines go to a single append-mode file. Writes are serialized under one lock.
 * SharedFileLoggerAdapter puts it behind ILogger for one category: it turns the level into a short
 * name and adds any exception text before passing the line on. Many adapters can share one
 * SharedFileLogger, so every category ends up in the same file, each line tagged with its source.
 */
using Microsoft.Extensions.Logging;

namespace Priretec.RD.Common.Logging;

/// <summary>
/// Appends timestamped lines to one log file per process kind and machine, shared by every
/// category logger and by the page scripts' console bridge.
/// </summary>
public class SharedFileLogger : IDisposable
{
    private readonly object _gate = new();
    private readonly StreamWriter _writer;

    public SharedFileLogger(string prefix, string? baseDirectory = null)
    {
        var root = baseDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priretec.RD");
        var dir = Path.Combine(root, "logs");
        Directory.CreateDirectory(dir);
        // With prefix "host" on machine PC1 this gives logs/host-PC1.log. Two processes with the
        // same prefix on one machine append to the same file.
        LogFilePath = Path.Combine(dir, $"{prefix}-{Environment.MachineName}.log");
        // FileShare.ReadWrite lets other handles open the file while this writer holds it.
        // AutoFlush pushes each line through at once instead of leaving it buffered.
        _writer = new StreamWriter(new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
    }

    public string LogFilePath { get; }

    public void Log(string level, string source, string message)
    {
        // The same lock guards Dispose, so a line is never written while the writer is being
        // closed.
        lock (_gate)
        {
            _writer.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{level}] [{source}] {message}");
        }
    }

    public void LogJS(string level, string message) => Log(level, "JS", message);

    public void Dispose()
    {
        lock (_gate) _writer.Dispose();
    }

    /// <summary>Short level names as they stand in the file.</summary>
    public static string LevelName(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRACE",
        LogLevel.Debug => "DEBUG",
        LogLevel.Information => "INFO",
        LogLevel.Warning => "WARN",
        LogLevel.Error => "ERROR",
        _ => "CRIT"
    };
}

/// <summary>One category's ILogger over the shared file.</summary>
public class SharedFileLoggerAdapter : ILogger
{
    private readonly SharedFileLogger _fileLogger;
    private readonly string _categoryName;

    public SharedFileLoggerAdapter(SharedFileLogger fileLogger, string categoryName)
    {
        _fileLogger = fileLogger;
        _categoryName = categoryName;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Every level except None is written; this adapter does no minimum-level filtering.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        var message = formatter(state, exception);
        // The exception's full text, stack trace included, follows on the same entry, so one entry
        // can span several lines.
        if (exception != null) message += " " + exception;
        _fileLogger.Log(SharedFileLogger.LevelName(logLevel), _categoryName, message);
    }
}
