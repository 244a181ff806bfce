/*
 * Runs a request-scoped API action that starts, stops and reports on a file monitor for a work
 * root, with optional RagFlow polling. Execute picks an action, defaulting to start, runs the
 * matching method by blocking on its task, and turns the anonymous result into a success or system
 * error through WrapResult. The services live in static fields so that later requests can reach
 * them. Start first tears down any running services through StopAllServices, then builds the
 * monitor, builds the RagFlow service and poller when configured, and schedules a background
 * vector store warm-up.
 */
using System;
using System.Threading.Tasks;
using BrideRo.Net.Services.FileMonitor;
using BrideRo.Net.Services.RagFlow;
using BrideRo.Net.Services;
using BrideRo.Net.Utils;
using Microsoft.Extensions.Logging;

namespace BrideRo.Net.ApiMethods
{
    [ApiMethod("HybridFileMonitor", Description = "Hybrid file monitoring with real-time and backup scan", Module = "HybridFileMonitor")]
    public class HybridFileMonitorApiMethod : ApiMethodBase
    {
        // ApiMethod 按请求创建并在请求结束时释放；start 创建的服务须留给后续的 stop/stats/ragflow_* 请求
        private static HybridFileMonitorService? _hybridMonitorService;
        /// <summary>
        /// Set only when RagFlow is configured and both RagFlow objects were built; null makes the
        /// ragflow_* actions answer that polling is not running.
        /// </summary>
        private static RagFlowPollingService? _ragFlowPollingService;
        /// <summary>
        /// Handed to the poller at start. StopAllServices disposes the poller before this service,
        /// so the poller is stopped before the service it uses goes away.
        /// </summary>
        private static RagFlowService? _ragFlowService;
        private readonly ILogger<HybridFileMonitorApiMethod> _logger;
        /// <summary>
        /// Shared by all instances and used only when no logger is injected; it writes to the
        /// console at Information level and above.
        /// </summary>
        private static readonly ILoggerFactory _loggerFactory = LoggerFactory.Create(builder =>
            builder.AddConsole().SetMinimumLevel(LogLevel.Information));

        public HybridFileMonitorApiMethod(ILogger<HybridFileMonitorApiMethod>? logger = null)
        {
            _logger = logger ?? _loggerFactory.CreateLogger<HybridFileMonitorApiMethod>();
        }

