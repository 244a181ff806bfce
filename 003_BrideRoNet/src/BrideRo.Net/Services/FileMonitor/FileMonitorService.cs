using System.Text.RegularExpressions;
using Dapper;
using BrideRo.Net.Constants;
using BrideRo.Net.Models;
using BrideRo.Net.Services.RagFlow;
using BrideRo.Net.Utils;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace BrideRo.Net.Services.FileMonitor;

/// <summary>
/// File monitoring service that tracks file changes in a specified monitor directory within the workroot
/// Handles file scanning, MD5 calculation, and SQLite database operations
/// </summary>
public class FileMonitorService : IDisposable
{
    /// <summary>
    /// Shared by every instance that gets no logger. It lives for the process and is never disposed
    /// by Dispose.
    /// </summary>
    private static readonly ILoggerFactory _loggerFactory = LoggerFactory.Create(builder =>
        builder.AddConsole().SetMinimumLevel(LogLevel.Information));

    private readonly ILogger<FileMonitorService> _logger;
    private readonly string _workRoot;
    private string _monitorPath;
    private string _monitorRelativePath;
    private readonly string _dbPath;
    private readonly string[] _supportedExtensions;
    private readonly Timer _monitorTimer;
    private readonly CancellationTokenSource _cancellationTokenSource;
    private readonly HashSet<string> _ignoredDirectoryPrefixes;
    private readonly HashSet<string> _ignoredFiles;
    private readonly RagFlowService? _ragFlowService;
    private bool _disposed = false;
    /// <summary>
    /// 0 means idle and 1 means a scan is running; it is only changed through Interlocked.
    /// </summary>
    private int _isScanning = 0;

    private static readonly string[] DefaultSupportedExtensions = new string[] {
        ".xlsx", ".xls", ".csv", ".txt", ".json", ".xml",
        ".pdf", ".doc", ".docx", ".ppt", ".pptx",
        ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff", ".svg",
        ".zip", ".rar", ".7z"
    };

    private static readonly string[] DefaultIgnoredDirectoryPrefixes = new string[] {
        ".", "node_modules", "bin", "obj", "__pycache__", ".git", ".svn", ".hg",
        ".vscode", ".idea", "dist", "build", "target", "tmp", "temp"
    };

    private static readonly string[] DefaultIgnoredFiles = new string[] {
        ".DS_Store", "Thumbs.db", "desktop.ini",
        ".gitignore", ".gitkeep", ".npmignore", ".dockerignore",
        "*.log", "*.tmp", "*.temp", "*.swp", "*.bak"
    };

