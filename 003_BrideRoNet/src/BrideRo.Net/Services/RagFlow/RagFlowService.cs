/*
 * Drives document tasks stored in a SQLite DocumentTasks table through their lifecycle against a
 * RagFlow server. When polling is enabled, a timer runs PollTasks every 10 seconds. Each pass
 * soft-deletes tasks whose MD5 no longer has an Active row in FileMonitorItems, restores
 * soft-deleted tasks whose file has reappeared, then loads unfinished tasks oldest first and
 * routes each by Status to one of five handlers. It ends by sending uploading or failed tasks that
 * have no RagFlow document id back through PendingTaskHandler. An interlocked flag keeps passes
 * from overlapping, and a cancellation source stops them once Dispose is called. Public methods
 * let callers trigger uploads, force a retry, build diagnostic text, and list, restore, purge or
 * count soft-deleted tasks; every database method opens its own connection from the stored path.
 */
using RagFlowSdk.Net;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Data.Sqlite;
using Dapper;
using Microsoft.Extensions.Options;
using BrideRo.Net.Models;
using BrideRo.Net.Services.RagFlow.TaskAsync;
using BrideRo.Net.Services.VectorStore;
using BrideRo.Net.Utils;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text;
using System.Threading;

namespace BrideRo.Net.Services.RagFlow
{
    /// <summary>
    /// RagFlow 调度服务 - 简单的轮询和任务调度
    /// </summary>
    public class RagFlowService
    {
        /// <summary>
        /// Shared by the ready, processing, uploading and processed handlers, and disposed in
        /// Dispose.
        /// </summary>
        private readonly RagFlowHttpClient _ragFlowClient;
        private readonly ILogger<RagFlowService> _logger;
        /// <summary>
        /// Read only by DiagnoseUploadIssuesAsync, which prints just its first ten characters.
        /// </summary>
        private readonly string _apiKey;
        /// <summary>
        /// Keeps the trailing-slash-trimmed form and is only printed in the diagnosis; the client
        /// and upload service get the constructor argument unchanged.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Every query method builds a fresh SqliteConnection from this path, and
        /// GetWorkrootFromDatabasePath derives the work root from it.
        /// </summary>
        private readonly string _databasePath;
        /// <summary>
        /// Null when polling is disabled; DiagnoseUploadIssuesAsync reports "timer enabled" simply
        /// as this being non-null.
        /// </summary>
        private readonly Timer? _pollTimer;
        /// <summary>
        /// Checked at the start of each pass and before each task, so cancelling it makes a running
        /// pass stop at its next check rather than mid-task.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly RagFlowUploadService _uploadService;
        /// <summary>
        /// Holds 0 when idle and 1 while a pass runs; it is only changed through Interlocked calls
        /// so timer ticks and manual polls cannot start overlapping passes.
        /// </summary>
        private int _isPolling;

        // Database service for centralized database operations
        private readonly IRagFlowDatabaseService _databaseService;

        // Task handlers
        private readonly ReadyTaskHandler _readyTaskHandler;
        /// <summary>
        /// Each handler is built once in the constructor and reused for every pass; unlike the
        /// others, the pending handler gets the upload service and database path rather than the
        /// HTTP client and database service.
        /// </summary>
        private readonly ProcessingTaskHandler _processingTaskHandler;
        private readonly UploadingTaskHandler _uploadingTaskHandler;
        private readonly PendingTaskHandler _pendingTaskHandler;
        private readonly ProcessedTaskHandler _processedTaskHandler;

