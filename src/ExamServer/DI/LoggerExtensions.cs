/*
 * Appends serialized data to a per-id file under Logs/DataLogs in the working directory by queuing
 * it on static bounded channels that every caller shares. LogData starts each background reader
 * once, then queues either a "path|||line" string for the file reader or, when the id is blank, a
 * console message. The file reader writes entries one at a time in queue order and sends write
 * failures to the console channel instead of stopping.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Channels;
using System.Text;
using System.Threading.Tasks;
namespace IXRARIX.ExamServer.DI
{
    public static class LoggerExtensions
    {
        /// <summary>
        /// Holds at most 10000 pending entries; with DropWrite a new entry is discarded while the
        /// channel is full, so TryWrite never waits.
        /// </summary>
        private static readonly Channel<string> _fileLogChannel = Channel.CreateBounded<string>(
            new BoundedChannelOptions(10000) // 缓冲区大小
            {
                FullMode = BoundedChannelFullMode.DropWrite // 满时丢弃日志，避免阻塞主线程
            });

        private static readonly Channel<string> _consoleLogChannel = Channel.CreateBounded<string>(
            new BoundedChannelOptions(10000)
            {
                FullMode = BoundedChannelFullMode.DropWrite
            });

        /// <summary>
        /// Lazy runs Task.Run only on the first read of Value, so each reader is started once
        /// however many threads call LogData.
        /// </summary>
        private static readonly Lazy<Task> _fileLogProcessor = new(() => Task.Run(ProcessFileLogs));
        private static readonly Lazy<Task> _consoleLogProcessor = new(() => Task.Run(ProcessConsoleLogs));

        /// <summary>
        /// 通过id创建一个独立的日志文件记录数据
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="logger"></param>
        /// <param name="data"></param>
        /// <param name="id"></param>
        public static void LogData<T>(this ILogger logger, T data, string id)
        {
            _ = _fileLogProcessor.Value;
            _ = _consoleLogProcessor.Value;
            // 获取日志目录
            string logDirectory = Path.Combine(Directory.GetCurrentDirectory(), "Logs", "DataLogs");
            if (!Directory.Exists(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }
            // The id is used directly as the file name, so id "42" appends to
            // Logs/DataLogs/42.log; a null or whitespace id writes nothing to a file.
            if (!string.IsNullOrWhiteSpace(id))
            {
                var logFile = Path.Combine(logDirectory, $"{id}.log");
                var dataJson = data?.ToJsonString();
                _fileLogChannel.Writer.TryWrite($"{logFile}|||{DateTime.Now:yyyy-MM-dd HH:mm:ss} [Data] {dataJson}{Environment.NewLine}");
                return;
            }
            else
            {
                _consoleLogChannel.Writer.TryWrite("日志id为空，日志数据：" + data?.ToJsonString());
            }
        }

        private static async Task ProcessFileLogs()
        {
            try
            {
                await foreach (var log in _fileLogChannel.Reader.ReadAllAsync())
                {
                    try
                    {
                        // As in the file logger, only the first "|||" separates the path, so data
                        // holding "|||" is written whole.
                        var parts = log.Split("|||", 2, StringSplitOptions.None);
                        string logFile = parts[0];
                        string logMessage = parts[1];
                        // Only one reader drains this channel, so appends to the same file never
                        // overlap here.
                        await File.AppendAllTextAsync(logFile, logMessage, Encoding.UTF8);
                    }
                    catch (Exception ex)
                    {
                        _consoleLogChannel.Writer.TryWrite("Failed to write log to file: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached only if reading the channel itself fails; the reader then ends, and the
                // Lazy does not start it again.
                _consoleLogChannel.Writer.TryWrite("Failed to write log to file: " + ex.Message);
            }
        }

        private static async Task ProcessConsoleLogs()
        {
            await foreach (var log in _consoleLogChannel.Reader.ReadAllAsync())
            {
                Console.WriteLine(log);
            }
        }
    }
}