    /// <summary>
    /// Initializes a new instance of the FileMonitorService class
    /// </summary>
    /// <param name="workRoot">The workroot directory path</param>
    /// <param name="monitorRelativePath">Relative path under workroot to monitor (use empty string or "/" for root)</param>
    /// <param name="logger">Optional logger instance</param>
    /// <param name="supportedExtensions">Optional custom supported file extensions</param>
    /// <param name="ragFlowService">Optional RagFlow service instance for auto-upload trigger</param>
    /// <exception cref="ArgumentException">Thrown when workroot path is invalid</exception>
    public FileMonitorService(string workRoot, string monitorRelativePath = "", ILogger<FileMonitorService>? logger = null, string[]? supportedExtensions = null, RagFlowService? ragFlowService = null)
    {
        _logger = logger ?? _loggerFactory.CreateLogger<FileMonitorService>();

        // Validate workroot
        if (!PathUtils.IsValidWorkroot(workRoot))
        {
            throw new ArgumentException($"Invalid workroot directory: {workRoot}", nameof(workRoot));
        }

        _workRoot = workRoot;
        // Null is normalized to an empty string.
        _monitorRelativePath = string.IsNullOrEmpty(monitorRelativePath) ? "" : monitorRelativePath;
        _monitorPath = PathUtils.GetSafePath(_workRoot, _monitorRelativePath);
        // A caller's array is used as given. Entries must be lowercase with a leading dot, such as
        // ".pdf", because they are matched case-sensitively against a lowercased extension.
        _supportedExtensions = supportedExtensions ?? DefaultSupportedExtensions;
        _ragFlowService = ragFlowService;

        // Initialize cancellation token
        _cancellationTokenSource = new CancellationTokenSource();

        // Initialize ignored directory prefixes
        _ignoredDirectoryPrefixes = new HashSet<string>(DefaultIgnoredDirectoryPrefixes, StringComparer.OrdinalIgnoreCase);

        // Initialize ignored files
        _ignoredFiles = new HashSet<string>(DefaultIgnoredFiles, StringComparer.OrdinalIgnoreCase);

        // Initialize database path in workroot
        var workDataDir = PathUtils.GetSafePath(_workRoot, ".workdata");
        PathUtils.EnsureDirectoryExists(workDataDir);
        // The ".workdata" folder starts with ".", so ShouldIgnoreDirectory skips the database
        // folder when the work root itself is monitored.
        _dbPath = Path.Combine(workDataDir, "workspace.db");

        // Initialize database
        WorkspaceDatabaseManager.InitializeDatabase(_dbPath, _logger);

        // Initialize timer for periodic monitoring (every 30 seconds)
        _monitorTimer = new Timer(MonitorCallback, null, TimeSpan.Zero, TimeSpan.FromSeconds(30));

        // The timer's due time is zero, so the first scan may already be running on a pool thread
        // by this point.
        _logger.LogInformation("FileMonitorService initialized for workRoot: {WorkRoot}, monitoring path: {MonitorPath}",
            _workRoot, _monitorPath);
    }

    /// <summary>
    /// This is async void, so nothing can observe a thrown exception. Everything is caught below,
    /// because an escaping exception here would take down the process.
    /// </summary>
    private async void MonitorCallback(object? state)
    {
        // A tick that fires after Dispose does nothing.
        if (_disposed || _cancellationTokenSource.Token.IsCancellationRequested)
            return;

        // Atomic check-and-set. If the previous scan is still running, which can happen because
        // every file is re-hashed, this tick is dropped rather than starting a concurrent scan.
        if (Interlocked.CompareExchange(ref _isScanning, 1, 0) != 0)
            return;

        try
        {
            await MonitorFilesAsync(_cancellationTokenSource.Token);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during file monitoring");
        }
        finally
        {
            // Reset in finally so that a failed scan does not block all later ticks.
            Interlocked.Exchange(ref _isScanning, 0);
        }
    }

    /// <summary>
    /// Monitors files in the monitor directory and updates the database (Workroot safe operation)
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    public async Task MonitorFilesAsync(CancellationToken cancellationToken = default)
    {
        // Returns without touching the database, so existing records are kept while the directory
        // is missing. The timer keeps firing and scanning resumes once the directory exists.
        if (!Directory.Exists(_monitorPath))
        {
            _logger.LogWarning("Monitor directory does not exist: {MonitorPath}. Monitoring stopped.", _monitorPath);
            return;
        }

        UnifiedLogger.LogDebug(_logger, "Starting file monitoring scan for path: {MonitorPath}", _monitorPath);

        try
        {
            // Get current files in the directory (filtered)
            var currentFiles = await GetCurrentFilesAsync(cancellationToken);

            // Get existing records from database
            var existingItems = await GetExistingItemsAsync();

            // Process file changes
            await ProcessFileChangesAsync(currentFiles, existingItems, cancellationToken);

            _logger.LogDebug("File monitoring scan completed. Found {Count} files.", currentFiles.Count);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so callers such as ForceFullScanAsync complete
            // normally even when the scan fails.
            _logger.LogError(ex, "Error during file monitoring scan");
        }
    }