        // Vector store service for deleting chunks from vector database
        private readonly IRagFlowVectorStoreService? _vectorStoreService;
        /// <summary>
        /// Static, so every instance that is not given a logger creates its fallback logger from
        /// this same factory.
        /// </summary>
        private static readonly ILoggerFactory _loggerFactory = Utils.Logging.Factory;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="baseUrl">RagFlow API 基础地址</param>
        /// <param name="apiKey">RagFlow API Key</param>
        /// <param name="databasePath">数据库路径</param>
        /// <param name="logger">日志记录器</param>
        /// <param name="enablePolling">是否启用轮询（用于写程序集模式）</param>
        /// <param name="vectorStoreService">向量存储服务（可选，用于删除向量块）</param>
        public RagFlowService(
            string baseUrl,
            string apiKey,
            string databasePath,
            ILogger<RagFlowService>? logger = null,
            bool enablePolling = true,
            IRagFlowVectorStoreService? vectorStoreService = null)
        {
            _baseUrl = baseUrl.TrimEnd('/');
            _apiKey = apiKey;
            _databasePath = databasePath;
            // A null logger argument falls back to one created from the shared factory, so _logger
            // is never null afterwards.
            _logger = logger ?? _loggerFactory.CreateLogger<RagFlowService>();
            _vectorStoreService = vectorStoreService;

            _ragFlowClient = new RagFlowHttpClient(baseUrl, apiKey);
            _cancellationTokenSource = new CancellationTokenSource();

            // Initialize upload service
            _uploadService = new RagFlowUploadService(baseUrl, apiKey, databasePath, null);

            // Initialize database service
            _databaseService = new RagFlowDatabaseService(databasePath, _logger as ILogger<RagFlowDatabaseService>);

            // Initialize task handlers
            _readyTaskHandler = new ReadyTaskHandler(_ragFlowClient, _databaseService, _logger as ILogger<ReadyTaskHandler>);
            // Each `as` cast hands over the logger only when that same object also implements the
            // handler's logger type; otherwise the handler receives null.
            _processingTaskHandler = new ProcessingTaskHandler(_ragFlowClient, _databaseService, _logger as ILogger<ProcessingTaskHandler>);
            _uploadingTaskHandler = new UploadingTaskHandler(_ragFlowClient, _databaseService, _logger as ILogger<UploadingTaskHandler>);
            _pendingTaskHandler = new PendingTaskHandler(_uploadService, _databasePath, _logger as ILogger<PendingTaskHandler>);
            _processedTaskHandler = new ProcessedTaskHandler(_ragFlowClient, _databaseService, _logger as ILogger<ProcessedTaskHandler>);

            // 只在启用轮询时启动定时器
            if (enablePolling)
            {
                // A due time of TimeSpan.Zero queues the first pass at once on a thread-pool
                // thread, so it can run while the rest of this constructor, including the database
                // initialization below, is still executing.
                _pollTimer = new Timer(PollTasks, null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
                _logger.LogInformation("RagFlow 调度服务已初始化，启用轮询 (10秒间隔)");
            }
            else
            {
                // Without a timer, passes run only when ManualPollAsync is called; the public
                // methods below still work.
                _logger.LogInformation("RagFlow 调度服务已初始化，未启用轮询");
            }

            // 确保数据库已初始化
            WorkspaceDatabaseManager.InitializeDatabase(_databasePath, _logger);
        }

        /// <summary>
        /// 轮询任务处理
        /// </summary>
        private async void PollTasks(object? state)
        {
            // The timer calls this async void method, so nothing can observe its exceptions; that
            // is why the whole body is wrapped in a catch-all.
            if (_cancellationTokenSource.Token.IsCancellationRequested)
                return;

            // CompareExchange writes 1 only if the flag is 0 and returns the previous value.
            // Example: if a pass takes 25 seconds, the ticks at 10 and 20 seconds read 1 and
            // return here, so the next pass can start only after this one clears the flag. These
            // early returns come before the flag is taken, so they must not reset it.
            if (Interlocked.CompareExchange(ref _isPolling, 1, 0) != 0)
                return;

            try
            {
                Utils.UnifiedLogger.LogStart(_logger, "RagFlowService", "Starting task polling and scheduling");

                // 第一步：清理不存在的文件对应的任务（软删除）
                await CleanupInvalidTasksAsync();

                // 自动恢复那些文件重新出现但还被软删除的任务
                await AutoRestoreTasksAsync();

                // 第二步：获取待处理任务
                var pendingTasks = await GetPendingTasksAsync();

                // The order above matters: cleanup runs before restore, so a task soft-deleted in
                // this pass is not restored in the same pass because its file is still missing,
                // and the pending list is read only after both have changed IsDeleted.
                Utils.UnifiedLogger.LogStats(_logger, "RagFlowService", "Found pending tasks", pendingTasks.Count);

                // 第三步：处理每个待处理任务（调度任务）
                foreach (var task in pendingTasks)
                {
                    // Stops before the next task once cancellation is requested; the task already
                    // dispatched finishes first.
                    if (_cancellationTokenSource.Token.IsCancellationRequested)
                        break;

                    // IsFileStillExistsAsync rethrows database errors, so a failed check here ends
                    // the whole loop in the outer catch instead of skipping one task.
                    Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "Processing task", task.Md5Hash, task.Status, $"File={Path.GetFileName(task.DocumentPath)}");

                    // 文件存在性已经由CleanupInvalidTasksAsync清理过，这里只需简单检查
                    if (!await IsFileStillExistsAsync(task.Md5Hash))
                    {
                        // 如果到这里文件还不存在，直接删除
                        await DeleteTaskAsync(task.Md5Hash);
                        Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "Deleted task for removed file", task.Md5Hash, task.Status, $"Path={task.DocumentPath}");
                        // Tasks soft-deleted here are skipped; ProcessTaskAsync is never called
                        // for them.
                        continue;
                    }

                    // 处理任务
                    await ProcessTaskAsync(task);
                }

                // 第四步：处理重试的任务（失败且无DocId的任务）
                await ProcessRetryTasksWithoutDocIdAsync();

                Utils.UnifiedLogger.LogComplete(_logger, "RagFlowService", "Task polling and scheduling completed");
            }
            catch (Exception ex)
            {
                Utils.UnifiedLogger.LogError(_logger, "RagFlowService", ex, "Error occurred during task polling and scheduling");
            }
            finally
            {
                // Cleared in finally so an exception during the pass still lets the next tick run.
                Interlocked.Exchange(ref _isPolling, 0);
            }
        }

