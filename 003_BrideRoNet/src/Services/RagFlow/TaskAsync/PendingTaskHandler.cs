/*
 * Takes pending document tasks and hands them to the RAGFlow upload service, choosing which
 * workroot to pass. HandleAsync drops tasks that have no dataset id and otherwise calls
 * UploadDocumentByMd5Async. That method tries to derive the workroot from where the database file
 * sits, and falls back to the service overload without a workroot when it cannot. Outcomes are
 * only logged. HandleAsync catches every exception and returns normally, never changes the task,
 * and gives the caller no way to tell success from failure.
 */
using BrideRo.Net.Services.RagFlow;
using BrideRo.Net.Utils;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace BrideRo.Net.Services.RagFlow.TaskAsync
{
    /// <summary>
    /// Pending 状态任务处理器 - 处理待上传到 RAGFlow 的文档
    /// </summary>
    public class PendingTaskHandler : ITaskHandler
    {
        private readonly RagFlowUploadService _uploadService;
        private readonly ILogger<PendingTaskHandler> _logger;
        /// <summary>
        /// Path of the database file. Only its directory layout is read, to locate the workroot.
        /// </summary>
        private readonly string _databasePath;
        /// <summary>
        /// Shared factory used when no logger is injected, so callers may omit the logger argument.
        /// </summary>
        private static readonly ILoggerFactory _loggerFactory = Logging.Factory;

        public PendingTaskHandler(RagFlowUploadService uploadService, string databasePath, ILogger<PendingTaskHandler>? logger = null)
        {
            _uploadService = uploadService;
            _databasePath = databasePath;
            _logger = logger ?? _loggerFactory.CreateLogger<PendingTaskHandler>();
        }

        public async Task HandleAsync(BrideRo.Net.Models.DocumentTask task)
        {
            try
            {
                UnifiedLogger.LogTaskInfo(_logger, "PendingTaskHandler", "=== ENTERING HandleAsync ===", task.Md5Hash, task.Status, $"DatasetId={task.DatasetId}");

                UnifiedLogger.LogTaskInfo(_logger, "PendingTaskHandler", $"Scheduling {task.Status} task to upload service", task.Md5Hash, task.Status);

                // 检查是否有 DatasetId
                if (string.IsNullOrEmpty(task.DatasetId))
                {
                    // The task is left untouched and reported only at debug level, so skipped
                    // tasks are invisible at higher log levels.
                    UnifiedLogger.LogDebug(_logger, "PendingTaskHandler", "Task missing DatasetId, skipping processing: MD5=" + task.Md5Hash);
                    return;
                }

                // 使用 MD5 标识符和数据集ID上传文档
                var success = await UploadDocumentByMd5Async(task.Md5Hash, task.DatasetId);

                // This flag is only the service's boolean result. It is logged but never written
                // back to the task or the database.
                if (success)
                {
                    UnifiedLogger.LogTaskInfo(_logger, "PendingTaskHandler", "Task scheduling successful", task.Md5Hash, task.Status);
                }
                else
                {
                    UnifiedLogger.LogError(_logger, "PendingTaskHandler", "Task scheduling failed: MD5=" + task.Md5Hash + ", Status=" + task.Status);
                }

                UnifiedLogger.LogTaskInfo(_logger, "PendingTaskHandler", "=== EXITING HandleAsync ===", task.Md5Hash, task.Status, "Processing completed");
            }
            catch (Exception ex)
            {
                // This catch also covers the upload call, so an exception thrown by the upload
                // service ends here and does not propagate to the caller.
                UnifiedLogger.LogError(_logger, "PendingTaskHandler", ex, "Error processing " + task.Status + " task: MD5=" + task.Md5Hash);
                UnifiedLogger.LogTaskInfo(_logger, "PendingTaskHandler", "=== EXITING HandleAsync (WITH ERROR) ===", task.Md5Hash, task.Status, "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// 按 MD5 标识符上传文档到指定数据集
        /// </summary>
        /// <param name="md5Hash">文档 MD5 标识符</param>
        /// <param name="datasetId">RAGFlow 数据集ID</param>
        /// <returns>上传是否成功</returns>
        public async Task<bool> UploadDocumentByMd5Async(string md5Hash, string datasetId, System.Threading.CancellationToken cancellationToken = default)
        {
            // Chooses between the upload service overloads. A derived workroot goes to the
            // four-argument one; otherwise the overload without a workroot is used. The
            // cancellation token is forwarded unchanged in both cases.
            UnifiedLogger.LogDebug(_logger, "PendingTaskHandler", "Scheduling upload task with auto-inferred workroot: MD5=" + md5Hash);

            // 从数据库路径推断工作根目录
            var inferredWorkroot = GetWorkrootFromDatabasePath();
            if (!string.IsNullOrEmpty(inferredWorkroot))
            {
                return await _uploadService.UploadDocumentByMd5Async(md5Hash, datasetId, inferredWorkroot, cancellationToken);
            }
            else
            {
                // 如果无法推断，使用默认方式（让服务自动处理）
                return await _uploadService.UploadDocumentByMd5Async(md5Hash, datasetId, cancellationToken);
            }
        }

        /// <summary>
        /// 按 MD5 标识符上传文档到指定工作根目录下的数据集
        /// </summary>
        /// <param name="md5Hash">文档 MD5 标识符</param>
        /// <param name="datasetId">RAGFlow 数据集ID</param>
        /// <param name="workroot">工作根目录</param>
        /// <returns>上传是否成功</returns>
        public async Task<bool> UploadDocumentByMd5Async(string md5Hash, string datasetId, string workroot, System.Threading.CancellationToken cancellationToken = default)
        {
            // Skips inference and forwards the caller's workroot as given, even if it is empty.
            UnifiedLogger.LogDebug(_logger, "PendingTaskHandler", "Scheduling upload task with specified workroot: " + workroot + ", MD5=" + md5Hash);

            return await _uploadService.UploadDocumentByMd5Async(md5Hash, datasetId, workroot, cancellationToken);
        }

        /// <summary>
        /// 从数据库路径推断工作根目录
        /// </summary>
        /// <returns>推断的工作根目录，如果无法推断则返回null</returns>
        private string? GetWorkrootFromDatabasePath()
        {
            try
            {
                // Example: a database at "/data/proj/.workdata/tasks.db" gives dbDirectory
                // "/data/proj/.workdata". That ends in ".workdata", so the workroot is
                // "/data/proj". A database at "/data/tasks.db" yields null and a warning.
                var dbDirectory = Path.GetDirectoryName(_databasePath);
                // Path.GetDirectoryName returns null for a null path or a root path, and both
                // cases take the warning branch.
                if (dbDirectory != null && dbDirectory.EndsWith(".workdata"))
                {
                    return Path.GetDirectoryName(dbDirectory);
                }
                else
                {
                    UnifiedLogger.LogWarn(_logger, "PendingTaskHandler", "Cannot infer workroot from database path: " + _databasePath);
                    return null;
                }
            }
            catch (Exception ex)
            {
                // Any exception from path handling is logged and treated the same as an
                // unrecognized layout, returning null.
                UnifiedLogger.LogError(_logger, "PendingTaskHandler", ex, "Error inferring workroot from database path");
                return null;
            }
        }
    }
}
