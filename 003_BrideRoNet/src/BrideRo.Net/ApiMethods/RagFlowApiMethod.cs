/*
 * Exposes RagFlow setup and status as a single API action, dispatched by the "action" parameter.
 * Execute checks the workroot and routes to one handler per action. The handlers share two static
 * dictionaries keyed by workroot: one holds the RagFlowService and the other its
 * RagFlowPollingService. "initialize" must run first, because every other action except
 * "service_status" answers with a failure message until the workroot has a registered service.
 */
using BrideRo.Net.Services;
using BrideRo.Net.Services.RagFlow;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using BrideRo.Net.Utils;

namespace BrideRo.Net.ApiMethods
{
    /// <summary>
    /// API method for RagFlow document processing and knowledge base management
    /// </summary>
    [ApiMethod("RagFlow", Description = "RagFlow document processing and knowledge base management", Module = "RagFlow")]
    public class RagFlowApiMethod : ApiMethodBase
    {
        /// <summary>
        /// Falls back to a logger from the shared factory when none is injected, so it is never
        /// null after construction.
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger<RagFlowApiMethod> _logger;
        private static readonly ILoggerFactory _loggerFactory = Logging.Factory;
        /// <summary>
        /// Static, so every instance of this class sees the same services; an entry lives until a
        /// later "initialize" for the same workroot replaces it.
        /// </summary>
        private static readonly Dictionary<string, RagFlowService> _services = new();
        // 轮询服务为 FileMonitorItems 中的文件创建带 datasetId 的任务（与 HybridFileMonitor start 相同）
        private static readonly Dictionary<string, RagFlowPollingService> _pollingServices = new();

        /// <summary>
        /// The optional logger lets the class be created without dependency injection, as the API
        /// method registry may do.
        /// </summary>
        public RagFlowApiMethod(Microsoft.Extensions.Logging.ILogger<RagFlowApiMethod> logger = null)
        {
            _logger = logger ?? _loggerFactory.CreateLogger<RagFlowApiMethod>();
        }

        public override object Execute(string workroot, dynamic parameters)
        {
            try
            {
                // Rejects a bad workroot before any action runs, so no handler ever sees an
                // invalid workroot as a dictionary key.
                if (!PathUtils.IsValidWorkroot(workroot))
                {
                    return FailResult("INVALID_PARAMETERS", $"Invalid workroot: {workroot}");
                }

                string action = GetParameterValue(parameters, "action", "");

                // The action is matched case-insensitively, so "Upload" and "UPLOAD" both reach
                // UploadDocument. A missing action becomes "" and falls to the unknown-action
                // branch. Each handler's anonymous object is wrapped by SuccessResult whatever its
                // own Success field says, so callers must read that inner field.
                return action.ToLower() switch
                {
                    "upload" => SuccessResult(UploadDocument(workroot, parameters)),
                    "initialize" => SuccessResult(InitializeService(workroot, parameters)),
                    "trigger_polling" => SuccessResult(TriggerPolling(workroot)),
                    "service_status" => SuccessResult(GetServiceStatus(workroot)),
                    _ => FailResult("INVALID_PARAMETERS", $"Unknown action: {action}")
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "RagFlowApiMethod execution failed");
                // Only exceptions that escape a handler land here; each handler catches its own
                // failures and returns them as Success = false.
                return SystemErrorResult(ex.Message, ex.StackTrace);
            }
        }

        private object InitializeService(string workroot, dynamic parameters)
        {
            try
            {
                // All three values are read as strings. A missing key gives "", so the
                // required-field check below treats missing and empty alike; datasetId may stay
                // empty.
                string url = GetParameterValue(parameters, "url", "");
                string apiKey = GetParameterValue(parameters, "apiKey", "");
                string datasetId = GetParameterValue(parameters, "datasetId", "");

                if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(apiKey))
                {
                    return new { Success = false, Message = "URL and API key are required" };
                }

                // The database path is computed once and shared by the new service and its polling
                // service, so both work on the same workspace database.
                string dbPath = WorkspaceDatabaseManager.GetDatabasePath(workroot);
                // 再次初始化时先停止旧的服务，避免两个定时器处理同一批任务
                if (_pollingServices.Remove(workroot, out var oldPolling)) oldPolling.Dispose();
                // The polling service is disposed before the service it was built with, so it
                // stops before that service goes away.
                if (_services.Remove(workroot, out var oldService)) oldService.Dispose();

                // 交给 VectorSearch 为该工作根缓存的向量存储，移除文件时一并软删除其向量
                var service = new RagFlowService(url, apiKey, dbPath, null, enablePolling: true,
                    vectorStoreService: new VectorSearchApiMethod().GetVectorStoreServiceAsync(workroot).GetAwaiter().GetResult());
                // Registration happens only after construction succeeds. If the constructor or the
                // vector store lookup throws, the workroot is left with no service at all, because
                // the old entries were already removed above.
                _services[workroot] = service;
                // The datasetId given here, which may be empty, is the one the polling service
                // uses for the tasks it creates.
                _pollingServices[workroot] = new RagFlowPollingService(dbPath, service, datasetId);