        /// <summary>
        /// 处理单个任务
        /// </summary>
        private async Task ProcessTaskAsync(DocumentTask task)
        {
            // Any exception from a handler or notifier is caught at the end of this method, so one
            // failing task does not stop the loop in PollTasks.
            try
            {
                Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "Processing task details", task.Md5Hash, task.Status, $"Path={task.DocumentPath}");

                // 非 pending 任务在处理之前，再检查一次文件是否仍然存在于监控表中
                if (task.Status.ToLower() != "pending" && !await IsFileStillExistsAsync(task.Md5Hash))
                {
                    // For non-pending tasks whose file row is gone, only a notification is sent
                    // and the task row is left unchanged; PollTasks' next cleanup soft-deletes it.
                    Utils.UnifiedLogger.LogWarn(_logger, "RagFlowService", "File no longer exists in monitoring table: MD5={0}", new object[] { task.Md5Hash });
                    await TaskStatusNotifier.SendStatusUpdateAsync(task, "File removed from monitoring list", logger: _logger);
                    return;
                }

                // 发送任务开始处理的通知
                Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "About to send status update", task.Md5Hash, task.Status);
                // A null Status throws at the ToLower call above and reaches the catch block, so
                // no handler runs for it.
                await TaskStatusNotifier.SendStatusUpdateAsync(task, $"Starting to process {task.Status} status task", logger: _logger);
                Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "Status update completed", task.Md5Hash, task.Status);

                // 路由到对应的处理器
                Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "About to dispatch to handler", task.Md5Hash, task.Status);
                // Lower-casing makes "Processing" and "PROCESSING" route the same; the pending
                // query itself selects only the lower-case spellings.
                switch (task.Status.ToLower())
                {
                    case "pending":
                    // A failed task handled here may also be handed to PendingTaskHandler again in
                    // the retry step of the same pass if it still has no RagFlowDocumentId;
                    // likewise an uploading task without a document id goes to
                    // UploadingTaskHandler here and to PendingTaskHandler in the retry step.
                    case "failed": // 失败的任务也用pending逻辑重试
                        Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", $"Dispatching {task.Status} task to PendingTaskHandler", task.Md5Hash);
                        await TaskStatusNotifier.SendStatusUpdateAsync(task, "Starting document upload", logger: _logger);
                        await _pendingTaskHandler.HandleAsync(task);
                        Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "PendingTaskHandler processing completed", task.Md5Hash);
                        break;

                    case "uploading":
                        Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "Dispatching uploading task to UploadingTaskHandler", task.Md5Hash);
                        await TaskStatusNotifier.SendStatusUpdateAsync(task, "Monitoring upload progress", logger: _logger);
                        await _uploadingTaskHandler.HandleAsync(task);
                        Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "UploadingTaskHandler processing completed", task.Md5Hash);
                        break;

                    case "ready":
                        Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "Dispatching ready task to ReadyTaskHandler", task.Md5Hash);
                        await TaskStatusNotifier.SendStatusUpdateAsync(task, "Starting document parsing", logger: _logger);
                        await _readyTaskHandler.HandleAsync(task);
                        Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "ReadyTaskHandler processing completed", task.Md5Hash);
                        break;

                    case "processing":
                        Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "Dispatching processing task to ProcessingTaskHandler", task.Md5Hash, task.Status, $"ProcessingRun={task.ProcessingRun}");
                        await TaskStatusNotifier.SendStatusUpdateAsync(task, $"Monitoring parsing progress: {task.ProcessingRun}", logger: _logger);
                        await _processingTaskHandler.HandleAsync(task);
                        Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "ProcessingTaskHandler processing completed", task.Md5Hash);
                        break;

                    case "processed":
                        Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "Dispatching processed task to ProcessedTaskHandler", task.Md5Hash);
                        await TaskStatusNotifier.SendStatusUpdateAsync(task, "Parsing completed, performing post-processing", logger: _logger);
                        await _processedTaskHandler.HandleAsync(task);
                        Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "ProcessedTaskHandler processing completed", task.Md5Hash);
                        break;

                    case "completed":
                        // Task is already completed, just send a final notification
                        Utils.UnifiedLogger.LogTaskInfo(_logger, "RagFlowService", "Task already completed, sending final notification", task.Md5Hash);
                        // Passes 100 as the progress value, unlike the other notifications, which
                        // leave it at its default.
                        await TaskStatusNotifier.SendStatusUpdateAsync(task, "Task completed", 100, _logger);
                        break;

                    default:
                        Utils.UnifiedLogger.LogWarn(_logger, "RagFlowService", "Unknown task status: {0} for MD5: {1}", new object[] { task.Status, task.Md5Hash });
                        await TaskStatusNotifier.SendStatusUpdateAsync(task, $"Unknown status: {task.Status}", logger: _logger);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Logs and reports the exception message to the status notifier; the task row is
                // not changed here, so the task is selected again on the next pass.
                Utils.UnifiedLogger.LogTaskError(_logger, "RagFlowService", $"Dispatch task", task.Md5Hash, ex, task.Status);
                await TaskStatusNotifier.SendStatusUpdateAsync(task, $"Processing error: {ex.Message}", logger: _logger);
            }
        }

        /// <summary>
        /// 处理重试任务（失败且无DocId的任务）
        /// </summary>
        private async Task ProcessRetryTasksWithoutDocIdAsync()
        {
            try
            {
                // Selects uploading or failed tasks whose RagFlowDocumentId is NULL or empty,
                // oldest first.
                var retryTasks = await GetRetryTasksWithoutDocIdAsync();
                _logger.LogDebug($"找到 {retryTasks.Count} 个需要重试的无DocId任务");

                foreach (var task in retryTasks)
                {
                    // Same cancellation rule as the main loop: checked between tasks, not inside a
                    // handler.
                    if (_cancellationTokenSource.Token.IsCancellationRequested)
                        break;

                    try
                    {
                        // 检查文件是否仍然存在
                        if (!await IsFileStillExistsAsync(task.Md5Hash))
                        {
                            // Unlike the main loop, a missing file here only skips the task; it is
                            // not soft-deleted.
                            _logger.LogWarning("重试任务时文件已不存在: " + task.Md5Hash);
                            continue;
                        }

                        _logger.LogInformation("调度重试无DocId任务: MD5=" + task.Md5Hash);

                        // 直接调用pendingtaskhandler处理重试
                        await _pendingTaskHandler.HandleAsync(task);
                    }
                    catch (Exception ex)
                    {
                        // Per-task catch, so one failing retry does not stop the remaining ones;
                        // the outer catch only covers the query.
                        _logger.LogError(ex, "调度重试任务时发生错误: MD5=" + task.Md5Hash);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "处理重试任务时发生错误");
            }
        }

        /// <summary>
        /// 清理无效任务（文件已被删除的任务）
        /// </summary>
        private async Task CleanupInvalidTasksAsync()
        {
            try
            {
                // Dapper opens and closes this closed connection around each query.
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // 获取所有未软删除的任务
                var allTasks = await connection.QueryAsync<(string Md5Hash, string DocumentPath)>(@"
                    SELECT Md5Hash, DocumentPath FROM DocumentTasks 
                    WHERE IsDeleted IS NULL OR IsDeleted = 0");

                // Each check opens its own connection, so N tasks cost N extra queries. A database
                // error in a check is rethrown, ends the loop at that task, and is logged below.
                foreach (var task in allTasks)
                {
                    if (!await IsFileStillExistsAsync(task.Md5Hash))
                    {
                        // 文件不存在，标记为已删除
                        await DeleteTaskAsync(task.Md5Hash);
                        // DeleteTaskAsync also soft-deletes the task's chunks and, when a vector
                        // store is configured, its vector entries.
                        _logger.LogInformation($"软删除已移除文件的无效任务: {task.DocumentPath} (MD5: {task.Md5Hash})");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "清理无效任务时发生错误");
            }
        }

        /// <summary>
        /// 自动恢复软删除但文件已重新出现的任务
        /// </summary>
        private async Task AutoRestoreTasksAsync()
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // 找到所有软删除的任务
                var softDeletedTasks = await connection.QueryAsync<(string Md5Hash, string DocumentPath)>(@"
                    SELECT Md5Hash, DocumentPath FROM DocumentTasks 
                    WHERE IsDeleted = 1");

                // Restore is called without a new status, so the task keeps whatever Status it had
                // when it was soft-deleted.
                foreach (var task in softDeletedTasks)
                {
                    // 检查文件是否重新出现
                    if (await IsFileStillExistsAsync(task.Md5Hash))
                    {
                        // 文件重新出现，恢复任务
                        if (await RestoreSoftDeletedTaskAsync(task.Md5Hash))
                        {
                            // Logged only when the UPDATE actually changed a row;
                            // RestoreSoftDeletedTaskAsync returns false when no soft-deleted row
                            // matched or an error was swallowed.
                            _logger.LogInformation($"自动恢复软删除任务（文件重新出现）: {task.DocumentPath} (MD5: {task.Md5Hash})");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "自动恢复软删除任务时发生错误");
            }
        }

        /// <summary>
        /// 检查文件是否仍在监控表中存在（未被删除）
        /// </summary>
        private async Task<bool> IsFileStillExistsAsync(string md5Hash)
        {
            try
            {
                // Used by the polling steps and by retries; it rethrows, so callers rely on their
                // own catch blocks.
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // Both sides are upper-cased, so the match ignores case: "ab12ef" finds a stored
                // "AB12EF". Status must equal 'Active' exactly, so any other value counts as the
                // file being absent.
                var count = await connection.QueryFirstOrDefaultAsync<int>(@"
                    SELECT COUNT(*) FROM FileMonitorItems 
                    WHERE UPPER(Md5Hash) = @Md5Hash AND Status = 'Active'",
                    new { Md5Hash = md5Hash.ToUpper() });

                // COUNT always returns a row, so count is 0 rather than missing when nothing
                // matches.
                return count > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error checking if file exists for MD5: {md5Hash}");
                // Unlike the other helpers, this rethrows after logging, so a failing check never
                // reads as "file missing" and never triggers a soft delete.
                throw;
            }
        }

        /// <summary>
        /// 删除任务（软删除）
        /// </summary>
        private async Task DeleteTaskAsync(string md5Hash)
        {
            try
            {
                // The UPDATE touches only rows not yet soft-deleted, so a second call for the same
                // MD5 affects 0 rows and keeps the first DeletedAt. Status is left as it was. Both
                // timestamps use the round-trip "O" format in UTC, which
                // PurgeSoftDeletedTasksAsync compares as text.
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // 使用软删除而不是硬删除
                var rowsAffected = await connection.ExecuteAsync(@"
                    UPDATE DocumentTasks 
                    SET IsDeleted = 1,
                        DeletedAt = @DeletedAt,
                        UpdatedAt = @UpdatedAt
                    WHERE UPPER(Md5Hash) = @Md5Hash AND (IsDeleted IS NULL OR IsDeleted = 0)",
                    new
                    {
                        Md5Hash = md5Hash.ToUpper(),
                        DeletedAt = DateTime.UtcNow.ToString("O"),
                        UpdatedAt = DateTime.UtcNow.ToString("O")
                    });

                // Chunk and vector cleanup runs only when a task row actually changed, so repeated
                // calls do not repeat it.
                if (rowsAffected > 0)
                {
                    _logger.LogInformation($"已软删除任务: MD5={md5Hash}");

                    // 同时软删除相关的 chunks 记录
                    try
                    {
                        // Chunk rows are soft-deleted through the database service;
                        // RestoreSoftDeletedTaskAsync undoes this with RestoreChunksAsync.
                        await _databaseService.SoftDeleteChunksAsync(md5Hash);
                        _logger.LogInformation($"已软删除相关 chunks: MD5={md5Hash}");

                        // 同时软删除向量存储中的 chunks
                        if (_vectorStoreService != null)
                        {
                            try
                            {
                                // Skipped when no vector store was passed to the constructor.
                                await _vectorStoreService.DeleteChunksByMd5HashAsync(md5Hash);
                                _logger.LogInformation($"已软删除向量存储中的 chunks: MD5={md5Hash}");
                            }
                            catch (Exception ex)
                            {
                                // The task stays soft-deleted even if vector cleanup fails;
                                // nothing is rolled back.
                                _logger.LogWarning(ex, $"软删除向量存储中的 chunks 时发生错误，但任务已删除: MD5={md5Hash}");
                            }
                        }
                        else
                        {
                            _logger.LogDebug($"向量存储服务不可用，跳过向量块删除");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A chunk soft-delete failure also skips the vector cleanup, because it
                        // shares this try block; the task row stays soft-deleted.
                        _logger.LogWarning(ex, $"软删除 chunks 时发生错误，但任务已删除: MD5={md5Hash}");
                    }
                }
                else
                {
                    _logger.LogWarning($"未找到要删除的活跃任务: MD5={md5Hash}");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so callers cannot tell whether the task was
                // soft-deleted.
                _logger.LogError(ex, $"软删除任务时发生错误: MD5={md5Hash}");
            }
        }

        /// <summary>
        /// 获取待处理任务
        /// </summary>
        private async Task<List<DocumentTask>> GetPendingTasksAsync()
        {
            // No try here: errors reach the caller's catch, which in PollTasks ends the pass.
            using var connection = new SqliteConnection($"Data Source={_databasePath}");

            // 只处理未软删除的任务
            var results = await connection.QueryAsync<DocumentTask>(@"
                SELECT * FROM DocumentTasks 
                WHERE Status IN ('pending', 'uploading', 'ready', 'processing','processed' ,'failed')
                AND (IsDeleted IS NULL OR IsDeleted = 0)
                ORDER BY CreatedAt ASC");

            // Oldest CreatedAt first, so older tasks are dispatched first in each pass. The IN
            // list is matched exactly, so a Status stored in another letter case is not selected
            // even though ProcessTaskAsync would route it.
            return results.ToList();
        }

        /// <summary>
        /// 停止服务
        /// </summary>
        public void Dispose()
        {
            // Cancelling first lets a pass in progress stop at its next cancellation check;
            // disposing the timer stops future ticks but does not wait for a callback that is
            // already running.
            _cancellationTokenSource.Cancel();
            _pollTimer?.Dispose();
            _ragFlowClient?.Dispose();
            // The upload service is owned here, created in the constructor, so it is disposed
            // together with the client.
            _uploadService?.Dispose();
            _cancellationTokenSource?.Dispose();
        }

        /// <summary>
        /// 处理 pending 状态的任务（上传文档到 RagFlow）
        /// </summary>
        public async Task ProcessPendingUploadsAsync(string datasetId, string workroot)
        {
            // The workroot argument is only written to the log; PendingTaskHandler receives just
            // the task.
            try
            {
                _logger.LogInformation("Starting to process pending uploads for dataset: " + datasetId + ", workroot: " + workroot);

                // 获取 pending 状态的任务
                var pendingTasks = await GetPendingUploadTasksAsync(datasetId);

                // The tasks come from GetPendingUploadTasksAsync: uploading status, no RagFlow
                // document id, and this dataset only.
                foreach (var task in pendingTasks)
                {
                    try
                    {
                        // 直接调度上传任务处理器
                        await _pendingTaskHandler.HandleAsync(task);
                        // Logged whenever HandleAsync returns without throwing, whatever the
                        // handler did inside.
                        _logger.LogInformation("Successfully dispatched upload task with MD5: " + task.Md5Hash);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "调度上传文档时发生错误，MD5: " + task.Md5Hash);
                    }
                }

                // The count includes tasks whose dispatch threw.
                _logger.LogInformation($"Completed processing {pendingTasks.Count} pending uploads");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing pending uploads for dataset: " + datasetId);
            }
        }

        /// <summary>
        /// 获取指定数据集的待上传任务（uploading 状态但没有 RagFlow 文档ID 的任务）
        /// </summary>
        private async Task<List<DocumentTask>> GetPendingUploadTasksAsync(string datasetId)
        {
            // Both NULL and empty string count as "no document id". The dataset id is passed as a
            // parameter, not concatenated into the SQL.
            using var connection = new SqliteConnection($"Data Source={_databasePath}");

            // 查询需要上传的任务：
            // 1. uploading 状态（准备上传）
            // 2. 没有 RagFlow 文档ID（RagFlowDocumentId 为空或 NULL）
            // 3. 未被软删除
            var results = await connection.QueryAsync<DocumentTask>(@"
                SELECT dt.* FROM DocumentTasks dt
                WHERE dt.DatasetId = @DatasetId 
                AND dt.Status = 'uploading'
                AND (dt.RagFlowDocumentId IS NULL OR dt.RagFlowDocumentId = '')
                AND (dt.IsDeleted IS NULL OR dt.IsDeleted = 0)
                ORDER BY dt.CreatedAt ASC",
                new { DatasetId = datasetId });

            return results.ToList();
        }

        /// <summary>
        /// 获取需要重试的任务（失败且无DocId的任务）
        /// </summary>
        private async Task<List<DocumentTask>> GetRetryTasksWithoutDocIdAsync()
        {
            // Same document-id and soft-delete rules as the pending-upload query, but across all
            // datasets and including failed tasks.
            using var connection = new SqliteConnection($"Data Source={_databasePath}");

            // 获取需要重试的任务：
            // 1. uploading 或 failed 状态（需要重试）
            // 2. 没有 RagFlow 文档ID
            // 3. 未被软删除
            var results = await connection.QueryAsync<DocumentTask>(@"
                SELECT * FROM DocumentTasks 
                WHERE Status IN ('uploading', 'failed')
                AND (RagFlowDocumentId IS NULL OR RagFlowDocumentId = '')
                AND (IsDeleted IS NULL OR IsDeleted = 0)
                ORDER BY CreatedAt ASC");

            return results.ToList();
        }

        /// <summary>
        /// 从数据库路径推断工作根目录
        /// </summary>
        private string? GetWorkrootFromDatabasePath()
        {
            // Example: "C:\proj\.workdata\ragflow.db" gives "C:\proj\.workdata", which ends with
            // ".workdata", so the result is "C:\proj". A database kept in any other directory
            // yields null with a warning.
            try
            {
                // 数据库路径格式: {workroot}\.workdata\ragflow.db
                // 所以工作根目录是数据库路径向上两级
                var workdataDir = Path.GetDirectoryName(_databasePath);
                // EndsWith here is case-sensitive, so a directory spelled with different letter
                // case does not match.
                if (workdataDir != null && workdataDir.EndsWith(".workdata"))
                {
                    var workroot = Path.GetDirectoryName(workdataDir);
                    return workroot;
                }

                _logger.LogWarning("Cannot infer workroot from database path: " + _databasePath);
                return null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error inferring workroot from database path: " + _databasePath);
                return null;
            }
        }

        /// <summary>
        /// 诊断上传问题
        /// </summary>
        public async Task<string> DiagnoseUploadIssuesAsync()
        {
            // Each section appends to the same builder; an exception stops the remaining sections,
            // but the error text and the closing line are still appended.
            var diagnosis = new StringBuilder();
            diagnosis.AppendLine("=== RagFlow 上传诊断报告 ===");
            diagnosis.AppendLine($"时间: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            diagnosis.AppendLine();

            try
            {
                // 1. 检查轮询状态
                diagnosis.AppendLine("1. 轮询状态检查:");
                diagnosis.AppendLine($"   轮询定时器是否启用: {_pollTimer != null}");
                // Reading the token after Dispose has disposed the source throws, which lands in
                // the catch below.
                diagnosis.AppendLine($"   取消令牌状态: {(_cancellationTokenSource.Token.IsCancellationRequested ? "已取消" : "正常")}");
                diagnosis.AppendLine();

                // 2. 检查数据库连接
                diagnosis.AppendLine("2. 数据库连接检查:");
                diagnosis.AppendLine($"   数据库路径: {_databasePath}");
                // File.Exists is reported before opening, since SQLite may create an empty file on
                // open.
                diagnosis.AppendLine($"   数据库文件存在: {File.Exists(_databasePath)}");

                // Opened explicitly so that a connection failure shows up as the error of this
                // section.
                using (var connection = new SqliteConnection($"Data Source={_databasePath}"))
                {
                    await connection.OpenAsync();
                    diagnosis.AppendLine("   数据库连接: 正常");

                    // 检查表是否存在
                    var tableExists = await connection.QueryFirstOrDefaultAsync<int>(
                        "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='DocumentTasks'");
                    // Reads sqlite_master to report whether the DocumentTasks table exists without
                    // querying it.
                    diagnosis.AppendLine($"   DocumentTasks表存在: {tableExists > 0}");
                }
                diagnosis.AppendLine();

                // 3. 检查任务状态
                diagnosis.AppendLine("3. 任务状态检查:");
                // Includes soft-deleted rows, so the total can exceed the pending and retry counts
                // combined.
                var allTasks = await GetAllTasksAsync();
                diagnosis.AppendLine($"   总任务数: {allTasks.Count}");

                // Keeps tasks with null or empty Status and drops those whose Status is "deleted"
                // in any letter case; a null Status forms its own group.
                var statusGroups = allTasks.Where(t => string.IsNullOrEmpty(t.Status) || !t.Status.Equals("deleted", StringComparison.OrdinalIgnoreCase))
                                           .GroupBy(t => t.Status).ToList();
                foreach (var group in statusGroups)
                {
                    diagnosis.AppendLine($"   状态 '{group.Key}': {group.Count()} 个任务");
                }

                // Counts by Status equal to "deleted" ignoring case; the IsDeleted column is not
                // consulted here.
                var softDeleted = allTasks.Count(t => t.Status?.Equals("deleted", StringComparison.OrdinalIgnoreCase) == true);
                diagnosis.AppendLine($"   软删除任务数: {softDeleted}");

                var pendingTasks = await GetPendingTasksAsync();
                diagnosis.AppendLine($"   待处理任务数: {pendingTasks.Count}");

                // Overlaps with the pending count: an uploading or failed task without a document
                // id is counted in both.
                var retryTasks = await GetRetryTasksWithoutDocIdAsync();
                diagnosis.AppendLine($"   需要重试的无DocId任务数: {retryTasks.Count}");
                diagnosis.AppendLine();

                // 4. 检查工作根目录
                diagnosis.AppendLine("4. 工作根目录检查:");
                var inferredWorkroot = GetWorkrootFromDatabasePath();
                diagnosis.AppendLine($"   推断的工作根目录: {inferredWorkroot ?? "无法推断"}");
                if (!string.IsNullOrEmpty(inferredWorkroot))
                {
                    diagnosis.AppendLine($"   工作根目录存在: {Directory.Exists(inferredWorkroot)}");
                }
                diagnosis.AppendLine();

                // 5. 检查API配置
                diagnosis.AppendLine("5. API 配置检查:");
                diagnosis.AppendLine($"   Base URL: {_baseUrl}");
                // Example: a 32-character key shows its first 10 characters plus "..."; a null key
                // or one of 10 characters or fewer shows the placeholder.
                diagnosis.AppendLine($"   API Key: {(_apiKey?.Length > 10 ? _apiKey.Substring(0, 10) + "..." : "未设置或过短")}");
                diagnosis.AppendLine($"   RagFlow SDK客户端创建: {_ragFlowClient != null}");
                diagnosis.AppendLine();

                // 6. 检查上传服务
                diagnosis.AppendLine("6. 上传服务检查:");
                diagnosis.AppendLine($"   上传服务创建: {_uploadService != null}");
                diagnosis.AppendLine();

                // 7. 显示最近的任务详情
                diagnosis.AppendLine("7. 最近任务详情:");
                // Takes the five newest tasks by CreatedAt, soft-deleted ones included.
                foreach (var task in allTasks.OrderByDescending(t => t.CreatedAt).Take(5))
                {
                    diagnosis.AppendLine($"   MD5: {task.Md5Hash}");
                    diagnosis.AppendLine($"   路径: {task.DocumentPath}");
                    diagnosis.AppendLine($"   状态: {task.Status}");
                    diagnosis.AppendLine($"   数据集ID: {task.DatasetId}");
                    diagnosis.AppendLine($"   RagFlow文档ID: {task.RagFlowDocumentId ?? "未设置"}");
                    diagnosis.AppendLine($"   创建时间: {task.CreatedAt}");
                    diagnosis.AppendLine($"   错误信息: {task.ErrorMessage ?? "无"}");
                    diagnosis.AppendLine("   ---");
                }
            }
            catch (Exception ex)
            {
                // The stack trace is appended to the report as well as the message.
                diagnosis.AppendLine($"诊断过程中发生错误: {ex.Message}");
                diagnosis.AppendLine($"堆栈跟踪: {ex.StackTrace}");
            }

            // Appended whether or not an error occurred.
            diagnosis.AppendLine("=== 诊断完成 ===");
            return diagnosis.ToString();
        }

        /// <summary>
        /// 获取所有任务（包括已删除的）
        /// </summary>
        private async Task<List<DocumentTask>> GetAllTasksAsync()
        {
            // No IsDeleted filter, so soft-deleted tasks are returned too, newest first.
            using var connection = new SqliteConnection($"Data Source={_databasePath}");
            var results = await connection.QueryAsync<DocumentTask>(
                "SELECT * FROM DocumentTasks ORDER BY CreatedAt DESC");
            return results.ToList();
        }

        /// <summary>
        /// 手动触发轮询（用于调试）
        /// </summary>
        public async Task ManualPollAsync()
        {
            _logger.LogInformation("手动触发轮询开始");
            // PollTasks is async void, so this await finishes when PollTasks reaches its first
            // await, not when the pass ends. If a timer pass holds the polling flag, the call
            // returns at once without polling.
            await Task.Run(() => PollTasks(null));
            _logger.LogInformation("手动轮询完成");
        }

        /// <summary>
        /// 强制重试上传（用于调试）
        /// </summary>
        public async Task<bool> ForceRetryUploadAsync(string md5Hash, string datasetId)
        {
            try
            {
                _logger.LogInformation($"强制重试上传: MD5={md5Hash}, DatasetId={datasetId}");

                // Fails early when the database path does not follow the work-root layout that
                // GetWorkrootFromDatabasePath expects.
                var workroot = GetWorkrootFromDatabasePath();
                if (string.IsNullOrEmpty(workroot))
                {
                    _logger.LogError("无法获取工作根目录");
                    return false;
                }

                // Goes straight to the handler by MD5, without checking FileMonitorItems or the
                // task's Status.
                var result = await _pendingTaskHandler.UploadDocumentByMd5Async(md5Hash, datasetId, workroot);
                _logger.LogInformation($"强制重试上传结果: {result}");

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"强制重试上传失败: MD5={md5Hash}");
                // Any exception is turned into false, the same result the handler returns for an
                // unsuccessful upload.
                return false;
            }
        }

        /// <summary>
        /// 获取任务状态流程说明
        /// </summary>
        public async Task<string> GetTaskStatusFlowSummaryAsync()
        {
            var summary = new StringBuilder();
            summary.AppendLine("=== RagFlow 任务状态流程 ===");
            summary.AppendLine();
            summary.AppendLine("状态转换流程:");
            summary.AppendLine("1. pending    -> uploading   (PendingTaskHandler - 调度到上传服务开始上传)");
            summary.AppendLine("2. uploading  -> ready       (上传服务完成上传后设置状态)");
            summary.AppendLine("3. ready      -> processing  (DispatchToOtherServiceAsync - 调度到其他服务)");
            summary.AppendLine("4. processing -> completed   (DispatchToOtherServiceAsync - 调度到其他服务)");
            summary.AppendLine("5. 任何状态   -> failed      (出错时)");
            summary.AppendLine("6. failed     -> pending     (重试时)");
            summary.AppendLine();
            summary.AppendLine("任务创建来源:");
            summary.AppendLine("- RagFlowPollingService: 创建 'pending' 状态任务");
            summary.AppendLine();
            summary.AppendLine("处理方法:");
            summary.AppendLine("- pending/failed: PendingTaskHandler -> 调度到上传服务 -> 上传完成后设置为 ready");
            summary.AppendLine("- uploading: DispatchToOtherServiceAsync -> 调度到其他服务（监控上传进度）");
            summary.AppendLine("- ready/processing: DispatchToOtherServiceAsync -> 调度到其他服务（处理解析逻辑）");
            summary.AppendLine("- completed: 无需处理");
            summary.AppendLine();
            summary.AppendLine("删除策略:");
            summary.AppendLine("- 软删除: 文件被删除时，标记任务为 IsDeleted=1, Status='deleted'");
            summary.AppendLine("- 物理删除: 可通过 PurgeSoftDeletedTasksAsync 永久删除超过指定天数的软删除记录");
            summary.AppendLine("- 恢复: 可通过 RestoreSoftDeletedTaskAsync 恢复软删除的任务");
            summary.AppendLine();

            // 显示当前状态统计
            using var connection = new SqliteConnection($"Data Source={_databasePath}");
            // Groups every row, soft-deleted ones included, by Status. There is no try block here,
            // so database errors reach the caller.
            var statusStats = await connection.QueryAsync<dynamic>(@"
                SELECT Status, COUNT(*) as Count 
                FROM DocumentTasks 
                GROUP BY Status 
                ORDER BY Status");

            summary.AppendLine("当前状态分布:");
            foreach (var stat in statusStats)
            {
                // stat is dynamic, so Status and Count are read by column alias at run time.
                summary.AppendLine($"- {stat.Status}: {stat.Count} 个任务");
            }

            return summary.ToString();
        }

        /// <summary>
        /// 立即处理所有 pending 状态的任务（用于手动触发）
        /// </summary>
        public async Task<int> ProcessAllPendingTasksAsync()
        {
            try
            {
                _logger.LogInformation("开始手动处理所有 pending 状态的任务");

                using var connection = new SqliteConnection($"Data Source={_databasePath}");
                // Matches only the exact 'pending' status; failed tasks are not included, unlike
                // the polling path.
                var tasks = await connection.QueryAsync<DocumentTask>(@"
                    SELECT * FROM DocumentTasks 
                    WHERE Status = 'pending'
                    AND (IsDeleted IS NULL OR IsDeleted = 0)
                    ORDER BY CreatedAt ASC");

                var taskList = tasks.ToList();
                _logger.LogInformation($"找到 {taskList.Count} 个 pending 状态的任务");

                foreach (var task in taskList)
                {
                    try
                    {
                        await _pendingTaskHandler.HandleAsync(task);
                        _logger.LogInformation($"已处理 pending 任务: {task.Md5Hash}");
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, $"处理 pending 任务失败: {task.Md5Hash}");
                    }
                }

                _logger.LogInformation($"完成手动处理，共处理 {taskList.Count} 个任务");
                // Returns the number of tasks found, including those whose handler threw.
                return taskList.Count;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "手动处理 pending 任务时发生错误");
                // A query failure also returns 0, the same value as having no pending tasks.
                return 0;
            }
        }

        /// <summary>
        /// 获取所有软删除的任务
        /// </summary>
        public async Task<List<(string Md5Hash, string DocumentPath, string DeletedAt, string Status)>> GetSoftDeletedTasksAsync()
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // Only rows with IsDeleted = 1, newest first. DeletedAt values in the "O" format
                // sort chronologically as text.
                var results = await connection.QueryAsync<(string Md5Hash, string DocumentPath, string DeletedAt, string Status)>(@"
                    SELECT Md5Hash, DocumentPath, DeletedAt, Status
                    FROM DocumentTasks 
                    WHERE IsDeleted = 1 
                    ORDER BY DeletedAt DESC");

                return results.ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取软删除任务时发生错误");
                // Returns an empty list on error, the same result as having no soft-deleted tasks.
                return new List<(string Md5Hash, string DocumentPath, string DeletedAt, string Status)>();
            }
        }

        /// <summary>
        /// 恢复软删除的任务
        /// </summary>
        public async Task<bool> RestoreSoftDeletedTaskAsync(string md5Hash, string? newStatus = null)
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                string sql;
                object parameters;

                // A null or empty newStatus restores the task with its old Status; any other value
                // overwrites Status.
                if (string.IsNullOrEmpty(newStatus))
                {
                    // 恢复时保持原状态
                    sql = @"
                        UPDATE DocumentTasks 
                        SET IsDeleted = 0,
                            DeletedAt = NULL,
                            UpdatedAt = @UpdatedAt
                        WHERE UPPER(Md5Hash) = @Md5Hash AND IsDeleted = 1";
                    // The MD5 is upper-cased to match the UPPER(Md5Hash) comparison, so the match
                    // ignores case.
                    parameters = new
                    {
                        Md5Hash = md5Hash.ToUpper(),
                        UpdatedAt = DateTime.UtcNow.ToString("O")
                    };
                }
                else
                {
                    // 恢复时设置新状态
                    sql = @"
                        UPDATE DocumentTasks 
                        SET IsDeleted = 0,
                            DeletedAt = NULL,
                            Status = @Status,
                            UpdatedAt = @UpdatedAt
                        WHERE UPPER(Md5Hash) = @Md5Hash AND IsDeleted = 1";
                    parameters = new
                    {
                        Md5Hash = md5Hash.ToUpper(),
                        Status = newStatus,
                        UpdatedAt = DateTime.UtcNow.ToString("O")
                    };
                }

                // Zero rows means no soft-deleted task had this MD5; active tasks are not touched.
                var rowsAffected = await connection.ExecuteAsync(sql, parameters);

                if (rowsAffected > 0)
                {
                    string statusInfo = string.IsNullOrEmpty(newStatus) ? "保持原状态" : $"新状态={newStatus}";
                    _logger.LogInformation($"成功恢复软删除任务: MD5={md5Hash}, {statusInfo}");

                    // 同时恢复相关的 chunks
                    try
                    {
                        // Chunk rows are restored only after the task row, and a failure here does
                        // not undo the task restore.
                        await _databaseService.RestoreChunksAsync(md5Hash);
                        _logger.LogInformation($"已恢复相关 chunks: MD5={md5Hash}");

                        // 同时恢复向量存储中的 chunks（与 VectorSearch upsert 同一路径，从 RagFlowChunks 重新写入）
                        var workroot = GetWorkrootFromDatabasePath();
                        // The vector entries are rebuilt only when a vector store was supplied and
                        // the work root can be inferred; the rebuild itself goes through the
                        // vector search API method, not through _vectorStoreService.
                        if (_vectorStoreService != null && workroot != null)
                        {
                            // Runs an upsert for this MD5 synchronously, rebuilding the vector
                            // entries from the RagFlowChunks rows.
                            new ApiMethods.VectorSearchApiMethod().Execute(workroot, new { action = "upsert", documentMd5Hash = md5Hash });
                            _logger.LogInformation($"已恢复向量存储中的 chunks: MD5={md5Hash}");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The method still returns true, because the task row itself was restored.
                        _logger.LogWarning(ex, $"恢复 chunks 时发生错误，但任务已恢复: MD5={md5Hash}");
                    }

                    // True means exactly that the task row was un-deleted; chunk and vector
                    // restoration may have failed.
                    return true;
                }
                else
                {
                    _logger.LogWarning($"未找到要恢复的软删除任务: MD5={md5Hash}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"恢复软删除任务时发生错误: MD5={md5Hash}");
                return false;
            }
        }

        /// <summary>
        /// 永久删除超过指定天数的软删除任务
        /// </summary>
        public async Task<int> PurgeSoftDeletedTasksAsync(int olderThanDays = 30)
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // Example: with the default of 30, the cutoff is now minus 30 days in the "O"
                // format, and a row soft-deleted 31 days ago sorts before it as text and is
                // purged. Rows with a NULL DeletedAt never match, and a negative value puts the
                // cutoff in the future.
                var cutoffDate = DateTime.UtcNow.AddDays(-olderThanDays).ToString("O");

                // 先删除相关的 chunks
                await connection.ExecuteAsync(@"
                    DELETE FROM RagFlowChunks 
                    WHERE UPPER(DocumentMd5Hash) IN (
                        SELECT UPPER(Md5Hash) FROM DocumentTasks 
                        WHERE IsDeleted = 1 AND DeletedAt < @CutoffDate
                    )",
                    new { CutoffDate = cutoffDate });

                // 再删除软删除指定天数前的任务记录
                var rowsAffected = await connection.ExecuteAsync(@"
                    DELETE FROM DocumentTasks 
                    WHERE IsDeleted = 1 AND DeletedAt < @CutoffDate",
                    new { CutoffDate = cutoffDate });

                // The two DELETEs run without a transaction: the chunk DELETE goes first because
                // its subquery needs the task rows to still exist, so if the second one fails the
                // chunks are already gone while the tasks remain. rowsAffected counts only task
                // rows.
                _logger.LogInformation($"永久删除了 {rowsAffected} 个超过 {olderThanDays} 天的软删除任务");
                return rowsAffected;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"永久删除软删除任务时发生错误（超过 {olderThanDays} 天）");
                return 0;
            }
        }

        /// <summary>
        /// 获取软删除任务的统计信息
        /// </summary>
        public async Task<string> GetSoftDeletedTasksStatisticsAsync()
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // DeletedAt is compared as text against the output of SQLite's datetime(), which
                // uses the "YYYY-MM-DD HH:MM:SS" layout.
                var stats = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                    SELECT 
                        COUNT(*) as TotalDeleted,
                        COUNT(CASE WHEN DeletedAt > datetime('now', '-7 days') THEN 1 END) as DeletedLast7Days,
                        COUNT(CASE WHEN DeletedAt > datetime('now', '-30 days') THEN 1 END) as DeletedLast30Days
                    FROM DocumentTasks 
                    WHERE IsDeleted = 1");

                var result = new StringBuilder();
                result.AppendLine("=== 软删除任务统计 ===");
                // Each count falls back to 0 if the dynamic row or its field is null.
                result.AppendLine($"总软删除任务数: {stats?.TotalDeleted ?? 0}");
                result.AppendLine($"最近7天删除: {stats?.DeletedLast7Days ?? 0}");
                result.AppendLine($"最近30天删除: {stats?.DeletedLast30Days ?? 0}");

                return result.ToString();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取软删除统计信息时发生错误");
                // Errors return this fixed text instead of throwing, so
                // DemonstrateSoftDeleteManagementAsync embeds it as-is.
                return "获取统计信息失败";
            }
        }

        /// <summary>
        /// 软删除管理演示方法 - 用于调试和演示软删除功能
        /// </summary>
        public async Task<string> DemonstrateSoftDeleteManagementAsync()
        {
            var demo = new StringBuilder();
            demo.AppendLine("=== 软删除任务管理演示 ===");
            demo.AppendLine();

            try
            {
                // 1. 显示当前软删除统计
                demo.AppendLine("1. 软删除统计信息:");
                // This call and GetSoftDeletedTasksAsync swallow their own errors, so the catch
                // below mainly guards the text building.
                var statsInfo = await GetSoftDeletedTasksStatisticsAsync();
                demo.AppendLine(statsInfo);

                // 2. 显示最近的软删除任务
                demo.AppendLine("2. 最近的软删除任务:");
                var softDeletedTasks = await GetSoftDeletedTasksAsync();
                // The first five are the most recently deleted, because that list is ordered by
                // DeletedAt descending.
                var recentTasks = softDeletedTasks.Take(5).ToList();

                if (recentTasks.Any())
                {
                    foreach (var task in recentTasks)
                    {
                        demo.AppendLine($"   MD5: {task.Md5Hash}");
                        demo.AppendLine($"   路径: {task.DocumentPath}");
                        demo.AppendLine($"   删除时间: {task.DeletedAt}");
                        demo.AppendLine($"   状态: {task.Status}");
                        demo.AppendLine("   ---");
                    }
                }
                else
                {
                    demo.AppendLine("   暂无软删除任务");
                }

                demo.AppendLine();

                // 3. 演示软删除管理功能
                demo.AppendLine("3. 可用操作:");
                demo.AppendLine("   - RestoreSoftDeletedTaskAsync(md5Hash): 恢复软删除的任务");
                demo.AppendLine("   - PurgeSoftDeletedTasksAsync(days): 永久删除超过指定天数的软删除任务");
                demo.AppendLine("   - GetSoftDeletedTasksAsync(): 获取所有软删除任务列表");
                demo.AppendLine();

                demo.AppendLine("=== 演示完成 ===");
            }
            catch (Exception ex)
            {
                // Only the message is appended here; unlike the diagnosis report, no stack trace.
                demo.AppendLine($"演示过程中发生错误: {ex.Message}");
            }

            return demo.ToString();
        }
    }
}
