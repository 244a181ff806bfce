/*
 * Extension methods on a nullable ILogger that write each message twice: first to the console with
 * a level word in front, then to the logger if one is given. Some methods also set a console color
 * for their line. Every message starts with the component in brackets. The generic level methods
 * run string.Format only when arguments are passed, while the task, document and stats methods
 * build their text by appending optional key=value parts. Colored writes set
 * Console.ForegroundColor, which is process-wide, and reset it right after. Because the receiver
 * may be null, callers can log to the console alone by passing null.
 */
namespace BrideRo.Net.Utils;

using Microsoft.Extensions.Logging;

/// <summary>
/// 统一日志服务 - 确保所有日志使用相同的级别和格式
/// </summary>
public static class UnifiedLogger
{
    /// <summary>
    /// 记录 Info 级别的日志
    /// </summary>
    public static void LogInfo(this ILogger? logger, string component, string message, params object[] args)
    {
        // With no args the message is used as is, so braces need no escaping. With args it goes
        // through string.Format, which throws FormatException on unescaped braces or on a
        // placeholder index beyond args. Example: ("Loaded {0} rows", 5) under component Sheet
        // gives [Sheet] Loaded 5 rows.
        var formattedMessage = args.Length > 0 ? string.Format(message, args) : message;
        var fullMessage = $"[{component}] {formattedMessage}";

        // 控制台输出
        Console.WriteLine($"INFO: {fullMessage}");

        // 持久化日志（如果有 logger）
        logger?.LogInformation(fullMessage);
    }

    /// <summary>
    /// 记录 Debug 级别的日志
    /// </summary>
    public static void LogDebug(this ILogger? logger, string component, string message, params object[] args)
    {
        // Debug text is always printed to the console; only the logger side can filter it by
        // level.
        var formattedMessage = args.Length > 0 ? string.Format(message, args) : message;
        var fullMessage = $"[{component}] {formattedMessage}";

        // 控制台输出
        Console.WriteLine($"DEBUG: {fullMessage}");

        // 持久化日志（如果有 logger）
        logger?.LogDebug(fullMessage);
    }

    /// <summary>
    /// 记录 Warn 级别的日志
    /// </summary>
    public static void LogWarn(this ILogger? logger, string component, string message, params object[] args)
    {
        var formattedMessage = args.Length > 0 ? string.Format(message, args) : message;
        var fullMessage = $"[{component}] {formattedMessage}";

        // 控制台输出（彩色）
        Console.ForegroundColor = ConsoleColor.Yellow;
        // Yellow is set just before this write and reset right after, so the color covers only
        // this line.
        Console.WriteLine($"WARN: {fullMessage}");
        // Without the reset, later plain Console output from anywhere in the process would stay
        // yellow.
        Console.ResetColor();

        // 持久化日志（如果有 logger）
        logger?.LogWarning(fullMessage);
    }

    /// <summary>
    /// 记录 Error 级别的日志
    /// </summary>
    public static void LogError(this ILogger? logger, string component, string message, params object[] args)
    {
        var formattedMessage = args.Length > 0 ? string.Format(message, args) : message;
        var fullMessage = $"[{component}] {formattedMessage}";

        // 控制台输出（彩色）
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine($"ERROR: {fullMessage}");
        Console.ResetColor();

        // 持久化日志（如果有 logger）
        logger?.LogError(fullMessage);
    }

    /// <summary>
    /// 记录 Error 级别的日志（带异常）
    /// </summary>
    public static void LogError(this ILogger? logger, string component, Exception exception, string message, params object[] args)
    {
        var formattedMessage = args.Length > 0 ? string.Format(message, args) : message;
        var fullMessage = $"[{component}] {formattedMessage}";

        // 控制台输出（彩色）
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine($"ERROR: {fullMessage}");
        // The console gets the exception's message and stack trace as plain text, while the logger
        // receives the exception object itself.
        Console.WriteLine($"Exception: {exception.Message}");
        Console.WriteLine($"StackTrace: {exception.StackTrace}");
        Console.ResetColor();

        // 持久化日志（如果有 logger）
        logger?.LogError(exception, fullMessage);
    }