    /// <summary>
    /// Gets current files in the monitor directory
    /// </summary>
    private async Task<Dictionary<string, FileInfo>> GetCurrentFilesAsync(CancellationToken cancellationToken)
    {
        var files = new Dictionary<string, FileInfo>();

        await Task.Run(() =>
        {
            var directoryInfo = new DirectoryInfo(_monitorPath);
            ScanDirectory(directoryInfo, files, cancellationToken);
        }, cancellationToken);

        return files;
    }

    /// <summary>
    /// Gets existing file records from database
    /// </summary>
    private async Task<Dictionary<string, FileMonitorItem>> GetExistingItemsAsync()
    {
        using var connection = new SqliteConnection($"Data Source={_dbPath}");
        var items = await connection.QueryAsync<FileMonitorItem>(
            "SELECT * FROM FileMonitorItems WHERE Status = 'Active'");
        // Keys are relative to the work root, the same form ScanDirectory produces, so the two
        // dictionaries can be compared. ToDictionary throws if two active rows share a
        // RelativePath.
        return items.ToDictionary(item => item.RelativePath, item => item);
    }

    /// <summary>
    /// Processes file changes and updates database
    /// </summary>
    private async Task ProcessFileChangesAsync(
        Dictionary<string, FileInfo> currentFiles,
        Dictionary<string, FileMonitorItem> existingItems,
        CancellationToken cancellationToken)
    {
        // One connection serves the whole change pass; Dapper opens and closes a closed connection
        // around each command.
        using var connection = new SqliteConnection($"Data Source={_dbPath}");

        // Check for new or modified files
        foreach (var (relativePath, fileInfo) in currentFiles)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            string md5Hash;
            try
            {
                // Every file is hashed on every scan, even when unchanged, so scan time grows with
                // the total size of the monitored data.
                md5Hash = await CalculateMd5HashAsync(fileInfo.FullName, cancellationToken);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                _logger.LogWarning(ex, "Unable to read file: {RelativePath}", relativePath);
                // An unreadable file is skipped for this scan only. It is still in currentFiles,
                // so its record is not treated as deleted.
                continue;
            }

            if (existingItems.TryGetValue(relativePath, out var existingItem))
            {
                // File exists, check if modified
                if (existingItem.Md5Hash != md5Hash ||
                    existingItem.FileSize != fileInfo.Length ||
                    existingItem.LastModified != fileInfo.LastWriteTimeUtc)
                {
                    // Modified files only refresh their record; only paths new to the database
                    // reach CheckAndCreateDocumentTaskAsync.
                    await AddFileItemAsync(connection, relativePath, md5Hash, fileInfo);
                    UnifiedLogger.LogDebug(_logger, "Updated file: {RelativePath}", relativePath);
                }
            }
            else
            {
                // New file
                await AddFileItemAsync(connection, relativePath, md5Hash, fileInfo);
                UnifiedLogger.LogDebug(_logger, "Added new file: {RelativePath}", relativePath);

                // Create document task and trigger auto-upload if conditions are met
                await CheckAndCreateDocumentTaskAsync(connection, relativePath, md5Hash, fileInfo, cancellationToken);
            }
        }

