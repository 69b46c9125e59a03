using Microsoft.Extensions.Logging;

namespace TelephoneSip.Logging;

/// <summary>
/// ILoggerFactory that routes the community libraries' own logs (SIPSorcery, LLamaSharp) into the
/// diagnostic file log under the lib/ category prefix. Each logger keeps only the last dot-separated
/// segment of the category name: SIPSorcery.Sys.SIPMessageCore becomes lib/SIPMessageCore.
/// </summary>
public sealed class FileLogLoggerFactory : ILoggerFactory
{
    private readonly FileLog _log;

    public FileLogLoggerFactory(FileLog log) => _log = log;

    public ILogger CreateLogger(string categoryName) => new FileLogLogger(_log, categoryName);

    public void AddProvider(ILoggerProvider provider)
    {
        // No provider pipeline.
    }

    public void Dispose()
    {
    }
}

internal sealed class FileLogLogger : ILogger
{
    private readonly FileLog _log;
    private readonly string _category;

    public FileLogLogger(FileLog log, string categoryName)
    {
        _log = log;
        int dot = categoryName.LastIndexOf('.');
        // A name ending in a dot, or with no dot, keeps its full text: "Foo." becomes "lib/Foo.".
        _category = "lib/" + (dot >= 0 && dot < categoryName.Length - 1
            ? categoryName[(dot + 1)..]
            : categoryName);
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel)
        => logLevel != LogLevel.None && logLevel >= _log.LibraryMinimumLevel;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel)) return;
        _log.WriteRaw(logLevel, _category, formatter(state, exception), exception);
    }
}
