/*
 * Creates and caches one file logger per log category. All of them write under a single directory
 * and share a timestamp fixed when the provider is built.
 */
using System.Collections.Concurrent;

namespace IXRARIX.ExamServer.DI
{
    public class CustomFileLoggerProvider : ILoggerProvider
    {
        private readonly string _logDirectory;
        private readonly bool _enableConsoleOutput;
        private readonly ConcurrentDictionary<string, CustomFileLogger> _loggers = new();
        /// <summary>
        /// Fixed at construction, so every logger in a long-running process keeps this same
        /// hour-resolution yyMMddHH stamp.
        /// </summary>
        private readonly string _timestamp;

        public CustomFileLoggerProvider(string logDirectory, bool enableConsoleOutput)
        {
            _logDirectory = logDirectory;
            _enableConsoleOutput = enableConsoleOutput;
            _timestamp = DateTime.Now.ToString("yyMMddHH"); // 获取当前时间戳

            // CreateDirectory also creates missing parent directories.
            if (!Directory.Exists(_logDirectory))
            {
                Directory.CreateDirectory(_logDirectory);
            }
        }

        /// <summary>
        /// Repeated requests for the same category return the cached logger.
        /// </summary>
        public ILogger CreateLogger(string categoryName)
        {
            // 每个类别使用独立的日志记录器，传入categoryName和时间戳
            return _loggers.GetOrAdd(categoryName, name => new CustomFileLogger(_logDirectory, name, _enableConsoleOutput, _timestamp));
        }

        /// <summary>
        /// This disposes and drops cached loggers; later CreateLogger calls build new ones.
        /// </summary>
        public void Dispose()
        {
            // 清理资源
            foreach (var logger in _loggers.Values)
            {
                logger.Dispose();
            }
            _loggers.Clear();
        }
    }
}
