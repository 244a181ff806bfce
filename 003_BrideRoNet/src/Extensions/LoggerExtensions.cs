/*
 * Pairs each ILogger call with an optional, timestamped echo to the console. Callers invoke these
 * static methods directly and pass the logger as an ordinary argument. Each Log method first
 * forwards the template and arguments to the ILogger, then passes them to SafeConsoleOutput.
 * SafeConsoleOutput applies the process-wide switch and minimum level set by
 * ConfigureConsoleOutput, and fills named placeholders by position through
 * FormatStructuredMessage. Formatting errors in the console echo are caught there, but the ILogger
 * call runs first without any guard.
 */
using System;
using Microsoft.Extensions.Logging;

namespace BrideRo.Net.Extensions
{
    /// <summary>
    /// 描述：ILogger 扩展方法 - 为各类 Handler 提供安全的日志记录功能
    /// </summary>
    public static class LoggerExtensions
    {
        /// <summary>
        /// 是否启用控制台输出
        /// </summary>
        private static bool _enableConsoleOutput = true;

        /// <summary>
        /// 控制台输出的最低日志级别
        /// </summary>
        private static LogLevel _consoleMinLevel = LogLevel.Information;

        /// <summary>
        /// 配置控制台输出
        /// </summary>
        /// <param name="enabled">是否启用控制台输出</param>
        /// <param name="minLevel">最低输出级别</param>
        public static void ConfigureConsoleOutput(bool enabled, LogLevel minLevel = LogLevel.Information)
        {
            // The new settings apply to the next call from any thread. There is no per-logger
            // setting.
            _enableConsoleOutput = enabled;
            _consoleMinLevel = minLevel;
        }

        #region 标准日志方法

        /// <summary>
        /// 安全的信息日志记录 - 包含完整的异常处理和控制台输出
        /// </summary>
        public static void LogInformation(ILogger logger, string message, params object[] args)
        {
            // This resolves to the Microsoft.Extensions.Logging extension method, because the
            // methods in this class take the logger as a plain parameter and are not extension
            // methods themselves.
            logger.LogInformation(message, args);
            SafeConsoleOutput("INFO", message, args);
        }

        /// <summary>
        /// 安全的调试日志记录
        /// </summary>
        public static void LogDebug(ILogger logger, string message, params object[] args)
        {
            logger.LogDebug(message, args);
            SafeConsoleOutput("DEBUG", message, args);
        }

        /// <summary>
        /// 安全的警告日志记录
        /// </summary>
        public static void LogWarning(ILogger logger, string message, params object[] args)
        {
            logger.LogWarning(message, args);
            SafeConsoleOutput("WARN", message, args);
        }

        /// <summary>
        /// 安全的错误日志记录
        /// </summary>
        public static void LogError(ILogger logger, string message, params object[] args)
        {
            logger.LogError(message, args);
            SafeConsoleOutput("ERROR", message, args);
        }

        /// <summary>
        /// 安全的异常错误日志记录 - 包含完整的异常信息
        /// </summary>
        public static void LogError(ILogger logger, Exception exception, string message, params object[] args)
        {
            logger.LogError(exception, message, args);
            // Only the template and its arguments go to the console here. The exception follows
            // below as its own message and the first inner exception's message only, with no stack
            // trace and no deeper inner exceptions.
            SafeConsoleOutput("ERROR", message, args);
            
            // 在控制台输出异常详情
            var ts = DateTime.Now.ToString("HH:mm:ss.fff");
            Console.WriteLine($"[{ts}] [ERROR] Exception Details: {exception.Message}");
            
            if (exception.InnerException != null)
            {
                Console.WriteLine($"[{ts}] [ERROR] Inner Exception: {exception.InnerException.Message}");
            }
        }

        /// <summary>
        /// 安全的严重错误日志记录
        /// </summary>
        public static void LogCritical(ILogger logger, string message, params object[] args)
        {
            logger.LogCritical(message, args);
            SafeConsoleOutput("CRITICAL", message, args);
        }

        /// <summary>
        /// 安全的追踪日志记录
        /// </summary>
        public static void LogTrace(ILogger logger, string message, params object[] args)
        {
            logger.LogTrace(message, args);
            SafeConsoleOutput("TRACE", message, args);
        }

