using System;
using Microsoft.Extensions.Logging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Threading.Channels;

namespace IXRARIX.ExamServer.DI
{
    /// <summary>
    /// Each instance starts its own two background readers, and all instances with the same
    /// timestamp append to the same file, one append at a time, so lines from several categories
    /// interleave there.
    /// </summary>
    public class CustomFileLogger : ILogger
    {
        private readonly string _logDirectory;
        private readonly string _categoryName;
        private readonly bool _enableConsoleOutput;
        private readonly string _timestamp;
        private static readonly SemaphoreSlim _fileLock = new(1, 1);

        private readonly Channel<string> _consoleLogChannel;
        private readonly Channel<string> _fileLogChannel;
        private readonly List<string> _logBuffer = new();

        public CustomFileLogger(string logDirectory, string categoryName, bool enableConsoleOutput, string timestamp)
        {
            _logDirectory = logDirectory;
            _categoryName = categoryName;
            _enableConsoleOutput = enableConsoleOutput;
            _timestamp = timestamp;

            // Unbounded channels mean TryWrite always succeeds and Log never blocks, but memory
            // grows if the file cannot keep up.
            _consoleLogChannel = Channel.CreateUnbounded<string>();
            _fileLogChannel = Channel.CreateUnbounded<string>();

            _ = Task.Run(ProcessConsoleLogs);
            _ = Task.Run(ProcessFileLogs);
        }

        public IDisposable BeginScope<TState>(TState state) => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            var message = formatter(state, exception);
            var logFileName = $"app_{_timestamp}.log";
            var logFile = Path.Combine(_logDirectory, logFileName);
            // The target path and the line travel as one string split at the first "|||"; the
            // path holds none, so a message containing "|||" is written whole.
            _fileLogChannel.Writer.TryWrite($"{logFile}|||{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logLevel}] {message}{Environment.NewLine}");
            if (_enableConsoleOutput)
            {
                _consoleLogChannel.Writer.TryWrite($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{logLevel}] {message}");
            }
        }

        private async Task ProcessConsoleLogs()
        {
            await foreach (var log in _consoleLogChannel.Reader.ReadAllAsync())
            {
                Console.WriteLine(log);
            }
        }

        private async Task ProcessFileLogs()
        {
            await foreach (var log in _fileLogChannel.Reader.ReadAllAsync())
            {
                try
                {
                    var parts = log.Split("|||", 2, StringSplitOptions.None);
                    string logFile = parts[0];
                    string logMessage = parts[1];
                    await _fileLock.WaitAsync();
                    try
                    {
                        await File.AppendAllTextAsync(logFile, logMessage);
                    }
                    finally
                    {
                        _fileLock.Release();
                    }
                }
                catch (Exception ex)
                {
                    // A failed append is reported once on the console and that line is dropped,
                    // with no retry.
                    _consoleLogChannel.Writer.TryWrite("Failed to write log to file: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Completes both channels: the readers write what is queued and then end.
        /// </summary>
        public void Dispose()
        {
            _fileLogChannel.Writer.TryComplete();
            _consoleLogChannel.Writer.TryComplete();
        }
    }

}
