using Microsoft.Extensions.Logging;

namespace Priretec.RD.Common.Logging;

public class SharedFileLoggerProvider : ILoggerProvider
{
    private readonly SharedFileLogger _fileLogger;

    public SharedFileLoggerProvider(SharedFileLogger fileLogger)
    {
        _fileLogger = fileLogger;
    }

    /// <summary>
    /// Every category logger writes through the one shared file logger, and only the category name
    /// differs.
    /// </summary>
    public ILogger CreateLogger(string categoryName) =>
        new SharedFileLoggerAdapter(_fileLogger, categoryName);

    public void Dispose()
    {
        // The shared file logger is owned by the host and outlives this provider.
    }
}
