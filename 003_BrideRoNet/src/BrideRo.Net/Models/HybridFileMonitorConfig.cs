using System.Text.Json.Serialization;

namespace BrideRo.Net.Models;

/// <summary>
/// Configuration model for hybrid file monitoring service
/// Extends existing MonitorPath configuration with behavior parameters
/// </summary>
public class HybridFileMonitorConfig
{
    /// <summary>
    /// Root directory path to monitor
    /// </summary>
    public string WorkRoot { get; set; } = string.Empty;

    /// <summary>Relative path of the monitored folder; empty ⇒ work root</summary>
    public string MonitorRelativePath { get; set; } = string.Empty;

    /// <summary>
    /// Debounce delay in milliseconds for event handling
    /// Default: 500ms
    /// </summary>
    public int DebounceDelayMs { get; set; } = 500;

    /// <summary>
    /// Backup scan interval in minutes
    /// Default: 10 minutes
    /// </summary>
    public int BackupScanIntervalMinutes { get; set; } = 10;

    /// <summary>
    /// FileSystemWatcher retry interval in seconds
    /// Default: 30 seconds
    /// </summary>
    public int WatcherRetryIntervalSeconds { get; set; } = 30;

    /// <summary>
    /// Maximum number of watcher retry attempts
    /// Default: 5 attempts
    /// </summary>
    public int MaxRetryAttempts { get; set; } = 5;

    /// <summary>
    /// Supported file extensions to monitor (null for default)
    /// </summary>
    public string[]? SupportedExtensions { get; set; }

    /// <summary>
    /// Whether to enable real-time monitoring (FileSystemWatcher)
    /// </summary>
    public bool EnableRealTimeMonitoring { get; set; } = true;

    /// <summary>
    /// Whether to enable backup scanning
    /// </summary>
    public bool EnableBackupScan { get; set; } = true;

    /// <summary>
    /// Additional ignored directory prefixes (combined with existing defaults)
    /// </summary>
    public string[]? AdditionalIgnoredDirectoryPrefixes { get; set; }

    /// <summary>
    /// Additional ignored file names and patterns (combined with existing defaults)
    /// </summary>
    public string[]? AdditionalIgnoredFiles { get; set; }

    /// <summary>
    /// RagFlow configuration for document upload integration
    /// </summary>
    public RagFlowConfig? RagFlowConfig { get; set; }

    /// <summary>
    /// Extended configuration for handlers and processing chain
    /// </summary>
    public Dictionary<string, object?>? ExtendedConfig { get; set; }

    /// <summary>
    /// Validates the configuration and returns validation result
    /// </summary>
    /// <returns>Tuple containing validation status and error message if invalid</returns>
    public (bool IsValid, string ErrorMessage) Validate()
    {
        // Checks run in order and stop at the first failure, so only one message is returned.
        // MonitorRelativePath is not checked because empty means the work root.
        if (string.IsNullOrWhiteSpace(WorkRoot))
        {
            return (false, "WorkRoot cannot be null or empty");
        }

        // Zero passes; only negative delays are rejected.
        if (DebounceDelayMs < 0)
        {
            return (false, "DebounceDelayMs must be non-negative");
        }

        // The interval settings must be at least 1; zero and negative values fail here.
        if (BackupScanIntervalMinutes < 1)
        {
            return (false, "BackupScanIntervalMinutes must be at least 1");
        }

        if (WatcherRetryIntervalSeconds < 1)
        {
            return (false, "WatcherRetryIntervalSeconds must be at least 1");
        }

        // Zero retry attempts is accepted.
        if (MaxRetryAttempts < 0)
        {
            return (false, "MaxRetryAttempts must be non-negative");
        }

        // A valid result always carries an empty message, never null.
        return (true, string.Empty);
    }
}
