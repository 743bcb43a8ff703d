/*
 * Writes log entries of Information level and above as lines appended to one file, opening and
 * closing the file for each entry. All loggers from one provider share a single lock object, so
 * lines from different categories don't interleave.
 */
using Microsoft.Extensions.Logging;

namespace PrintAgent;

/// <summary>Appends log lines to a local file so the agent stays diagnosable without a console.</summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    private string path;
    private readonly object gate;

    public FileLoggerProvider(string path)
    { this.path = path; gate = new object(); }

    public ILogger CreateLogger(string categoryName) => new FileLogger(path, categoryName, gate);
    public void Dispose() { }

    private sealed class FileLogger : ILogger
    {
        private string path; private string category; private object gate;

        public FileLogger(string path, string category, object gate)
        { this.path = path; this.category = category; this.gate = gate; }

        public IDisposable? BeginScope<TState>(TState state) => null;
        public bool IsEnabled(LogLevel level) => level >= LogLevel.Information;

        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(level)) return;
            // Only IOException is caught, so a failed file write drops the entry rather than
            // throwing into the caller.
            try
            {
                lock (gate)
                {
                    // The folder is created on every write, so logging keeps working if the folder
                    // was deleted.
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    // Each line holds a round-trip local timestamp, the level, the category and
                    // the message.
                    File.AppendAllText(path, $"{DateTimeOffset.Now:O} {level} {category} {formatter(state, exception)}{Environment.NewLine}");
                }
            }
            catch (IOException) { }
        }
    }
}
