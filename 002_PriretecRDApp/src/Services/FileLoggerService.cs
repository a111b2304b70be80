/*
 * Routes app logging into one shared file logger created for "client". The provider gives each
 * category a FileLogger, and every FileLogger writes through the same FileLoggerService, which
 * forwards plain and JavaScript log lines, and its disposal, to the shared logger.
 */
using Priretec.RD.Common.Logging;

namespace Priretec.RD.App.Services;

/// <summary>
/// Client-side file logger; a thin adapter over the shared file logger.
/// </summary>
public class FileLoggerService : IDisposable
{
    private readonly SharedFileLogger _sharedLogger;

    public string LogFilePath => _sharedLogger.LogFilePath;

    public FileLoggerService()
    {
        _sharedLogger = new SharedFileLogger("client", null);
    }

    public void Log(string level, string source, string message)
    {
        _sharedLogger.Log(level, source, message);
    }

    public void LogJS(string level, string message)
    {
        _sharedLogger.LogJS(level, message);
    }

    public void Dispose()
    {
        _sharedLogger.Dispose();
    }
}

public class FileLoggerProvider : Microsoft.Extensions.Logging.ILoggerProvider
{
    private readonly FileLoggerService _fileLogger;

    public FileLoggerProvider(FileLoggerService fileLogger)
    {
        _fileLogger = fileLogger;
    }

    public Microsoft.Extensions.Logging.ILogger CreateLogger(string categoryName)
    {
        return new FileLogger(_fileLogger, categoryName);
    }

    /// <summary>
    /// The FileLoggerService comes from the caller, so disposing it is left to its owner rather
    /// than this provider.
    /// </summary>
    public void Dispose()
    {
    }
}

/// <summary>One category's ILogger, writing through the app's FileLoggerService.</summary>
public class FileLogger : Microsoft.Extensions.Logging.ILogger
{
    private readonly FileLoggerService _fileLogger;
    private readonly string _categoryName;

    public FileLogger(FileLoggerService fileLogger, string categoryName)
    {
        _fileLogger = fileLogger;
        _categoryName = categoryName;
    }

    /// <summary>
    /// Scopes are not recorded; null is returned for every state.
    /// </summary>
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// There is no minimum-level filter here: every level except None is written.
    /// </summary>
    public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel logLevel) => logLevel != Microsoft.Extensions.Logging.LogLevel.None;

    public void Log<TState>(Microsoft.Extensions.Logging.LogLevel logLevel, Microsoft.Extensions.Logging.EventId eventId,
        TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        var message = formatter(state, exception);
        // The exception's text, including its stack trace, follows the formatted message in the
        // same entry after one space.
        if (exception != null) message += " " + exception;
        _fileLogger.Log(SharedFileLogger.LevelName(logLevel), _categoryName, message);
    }
}
