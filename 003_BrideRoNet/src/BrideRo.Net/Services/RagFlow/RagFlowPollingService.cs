/*
 * Finds active monitored files that have no matching DocumentTasks row and inserts a pending task
 * for each one, so a later stage can pick them up. A timer drives this: PollAsync calls
 * CheckUnprocessedFilesAsync, which calls CreateDocumentTaskAsync once for each file it finds.
 * Files are matched to tasks by MD5 hash through a LEFT JOIN that keeps only the rows with no
 * match. The remaining public methods read the same two tables for status and reporting, or run a
 * check on demand. One cancellation token, set by Stop, ends polling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using Dapper;
using BrideRo.Net.Models;

namespace BrideRo.Net.Services.RagFlow
{
    /// <summary>
    /// RagFlow轮询服务 - 直接检查FileMonitorItems表中未处理的文件并创建DocumentTask
    /// </summary>
    public class RagFlowPollingService : IDisposable
    {
        /// <summary>
        /// Shared fallback factory, used only when the caller passes no logger.
        /// </summary>
        private static readonly ILoggerFactory _loggerFactory = BrideRo.Net.Utils.Logging.Factory;
        private readonly ILogger<RagFlowPollingService> _logger;
        private readonly string _databasePath;
        private readonly RagFlowService _ragFlowService;
        private readonly Timer _pollTimer;
        /// <summary>
        /// Checked only at the start of each poll and between file inserts, so a check that is
        /// already running stops at the next file rather than at once.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;
        private readonly int _pollIntervalSeconds;
        /// <summary>
        /// Written unchanged into every new task. An empty default gives tasks an empty DatasetId.
        /// </summary>
        private readonly string _defaultDatasetId;

        /// <summary>
        /// Polling starts inside the constructor, so the service is live as soon as it is built.
        /// There is no separate start call.
        /// </summary>
        public RagFlowPollingService(
            string databasePath, 
            RagFlowService ragFlowService, 
            string defaultDatasetId = "",
            ILogger<RagFlowPollingService>? logger = null, 
            int pollIntervalSeconds = 10)
        {
            _databasePath = databasePath;
            _ragFlowService = ragFlowService;
            _defaultDatasetId = defaultDatasetId;
            _logger = logger ?? _loggerFactory.CreateLogger<RagFlowPollingService>();
            _pollIntervalSeconds = pollIntervalSeconds;
            _cancellationTokenSource = new CancellationTokenSource();
            // A due time of zero makes the first poll start at once on a thread-pool thread,
            // possibly before the start-up message below is logged. A period of zero seconds makes
            // the timer fire only once.
            _pollTimer = new Timer(PollAsync, null, TimeSpan.Zero, TimeSpan.FromSeconds(pollIntervalSeconds));
            
            _logger.LogInformation($"RagFlow轮询服务已启动，轮询间隔: {_pollIntervalSeconds}秒");
        }

        /// <summary>
        /// Matches the TimerCallback signature, so it must be async void. The catch below keeps
        /// exceptions from escaping onto the timer thread, where they would not be observed.
        /// </summary>
        private async void PollAsync(object? state)
        {
            if (_cancellationTokenSource.Token.IsCancellationRequested)
                return;

            try
            {
                _logger.LogDebug("开始检查FileMonitorItems中未处理的文件...");
                await CheckUnprocessedFilesAsync();
                _logger.LogDebug("完成文件检查");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "轮询过程中发生错误");
            }
        }

        /// <summary>
        /// 检查FileMonitorItems表中未处理的文件并创建DocumentTask
        /// </summary>
        private async Task CheckUnprocessedFilesAsync()
        {
            // Errors are logged and swallowed, so a failed check shows up only in the log and the
            // next timer tick simply tries again.
            try
            {
                // Each method opens its own connection, and Dapper opens the closed connection for
                // each query. No connection is shared between polls or between calls.
                using var connection = new SqliteConnection($"Data Source={_databasePath}");
                
                // 首先检查FileMonitorItems表是否有数据
                var allFilesCount = await connection.QuerySingleAsync<int>(@"
                    SELECT COUNT(*) 
                    FROM FileMonitorItems 
                    WHERE Status = 'Active'");
                
                _logger.LogDebug($"FileMonitorItems表中共有 {allFilesCount} 个Active状态的文件");
                
                // Cheap early exit. With no active files, the join query below is never run.
                if (allFilesCount == 0)
                {
                    _logger.LogDebug("FileMonitorItems表中没有Active状态的文件");
                    return;
                }
                
                // 查询FileMonitorItems中存在但DocumentTasks中没有对应记录的文件
                var unprocessedFiles = await connection.QueryAsync<FileMonitorItem>(@"
                    SELECT fmi.* 
                    FROM FileMonitorItems fmi
                    LEFT JOIN DocumentTasks dt ON fmi.Md5Hash = dt.Md5Hash
                    WHERE fmi.Status = 'Active' 
                    AND dt.Md5Hash IS NULL");
                
                _logger.LogDebug($"发现 {unprocessedFiles.Count()} 个未处理的文件");
                
                if (!unprocessedFiles.Any())
                {
                    _logger.LogDebug("所有Active文件都已在DocumentTasks表中有对应记录");
                    return;
                }

                // 为每个未处理的文件创建DocumentTask
                foreach (var file in unprocessedFiles)
                {
                    if (_cancellationTokenSource.Token.IsCancellationRequested)
                        break;

                    // Inserts run one after another, each on a new connection. A failed insert is
                    // logged inside CreateDocumentTaskAsync and does not stop the rest of the
                    // loop.
                    await CreateDocumentTaskAsync(file);
                    _logger.LogInformation($"为未处理文件创建DocumentTask: {file.RelativePath} (MD5: {file.Md5Hash})");
                }
                
                // Reports how many files the query found, not how many inserts succeeded.
                _logger.LogInformation($"发现并创建了 {unprocessedFiles.Count()} 个未处理文件的任务");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "检查未处理文件时发生错误");
            }
        }

        /// <summary>
        /// 为文件创建DocumentTask
        /// </summary>
        private async Task CreateDocumentTaskAsync(FileMonitorItem file)
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");
                
                // 创建DocumentTask记录 - 使用配置的datasetId
                await connection.ExecuteAsync(@"
                    INSERT INTO DocumentTasks (
                        Md5Hash, 
                        DocumentPath, 
                        DatasetId, 
                        Status, 
                        CreatedAt, 
                        UpdatedAt
                    ) VALUES (
                        @Md5Hash, 
                        @DocumentPath, 
                        @DatasetId, 
                        @Status, 
                        @CreatedAt, 
                        @UpdatedAt
                    )",
                    new
                    {
                        Md5Hash = file.Md5Hash.ToUpper(),  // 确保MD5是大写
                        DocumentPath = file.RelativePath,  // 使用相对路径
                        DatasetId = _defaultDatasetId,    // 使用配置文件中的datasetId
                        Status = "pending",               // 初始状态为pending
                        CreatedAt = DateTime.UtcNow.ToString("O"),
                        UpdatedAt = DateTime.UtcNow.ToString("O")
                    });

                _logger.LogInformation($"已创建DocumentTask: {file.RelativePath} (MD5: {file.Md5Hash}), DatasetId: {_defaultDatasetId}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"为文件创建DocumentTask时发生错误: {file.RelativePath}");
            }
        }

        /// <summary>
        /// 检查所有FileMonitorItems中的文件是否都已有对应的DocumentTask记录
        /// </summary>
        public async Task<bool> AreAllFilesProcessedAsync()
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");
                
                // 查询FileMonitorItems中没有对应DocumentTask记录的文件
                var unprocessedFilesCount = await connection.QuerySingleAsync<int>(@"
                    SELECT COUNT(*) 
                    FROM FileMonitorItems fmi
                    LEFT JOIN DocumentTasks dt ON fmi.Md5Hash = dt.Md5Hash
                    WHERE fmi.Status = 'Active' 
                    AND dt.Md5Hash IS NULL");

                // False covers both pending files and a failed query, since the catch below also
                // returns false.
                return unprocessedFilesCount == 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "检查文件处理状态时发生错误");
                return false;
            }
        }

        /// <summary>
        /// 获取未处理的文件数量
        /// </summary>
        public async Task<int> GetUnprocessedFileCountAsync()
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                var count = await connection.QuerySingleAsync<int>(@"
                    SELECT COUNT(*) 
                    FROM FileMonitorItems fmi
                    LEFT JOIN DocumentTasks dt ON fmi.Md5Hash = dt.Md5Hash
                    WHERE fmi.Status = 'Active' 
                    AND dt.Md5Hash IS NULL");

                return count;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取未处理文件数量时发生错误");
                // A count of -1 marks a failed query, because a real count is never negative.
                return -1;
            }
        }

        /// <summary>
        /// 触发手动检查
        /// </summary>
        public async Task TriggerCheckAsync()
        {
            // Runs the same check as the timer, outside the timer's schedule.
            await CheckUnprocessedFilesAsync();
        }

        /// <summary>
        /// 获取所有DocumentTasks的统计信息
        /// </summary>
        public async Task<List<object>> GetAllDocumentTasksAsync()
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");
                
                // Rows come back as Dapper dynamic rows exposed as objects, newest first, because
                // ISO strings sort by time. An error yields an empty list, which looks the same as
                // an empty table.
                var tasks = await connection.QueryAsync<dynamic>(@"
                    SELECT Id, Md5Hash, DocumentPath, DatasetId, Status, CreatedAt, UpdatedAt
                    FROM DocumentTasks 
                    ORDER BY CreatedAt DESC");
                
                return tasks.ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "获取DocumentTasks时发生错误");
                return new List<object>();
            }
        }

        /// <summary>
        /// 手动触发一次文件处理
        /// </summary>
        public async Task<string> ManualCheckAsync()
        {
            // Builds a read-only text report. Unlike TriggerCheckAsync, it inserts no tasks.
            var result = new System.Text.StringBuilder();
            
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");
                
                // 查询FileMonitorItems总数
                var fileCounts = await connection.QueryFirstAsync<dynamic>(@"
                    SELECT COUNT(*) as Total,
                           SUM(CASE WHEN Status = 'Active' THEN 1 ELSE 0 END) as Active
                    FROM FileMonitorItems");
                
                result.AppendLine($"FileMonitorItems统计: 总数={fileCounts.Total}, Active={fileCounts.Active}");
                
                // 查询DocumentTasks总数
                var taskCounts = await connection.QueryAsync<dynamic>(@"
                    SELECT COUNT(*) as Total,
                           Status,
                           COUNT(*) as Count
                    FROM DocumentTasks 
                    GROUP BY Status
                    UNION ALL
                    SELECT COUNT(*) as Total, 'TOTAL' as Status, COUNT(*) as Count
                    FROM DocumentTasks");
                
                result.AppendLine("DocumentTasks统计:");
                foreach (var item in taskCounts)
                {
                    result.AppendLine($"  {item.Status}: {item.Count}");
                }
                
                // 查询未处理的文件
                var unprocessedFiles = await connection.QueryAsync<dynamic>(@"
                    SELECT fmi.RelativePath, fmi.Md5Hash
                    FROM FileMonitorItems fmi
                    LEFT JOIN DocumentTasks dt ON fmi.Md5Hash = dt.Md5Hash
                    WHERE fmi.Status = 'Active' 
                    AND dt.Md5Hash IS NULL
                    LIMIT 10");
                
                result.AppendLine("未处理文件 (前10个):");
                foreach (var file in unprocessedFiles)
                {
                    result.AppendLine($"  {file.RelativePath} ({file.Md5Hash})");
                }
                
                return result.ToString();
            }
            catch (Exception ex)
            {
                // Whatever was appended before the failure is kept, so the caller gets a partial
                // report followed by the error message.
                result.AppendLine($"检查时发生错误: {ex.Message}");
                return result.ToString();
            }
        }

        /// <summary>
        /// Cancels first so that a poll already in progress stops before its next file, then
        /// disposes the timer so that no new ticks fire.
        /// </summary>
        public void Stop()
        {
            _cancellationTokenSource.Cancel();
            _pollTimer?.Dispose();
            _logger.LogInformation("RagFlow轮询服务已停止");
        }

        /// <summary>
        /// Calls Stop before disposing the token source, so the token is cancelled while it can
        /// still be used.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _cancellationTokenSource?.Dispose();
        }
    }
}