        // Check for deleted files
        var deletedFiles = existingItems.Keys.Except(currentFiles.Keys).ToList();
        // Every active record whose path this scan did not produce is deleted. That includes paths
        // now ignored or unsupported, paths outside a narrowed monitor path, and files under a
        // subdirectory that failed to scan.
        foreach (var relativePath in deletedFiles)
        {
            // Cancellation stops partway; any remaining stale records are removed on a later scan.
            if (cancellationToken.IsCancellationRequested)
                break;

            await DeleteFileItemAsync(connection, relativePath);
            UnifiedLogger.LogDebug(_logger, "Deleted file record: {RelativePath}", relativePath);
        }
    }

    /// <summary>
    /// Calculates MD5 hash of a file
    /// </summary>
    private async Task<string> CalculateMd5HashAsync(string filePath, CancellationToken cancellationToken)
    {
        using var md5 = System.Security.Cryptography.MD5.Create();
        using var stream = File.OpenRead(filePath);
        var hash = await md5.ComputeHashAsync(stream, cancellationToken);
        // Stored and compared as uppercase hex: 32 characters for MD5's 16 bytes.
        return Convert.ToHexString(hash).ToUpper();
    }

    /// <summary>
    /// Adds or updates a file item in the database
    /// </summary>
    private async Task AddFileItemAsync(SqliteConnection connection, string relativePath, string md5Hash, FileInfo fileInfo)
    {
        // Combined with the work root, not the monitor path, because relative paths are relative
        // to the work root.
        var absolutePath = Path.Combine(_workRoot, relativePath);

        // INSERT OR REPLACE deletes the conflicting row and inserts a new one. The subquery runs
        // first, so the original CreatedAt survives. Columns not listed, such as Id, take their
        // default on the new row.
        const string sql = @"
                INSERT OR REPLACE INTO FileMonitorItems 
                (RelativePath, AbsolutePath, Md5Hash, FileSize, LastModified, CreatedAt, UpdatedAt, Status)
                VALUES 
                (@RelativePath, @AbsolutePath, @Md5Hash, @FileSize, @LastModified, 
                 COALESCE((SELECT CreatedAt FROM FileMonitorItems WHERE RelativePath = @RelativePath), @CreatedAt),
                 @UpdatedAt, @Status)";

        await connection.ExecuteAsync(sql, new
        {
            RelativePath = relativePath,
            AbsolutePath = absolutePath,
            Md5Hash = md5Hash.ToUpper(), // Convert to uppercase for consistency
            FileSize = fileInfo.Length,
            LastModified = fileInfo.LastWriteTimeUtc.ToString("O"),
            CreatedAt = DateTime.UtcNow.ToString("O"),
            UpdatedAt = DateTime.UtcNow.ToString("O"),
            Status = "Active"
        });

        UnifiedLogger.LogDebug(_logger, "Added/Updated file item: {RelativePath}", relativePath);
    }

    /// <summary>
    /// Updates an existing file item in the database
    /// </summary>
    private async Task UpdateFileItemAsync(SqliteConnection connection, int id, string md5Hash, FileInfo fileInfo)
    {
        const string sql = @"
                UPDATE FileMonitorItems 
                SET Md5Hash = @Md5Hash, 
                    FileSize = @FileSize, 
                    LastModified = @LastModified, 
                    UpdatedAt = @UpdatedAt
                WHERE Id = @Id";

        await connection.ExecuteAsync(sql, new
        {
            Id = id,
            Md5Hash = md5Hash.ToUpper(), // Convert to uppercase for consistency
            FileSize = fileInfo.Length,
            LastModified = fileInfo.LastWriteTimeUtc.ToString("O"),
            UpdatedAt = DateTime.UtcNow.ToString("O")
        });
    }

    /// <summary>
    /// Deletes a file item from the database
    /// </summary>
    private async Task DeleteFileItemAsync(SqliteConnection connection, string relativePath)
    {
        // This is a hard delete, not a status change, and it removes matching rows of any Status.
        const string sql = "DELETE FROM FileMonitorItems WHERE RelativePath = @RelativePath";

        var rowsAffected = await connection.ExecuteAsync(sql, new { RelativePath = relativePath });

        _logger.LogDebug("Deleted {RowsAffected} file record(s) for path: {RelativePath}", rowsAffected, relativePath);
    }

    /// <summary>
    /// Gets all monitored files from the database
    /// </summary>
    public async Task<IEnumerable<FileMonitorItem>> GetAllFileItemsAsync()
    {
        using var connection = new SqliteConnection($"Data Source={_dbPath}");
        return await connection.QueryAsync<FileMonitorItem>(
            "SELECT * FROM FileMonitorItems WHERE Status = 'Active' ORDER BY RelativePath");
    }

    /// <summary>
    /// Gets file items by status
    /// </summary>
    public async Task<IEnumerable<FileMonitorItem>> GetFileItemsByStatusAsync(string status)
    {
        using var connection = new SqliteConnection($"Data Source={_dbPath}");
        return await connection.QueryAsync<FileMonitorItem>(
            "SELECT * FROM FileMonitorItems WHERE Status = @Status ORDER BY RelativePath",
            new { Status = status });
    }

    /// <summary>
    /// Gets a file item by relative path
    /// </summary>
    public async Task<FileMonitorItem?> GetFileItemByPathAsync(string relativePath)
    {
        using var connection = new SqliteConnection($"Data Source={_dbPath}");
        // Returns null when no row matches; unlike the other lookups, rows of any Status are
        // returned.
        return await connection.QueryFirstOrDefaultAsync<FileMonitorItem>(
            "SELECT * FROM FileMonitorItems WHERE RelativePath = @RelativePath",
            new { RelativePath = relativePath });
    }

    /// <summary>
    /// Checks if a file exists in the monitoring system
    /// </summary>
    public async Task<bool> FileExistsAsync(string relativePath)
    {
        using var connection = new SqliteConnection($"Data Source={_dbPath}");
        var count = await connection.QuerySingleAsync<int>(
            "SELECT COUNT(*) FROM FileMonitorItems WHERE RelativePath = @RelativePath AND Status = 'Active'",
            new { RelativePath = relativePath });
        return count > 0;
    }

    /// <summary>
    /// Gets monitoring statistics
    /// </summary>
    public async Task<object> GetMonitoringStatsAsync()
    {
        using var connection = new SqliteConnection($"Data Source={_dbPath}");

        var totalFiles = await connection.QuerySingleAsync<int>(
            "SELECT COUNT(*) FROM FileMonitorItems WHERE Status = 'Active'");
        // SUM over no rows yields NULL, so COALESCE turns it into 0 for the long result.
        var totalSize = await connection.QuerySingleAsync<long>(
            "SELECT COALESCE(SUM(FileSize), 0) FROM FileMonitorItems WHERE Status = 'Active'");
        // Covers all rows regardless of Status, and returns null when the table is empty.
        var lastUpdate = await connection.QueryFirstOrDefaultAsync<string>(
            "SELECT MAX(UpdatedAt) FROM FileMonitorItems");

        return new
        {
            TotalFiles = totalFiles,
            TotalSizeBytes = totalSize,
            LastUpdate = lastUpdate,
            MonitorPath = _workRoot,
            DatabasePath = _dbPath
        };
    }

    /// <summary>
    /// Forces a full scan of the monitor directory
    /// </summary>
    public async Task ForceFullScanAsync()
    {
        _logger.LogInformation("Starting manual full scan...");
        await MonitorFilesAsync();
        _logger.LogInformation("Manual full scan completed.");
    }



    /// <summary>
    /// Checks if a directory should be ignored based on prefix matching
    /// </summary>
    /// <param name="directoryPath">The directory path to check</param>
    /// <returns>True if the directory should be ignored, false otherwise</returns>
    private bool ShouldIgnoreDirectory(string directoryPath)
    {
        var directoryName = Path.GetFileName(directoryPath);
        // This is a prefix match, not an exact name match. "." skips every dot-directory, "bin"
        // also skips "binaries", and "temp" also skips "templates".
        return _ignoredDirectoryPrefixes.Any(prefix =>
            directoryName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Checks if a file should be ignored based on file name or pattern matching
    /// </summary>
    /// <param name="filePath">The file path to check</param>
    /// <returns>True if the file should be ignored, false otherwise</returns>
    private bool ShouldIgnoreFile(string filePath)
    {
        var fileName = Path.GetFileName(filePath);

        foreach (var pattern in _ignoredFiles)
        {
            // Patterns containing "*" become anchored, case-insensitive regexes, so "*.log"
            // becomes ^.*\.log$. "?" acts as a wildcard only inside a pattern that also has "*".
            if (pattern.Contains("*"))
            {
                // 通配符模式匹配
                var regexPattern = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
                if (Regex.IsMatch(fileName, regexPattern, RegexOptions.IgnoreCase))
                {
                    return true;
                }
            }
            else if (string.Equals(fileName, pattern, StringComparison.OrdinalIgnoreCase))
            {
                // 精确匹配
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Recursively scans a directory for files
    /// </summary>
    private void ScanDirectory(DirectoryInfo directoryInfo, Dictionary<string, FileInfo> files, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
            return;

        // Skip if directory should be ignored
        var isMonitorRoot = Path.TrimEndingDirectorySeparator(directoryInfo.FullName) == Path.TrimEndingDirectorySeparator(_monitorPath);
        if (!isMonitorRoot && ShouldIgnoreDirectory(directoryInfo.FullName))
        {
            return;
        }

        try
        {
            // Scan files in current directory
            foreach (var fileInfo in directoryInfo.GetFiles())
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                // Skip if file should be ignored
                if (ShouldIgnoreFile(fileInfo.FullName))
                {
                    continue;
                }

                // Check if file has supported extension
                if (_supportedExtensions.Contains(fileInfo.Extension.ToLowerInvariant()))
                {
                    var relativePath = PathUtils.GetRelativePath(_workRoot, fileInfo.FullName);
                    if (!string.IsNullOrEmpty(relativePath))
                    {
                        // The indexer is used, so a repeated key overwrites instead of throwing.
                        files[relativePath] = fileInfo;
                    }
                }
            }

            // Recursively scan subdirectories
            foreach (var subDirectoryInfo in directoryInfo.GetDirectories())
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                ScanDirectory(subDirectoryInfo, files, cancellationToken);
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Only this directory's remaining files and its subtree are skipped; sibling branches
            // continue.
            _logger.LogWarning("Access denied to directory: {DirectoryPath}", directoryInfo.FullName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scanning directory: {DirectoryPath}", directoryInfo.FullName);
        }
    }

    /// <summary>
    /// Checks if a document task should be created for the file and triggers auto-upload
    /// </summary>
    /// <param name="connection">Database connection</param>
    /// <param name="relativePath">File relative path</param>
    /// <param name="md5Hash">File MD5 hash</param>
    /// <param name="fileInfo">File information</param>
    /// <param name="cancellationToken">Cancellation token</param>
    private async Task CheckAndCreateDocumentTaskAsync(SqliteConnection connection, string relativePath, string md5Hash, FileInfo fileInfo, CancellationToken cancellationToken)
    {
        // Check if file is a supported document type
        var fileExtension = Path.GetExtension(fileInfo.Name).ToLowerInvariant();
        // This is a second filter, separate from _supportedExtensions: a file can be tracked yet
        // get no document task.
        if (!SystemConstants.FileMonitoring.DocumentExtensions.Contains(fileExtension))
        {
            return; // Skip non-document files
        }

        // Check if a document task with the same MD5 hash already exists
        const string csql = @"
                SELECT COUNT(*) 
                FROM DocumentTasks 
                WHERE UPPER(Md5Hash) = @Md5Hash";

        var existingTaskCount = await connection.QuerySingleAsync<int>(csql, new { Md5Hash = md5Hash.ToUpper() });

        if (existingTaskCount > 0)
        {
            UnifiedLogger.LogDebug(_logger, "Document task already exists for file: {RelativePath} (MD5: {Md5Hash})", relativePath, md5Hash);
            return; // Task already exists, no need to create new one
        }

        // Try to update existing task first
        const string usql = @"
                UPDATE DocumentTasks 
                SET DocumentPath = @DocumentPath, Status = @Status, UpdatedAt = @UpdatedAt
                WHERE UPPER(Md5Hash) = @Md5Hash";

        var updatedRows = await connection.ExecuteAsync(usql, new
        {
            Md5Hash = md5Hash.ToUpper(), // Convert to uppercase for consistency
            DocumentPath = relativePath,
            Status = "pending",
            UpdatedAt = DateTime.UtcNow.ToString("O")
        });

        // If no existing task found, create new one
        if (updatedRows == 0)
        {
            // New tasks start as "pending" with an empty DatasetId.
            const string isql = @"
                    INSERT INTO DocumentTasks 
                    (Md5Hash, DocumentPath, DatasetId, Status, CreatedAt, UpdatedAt)
                    VALUES 
                    (@Md5Hash, @DocumentPath, @DatasetId, @Status, @CreatedAt, @UpdatedAt)";

            await connection.ExecuteAsync(isql, new
            {
                Md5Hash = md5Hash.ToUpper(), // Convert to uppercase for consistency
                DocumentPath = relativePath,
                DatasetId = string.Empty,
                Status = "pending",
                CreatedAt = DateTime.UtcNow.ToString("O"),
                UpdatedAt = DateTime.UtcNow.ToString("O")
            });

            _logger.LogInformation("Created document task for file: {RelativePath} (MD5: {Md5Hash})", relativePath, md5Hash);
        }
        else
        {
            _logger.LogInformation("Updated document task for file: {RelativePath} (MD5: {Md5Hash})", relativePath, md5Hash);
        }

        // Trigger auto-upload if RagFlowService is available
        if (_ragFlowService != null)
        {
            try
            {
                _logger.LogInformation("RagFlowService is available, can trigger auto-upload for: {RelativePath}",
                    relativePath);
                // Here we just log the potential for triggering auto-upload
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to trigger auto-upload for: {RelativePath}", relativePath);
                // Don't throw exception as this is not critical to the file monitoring process
            }
        }
    }

    /// <summary>
    /// Gets the relative monitor path being used
    /// </summary>
    public string MonitorRelativePath => _monitorRelativePath;

    /// <summary>
    /// Gets the absolute monitor path being used
    /// </summary>
    public string MonitorPath => _monitorPath;

    /// <summary>
    /// Gets the workroot directory
    /// </summary>
    public string WorkRoot => _workRoot;

    /// <summary>
    /// Changes the monitor directory to a new relative path
    /// </summary>
    /// <param name="newMonitorRelativePath">New relative path to monitor</param>
    public void ChangeMonitorPath(string newMonitorRelativePath)
    {
        try
        {
            // Resolve and check the new path before assigning anything, so a failure leaves the
            // current monitor path unchanged.
            var newMonitorPath = PathUtils.GetSafePath(_workRoot, newMonitorRelativePath);
            if (!Directory.Exists(newMonitorPath))
            {
                throw new DirectoryNotFoundException($"Monitor directory does not exist: {newMonitorPath}");
            }

            _monitorRelativePath = newMonitorRelativePath;
            _monitorPath = newMonitorPath;

            _logger.LogInformation("Monitor path changed to: {MonitorPath}", newMonitorPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to change monitor path to: {NewPath}", newMonitorRelativePath);
            // Rethrown after logging, so the caller sees the original exception.
            throw;
        }
    }

    /// <summary>
    /// Disposes the service and releases resources
    /// </summary>
    public void Dispose()
    {
        // Repeated calls are no-ops.
        if (_disposed)
            return;

        _disposed = true;

        // Cancel before disposing the source so that an in-flight scan sees cancellation.
        // Disposing the timer stops future ticks but does not wait for a running callback.
        _cancellationTokenSource.Cancel();
        _monitorTimer?.Dispose();
        _cancellationTokenSource.Dispose();

        _logger.LogInformation("FileMonitorService disposed.");
    }
}
