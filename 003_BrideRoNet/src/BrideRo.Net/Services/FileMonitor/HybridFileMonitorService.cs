/*
 * Keeps a SQLite table of files under a monitored folder in step with the disk by combining
 * real-time FileSystemWatcher events with a full rescan every ten minutes. Watcher events pass the
 * ignore rules and the extension list, are gathered in a locked set, and are processed 500 ms
 * after the last event of a burst: each path is hashed and upserted if the file exists, or has its
 * row deleted if not. The initial and periodic scans list every matching file, compare size, write
 * time and MD5 with the stored rows, insert or update what differs and delete rows whose file was
 * not found. A watcher that errors or fails to start is rebuilt through a 30-second retry timer,
 * up to five times, and the backup scan also restarts it when it is inactive. Dispose sets a flag
 * and cancels a shared token that the timer callbacks check before doing any work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using BrideRo.Net.Models;
using BrideRo.Net.Utils;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using BrideRo.Net.Services.RagFlow;

namespace BrideRo.Net.Services.FileMonitor
{
    /// <summary>
    /// All work starts in the constructor, which creates the database, the timers and the watcher;
    /// after that callers only read GetStats and must call Dispose to stop the timers and the
    /// watcher.
    /// </summary>
    public class HybridFileMonitorService : IDisposable
    {
        private readonly ILogger<HybridFileMonitorService> _logger;
        /// <summary>
        /// Root used for database location and for every RelativePath key, so rows stay keyed
        /// relative to the work root even when only a subfolder is watched.
        /// </summary>
        private readonly string _workRoot;
        /// <summary>
        /// Absolute folder actually watched and scanned, resolved from the work root and the
        /// relative path in the constructor.
        /// </summary>
        private string _monitorPath;
        private string _monitorRelativePath;
        /// <summary>
        /// Full path of workspace.db inside the .workdata folder; each database method opens its
        /// own connection to it.
        /// </summary>
        private readonly string _dbPath;
        private readonly string[] _supportedExtensions;
        private readonly CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Matched as name prefixes, not whole names, by ShouldIgnoreDirectory.
        /// </summary>
        private readonly HashSet<string> _ignoredDirectoryPrefixes;
        /// <summary>
        /// Entries containing '*' are treated as wildcard patterns; the others must equal the file
        /// name, ignoring case.
        /// </summary>
        private readonly HashSet<string> _ignoredFiles;
        private readonly RagFlowService _ragFlowService;
        
        // FileSystemWatcher for real-time events
        private FileSystemWatcher _fileWatcher;
        /// <summary>
        /// One-shot timer that is pushed back on every new event, so ProcessPendingChanges runs
        /// only once a burst has gone quiet.
        /// </summary>
        private readonly Timer _debounceTimer;
        /// <summary>
        /// Guards _pendingChanges, which watcher threads add to while the debounce callback drains
        /// it.
        /// </summary>
        private readonly object _pendingChangesLock = new object();
        /// <summary>
        /// A set, so a file touched many times in one burst is processed once; case is ignored when
        /// comparing paths.
        /// </summary>
        private readonly HashSet<string> _pendingChanges;
        
        // Configuration
        private const int DebounceDelay = 500; // milliseconds
        /// <summary>
        /// Interval of the backup scan timer; the first backup scan also waits this long, the
        /// startup scan being run separately.
        /// </summary>
        private const int BackupScanIntervalMinutes = 10;
        /// <summary>
        /// Delay before RetryFileSystemWatcher runs after a watcher failure.
        /// </summary>
        private const int WatcherRetryIntervalSeconds = 30;
        /// <summary>
        /// Cap on scheduled retries; _watcherRetryCount is reset only by a successful watcher
        /// start.
        /// </summary>
        private const int MaxRetryAttempts = 5;
        
        // Hybrid mode tracking
        private DateTime _lastBackupScan = DateTime.MinValue;
        /// <summary>
        /// Stays DateTime.MinValue until the first accepted real-time event, which makes the
        /// time-since value in the backup scan log very large until then.
        /// </summary>
        private DateTime _lastRealTimeEvent = DateTime.MinValue;
        /// <summary>
        /// Counts scheduled retries since the last successful watcher start.
        /// </summary>
        private int _watcherRetryCount = 0;
        /// <summary>
        /// Fires BackupScanCallback periodically from construction until Dispose.
        /// </summary>
        private readonly Timer _backupScanTimer;
        /// <summary>
        /// Created disabled; ScheduleWatcherRetry arms it for a single run.
        /// </summary>
        private readonly Timer _watcherRetryTimer;
        /// <summary>
        /// Counts accepted watcher events, including renames, not database changes.
        /// </summary>
        private int _realTimeEventsCount = 0;
        /// <summary>
        /// Sum of the change counts returned by every full scan, the startup scan included.
        /// </summary>
        private int _backupScanEventsCount = 0;
        /// <summary>
        /// Set first in Dispose so timer callbacks that still fire return at once.
        /// </summary>
        private bool _disposed = false;

        // Default file extensions to monitor
        private static readonly string[] DefaultSupportedExtensions = new[]
        {
            ".txt", ".pdf", ".doc", ".docx", ".ppt", ".pptx", ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".tiff"
        };

        // Default ignored directory prefixes
        private static readonly string[] DefaultIgnoredDirectoryPrefixes = new[]
        {
            ".",           // 以点开头的目录（如.git, .vscode）
            "node_modules",
            "bin",
            "obj",
            "__pycache__",
            ".git",
            ".svn",
            ".hg",
            ".vscode",
            ".idea",
            "dist",
            "build",
            "target",
            "tmp",
            "temp"
        };

        // Default ignored files
        private static readonly string[] DefaultIgnoredFiles = new[]
        {
            ".DS_Store",
            "Thumbs.db",
            "desktop.ini",
            ".gitignore",
            ".gitkeep",
            ".npmignore",
            ".dockerignore",
            "*.log",
            "*.tmp",
            "*.temp",
            "*.swp",
            "*.bak",
            "~*"
        };

        /// <summary>
        /// Shared by all instances and used only when no logger is passed to the constructor.
        /// </summary>
        private static readonly ILoggerFactory _loggerFactory = LoggerFactory.Create(builder => builder.AddConsole().SetMinimumLevel(LogLevel.Information));

        /// <summary>
        /// Throws ArgumentException when PathUtils rejects the work root; an empty or null
        /// monitorRelativePath watches the work root itself.
        /// </summary>
        public HybridFileMonitorService(
            string workRoot, 
            string monitorRelativePath = "",
            ILogger<HybridFileMonitorService> logger = null,
            string[] supportedExtensions = null,
            RagFlowService ragFlowService = null)
        {
            _logger = logger ?? _loggerFactory.CreateLogger<HybridFileMonitorService>();

            if (!PathUtils.IsValidWorkroot(workRoot))
            {
                throw new ArgumentException($"Invalid workroot directory: {workRoot}", nameof(workRoot));
            }

            _workRoot = workRoot;
            _monitorRelativePath = string.IsNullOrEmpty(monitorRelativePath) ? "" : monitorRelativePath;
            // Resolved once here; the watcher and every scan use this absolute path.
            _monitorPath = PathUtils.GetSafePath(_workRoot, _monitorRelativePath);
            // Supplied extensions are compared exactly against lower-cased file extensions, so
            // they need to be lower case and include the dot, like the defaults.
            _supportedExtensions = supportedExtensions ?? DefaultSupportedExtensions;
            _ragFlowService = ragFlowService;
            _cancellationTokenSource = new CancellationTokenSource();
            // Case-insensitive, so paths differing only in case reach ProcessSingleFileAsync once
            // per burst.
            _pendingChanges = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            
            // Initialize ignored patterns
            _ignoredDirectoryPrefixes = new HashSet<string>(DefaultIgnoredDirectoryPrefixes, StringComparer.OrdinalIgnoreCase);
            _ignoredFiles = new HashSet<string>(DefaultIgnoredFiles, StringComparer.OrdinalIgnoreCase);

            // Initialize workspace database
            var workDataDir = PathUtils.GetSafePath(_workRoot, ".workdata");
            // The folder has to exist before SQLite can create workspace.db in it.
            PathUtils.EnsureDirectoryExists(workDataDir);
            _dbPath = Path.Combine(workDataDir, "workspace.db");
            // Runs before any timer or scan so the FileMonitorItems table is ready for the first
            // query.
            WorkspaceDatabaseManager.InitializeDatabase(_dbPath, _logger);

            // Initialize debounce timer
            _debounceTimer = new Timer(ProcessPendingChanges, null, Timeout.Infinite, Timeout.Infinite);
            
            // Initialize backup scan timer (every 10 minutes)
            _backupScanTimer = new Timer(BackupScanCallback, null, TimeSpan.FromMinutes(BackupScanIntervalMinutes), TimeSpan.FromMinutes(BackupScanIntervalMinutes));
            
            // Initialize watcher retry timer
            _watcherRetryTimer = new Timer(RetryFileSystemWatcher, null, Timeout.Infinite, Timeout.Infinite);

            // Must follow the timer setup: a failed watcher start calls ScheduleWatcherRetry,
            // which uses _watcherRetryTimer.
            InitializeHybridMonitoring();
            
            _logger.LogInformation("HybridFileMonitorService initialized for workRoot: {WorkRoot}, monitoring path: {MonitorPath}", 
                _workRoot, _monitorPath);
        }

        #region FileSystemWatcher Event Handlers

        /// <summary>
        /// Handles Created, Changed and Deleted alike; whether a path was added or removed is
        /// decided later by File.Exists, not by e.ChangeType.
        /// </summary>
        private void OnFileSystemEvent(object sender, FileSystemEventArgs e)
        {
            try
            {
                // Check if the path should be ignored
                if (ShouldIgnoreFileOrDirectory(e.FullPath))
                {
                    return;
                }

                // Check if the file extension is supported (only for files)
                var extension = Path.GetExtension(e.FullPath).ToLowerInvariant();
                // Directory events have an empty extension and stop here, so only files with a
                // listed extension reach the pending set.
                if (!_supportedExtensions.Contains(extension))
                {
                    return; // Skip unsupported file types
                }

                // Updated only for events that passed both filters, so ignored or unsupported
                // paths do not count as activity.
                _lastRealTimeEvent = DateTime.UtcNow;
                _realTimeEventsCount++;
                
                _logger.LogDebug("Real-time event: {ChangeType} - {FullPath}", e.ChangeType, e.FullPath);
                
                // Add to pending changes for debounced processing
                AddToPendingChanges(e.FullPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling file system event for: {FullPath}", e.FullPath);
            }
        }

        /// <summary>
        /// The old path is queued after only the ignore check, with no extension filter, because
        /// its file is gone; ProcessSingleFileAsync then deletes its row, or logs a warning if none
        /// matches.
        /// </summary>
        private void OnFileRenamed(object sender, RenamedEventArgs e)
        {
            try
            {
                _logger.LogDebug("File renamed: {OldFullPath} -> {FullPath}", e.OldFullPath, e.FullPath);
                
                // Handle both old and new paths
                if (!ShouldIgnoreFileOrDirectory(e.OldFullPath))
                {
                    AddToPendingChanges(e.OldFullPath);
                }
                
                // The new path needs both checks, like a created file; renaming report.txt to
                // report.bin queues only the old path, so its row is removed and the new name is
                // not tracked.
                if (!ShouldIgnoreFileOrDirectory(e.FullPath))
                {
                    // Check if new path has supported extension
                    var extension = Path.GetExtension(e.FullPath).ToLowerInvariant();
                    if (_supportedExtensions.Contains(extension))
                    {
                        AddToPendingChanges(e.FullPath);
                    }
                }

                _lastRealTimeEvent = DateTime.UtcNow;
                _realTimeEventsCount++;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error handling file rename event: {OldFullPath} -> {FullPath}", 
                    e.OldFullPath, e.FullPath);
            }
        }

        /// <summary>
        /// Errors such as a buffer overflow can drop events; the backup scan still catches up on
        /// those, and the retry rebuilds the watcher.
        /// </summary>
        private void OnFileWatcherError(object sender, ErrorEventArgs e)
        {
            _logger.LogError(e.GetException(), "FileSystemWatcher error occurred");
            
            // Schedule a restart of the watcher
            ScheduleWatcherRetry();
        }

        #endregion

        #region Debounced Change Processing

        /// <summary>
        /// Called from watcher threads; the set is changed under the lock, while the timer reset is
        /// left outside it.
        /// </summary>
        private void AddToPendingChanges(string filePath)
        {
            lock (_pendingChangesLock)
            {
                _pendingChanges.Add(filePath);
            }

            // Reset the debounce timer
            _debounceTimer.Change(DebounceDelay, Timeout.Infinite);
        }

        /// <summary>
        /// Timer callback, hence async void; every step that can throw is inside the try or has its
        /// own catch, so no exception escapes it.
        /// </summary>
        private async void ProcessPendingChanges(object state)
        {
            if (_disposed || _cancellationTokenSource.Token.IsCancellationRequested)
                return;

            HashSet<string> changesToProcess;
            
            // Copy and clear under the lock so events arriving during the slow processing below
            // start a new batch instead of being lost or handled twice.
            lock (_pendingChangesLock)
            {
                changesToProcess = new HashSet<string>(_pendingChanges);
                _pendingChanges.Clear();
            }

            // Can happen when the timer fires after another callback already drained the set.
            if (changesToProcess.Count == 0)
                return;

            try
            {
                _logger.LogDebug("Processing {Count} pending file changes", changesToProcess.Count);

                foreach (var filePath in changesToProcess)
                {
                    // Files are handled one at a time; ProcessSingleFileAsync catches its own
                    // errors, so one bad file does not stop the rest of the batch.
                    await ProcessSingleFileAsync(filePath);
                }

                _logger.LogDebug("Completed processing pending file changes");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing pending file changes");
            }
        }

        /// <summary>
        /// Existence at processing time decides the action: a file created and deleted within the
        /// same 500 ms window is treated as deleted.
        /// </summary>
        private async Task ProcessSingleFileAsync(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    // File was created or modified
                    await ProcessFileChange(filePath);
                }
                else
                {
                    // File was deleted
                    await ProcessFileDeleted(filePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing single file: {FilePath}", filePath);
            }
        }

        #endregion

        #region File Change Processing

        /// <summary>
        /// Upsert for a single watcher event: the file is always hashed, then a row is inserted or
        /// overwritten; errors, such as a locked file, are logged and swallowed.
        /// </summary>
        private async Task ProcessFileChange(string filePath)
        {
            try
            {
                var fileInfo = new FileInfo(filePath);
                // Relative to the work root, matching the keys written by the scan methods.
                var relativePath = PathUtils.GetRelativePath(_workRoot, filePath);
                
                // Calculate file hash
                var hash = await CalculateFileHashAsync(filePath);
                
                // Upsert into database
                using var connection = new SqliteConnection($"Data Source={_dbPath}");
                await connection.OpenAsync();
                
                // Lookup by RelativePath decides between INSERT and UPDATE below.
                var existingItem = await connection.QueryFirstOrDefaultAsync<FileMonitorItem>(
                    "SELECT * FROM FileMonitorItems WHERE RelativePath = @RelativePath",
                    new { RelativePath = relativePath });
                
                // For an existing row, the record is overwritten whether or not anything changed;
                // hasChanged only picks the log level.
                if (existingItem == null)
                {
                    // New file
                    var newItem = new FileMonitorItem
                    {
                        RelativePath = relativePath,
                        AbsolutePath = filePath,
                        FileSize = fileInfo.Length,
                        LastModified = fileInfo.LastWriteTime,
                        Md5Hash = hash,
                        Status = "Active",
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow
                    };

                    await connection.ExecuteAsync(
                        @"INSERT INTO FileMonitorItems (RelativePath, AbsolutePath, FileSize, LastModified, Md5Hash, Status, CreatedAt, UpdatedAt) 
                          VALUES (@RelativePath, @AbsolutePath, @FileSize, @LastModified, @Md5Hash, @Status, @CreatedAt, @UpdatedAt)",
                        newItem);

                    _logger.LogInformation("New file detected: {RelativePath}", relativePath);
                }
                else
                {
                    // Existing file - check if it has actually changed
                    var hasChanged = existingItem.Md5Hash != hash ||
                                   existingItem.LastModified != fileInfo.LastWriteTime ||
                                   existingItem.FileSize != fileInfo.Length ||
                                   existingItem.AbsolutePath != filePath;

                    // Always update the record to ensure consistency
                    await connection.ExecuteAsync(
                        @"UPDATE FileMonitorItems 
                          SET AbsolutePath = @AbsolutePath, FileSize = @FileSize, LastModified = @LastModified, 
                              Md5Hash = @Md5Hash, Status = @Status, UpdatedAt = @UpdatedAt 
                          WHERE RelativePath = @RelativePath",
                        new
                        {
                            AbsolutePath = filePath,
                            FileSize = fileInfo.Length,
                            LastModified = fileInfo.LastWriteTime,
                            Md5Hash = hash.ToUpper(), // Ensure uppercase
                            Status = "Active",
                            UpdatedAt = DateTime.UtcNow,
                            RelativePath = relativePath
                        });

                    // For example, a touch that changes only LastWriteTime is logged as modified,
                    // while a repeated event with identical data goes to debug.
                    if (hasChanged)
                    {
                        _logger.LogInformation("File modified: {RelativePath}", relativePath);
                    }
                    else
                    {
                        UnifiedLogger.LogDebug(_logger, "File info updated: {RelativePath}", relativePath);
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing file change: {FilePath}", filePath);
            }
        }

        /// <summary>
        /// Removes the row outright; no Deleted status is written.
        /// </summary>
        private async Task ProcessFileDeleted(string filePath)
        {
            try
            {
                var relativePath = PathUtils.GetRelativePath(_workRoot, filePath);
                
                // Remove from database
                using var connection = new SqliteConnection($"Data Source={_dbPath}");
                await connection.OpenAsync();
                
                // ExecuteAsync returns the affected row count, used below to tell a real deletion
                // from a path that was never tracked.
                var result = await connection.ExecuteAsync(
                    "DELETE FROM FileMonitorItems WHERE RelativePath = @RelativePath", 
                    new { RelativePath = relativePath });

                // Zero is common for renamed-away or ignored paths, which is why it logs only a
                // warning.
                if (result > 0)
                {
                    _logger.LogInformation("File record deleted from database: {RelativePath}", relativePath);
                }
                else
                {
                    _logger.LogWarning("No record found to delete for: {RelativePath}", relativePath);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error deleting file record: {FilePath}", filePath);
            }
        }

        #endregion

        #region Backup Scan Methods (every 10 minutes)

        /// <summary>
        /// Timer callback, hence async void; PerformFullScanAsync rethrows its errors, and the
        /// catch below keeps them from escaping the timer thread.
        /// </summary>
        private async void BackupScanCallback(object state)
        {
            if (_disposed || _cancellationTokenSource.Token.IsCancellationRequested)
                return;

            try
            {
                var now = DateTime.UtcNow;
                // Recorded at the start, so LastBackupScan in GetStats shows when the last scan
                // began, not whether it finished.
                _lastBackupScan = now;
                
                _logger.LogDebug("Starting backup scan (Hybrid Mode)...");

                // Check if FileSystemWatcher is still active
                if (_fileWatcher?.EnableRaisingEvents != true)
                {
                    _logger.LogWarning("FileSystemWatcher is not active, attempting to restart...");
                    // Called directly, so the watcher is restarted every ten minutes even after
                    // the retry cap has been reached; success resets the retry count.
                    InitializeFileSystemWatcher();
                }

                // Perform full scan to catch any missed changes
                var scanStartTime = DateTime.UtcNow;
                await PerformFullScanAsync();
                
                var scanDuration = DateTime.UtcNow - scanStartTime;
                // Uses the scan start time, not its end.
                var timeSinceLastRealTime = now - _lastRealTimeEvent;
                
                _logger.LogInformation("Backup scan completed in {Duration:mm\\:ss}. Real-time events: {RealTimeEvents}, Backup events: {BackupEvents}, Time since last real-time event: {TimeSince:mm\\:ss}",
                    scanDuration, _realTimeEventsCount, _backupScanEventsCount, timeSinceLastRealTime);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during backup scan");
            }
        }

        /// <summary>
        /// Skips quietly when the folder is missing; any other error is logged and rethrown to the
        /// caller.
        /// </summary>
        private async Task PerformFullScanAsync()
        {
            if (!Directory.Exists(_monitorPath))
            {
                _logger.LogWarning("Monitor directory does not exist: {MonitorPath}. Skipping full scan.", _monitorPath);
                return;
            }

            try
            {
                // Get current files from filesystem
                var currentFiles = await GetCurrentFilesAsync(_cancellationTokenSource.Token);
                
                // Get existing items from database
                var existingItems = await GetExistingItemsAsync();
                
                // Process changes
                var changesDetected = await ProcessFileChangesAsync(currentFiles, existingItems, _cancellationTokenSource.Token);
                
                // Adds the number of inserts, updates and deletions from this pass.
                _backupScanEventsCount += changesDetected;
                
                _logger.LogDebug("Full scan completed. Found {TotalFiles} files, detected {Changes} changes.", 
                    currentFiles.Count, changesDetected);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during full scan");
                // Rethrown so BackupScanCallback and the startup task log the failure too.
                throw;
            }
        }

        /// <summary>
        /// Keys are paths relative to the work root, so they line up with RelativePath in the
        /// database.
        /// </summary>
        private async Task<Dictionary<string, FileInfo>> GetCurrentFilesAsync(CancellationToken cancellationToken)
        {
            var files = new Dictionary<string, FileInfo>();
            
            // Recursively get all files with supported extensions
            await GetFilesRecursiveAsync(_monitorPath, files, cancellationToken);
            
            return files;
        }

        /// <summary>
        /// Contains no real asynchronous work besides its own recursion, so it runs synchronously
        /// on the caller's thread.
        /// </summary>
        private async Task GetFilesRecursiveAsync(string directoryPath, Dictionary<string, FileInfo> files, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            try
            {
                // Get files in current directory
                var fileEntries = Directory.GetFiles(directoryPath);
                // Files are listed before subdirectories, and an ignored or unsupported file is
                // skipped without touching the disk.
                foreach (var filePath in fileEntries)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // Check if file should be ignored
                    if (ShouldIgnoreFile(filePath))
                        continue;
                    
                    // Check if file extension is supported
                    var extension = Path.GetExtension(filePath).ToLowerInvariant();
                    if (_supportedExtensions.Contains(extension))
                    {
                        try
                        {
                            var fileInfo = new FileInfo(filePath);
                            var relativePath = PathUtils.GetRelativePath(_workRoot, filePath);
                            // Indexer assignment, so a repeated key overwrites instead of
                            // throwing.
                            files[relativePath] = fileInfo;
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Error accessing file: {FilePath}", filePath);
                        }
                    }
                }

                // Get subdirectories
                var directories = Directory.GetDirectories(directoryPath);
                foreach (var subDirPath in directories)
                {
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    // Check if directory should be ignored
                    if (ShouldIgnoreDirectory(subDirPath))
                        continue;

                    // The ignore check is on the child name only; the monitored root itself is
                    // never tested.
                    await GetFilesRecursiveAsync(subDirPath, files, cancellationToken);
                }
            }
            catch (Exception ex)
            {
                // A directory that cannot be listed contributes no files, and
                // ProcessFileChangesAsync then treats its tracked files as deleted.
                _logger.LogWarning(ex, "Error accessing directory: {DirectoryPath}", directoryPath);
            }
        }

        /// <summary>
        /// Loads all rows whose Status is not Deleted, keyed case-sensitively, unlike the
        /// pending-change set.
        /// </summary>
        private async Task<Dictionary<string, FileMonitorItem>> GetExistingItemsAsync()
        {
            using var connection = new SqliteConnection($"Data Source={_dbPath}");
            await connection.OpenAsync();

            var items = await connection.QueryAsync<FileMonitorItem>(
                "SELECT * FROM FileMonitorItems WHERE Status != @DeletedStatus", 
                new { DeletedStatus = "Deleted" });
            return items.ToDictionary(item => item.RelativePath, item => item, StringComparer.Ordinal);
        }

        /// <summary>
        /// Two passes: disk files against rows (insert new, update changed), then rows against disk
        /// files (delete rows not found); returns the total count.
        /// </summary>
        private async Task<int> ProcessFileChangesAsync(Dictionary<string, FileInfo> currentFiles, Dictionary<string, FileMonitorItem> existingItems, CancellationToken cancellationToken)
        {
            int changesDetected = 0;

            // Process current files
            foreach (var kvp in currentFiles)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                var relativePath = kvp.Key;
                var fileInfo = kvp.Value;

                try
                {
                    // Paths are matched exactly, so a file whose name changed only in case is seen
                    // as one new file plus one deleted row.
                    if (existingItems.TryGetValue(relativePath, out var existingItem))
                    {
                        // File exists in database, check if it has changed
                        if (await HasFileChangedAsync(fileInfo, existingItem))
                        {
                            await UpdateFileItemAsync(fileInfo, existingItem);
                            changesDetected++;
                        }
                    }
                    else
                    {
                        // New file, add to database
                        await AddFileItemAsync(fileInfo, relativePath);
                        changesDetected++;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // A locked/unreadable file must not end the scan: later files and deletion detection still run
                    _logger.LogWarning(ex, "Unable to read file: {RelativePath}", relativePath);
                }
            }

            // Check for deleted files
            foreach (var kvp in existingItems)
            {
                if (cancellationToken.IsCancellationRequested)
                    break;

                var relativePath = kvp.Key;
                var item = kvp.Value;

                // Any row not found under _monitorPath in this scan is deleted, including rows for
                // paths outside the monitored folder.
                if (!currentFiles.ContainsKey(relativePath))
                {
                    // File no longer exists, mark as deleted
                    await MarkFileAsDeletedAsync(item);
                    changesDetected++;
                }
            }

            // For example, 2 new files, 1 changed file and 3 missing ones return 6.
            return changesDetected;
        }

        /// <summary>
        /// Cheap metadata check first; the file is hashed only when size and write time both match,
        /// so unchanged files cost one full read per scan.
        /// </summary>
        private async Task<bool> HasFileChangedAsync(FileInfo fileInfo, FileMonitorItem existingItem)
        {
            // Check if size or modification time changed
            if (fileInfo.Length != existingItem.FileSize || 
                fileInfo.LastWriteTime != existingItem.LastModified)
            {
                return true;
            }

            // If timestamps are the same, also check hash as a fallback
            var currentHash = await CalculateFileHashAsync(fileInfo.FullName);
            // Works because CalculateFileHashAsync and the stored hashes are both uppercase hex.
            return currentHash != existingItem.Md5Hash;
        }

        /// <summary>
        /// Rehashes the file even if HasFileChangedAsync already did, and leaves AbsolutePath as
        /// stored.
        /// </summary>
        private async Task UpdateFileItemAsync(FileInfo fileInfo, FileMonitorItem existingItem)
        {
            var hash = await CalculateFileHashAsync(fileInfo.FullName);
            
            using var connection = new SqliteConnection($"Data Source={_dbPath}");
            await connection.OpenAsync();

            // Keyed by the stored RelativePath, which equals the scan key since the two were
            // matched exactly.
            await connection.ExecuteAsync(
                @"UPDATE FileMonitorItems 
                  SET FileSize = @FileSize, LastModified = @LastModified, Md5Hash = @Md5Hash, 
                      Status = @Status, UpdatedAt = @UpdatedAt 
                  WHERE RelativePath = @RelativePath",
                new
                {
                    FileSize = fileInfo.Length,
                    LastModified = fileInfo.LastWriteTime,
                    Md5Hash = hash.ToUpper(), // Ensure uppercase
                    Status = "Active",
                    UpdatedAt = DateTime.UtcNow,
                    RelativePath = existingItem.RelativePath
                });
            
            UnifiedLogger.LogDebug(_logger, "Updated file item: {RelativePath}", existingItem.RelativePath);
        }

        /// <summary>
        /// Used for files with no active row; a row with the same path but Status Deleted is not in
        /// existingItems, so it lands here.
        /// </summary>
        private async Task AddFileItemAsync(FileInfo fileInfo, string relativePath)
        {
            var hash = await CalculateFileHashAsync(fileInfo.FullName);
            
            using var connection = new SqliteConnection($"Data Source={_dbPath}");
            await connection.OpenAsync();

            // The COALESCE subquery reuses the CreatedAt of any existing row with this
            // RelativePath, so a replaced row keeps its first-seen time; otherwise the current UTC
            // time is used.
            await connection.ExecuteAsync(
                @"INSERT OR REPLACE INTO FileMonitorItems 
                  (RelativePath, AbsolutePath, FileSize, LastModified, Md5Hash, Status, CreatedAt, UpdatedAt) 
                  VALUES (
                    @RelativePath, 
                    @AbsolutePath, 
                    @FileSize, 
                    @LastModified, 
                    @Md5Hash, 
                    @Status, 
                    COALESCE((SELECT CreatedAt FROM FileMonitorItems WHERE RelativePath = @RelativePath), @CreatedAt),
                    @UpdatedAt
                  )",
                new
                {
                    RelativePath = relativePath,
                    AbsolutePath = fileInfo.FullName,
                    FileSize = fileInfo.Length,
                    LastModified = fileInfo.LastWriteTime,
                    Md5Hash = hash,
                    Status = "Active",
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                });
            
            UnifiedLogger.LogDebug(_logger, "Added/Updated file item: {RelativePath}", relativePath);
        }

        /// <summary>
        /// Deletes the row, matching ProcessFileDeleted; despite the name, no Status value is
        /// changed.
        /// </summary>
        private async Task MarkFileAsDeletedAsync(FileMonitorItem item)
        {
            using var connection = new SqliteConnection($"Data Source={_dbPath}");
            await connection.OpenAsync();

            await connection.ExecuteAsync(
                "DELETE FROM FileMonitorItems WHERE RelativePath = @RelativePath",
                new { RelativePath = item.RelativePath });
            
            UnifiedLogger.LogDebug(_logger, "Deleted file record from database: {RelativePath}", item.RelativePath);
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Opens the file for reading and throws if it is missing or locked; callers either catch
        /// that or let it end their operation.
        /// </summary>
        private async Task<string> CalculateFileHashAsync(string filePath)
        {
            using var stream = File.OpenRead(filePath);
            using var md5 = MD5.Create();
            var hash = await md5.ComputeHashAsync(stream);
            // BitConverter gives dash-separated pairs, so bytes 0A FF become "0A-FF" and then
            // "0AFF"; an MD5 always ends up as 32 uppercase hex characters.
            return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
        }

        /// <summary>
        /// Tests every parent folder segment below _monitorPath, then the last segment as a folder
        /// or as a file; any exception counts as ignored.
        /// </summary>
        private bool ShouldIgnoreFileOrDirectory(string path)
        {
            try
            {
                // Example: root\src\.git\config gives src, .git, config; .git matches the "."
                // prefix, so the path is ignored. A path outside the root begins with "..", which
                // also matches "." and is ignored.
                var segments = Path.GetRelativePath(_monitorPath, path)
                    .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // The final segment is left for the Directory.Exists check below.
                for (int i = 0; i < segments.Length - 1; i++)
                {
                    if (ShouldIgnoreDirectory(segments[i]))
                        return true;
                }

                // A deleted folder no longer exists, so its name goes through the file rules, not
                // the folder prefixes.
                if (Directory.Exists(path))
                {
                    return ShouldIgnoreDirectory(path);
                }
                else
                {
                    return ShouldIgnoreFile(path);
                }
            }
            catch
            {
                // If we can't determine the type, err on the side of caution and ignore it
                return true;
            }
        }

        /// <summary>
        /// Prefix match: "build" also matches "buildtools" and "tmp" matches "tmpdata", and "."
        /// already covers every name that starts with a dot.
        /// </summary>
        private bool ShouldIgnoreDirectory(string directoryPath)
        {
            var directoryName = Path.GetFileName(directoryPath);
            
            // Check if directory name matches ignore patterns
            return _ignoredDirectoryPrefixes.Any(prefix => 
                directoryName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Compares only the file name, never the folders, against each entry in _ignoredFiles.
        /// </summary>
        private bool ShouldIgnoreFile(string filePath)
        {
            var fileName = Path.GetFileName(filePath);
            
            // Check against ignored file patterns
            return _ignoredFiles.Any(pattern => 
            {
                // Support wildcard patterns
                if (pattern.Contains("*"))
                {
                    // "*.log" escapes to \*\.log and becomes ^.*\.log$, and "~*" becomes ^~.*$; a
                    // new Regex is built on every call.
                    var regexPattern = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
                    var regex = new Regex(regexPattern, RegexOptions.IgnoreCase);
                    return regex.IsMatch(fileName);
                }
                else
                {
                    return string.Equals(fileName, pattern, StringComparison.OrdinalIgnoreCase);
                }
            });
        }

        #endregion

        #region Hybrid Mode Specific Methods

        /// <summary>
        /// The scan runs on a background task and is not awaited, so the constructor returns before
        /// the database reflects the disk.
        /// </summary>
        private void InitializeHybridMonitoring()
        {
            // Initialize FileSystemWatcher
            InitializeFileSystemWatcher();
            
            // Perform initial full scan
            Task.Run(async () =>
            {
                try
                {
                    await PerformFullScanAsync();
                    _logger.LogInformation("Initial full scan completed successfully");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to perform initial full scan");
                }
            });
        }

        /// <summary>
        /// Creates or recreates the watcher; a missing folder returns without scheduling a retry,
        /// leaving recovery to the next backup scan.
        /// </summary>
        private void InitializeFileSystemWatcher()
        {
            try
            {
                // Only initialize FileSystemWatcher if monitor directory exists
                if (!Directory.Exists(_monitorPath))
                {
                    _logger.LogWarning("Monitor directory does not exist: {MonitorPath}", _monitorPath);
                    return;
                }

                // Dispose existing watcher if it exists
                _fileWatcher?.Dispose();
                
                // A watcher is created only after the previous one is disposed, so at most one
                // feeds events into the pending set.
                _fileWatcher = new FileSystemWatcher(_monitorPath)
                {
                    IncludeSubdirectories = true, // Monitor all subdirectories recursively
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | 
                                  NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };

                // Attach event handlers
                _fileWatcher.Created += OnFileSystemEvent;
                _fileWatcher.Changed += OnFileSystemEvent;
                _fileWatcher.Deleted += OnFileSystemEvent;
                _fileWatcher.Renamed += OnFileRenamed;
                _fileWatcher.Error += OnFileWatcherError;

                // Events start only after all handlers are attached, so none are missed between
                // these steps.
                _fileWatcher.EnableRaisingEvents = true;
                // Reached only when startup succeeded, which gives later failures a fresh set of
                // five retries.
                _watcherRetryCount = 0; // Reset retry count on successful initialization
                
                _logger.LogInformation("FileSystemWatcher started successfully for path: {MonitorPath}", _monitorPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize FileSystemWatcher for path: {MonitorPath}", _monitorPath);
                ScheduleWatcherRetry();
            }
        }

        /// <summary>
        /// Arms the one-shot retry timer unless the cap is reached, in which case only the backup
        /// scan can restart the watcher.
        /// </summary>
        private void ScheduleWatcherRetry()
        {
            if (_watcherRetryCount >= MaxRetryAttempts)
            {
                _logger.LogError("FileSystemWatcher failed after {MaxRetryAttempts} attempts. Falling back to backup scan only.", MaxRetryAttempts);
                return;
            }

            _watcherRetryCount++;
            _logger.LogWarning("Scheduling FileSystemWatcher retry {RetryCount}/{MaxRetryAttempts} in {DelaySeconds} seconds", 
                _watcherRetryCount, MaxRetryAttempts, WatcherRetryIntervalSeconds);
                
            // Calling Change again before it fires replaces the pending due time, so several close
            // errors still lead to one restart.
            _watcherRetryTimer.Change(TimeSpan.FromSeconds(WatcherRetryIntervalSeconds), Timeout.InfiniteTimeSpan);
        }

        /// <summary>
        /// Retry timer callback; a failure inside InitializeFileSystemWatcher schedules the next
        /// retry itself.
        /// </summary>
        private void RetryFileSystemWatcher(object state)
        {
            if (_disposed || _cancellationTokenSource.Token.IsCancellationRequested)
                return;

            _logger.LogInformation("Attempting to restart FileSystemWatcher (attempt {RetryCount})", _watcherRetryCount);
            InitializeFileSystemWatcher();
        }

        /// <summary>
        /// Reads the counters without locking, so the values are a snapshot that may already be
        /// stale.
        /// </summary>
        public MonitoringStats GetStats()
        {
            return new MonitoringStats
            {
                IsRealTimeMonitoringActive = _fileWatcher?.EnableRaisingEvents == true,
                RealTimeEventsCount = _realTimeEventsCount,
                BackupScanEventsCount = _backupScanEventsCount,
                LastRealTimeEvent = _lastRealTimeEvent,
                LastBackupScan = _lastBackupScan,
                WatcherRetryCount = _watcherRetryCount,
                PendingChangesCount = _pendingChanges.Count
            };
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Idempotent through _disposed; after this call no instance method is meant to be used.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            // Set before any disposal so timer callbacks firing meanwhile return at their first
            // check.
            _disposed = true;

            try
            {
                // Cancel first so running scans stop at their next token check before the token
                // source is disposed below.
                _cancellationTokenSource.Cancel();
                
                _fileWatcher?.Dispose();
                _debounceTimer?.Dispose();
                _backupScanTimer?.Dispose();
                _watcherRetryTimer?.Dispose();
                _cancellationTokenSource?.Dispose();

                _logger.LogInformation("HybridFileMonitorService disposed");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error during HybridFileMonitorService disposal");
            }
        }

        #endregion
    }
}