                // Note: Auto-polling is managed by the service itself

                return new { Success = true, Message = "RagFlow service initialized with polling enabled", workroot, dbPath, PollingEnabled = true, PollingInterval = "10 seconds" };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize RagFlow service for workroot: {Workroot}", workroot);
                return new { Success = false, Message = ex.Message };
            }
        }

        private object UploadDocument(string workroot, dynamic parameters)
        {
            try
            {
                // The lookup uses the workroot string exactly as passed, so another spelling of
                // the same folder counts as uninitialized.
                if (!_services.TryGetValue(workroot, out var service))
                {
                    return new { Success = false, Message = "RagFlow service not initialized. Call 'initialize' first." };
                }

                string filePath = GetParameterValue(parameters, "filePath", "");
                string datasetId = GetParameterValue(parameters, "datasetId", "");
                string md5 = GetParameterValue(parameters, "md5", "");

                // If MD5 not provided, calculate it
                if (string.IsNullOrEmpty(md5))
                {
                    // A caller-supplied md5 skips the file check entirely, so filePath may then be
                    // empty or point to a missing file.
                    if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    {
                        return new { Success = false, Message = "Valid file path or MD5 hash is required" };
                    }
                    // Hashing happens before the datasetId check, so a request without a dataset
                    // still reads the whole file first.
                    md5 = ComputeMd5Hash(filePath);
                }

                if (string.IsNullOrEmpty(datasetId))
                {
                    return new { Success = false, Message = "Dataset ID is required" };
                }

                return new { Success = false, Message = "Upload functionality moved to PendingTaskHandler. Use RagFlowService directly for uploads.", MD5 = md5, FilePath = filePath, DatasetId = datasetId };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to upload document for workroot: {Workroot}", workroot);
                return new { Success = false, Message = ex.Message };
            }
        }

        private dynamic TriggerPolling(string workroot)
        {
            try
            {
                // Only confirms that the workroot has a registered service; the service itself is
                // not called.
                if (!_services.TryGetValue(workroot, out var service))
                {
                    return new { Success = false, Message = "RagFlow service not initialized. Call 'initialize' first." };
                }

                // Polling is automatically managed by the service
                return new { Success = true, Message = "RagFlow service is running with automatic polling enabled", workroot };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to trigger polling for workroot: {Workroot}", workroot);
                return new { Success = false, Message = ex.Message };
            }
        }

        private dynamic GetServiceStatus(string workroot)
        {
            try
            {
                // Being registered is taken as running; nothing checks the service's own state, so
                // both flags below always carry the same value.
                bool isRunning = _services.ContainsKey(workroot);

                return new
                {
                    Success = true,
                    Workroot = workroot,
                    ServiceRunning = isRunning,
                    PollingActive = isRunning, // Service always has polling enabled when initialized
                    Message = isRunning ? "Service is running" : "Service not initialized"
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get service status for workroot: {Workroot}", workroot);
                return new { Success = false, Message = ex.Message };
            }
        }

        /// <summary>
        /// Tries JObject first, then Dictionary&lt;string, object&gt;, then reflection, and returns
        /// the first match as a string. For example, a dictionary {"datasetId": 42} gives "42",
        /// while a present key with a null value gives defaultValue. Any failure is logged and
        /// turned into defaultValue, so this method never throws.
        /// </summary>
        private string GetParameterValue(dynamic parameters, string key, string defaultValue)
        {
            try
            {
                if (parameters == null) return defaultValue;

                // Handle Newtonsoft.Json.Linq.JObject (used by API)
                if (parameters is Newtonsoft.Json.Linq.JObject jObject)
                {
                    return jObject[key]?.ToString() ?? defaultValue;
                }

                // Handle Dictionary<string, object>
                if (parameters is Dictionary<string, object> dict)
                {
                    return dict.TryGetValue(key, out var value) ? value?.ToString() ?? defaultValue : defaultValue;
                }

                // Handle dynamic objects
                try
                {
                    // The exact-case property lookup returns null rather than throwing when the
                    // name is absent. The case-insensitive retry below therefore runs only when
                    // this lookup throws, not when a property is merely spelled with different
                    // case.
                    var property = parameters.GetType().GetProperty(key);
                    return property?.GetValue(parameters)?.ToString() ?? defaultValue;
                }
                catch
                {
                    var property = parameters.GetType().GetProperty(key, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (property != null)
                    {
                        return property.GetValue(parameters)?.ToString() ?? defaultValue;
                    }
                }

                return defaultValue;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to get parameter '{Key}', using default value", key);
                return defaultValue;
            }
        }

        private string ComputeMd5Hash(string filePath)
        {
            using var md5 = MD5.Create();
            using var stream = File.OpenRead(filePath);
            var hash = md5.ComputeHash(stream);
            // MD5 yields 16 bytes. BitConverter renders them as 16 hex pairs joined by dashes (47
            // characters), and dropping the dashes leaves 32 uppercase hex characters.
            return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
        }
    }
}
