/*
 * Stores document tasks in a SQLite table keyed by MD5 hash and supports creating, reading,
 * updating status, counting retries and deleting them. Each method opens its own connection from
 * the stored path and runs one or two Dapper statements. Any exception becomes a logged error plus
 * a neutral result such as false, null or an empty list. Hashes are written in upper case, and
 * every lookup compares UPPER(Md5Hash) with an upper-cased argument, so callers may pass any case.
 * Cleanup ties the pieces together: it reads active tasks, asks the file validator whether each
 * file remains, and deletes the missing ones with their chunks.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Dapper;
using BrideRo.Net.Models;

namespace BrideRo.Net.Services.RagFlow
{
    /// <summary>
    /// RagFlow数据库任务管理器 - 负责文档任务的数据持久化
    /// </summary>
    public class RagFlowTaskManager
    {
        /// <summary>
        /// Placed directly into each connection string as Data Source, so every method opens a
        /// separate connection to the same database file.
        /// </summary>
        private readonly string _databasePath;
        private readonly ILogger _logger;
        private readonly RagFlowFileValidator _fileValidator;

        public RagFlowTaskManager(string databasePath, ILogger logger, RagFlowFileValidator fileValidator)
        {
            _databasePath = databasePath;
            _logger = logger;
            _fileValidator = fileValidator;
        }

        /// <summary>
        /// 创建新的文档任务
        /// </summary>
        public async Task<bool> CreateTaskAsync(string md5Hash, string documentPath, string datasetId = "")
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // 检查是否已存在任务
                var upper = md5Hash.ToUpper();
                // Case-insensitive duplicate check: passing 'ab12' or 'AB12' finds the same row,
                // because both the stored value and the argument are upper-cased before comparing.
                var existingTask = await connection.QueryFirstOrDefaultAsync<DocumentTask>(
                    "SELECT * FROM DocumentTasks WHERE UPPER(Md5Hash) = @md5Hash", new { md5Hash = upper });

                // False is returned both when a task with this hash already exists and when
                // anything throws, so the caller cannot tell these two cases apart from the result
                // alone.
                if (existingTask != null)
                {
                    _logger.LogDebug($"Task already exists for MD5: {md5Hash}");
                    return false;
                }
                // Both timestamps are taken in UTC, and the status starts as Pending, which is one
                // of the values GetPendingTasksAsync selects.
                var task = new DocumentTask
                {
                    Md5Hash = md5Hash.ToUpper(),
                    DocumentPath = documentPath,
                    DatasetId = datasetId,
                    Status = "Pending",
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                // 插入或更新任务
                var sql = @"
                    UPDATE DocumentTasks 
                    SET DocumentPath = @DocumentPath, DatasetId = @DatasetId, Status = @Status, UpdatedAt = @UpdatedAt, RetryCount = @RetryCount
                    WHERE UPPER(Md5Hash) = @Md5Hash";

                // ExecuteAsync returns the number of rows changed; the insert runs only when the
                // update matched zero rows.
                if (await connection.ExecuteAsync(sql, task) == 0)
                {
                    sql = @"
                        INSERT INTO DocumentTasks (Md5Hash, DocumentPath, Status, CreatedAt, UpdatedAt, RetryCount, DatasetId)
                        VALUES (@Md5Hash, @DocumentPath, @Status, @CreatedAt, @UpdatedAt, @RetryCount, @DatasetId)";

                    await connection.ExecuteAsync(sql, task);
                }

                _logger.LogInformation($"Created new document task for MD5: {md5Hash}");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to create task for MD5: {md5Hash}");
                return false;
            }
        }

        /// <summary>
        /// 获取待处理的任务列表
        /// </summary>
        public async Task<List<DocumentTask>> GetPendingTasksAsync()
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // Only tasks in Pending, Uploading or Processing are returned, with the oldest
                // CreatedAt first.
                var sql = @"
                    SELECT * FROM DocumentTasks 
                    WHERE Status IN ('Pending', 'Uploading', 'Processing') 
                    ORDER BY CreatedAt ASC";

                var tasks = await connection.QueryAsync<DocumentTask>(sql);
                return tasks.ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get pending tasks");
                // An empty list on failure looks the same as having no active tasks.
                return new List<DocumentTask>();
            }
        }

        /// <summary>
        /// 更新任务状态
        /// </summary>
        public async Task<bool> UpdateTaskStatusAsync(string md5Hash, string status, string? ragFlowTaskId = null, string? errorMessage = null)
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                var sql = @"
                    UPDATE DocumentTasks 
                    SET Status = @status, UpdatedAt = @updatedAt";

                var parameters = new DynamicParameters();
                parameters.Add("status", status);
                parameters.Add("updatedAt", DateTime.UtcNow);
                parameters.Add("md5Hash", md5Hash.ToUpper());

                // An optional column is appended only when a non-empty value is given, so passing
                // null or empty leaves the stored RagFlowTaskId or ErrorMessage untouched.
                // Example: ragFlowTaskId "t1" with no error gives SET Status = @status, UpdatedAt
                // = @updatedAt, RagFlowTaskId = @ragFlowTaskId, then the WHERE clause.
                if (!string.IsNullOrEmpty(ragFlowTaskId))
                {
                    sql += ", RagFlowTaskId = @ragFlowTaskId";
                    parameters.Add("ragFlowTaskId", ragFlowTaskId);
                }

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    sql += ", ErrorMessage = @errorMessage";
                    parameters.Add("errorMessage", errorMessage);
                }

                // The WHERE clause has to follow every SET fragment, so it is appended last.
                sql += " WHERE UPPER(Md5Hash) = @md5Hash";

                var result = await connection.ExecuteAsync(sql, parameters);
                // False means either that no row matched the hash or that the statement failed.
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to update task status for MD5: {md5Hash}");
                return false;
            }
        }

        /// <summary>
        /// 删除任务及其关联的数据块
        /// </summary>
        public async Task<bool> DeleteTaskAsync(string md5Hash)
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // 先删除关联的数据块
                await connection.ExecuteAsync(
                    "DELETE FROM RagFlowChunks WHERE UPPER(DocumentMd5Hash) = @md5Hash",
                    new { md5Hash = md5Hash.ToUpper() });

                // 再删除任务
                var result = await connection.ExecuteAsync(
                    "DELETE FROM DocumentTasks WHERE UPPER(Md5Hash) = @md5Hash",
                    new { md5Hash = md5Hash.ToUpper() });

                // The result reflects only the task delete: if chunks were removed but no task row
                // matched, the method still returns false.
                if (result > 0)
                {
                    _logger.LogInformation($"Deleted task and chunks for MD5: {md5Hash}");
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to delete task for MD5: {md5Hash}");
                return false;
            }
        }

        /// <summary>
        /// 清理无效的任务（文件已不存在或未下载）
        /// </summary>
        public async Task CleanupInvalidTasksAsync()
        {
            try
            {
                // Only active tasks are checked, because GetPendingTasksAsync filters by status;
                // tasks in any other status are never cleaned here.
                var allTasks = await GetPendingTasksAsync();
                // Hashes are gathered in the first loop and deleted in the second, so the list
                // being iterated is never changed during iteration.
                var invalidTasks = new List<string>();

                foreach (var task in allTasks)
                {
                    // 检查文件是否仍然存在
                    var exists = await _fileValidator.IsFileStillExistsAsync(task.Md5Hash);
                    if (!exists)
                    {
                        invalidTasks.Add(task.Md5Hash);
                    }
                }

                foreach (var md5Hash in invalidTasks)
                {
                    await DeleteTaskAsync(md5Hash);
                    // This message is logged even when DeleteTaskAsync returned false.
                    _logger.LogInformation($"Cleaned up invalid task for MD5: {md5Hash}");
                }

                if (invalidTasks.Count > 0)
                {
                    _logger.LogInformation($"Cleaned up {invalidTasks.Count} invalid tasks");
                }
            }
            catch (Exception ex)
            {
                // A throw from the validator stops the run before anything is deleted, since
                // deletes start only after every task has been checked.
                _logger.LogError(ex, "Failed to cleanup invalid tasks");
            }
        }

        /// <summary>
        /// 增加重试次数
        /// </summary>
        public async Task<bool> IncrementRetryCountAsync(string md5Hash)
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // The database adds one to the stored value inside a single UPDATE, rather than
                // the code reading the count and writing it back.
                var sql = @"
                    UPDATE DocumentTasks 
                    SET RetryCount = RetryCount + 1, UpdatedAt = @updatedAt
                    WHERE UPPER(Md5Hash) = @md5Hash";

                var result = await connection.ExecuteAsync(sql, new
                {
                    md5Hash = md5Hash.ToUpper(),
                    updatedAt = DateTime.UtcNow
                });

                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to increment retry count for MD5: {md5Hash}");
                return false;
            }
        }

        /// <summary>
        /// 获取任务详情
        /// </summary>
        public async Task<DocumentTask?> GetTaskAsync(string md5Hash)
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                var sql = "SELECT * FROM DocumentTasks WHERE UPPER(Md5Hash) = @md5Hash";
                // Returns null both when no row matches and when the query throws.
                return await connection.QueryFirstOrDefaultAsync<DocumentTask>(sql, new { md5Hash = md5Hash.ToUpper() });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to get task for MD5: {md5Hash}");
                return null;
            }
        }
    }
}