    /// <summary>
    /// 记录任务相关的日志（Deep Check、Import 等）
    /// </summary>
    public static void LogTaskInfo(this ILogger? logger, string component, string action, string md5Hash, string? status = null, string? message = null)
    {
        // Example: component Import, action DeepCheck, hash abc, status Done and no message give
        // [Import] DeepCheck: MD5=abc, Status=Done. Null or empty optional parts are left out.
        var baseMessage = $"[{component}] {action}: MD5={md5Hash}";
        var fullMessage = baseMessage;

        if (!string.IsNullOrEmpty(status))
        {
            fullMessage += $", Status={status}";
        }

        if (!string.IsNullOrEmpty(message))
        {
            fullMessage += $", {message}";
        }

        // 控制台输出
        Console.WriteLine($"INFO: {fullMessage}");

        // 持久化日志
        logger?.LogInformation(fullMessage);
    }

    /// <summary>
    /// 记录任务错误日志
    /// </summary>
    public static void LogTaskError(this ILogger? logger, string component, string action, string md5Hash, Exception exception, string? status = null)
    {
        var baseMessage = $"[{component}] {action} failed: MD5={md5Hash}";
        var fullMessage = baseMessage;

        if (!string.IsNullOrEmpty(status))
        {
            fullMessage += $", Status={status}";
        }

        // 控制台输出（彩色）
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine($"ERROR: {fullMessage}");
        // Unlike the general exception overload of LogError, only the exception message is printed
        // here, without the stack trace.
        Console.WriteLine($"Exception: {exception.Message}");
        Console.ResetColor();

        // 持久化日志
        logger?.LogError(exception, fullMessage);
    }

    /// <summary>
    /// 记录文档处理相关的日志
    /// </summary>
    public static void LogDocumentInfo(this ILogger? logger, string component, string action, string md5Hash, string? fileName = null, string? documentId = null, string? message = null)
    {
        // Optional parts are appended in a fixed order (File, then DocumentId, then free text),
        // each only when it is non-empty.
        var baseMessage = $"[{component}] {action}: MD5={md5Hash}";
        var fullMessage = baseMessage;

        if (!string.IsNullOrEmpty(fileName))
        {
            fullMessage += $", File={fileName}";
        }

        if (!string.IsNullOrEmpty(documentId))
        {
            fullMessage += $", DocumentId={documentId}";
        }

        if (!string.IsNullOrEmpty(message))
        {
            fullMessage += $", {message}";
        }

        // 控制台输出
        Console.WriteLine($"INFO: {fullMessage}");

        // 持久化日志
        logger?.LogInformation(fullMessage);
    }

    /// <summary>
    /// 记录统计信息
    /// </summary>
    public static void LogStats(this ILogger? logger, string component, string operation, int count, string? details = null)
    {
        // Example: component C, operation Import, count 3 and details skipped=1 give [C] Import: 3
        // items, skipped=1. The word items stays fixed whatever the count.
        var baseMessage = $"[{component}] {operation}: {count} items";
        var fullMessage = baseMessage;

        if (!string.IsNullOrEmpty(details))
        {
            fullMessage += $", {details}";
        }

        // 控制台输出（彩色）
        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine($"STATS: {fullMessage}");
        Console.ResetColor();

        // 持久化日志
        logger?.LogInformation(fullMessage);
    }

    /// <summary>
    /// 记录开始操作
    /// </summary>
    public static void LogStart(this ILogger? logger, string component, string message)
    {
        var fullMessage = $"[{component}] START: {message}";

        // 控制台输出（彩色）
        Console.ForegroundColor = ConsoleColor.Cyan;
        // The console line shows START twice, once as the level word and once inside the message,
        // while the logger gets the message with a single START.
        Console.WriteLine($"START: {fullMessage}");
        Console.ResetColor();

        // 持久化日志
        logger?.LogInformation(fullMessage);
    }

    /// <summary>
    /// 记录完成操作
    /// </summary>
    public static void LogComplete(this ILogger? logger, string component, string message)
    {
        // Same shape as LogStart, but with COMPLETE in green. Neither method takes format
        // arguments, so their message never passes through string.Format.
        var fullMessage = $"[{component}] COMPLETE: {message}";

        // 控制台输出（彩色）
        Console.ForegroundColor = ConsoleColor.Green;
        Console.WriteLine($"COMPLETE: {fullMessage}");
        Console.ResetColor();

        // 持久化日志
        logger?.LogInformation(fullMessage);
    }
}