        #endregion

        #region 控制台输出核心方法

        /// <summary>
        /// 安全的控制台输出 - 完全避免 FormatException
        /// </summary>
        private static void SafeConsoleOutput(string level, string message, params object[] args)
        {
            // 检查是否启用控制台输出
            if (!_enableConsoleOutput)
            {
                return;
            }

            // 检查日志级别
            var logLevel = level switch
            {
                "TRACE" => LogLevel.Trace,
                "DEBUG" => LogLevel.Debug,
                "INFO" => LogLevel.Information,
                "WARN" => LogLevel.Warning,
                "ERROR" => LogLevel.Error,
                "CRITICAL" => LogLevel.Critical,
                _ => LogLevel.Information
            };
            if (logLevel < _consoleMinLevel)
            {
                return;
            }

            var ts = DateTime.Now.ToString("HH:mm:ss.fff");
            try
            {
                // 直接使用字符串插值，避免任何 FormatException
                string formattedMessage;
                
                // Without arguments the template is printed exactly as given, with any braces left
                // in place.
                if (args.Length > 0)
                {
                    // 如果有参数，进行安全的手动格式化
                    formattedMessage = FormatStructuredMessage(message, args);
                }
                else
                {
                    // 没有参数，直接使用消息
                    formattedMessage = message;
                }

                // 输出格式化后的消息 - 不再添加额外的日志名称前缀
                Console.WriteLine($"[{ts}] [{level}] {formattedMessage}");
            }
            catch (FormatException)
            {
                // 如果 FormatException 仍然发生（理论上不应该），使用原始消息
                Console.WriteLine($"[{ts}] [{level}] {message}");
                
                // 如果有参数且 FormatException 发生，单独声明参数
                if (args.Length > 0)
                {
                    // The arguments are listed comma-separated after the raw template, so their
                    // values still appear when they cannot be placed into it.
                    Console.WriteLine($"[{ts}] [{level}] Args: {string.Join(", ", args)}");
                }
            }
            catch (Exception ex)
            {
                // 其他异常 - 使用安全的输出
                Console.WriteLine($"[{ts}] [{level}] [Log Error] {ex.Message}");
                Console.WriteLine($"[{ts}] [{level}] Original Message: {message}");
            }
        }

        /// <summary>
        /// 格式化结构化消息 - 手动处理参数替换
        /// </summary>
        private static string FormatStructuredMessage(string message, object[] args)
        {
            if (args.Length == 0)
            {
                return message;
            }

            // If there are more placeholders than arguments, the leftover named ones stay
            // unnumbered and string.Format throws. The catch then returns the raw template with
            // the arguments appended. For example, "{A} {B}" with one argument x gives "{A} {B}
            // [Args: x]".
            try
            {
                // 使用正则表达式安全地替换参数
                var result = message;
                // Placeholders are renumbered from left to right: the i-th brace pair found from
                // searchStart becomes {i}, whatever name it had, and the next search starts just
                // after the inserted text. For example, "User {UserId} saved {Count} rows" with
                // arguments 7 and 3 becomes "User {0} saved {1} rows", which formats to "User 7
                // saved 3 rows".
                var searchStart = 0;
                
                // 逐个替换参数
                for (int i = 0; i < args.Length; i++)
                {
                    // 查找当前索引的参数占位符
                    var pattern = "\\{[^}]+\\}";
                    var match = new System.Text.RegularExpressions.Regex(pattern).Match(result, searchStart);
                    
                    // When there are more arguments than placeholders, the extra arguments find no
                    // match here, and string.Format leaves them unused.
                    if (match.Success)
                    {
                        // 替换参数占位符
                        var placeholder = $"{{{i}}}";
                        result = result.Remove(match.Index, match.Length).Insert(match.Index, placeholder);
                        searchStart = match.Index + placeholder.Length;
                    }
                }

                // 使用 string.Format 进行安全的参数替换
                return string.Format(result, args);
            }
            catch
            {
                // 如果格式化失败，返回原始消息
                return message + " [Args: " + string.Join(", ", args) + "]";
            }
        }

        #endregion
    }
}