        public override object Execute(string workroot, dynamic? parameters)
        {
            try
            {
                // A null parameters object or a missing action both yield "start". ToLower makes
                // matching case-insensitive, so "STOP" selects stop.
                string action = parameters?.action ?? "start";

                switch (action.ToLower())
                {
                    case "start":
                        // Each method returns an already-completed Task.FromResult, so .Result
                        // does not wait here. The methods also catch their own exceptions and
                        // return an error object, which WrapResult turns into a system error.
                        return WrapResult(StartHybridMonitoringWithRagFlowAsync(workroot, parameters).Result);
                    case "stop":
                        return WrapResult(StopHybridMonitoringAsync().Result);
                    case "stats":
                        return WrapResult(GetHybridMonitoringStatsAsync().Result);
                    case "restart":
                        return WrapResult(RestartRealTimeMonitoringAsync().Result);
                    case "ragflow_status":
                        return WrapResult(GetRagFlowStatusAsync().Result);
                    case "ragflow_report":
                        return WrapResult(GetRagFlowReportAsync().Result);
                    case "ragflow_trigger":
                        return WrapResult(TriggerRagFlowCheckAsync().Result);
                    default:
                        // An unknown action is the one case reported through FailResult with
                        // INVALID_PARAMETERS rather than as a system error.
                        return FailResult("INVALID_PARAMETERS", $"Unknown action: {action}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing HybridFileMonitorApiMethod");
                // Reached only by exceptions outside the action methods, such as a failed dynamic
                // member lookup or conversion while reading the action.
                return SystemErrorResult($"Execution failed: {ex.Message}", ex.StackTrace);
            }
        }

        /// <summary>
        /// Not async: it does its work synchronously and wraps the outcome in a completed task. An
        /// invalid work root returns before StopAllServices runs, so services that are already
        /// running keep running in that case.
        /// </summary>
        public Task<object> StartHybridMonitoringWithRagFlowAsync(string workRoot, dynamic? parameters)
        {
            try
            {
                // 验证workroot
                if (!PathUtils.IsValidWorkroot(workRoot))
                    return Task.FromResult<object>(new { error = "Invalid workroot directory" });

                // 获取RagFlow配置
                string monitorPath = parameters?.monitorPath ?? "";
                // Missing values become empty strings. RagFlow is started only when both the base
                // URL and the API key are non-empty, while an empty datasetId is passed on
                // unchanged.
                string ragFlowBaseUrl = parameters?.ragFlowBaseUrl ?? "";
                string ragFlowApiKey = parameters?.ragFlowApiKey ?? "";
                string datasetId = parameters?.datasetId ?? "";
                // A missing interval becomes 10 seconds and is passed to the poller as is.
                int pollIntervalSeconds = parameters?.pollIntervalSeconds ?? 10;

                // 停止现有的监控服务
                StopAllServices();

                // 启动混合监控服务
                _hybridMonitorService = new HybridFileMonitorService(workRoot, monitorPath);
                // Read right after construction, so the response's status block shows the
                // monitor's state at the moment it started.
                var stats = _hybridMonitorService.GetStats();

                _logger.LogInformation("Hybrid file monitoring started for {WorkRoot}", workRoot);

                // 启动RagFlow轮询服务
                bool ragFlowRunning = !string.IsNullOrEmpty(ragFlowBaseUrl) && !string.IsNullOrEmpty(ragFlowApiKey);
                // Ends up as "disabled", "enabled" or "failed: <message>". A RagFlow failure is
                // caught below and does not fail the start, so the monitor keeps running and the
                // response still reports success.
                string ragFlowStatus = "disabled";
                if (ragFlowRunning)
                {
                    try
                    {
                        // The same database path goes to both the RagFlow service and the poller.
                        var dbPath = WorkspaceDatabaseManager.GetDatabasePath(workRoot);
                        // 交给 VectorSearch 为该工作根缓存的向量存储，移除文件时一并软删除其向量
                        _ragFlowService = new RagFlowService(ragFlowBaseUrl, ragFlowApiKey, dbPath, null, true,
                            new VectorSearchApiMethod().GetVectorStoreServiceAsync(workRoot).GetAwaiter().GetResult());
                        // If this constructor throws after the RagFlow service was created,
                        // _ragFlowService stays set while the poller stays null. The next stop or
                        // start still disposes it.
                        _ragFlowPollingService = new RagFlowPollingService(dbPath, _ragFlowService, datasetId, null, pollIntervalSeconds);
                        ragFlowStatus = "enabled";
                        _logger.LogInformation("RagFlow polling service started with interval: {Interval}s", pollIntervalSeconds);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to start RagFlow services");
                        ragFlowStatus = $"failed: {ex.Message}";
                    }
                }

                // 向量存储在后台异步预热，不阻塞监控启动
                _ = Task.Run(() => WarmupVectorStoreAsync(workRoot));

                // The warm-up is not awaited, so the response always says "warming_up". The real
                // outcome appears only in the log written by WarmupVectorStoreAsync.
                return Task.FromResult<object>(new
                {
                    success = "Hybrid file monitoring with RagFlow started successfully",
                    workRoot = workRoot,
                    monitorPath = monitorPath,
                    vectorStoreInitialization = new
                    {
                        status = "warming_up",
                        message = "Vector store warm-up scheduled in background for RagFlow integration"
                    },
                    ragFlow = new
                    {
                        status = ragFlowStatus,
                        baseUrl = ragFlowBaseUrl,
                        datasetId = datasetId,
                        pollIntervalSeconds = pollIntervalSeconds
                    },
                    status = new
                    {
                        isRealTimeActive = stats.IsRealTimeMonitoringActive,
                        realTimeEvents = stats.RealTimeEventsCount,
                        backupScanEvents = stats.BackupScanEventsCount,
                        pendingChanges = stats.PendingChangesCount
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error starting hybrid monitoring with RagFlow");
                // StopAllServices has already run by this point, so a failure here leaves no
                // monitor running. For example, if the monitor constructor throws,
                // _hybridMonitorService stays null.
                return Task.FromResult<object>(new { error = $"Failed to start monitoring: {ex.Message}" });
            }
        }

        public Task<object> StopHybridMonitoringAsync()
        {
            try
            {
                // Captured before StopAllServices clears the field. When nothing was running,
                // stats is null and finalStats becomes null, yet the call still reports success.
                var stats = _hybridMonitorService?.GetStats();
                // Also captured before the fields are cleared.
                var ragFlowWasRunning = _ragFlowPollingService != null;

                StopAllServices();

                _logger.LogInformation("All monitoring services stopped");

                return Task.FromResult<object>(new
                {
                    success = "All monitoring services stopped successfully",
                    wasRagFlowRunning = ragFlowWasRunning,
                    finalStats = stats != null ? new
                    {
                        realTimeEvents = stats.RealTimeEventsCount,
                        backupScanEvents = stats.BackupScanEventsCount,
                        lastRealTimeEvent = stats.LastRealTimeEvent,
                        lastBackupScan = stats.LastBackupScan,
                        watcherRetryCount = stats.WatcherRetryCount
                    } : null
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping monitoring services");
                return Task.FromResult<object>(new { error = $"Failed to stop monitoring services: {ex.Message}" });
            }
        }

        public Task<object> GetHybridMonitoringStatsAsync()
        {
            try
            {
                if (_hybridMonitorService == null)
                {
                    // Carries isRunning, so WrapResult returns this as a success rather than an
                    // error.
                    return Task.FromResult<object>(new
                    {
                        error = "No hybrid monitoring service running",
                        isRunning = false
                    });
                }

                var stats = _hybridMonitorService.GetStats();

                // Each rate is that counter's share of all events, as a percentage. For example,
                // 30 real-time and 10 backup events give 30/40*100 = 75 and 10/40*100 = 25. Both
                // are 0 when the total is 0, which avoids dividing by zero.
                return Task.FromResult<object>(new
                {
                    success = "Hybrid monitoring stats retrieved successfully",
                    isRunning = true,
                    stats = new
                    {
                        isRealTimeActive = stats.IsRealTimeMonitoringActive,
                        realTimeEventsCount = stats.RealTimeEventsCount,
                        backupScanEventsCount = stats.BackupScanEventsCount,
                        lastRealTimeEvent = stats.LastRealTimeEvent,
                        lastBackupScan = stats.LastBackupScan,
                        watcherRetryCount = stats.WatcherRetryCount,
                        pendingChangesCount = stats.PendingChangesCount,
                        realTimeHitRate = stats.RealTimeEventsCount + stats.BackupScanEventsCount > 0 ?
                            (double)stats.RealTimeEventsCount / (stats.RealTimeEventsCount + stats.BackupScanEventsCount) * 100 : 0,
                        backupScanRate = stats.RealTimeEventsCount + stats.BackupScanEventsCount > 0 ?
                            (double)stats.BackupScanEventsCount / (stats.RealTimeEventsCount + stats.BackupScanEventsCount) * 100 : 0
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting hybrid monitoring stats");
                return Task.FromResult<object>(new { error = $"Failed to get stats: {ex.Message}" });
            }
        }

        public Task<object> RestartRealTimeMonitoringAsync()
        {
            try
            {
                if (_hybridMonitorService == null)
                {
                    // Has no isRunning property, so WrapResult reports this as a system error,
                    // unlike the same case in the stats action.
                    return Task.FromResult<object>(new { error = "No hybrid monitoring service running" });
                }

                // The response is built only from GetStats: current real-time activity and watcher
                // retry count.
                var stats = _hybridMonitorService.GetStats();

                return Task.FromResult<object>(new
                {
                    success = "Real-time monitoring restart requested",
                    restarted = new
                    {
                        realTimeIsActive = stats.IsRealTimeMonitoringActive,
                        watcherRetryCount = stats.WatcherRetryCount
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error restarting real-time monitoring");
                return Task.FromResult<object>(new { error = $"Failed to restart real-time monitoring: {ex.Message}" });
            }
        }

        public Task<object> GetRagFlowStatusAsync()
        {
            try
            {
                if (_ragFlowPollingService == null)
                {
                    // Carries isRunning, so a stopped poller is reported to the caller as a
                    // successful status answer.
                    return Task.FromResult<object>(new { isRunning = false, error = "RagFlow polling service is not running" });
                }

                // The two async queries block one after the other on the request thread.
                var unprocessedCount = _ragFlowPollingService.GetUnprocessedFileCountAsync().Result;
                var allProcessed = _ragFlowPollingService.AreAllFilesProcessedAsync().Result;

                // checkedAt uses local time in a sortable year-month-day 24-hour format.
                return Task.FromResult<object>(new
                {
                    isRunning = true,
                    unprocessedFilesCount = unprocessedCount,
                    allFilesProcessed = allProcessed,
                    checkedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting RagFlow status");
                return Task.FromResult<object>(new { error = $"Failed to get RagFlow status: {ex.Message}" });
            }
        }

        public Task<object> GetRagFlowReportAsync()
        {
            try
            {
                if (_ragFlowPollingService == null)
                {
                    return Task.FromResult<object>(new { error = "RagFlow polling service is not running" });
                }

                // Blocks until the manual check finishes, then passes its report through
                // unchanged.
                var report = _ragFlowPollingService.ManualCheckAsync().Result;
                return Task.FromResult<object>(new
                {
                    report = report,
                    generatedAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting RagFlow report");
                return Task.FromResult<object>(new { error = $"Failed to get RagFlow report: {ex.Message}" });
            }
        }

        public Task<object> TriggerRagFlowCheckAsync()
        {
            try
            {
                if (_ragFlowPollingService == null)
                {
                    return Task.FromResult<object>(new { error = "RagFlow polling service is not running" });
                }

                // Wait blocks until the trigger finishes. A failure arrives wrapped in an
                // AggregateException, so the returned message is that wrapper's message.
                _ragFlowPollingService.TriggerCheckAsync().Wait();
                return Task.FromResult<object>(new
                {
                    success = "RagFlow check triggered successfully",
                    triggeredAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error triggering RagFlow check");
                return Task.FromResult<object>(new { error = $"Failed to trigger RagFlow check: {ex.Message}" });
            }
        }

        /// <summary>
        /// Decides between success and error by reflecting on the anonymous result's properties.
        /// </summary>
        private object WrapResult(object result)
        {
            // 带 isRunning 的是状态应答（未运行不是失败）
            var error = result?.GetType().GetProperty("isRunning") == null ? result?.GetType().GetProperty("error")?.GetValue(result) as string : null;
            return error != null ? SystemErrorResult(error, null) : SuccessResult(result);
        }

        /// <summary>
        /// Tears down in dependency order: the poller, then the RagFlow service, then the monitor.
        /// Each field is cleared only after its disposal succeeds. One try covers all three, so an
        /// exception, for example from the poller's Stop, skips the later disposals and leaves
        /// those fields set. It is only logged.
        /// </summary>
        private void StopAllServices()
        {
            try
            {
                if (_ragFlowPollingService != null)
                {
                    _ragFlowPollingService.Stop();
                    _ragFlowPollingService.Dispose();
                    _ragFlowPollingService = null;
                }

                if (_ragFlowService != null)
                {
                    _ragFlowService.Dispose();
                    _ragFlowService = null;
                }

                if (_hybridMonitorService != null)
                {
                    _hybridMonitorService.Dispose();
                    _hybridMonitorService = null;
                }

                _logger.LogInformation("All services stopped");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping services");
            }
        }

        /// <summary>
        /// Run vector store warm-up in background so monitoring startup is not blocked.
        /// Does NOT block the main monitoring flow - failures are logged only.
        /// </summary>
        private async Task WarmupVectorStoreAsync(string workRoot)
        {
            try
            {
                _logger.LogInformation("后台开始预热向量存储: {WorkRoot}", workRoot);
                var vectorSearchApi = new VectorSearchApiMethod();
                // Sent as dynamic parameters to VectorSearchApiMethod's initialize action.
                // forceReinitialize is passed as the string "false".
                var initPayload = new { action = "initialize", forceReinitialize = "false" };
                // Moves the synchronous Execute call onto the thread pool so this method can await
                // it.
                var result = await Task.Run(() => vectorSearchApi.Execute(workRoot, initPayload));
                // Only null is treated as a problem; any non-null result, whatever its content, is
                // logged as a completed warm-up.
                if (result != null)
                    _logger.LogInformation("后台向量存储预热完成");
                else
                    _logger.LogWarning("后台向量存储预热返回 null");
            }
            catch (Exception ex)
            {
                // Logged as a warning only; the exception never reaches the start request, which
                // has already returned.
                _logger.LogWarning(ex, "后台向量存储预热失败，后续将依赖按需初始化");
            }
        }

        public override void Dispose()
        {
            // 监控服务在请求之间保留，由 stop（或下一次 start）停止
            base.Dispose();
        }
    }
}
