/*
 * Sends each log call to the injected ILogger, optionally to the console, and optionally to a file
 * through a background queue. Every Log* method funnels into Log, which drops entries below the
 * current level, turns named placeholders into positional ones and formats the text. Log then
 * passes the text straight to ILogger and the console, but only queues it for the file. A
 * five-second timer calls FlushAsync, which drains the queue into a StreamWriter and flushes it; a
 * semaphore lets one flush run at a time and a lock serialises every use of the writer.
 * EnableFileLogging must run before entries are queued for the file, and Dispose does a final
 * flush before marking the service disposed, after which logging and flushing do nothing.
 */
using BrideRo.Net.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace BrideRo.Net.Services
{
    /// <summary>
    /// 统一日志服务实现
    /// 提供完整的日志功能，包括结构化日志、文件日志和控制台日志
    /// </summary>
    public class UnifiedLoggingService : IUnifiedLoggingService, IDisposable
    {
        private readonly ILogger<UnifiedLoggingService> _logger;
        private readonly BrideRoOptions _options;
        /// <summary>
        /// Holds entries waiting for the file; Log enqueues from any thread and FlushAsync
        /// dequeues, so a concurrent queue is used instead of a locked list.
        /// </summary>
        private readonly ConcurrentQueue<LogEntry> _logQueue;
        /// <summary>
        /// Fires FlushAsync every five seconds, with the first run five seconds after construction,
        /// so file output can lag a log call by up to that long.
        /// </summary>
        private readonly Timer _flushTimer;
        /// <summary>
        /// A count of one lets only one FlushAsync drain the queue at a time, so the timer and a
        /// flush from Dispose don't interleave writes.
        /// </summary>
        private readonly SemaphoreSlim _flushSemaphore;
        /// <summary>
        /// Guards _fileWriter across enabling, disabling, writing and flushing, so no entry is
        /// written to a writer that another thread is disposing or replacing.
        /// </summary>
        private readonly object _fileWriterLock = new();

        /// <summary>
        /// Compared against each call's level in Log; with Warning set, LogInformation and LogDebug
        /// return early, while LogError still logs.
        /// </summary>
        private LogLevel _currentLogLevel;
        /// <summary>
        /// Checked when an entry is logged, to decide whether it is queued, and again when it is
        /// written. An entry queued before DisableFileLogging is therefore dropped at flush.
        /// </summary>
        private bool _fileLoggingEnabled;
        private string _logFilePath = null;
        private StreamWriter _fileWriter;
        private bool _disposed;

        /// <summary>
        /// 初始化统一日志服务
        /// </summary>
        /// <param name="logger">标准日志接口</param>
        /// <param name="options">配置选项</param>
        public UnifiedLoggingService(ILogger<UnifiedLoggingService> logger, IOptions<BrideRoOptions> options)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _options = options?.Value ?? throw new ArgumentNullException(nameof(options));

            _logQueue = new ConcurrentQueue<LogEntry>();
            _flushSemaphore = new SemaphoreSlim(1, 1);

            // 根据配置设置日志级别
            _currentLogLevel = ParseLogLevel(_options.LogLevel);

            // 启动定时刷新任务（每5秒刷新一次队列）
            _flushTimer = new Timer(async _ => await FlushAsync(), null,
                TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));

            _logger.LogInformation("Unified logging service initialized with level: {LogLevel}", _currentLogLevel);
        }

        /// <summary>
        /// 记录信息级别的日志
        /// </summary>
        /// <param name="message">消息</param>
        /// <param name="args">参数</param>
        public void LogInformation(string message, params object[] args)
        {
            Log(LogLevel.Information, null, message, args);
        }

        /// <summary>
        /// 记录警告级别的日志
        /// </summary>
        /// <param name="message">消息</param>
        /// <param name="args">参数</param>
        public void LogWarning(string message, params object[] args)
        {
            Log(LogLevel.Warning, null, message, args);
        }

        /// <summary>
        /// 记录错误级别的日志
        /// </summary>
        /// <param name="message">消息</param>
        /// <param name="args">参数</param>
        public void LogError(string message, params object[] args)
        {
            Log(LogLevel.Error, null, message, args);
        }

        /// <summary>
        /// 记录错误级别的日志（带异常）
        /// </summary>
        /// <param name="exception">异常</param>
        /// <param name="message">消息</param>
        /// <param name="args">参数</param>
        public void LogError(Exception exception, string message, params object[] args)
        {
            Log(LogLevel.Error, exception, message, args);
        }

        /// <summary>
        /// 记录调试级别的日志
        /// </summary>
        /// <param name="message">消息</param>
        /// <param name="args">参数</param>
        public void LogDebug(string message, params object[] args)
        {
            Log(LogLevel.Debug, null, message, args);
        }

        /// <summary>
        /// 记录详细追踪级别的日志
        /// </summary>
        /// <param name="message">消息</param>
        /// <param name="args">参数</param>
        public void LogTrace(string message, params object[] args)
        {
            Log(LogLevel.Trace, null, message, args);
        }

        /// <summary>
        /// 记录严重级别日志
        /// </summary>
        /// <param name="message">消息</param>
        /// <param name="args">参数</param>
        public void LogCritical(string message, params object[] args)
        {
            Log(LogLevel.Critical, null, message, args);
        }

        /// <summary>
        /// 设置日志级别
        /// </summary>
        /// <param name="level">日志级别</param>
        public void SetLogLevel(LogLevel level)
        {
            // Takes effect for later calls only; entries already queued are still written
            // regardless of the new level.
            _currentLogLevel = level;
            _logger.LogInformation("Log level changed to: {LogLevel}", level);
        }

        /// <summary>
        /// 启用文件日志
        /// </summary>
        /// <param name="logFilePath">日志文件路径</param>
        public void EnableFileLogging(string logFilePath)
        {
            // Replacing the writer under the lock keeps a concurrent flush from using a writer
            // that is being disposed.
            lock (_fileWriterLock)
            {
                try
                {
                    // Closes any previous file first, so calling this twice with different paths
                    // releases the old file handle before opening the new one.
                    _fileWriter?.Dispose();
                    _fileWriter = null;

                    // 确保目录存在
                    var directory = Path.GetDirectoryName(logFilePath);
                    // GetDirectoryName returns an empty string for a bare file name, and in that
                    // case the file is opened relative to the current directory.
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // 创建文件写入器
                    _fileWriter = new StreamWriter(logFilePath, append: true, System.Text.Encoding.UTF8)
                    {
                        AutoFlush = false // 手动控制刷新以提高性能
                    };

                    // These two fields are set only after the writer opened successfully, so a
                    // failed open never leaves file logging flagged as enabled.
                    _logFilePath = logFilePath;
                    _fileLoggingEnabled = true;

                    _logger.LogInformation("File logging enabled: {LogFilePath}", logFilePath);
                }
                catch (Exception ex)
                {
                    // On failure the previous writer is already disposed and _fileWriter stays
                    // null, so file logging ends up off rather than pointing at the old file.
                    _logger.LogError(ex, "Failed to enable file logging: {LogFilePath}", logFilePath);
                    _fileLoggingEnabled = false;
                }
            }
        }

        /// <summary>
        /// 禁用文件日志
        /// </summary>
        public void DisableFileLogging()
        {
            // Clearing the flag first stops Log from queuing new entries for a writer that is
            // about to go away.
            lock (_fileWriterLock)
            {
                _fileLoggingEnabled = false;
                _fileWriter?.Dispose();
                _fileWriter = null;
                _logFilePath = null;

                _logger.LogInformation("File logging disabled");
            }
        }

        /// <summary>
        /// 刷新日志队列
        /// </summary>
        public async Task FlushAsync()
        {
            // Lets Dispose turn later timer ticks into no-ops, because the timer can fire once
            // more while it is being disposed.
            if (_disposed)
                return;

            await _flushSemaphore.WaitAsync();
            try
            {
                var processedCount = 0;

                // 处理队列中的所有日志条目
                while (_logQueue.TryDequeue(out var logEntry))
                {
                    // Runs synchronously despite the await, since WriteLogEntryAsync returns a
                    // completed task after writing under the lock.
                    await WriteLogEntryAsync(logEntry);
                    processedCount++;
                }

                // 刷新文件写入器
                lock (_fileWriterLock)
                {
                    // The writer has AutoFlush off, so this is the point where buffered lines
                    // actually reach the file.
                    _fileWriter?.Flush();
                }

                if (processedCount > 0)
                {
                    // Logged only when something was written, so idle timer ticks produce no trace
                    // output.
                    _logger.LogTrace("Flushed {Count} log entries", processedCount);
                }
            }
            finally
            {
                _flushSemaphore.Release();
            }
        }

        /// <summary>
        /// 通用日志记录方法
        /// </summary>
        private void Log(LogLevel level, Exception exception, string message, params object[] args)
        {
            // LogLevel values rise from Trace to Critical, so "less than" means less severe than
            // the configured threshold.
            if (_disposed || level < _currentLogLevel)
                return;

            try
            {
                // ILogger 式的命名占位符 {Name} 按出现顺序换成 {0}、{1}…，已是序号的占位符与 {{ }} 转义不变
                int index = 0;
                // For example, "User {Id} failed {Count} times" with args 7 and 3 becomes "User
                // {0} failed {1} times" and then "User 7 failed 3 times". A format suffix is kept,
                // so "{Total:N2}" becomes "{0:N2}". With no args the message is used as-is, so
                // literal braces survive. A placeholder/argument count mismatch makes
                // string.Format throw, which lands in the catch below.
                var formattedMessage = args.Length != 0 ? string.Format(Regex.Replace(message, @"(?<!\{)\{(?![\d{])[^{}:,]*", _ => "{" + index++), args) : message;
                // The thread id and UTC time are captured now because the file write happens later
                // on the timer's thread.
                var logEntry = new LogEntry
                {
                    Timestamp = DateTime.UtcNow,
                    Level = level,
                    Message = formattedMessage,
                    Exception = exception,
                    ThreadId = Thread.CurrentThread.ManagedThreadId
                };

                // 同步记录到标准日志
                LogToStandardLogger(level, exception, formattedMessage);

                // 异步处理文件写入
                if (_fileLoggingEnabled)
                {
                    // Only the file path is deferred; ILogger and console output have already
                    // happened or happen next, synchronously.
                    _logQueue.Enqueue(logEntry);
                }

                // 立即输出到控制台（如果启用）
                if (_options.EnableLogging)
                {
                    LogToConsole(logEntry);
                }
            }
            catch (Exception ex)
            {
                // 防止日志系统本身的错误导致应用程序崩溃
                try
                {
                    // The raw, unformatted message is logged here, because formatting may be what
                    // failed.
                    _logger.LogError(ex, "Error occurred while logging message: {Message}", message);
                }
                catch
                {
                    // 如果连标准日志都失败了，最后尝试控制台输出
                    Console.Error.WriteLine($"[CRITICAL] Logging system failure: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 记录到标准日志器
        /// </summary>
        private void LogToStandardLogger(LogLevel level, Exception exception, string message)
        {
            // Any level without a case, such as LogLevel.None, is not forwarded to ILogger at all.
            switch (level)
            {
                case LogLevel.Trace:
                    _logger.LogTrace(message);
                    break;
                case LogLevel.Debug:
                    _logger.LogDebug(message);
                    break;
                case LogLevel.Information:
                    _logger.LogInformation(message);
                    break;
                case LogLevel.Warning:
                    _logger.LogWarning(message);
                    break;
                case LogLevel.Error:
                    // An exception reaches ILogger only at Error or Critical, which matches the
                    // single public overload that accepts one.
                    if (exception != null)
                        _logger.LogError(exception, message);
                    else
                        _logger.LogError(message);
                    break;
                case LogLevel.Critical:
                    if (exception != null)
                        _logger.LogCritical(exception, message);
                    else
                        _logger.LogCritical(message);
                    break;
            }
        }

        /// <summary>
        /// 记录到控制台
        /// </summary>
        private void LogToConsole(LogEntry logEntry)
        {
            try
            {
                var timestamp = logEntry.Timestamp.ToString("HH:mm:ss.fff");
                var levelStr = GetLevelString(logEntry.Level);
                // D2 pads the id to at least two digits, so thread 7 prints as [T07] and thread
                // 123 as [T123].
                var threadStr = $"[T{logEntry.ThreadId:D2}]";
                var formattedMessage = $"[{timestamp}] {levelStr} {threadStr} {logEntry.Message}";

                // Error and Critical go to standard error, with any exception on a second line
                // that carries the same prefix; lower levels go to standard output.
                if (logEntry.Level >= LogLevel.Error)
                {
                    Console.Error.WriteLine(formattedMessage);
                    if (logEntry.Exception != null)
                    {
                        Console.Error.WriteLine($"[{timestamp}] {levelStr} {threadStr} Exception: {logEntry.Exception}");
                    }
                }
                else
                {
                    Console.WriteLine(formattedMessage);
                }
            }
            catch
            {
                // 忽略控制台输出错误
            }
        }

        /// <summary>
        /// 异步写入日志条目到文件
        /// </summary>
        private Task WriteLogEntryAsync(LogEntry logEntry)
        {
            // An entry queued while file logging was on is silently dropped if it was turned off
            // before the flush.
            if (!_fileLoggingEnabled || _fileWriter == null)
                return Task.CompletedTask;

            try
            {
                var timestamp = logEntry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff");
                var levelStr = GetLevelString(logEntry.Level);
                var threadStr = $"[T{logEntry.ThreadId:D2}]";
                var formattedMessage = $"[{timestamp}] {levelStr} {threadStr} {logEntry.Message}";

                // Re-checking _fileWriter inside the lock covers DisableFileLogging running
                // between the unlocked check above and this point.
                lock (_fileWriterLock)
                {
                    if (_fileWriter != null)
                    {
                        _fileWriter.WriteLine(formattedMessage);

                        if (logEntry.Exception != null)
                        {
                            _fileWriter.WriteLine($"[{timestamp}] {levelStr} {threadStr} Exception: {logEntry.Exception}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // 记录文件写入错误但不影响其他操作
                _logger.LogError(ex, "Failed to write log entry to file");
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// 获取日志级别字符串
        /// </summary>
        private static string GetLevelString(LogLevel level)
        {
            // Every label is padded to seven characters so the message columns line up in console
            // and file output.
            return level switch
            {
                LogLevel.Trace => "[TRACE]",
                LogLevel.Debug => "[DEBUG]",
                LogLevel.Information => "[INFO ]",
                LogLevel.Warning => "[WARN ]",
                LogLevel.Error => "[ERROR]",
                LogLevel.Critical => "[CRIT ]",
                _ => "[UNKN ]"
            };
        }

        /// <summary>
        /// 解析日志级别字符串
        /// </summary>
        private static LogLevel ParseLogLevel(string logLevel)
        {
            // Matching is case-insensitive, so "WARN" gives Warning; null, empty or unrecognised
            // text falls back to Information.
            return logLevel?.ToLowerInvariant() switch
            {
                "trace" => LogLevel.Trace,
                "debug" => LogLevel.Debug,
                "information" or "info" => LogLevel.Information,
                "warn" or "warning" => LogLevel.Warning,
                "error" => LogLevel.Error,
                "crit" or "critical" => LogLevel.Critical,
                _ => LogLevel.Information
            };
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Makes repeated Dispose calls harmless.
            if (_disposed)
                return;

            try
            {
                // 最后一次刷新
                FlushAsync().Wait(TimeSpan.FromSeconds(5));

                // From here on Log and FlushAsync return early, so no new entries are queued or
                // written.
                _disposed = true;

                // 释放资源
                _flushTimer?.Dispose();
                _flushSemaphore?.Dispose();

                lock (_fileWriterLock)
                {
                    _fileWriter?.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Marked disposed even on failure, so Log stops accepting entries and a second
                // Dispose call does not retry.
                _disposed = true;
                Console.Error.WriteLine($"Error disposing UnifiedLoggingService: {ex.Message}");
            }
        }

        /// <summary>
        /// 日志条目
        /// </summary>
        private class LogEntry
        {
            /// <summary>
            /// Stored in UTC; the console shows only the time part, while the file shows the full
            /// date and time.
            /// </summary>
            public DateTime Timestamp { get; set; }
            public LogLevel Level { get; set; }
            public string Message { get; set; } = string.Empty;
            public Exception Exception { get; set; }
            /// <summary>
            /// Recorded on the logging thread, so the file shows the caller's thread and not the
            /// timer thread that wrote the line.
            /// </summary>
            public int ThreadId { get; set; }
        }
    }
}
