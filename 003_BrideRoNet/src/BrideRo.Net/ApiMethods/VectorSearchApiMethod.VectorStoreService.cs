/*
 * Keeps one initialized vector store service per workroot and uses it to copy chunk rows from the
 * workspace SQLite database into the vector store. GetVectorStoreServiceAsync looks up a
 * lock-guarded cache shared with the static ClearAllVectorStoreCache. On a miss it builds and
 * initializes a service outside the lock, then caches it unless another caller stored one first.
 * InitializeVectorStore blocks on a worker task that may evict the cached entry, fetches the
 * service, reads distinct document hashes from RagFlowChunks, loads each document's chunks and
 * upserts them. GetIntParameterValue reads integer options and falls back to a default.
 */
using System.Text.Json;
using BrideRo.Net.Services.VectorStore;
using BrideRo.Net.Services.RagFlow;
using BrideRo.Net.Services;
using BrideRo.Net.Utils;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using RagFlowSdk.Net.Models;
using Dapper;

namespace BrideRo.Net.ApiMethods
{
    /// <summary>
    /// 向量搜索API方法
    /// 提供文档块的向量搜索和语义相似性查询功能
    /// </summary>
    public partial class VectorSearchApiMethod : ApiMethodBase
    {
        /// <summary>
        /// 获取参数值（整数类型）
        /// </summary>
        private int GetIntParameterValue(object? parameters, string key, int defaultValue = 0)
        {
            // Null parameters return the default without logging.
            if (parameters == null) return defaultValue;

            try
            {
                // Non-JObject input, such as an anonymous object or dictionary, is converted with
                // JObject.FromObject. If conversion throws, the string from GetParameterValue is
                // parsed instead.
                if (parameters is not JObject paramObj)
                {
                    try
                    {
                        paramObj = JObject.FromObject(parameters);
                    }
                    catch
                    {
                        // 如果不是 JObject，尝试直接解析为整数字符串
                        var paramString = GetParameterValue(parameters, key, defaultValue.ToString());
                        // A value like "abc" fails TryParse and yields the default.
                        return int.TryParse(paramString, out int parsedValue) ? parsedValue : defaultValue;
                    }
                }

                var value = paramObj[key];
                if (value != null)
                {
                    // Integer tokens are read directly. Other tokens go through their text, so
                    // "20" gives 20, while 2.5 or "x" fail the parse. These cases, and a missing
                    // key, return the default.
                    if (value.Type == JTokenType.Integer)
                    {
                        return value.Value<int>();
                    }
                    else if (int.TryParse(value.ToString(), out var parsedInt))
                    {
                        return parsedInt;
                    }
                }

                return defaultValue;
            }
            catch (Exception ex)
            {
                // Any exception while reading the token is logged here, and the default is
                // returned.
                _logger.LogWarning(ex, "获取整数参数 {Key} 时发生错误，使用默认值: {DefaultValue}", key, defaultValue);
                return defaultValue;
            }
        }

        /// <summary>
        /// 获取或创建向量存储服务实例
        /// </summary>
        /// <param name="workroot">工作根路径</param>
        /// <returns>向量存储服务实例</returns>
        internal async Task<IRagFlowVectorStoreService> GetVectorStoreServiceAsync(string workroot)
        {
            // The lock cannot be held across await, so only the lookup and the later store run
            // under it.
            lock (_cacheLock)
            {
                if (_vectorStoreCache.TryGetValue(workroot, out var cachedService))
                {
                    UnifiedLogger.LogDebug(_logger, "使用缓存的向量存储服务实例，工作根路径: {Workroot}", workroot);
                    return cachedService;
                }
            }

            // Two concurrent misses for the same workroot can each build and initialize a service.
            // Only the first to reach the second lock is cached.
            _logger.LogInformation("创建新的向量存储服务实例，工作根路径: {Workroot}", workroot);

            // 直接创建向量存储服务所需的组件
            var workspaceDbPath = WorkspaceDatabaseManager.GetDatabasePath(workroot);
            // This is the same database file that GetDatabaseService and the sync query open.
            var dbConnectionString = $"Data Source={workspaceDbPath}";

            // 创建日志记录器
            var vectorStoreLogger = LoggerFactory.Create(builder => { }).CreateLogger<RagFlowVectorStoreService>();

            // 直接创建向量存储服务，不依赖 DI 容器
            var vectorStoreService = new RagFlowVectorStoreService(vectorStoreLogger, dbConnectionString, null);

            // 初始化向量存储服务
            await vectorStoreService.InitializeAsync();

            // 缓存服务实例
            lock (_cacheLock)
            {
                // Keeps the instance already cached by a faster caller rather than overwriting it.
                if (!_vectorStoreCache.ContainsKey(workroot))
                {
                    _vectorStoreCache[workroot] = vectorStoreService;
                    _logger.LogInformation("向量存储服务实例已缓存，工作根路径: {Workroot}", workroot);
                }
            }

            // Returns this call's own instance even when it lost the race and was not cached.
            return vectorStoreService;
        }

        /// <summary>
        /// 清理指定工作根路径的向量存储服务缓存
        /// </summary>
        /// <param name="workroot">工作根路径</param>
        private void ClearVectorStoreCache(string workroot)
        {
            lock (_cacheLock)
            {
                // Remove returns false for an unknown workroot, so only actual removals are
                // logged.
                if (_vectorStoreCache.Remove(workroot))
                {
                    _logger.LogInformation("已清理向量存储服务缓存，工作根路径: {Workroot}", workroot);
                }
            }
        }

        /// <summary>
        /// 清理所有向量存储服务缓存
        /// </summary>
        public static void ClearAllVectorStoreCache()
        {
            lock (_cacheLock)
            {
                // A static method uses _vectorStoreCache and _cacheLock here, so the cache and
                // lock are shared by every instance of this class.
                _vectorStoreCache.Clear();
            }
        }

        /// <summary>
        /// 获取数据库服务实例
        /// </summary>
        /// <param name="workroot">工作根路径</param>
        /// <returns>数据库服务实例</returns>
        private IRagFlowDatabaseService GetDatabaseService(string workroot)
        {
            // Builds a new, uncached database service on each call, using a logger factory with no
            // providers.
            var workspaceDbPath = WorkspaceDatabaseManager.GetDatabasePath(workroot);
            var loggerFactory = LoggerFactory.Create(builder => { });
            var logger = loggerFactory.CreateLogger<RagFlowDatabaseService>();
            return new RagFlowDatabaseService(workspaceDbPath, logger);
        }

        /// <summary>
        /// 初始化向量存储服务（简化版本，不依赖 DI 容器）
        /// </summary>
        /// <param name="workroot">工作根路径</param>
        /// <param name="parameters">请求参数</param>
        /// <returns>操作结果</returns>
        private object InitializeVectorStore(string? workroot, object? parameters)
        {
            // The async work runs on a thread-pool thread while the calling thread waits on it
            // below.
            var task = Task.Run(async () =>
            {
                // 检查是否需要强制重新初始化
                var forceReinitialize = GetBoolParameterValue(parameters, "forceReinitialize", false);
                // Evicting the cached entry makes the next fetch build a new service and run
                // InitializeAsync again.
                if (forceReinitialize)
                {
                    _logger.LogInformation("强制重新初始化，清理向量存储服务缓存");
                    ClearVectorStoreCache(workroot!);
                }

                // 获取向量存储服务实例（内部已经调用了 InitializeAsync）
                var vectorStoreService = await GetVectorStoreServiceAsync(workroot!);

                // 获取数据库服务
                var databaseService = GetDatabaseService(workroot!);

                // 从参数中获取是否同步现有数据
                var shouldSyncExisting = GetParameterValue(parameters, "syncExisting", "true").ToLower() == "true";
                // Both counters stay 0 when syncing is off or the query fails.
                int processedChunks = 0;
                int processedDocuments = 0;

                // The flag defaults to "true" and is compared case-insensitively, so "TRUE" syncs
                // but "yes" or "1" does not.
                if (shouldSyncExisting)
                {
                    _logger.LogInformation("开始从 RagFlowChunks 表同步数据到向量存储...");

                    try
                    {
                        // 直接使用 SQLite 连接，避免依赖 DI 容器
                        var workspaceDbPath = WorkspaceDatabaseManager.GetDatabasePath(workroot!);
                        // Dapper opens this closed connection for the query; the using disposes it
                        // when the task body ends.
                        using var connection = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={workspaceDbPath}");

                        // 直接从 RagFlowChunks 表获取需要同步的数据
                        var documentsQuery = @"
                            SELECT DISTINCT DocumentMd5Hash, DocumentId 
                            FROM RagFlowChunks 
                            WHERE IsDeleted = 0 AND DocumentMd5Hash IS NOT NULL AND DocumentMd5Hash != ''
                            ORDER BY CreatedAt DESC";

                        // Columns map to the tuple by position, so the hash column must stay
                        // first.
                        var documents = await connection.QueryAsync<(string Md5Hash, string DocumentId)>(documentsQuery);

                        // DISTINCT applies to the hash and id pair. A hash stored under two
                        // DocumentIds yields two rows, and its chunks, fetched by hash, are
                        // upserted once for each id.
                        foreach (var doc in documents)
                        {
                            var md5Hash = doc.Md5Hash;
                            var documentId = doc.DocumentId;

                            try
                            {
                                // 获取该文档的所有文档块
                                var chunks = await databaseService.GetRagFlowChunksByMd5HashAsync(md5Hash);

                                // Hashes with no chunks are skipped and not counted.
                                if (chunks.Any())
                                {
                                    // 将本地数据转换为 RagFlowChunk 格式
                                    var ragFlowChunks = chunks.Select(c => new RagFlowSdk.Net.Models.RagFlowChunk
                                    {
                                        Id = c.ChunkId,
                                        Content = c.Content,
                                        DocumentId = c.DocumentId,
                                        DocumentKeyword = c.DocumentKeyword,
                                        ImportantKeywords = !string.IsNullOrEmpty(c.ImportantKeywords)
                                            ? JsonSerializer.Deserialize<List<string>>(c.ImportantKeywords)
                                            : new List<string>(),
                                        DocnmKwd = c.DocnmKwd,
                                        Available = c.Available,
                                        CreatedAt = c.CreatedAt?.ToString("O")
                                    });

                                    // 同步到向量存储
                                    await vectorStoreService.UpsertChunksAsync(md5Hash, documentId, ragFlowChunks);
                                    // ragFlowChunks is a lazy Select, so each Count() re-runs the
                                    // projection, including the keyword JSON deserialization,
                                    // after the upsert has enumerated it.
                                    processedChunks += ragFlowChunks.Count();
                                    processedDocuments++;

                                    _logger.LogInformation("已处理文档 {DocumentId} 的 {Count} 个文档块", documentId, ragFlowChunks.Count());
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure for one document, such as malformed ImportantKeywords
                                // JSON, is logged, and the loop moves on to the next document.
                                _logger.LogError(ex, "处理文档 {DocumentId} (MD5: {Md5Hash}) 时发生错误", documentId, md5Hash);
                            }
                        }

                        _logger.LogInformation("数据同步完成，共处理了 {ProcessedDocuments} 个文档，{ProcessedChunks} 个文档块",
                            processedDocuments, processedChunks);

                    }
                    catch (Exception ex)
                    {
                        // A failure in the query or connection stops the remaining documents. The
                        // response below still reports success with whatever counts were reached.
                        _logger.LogError(ex, "同步数据到向量存储时发生错误");
                    }
                }

                // success is true whenever this point is reached. vectorDimension and
                // embeddingModel are fixed literals, not read from the service.
                return new
                {
                    success = true,
                    timestamp = DateTime.UtcNow,
                    workroot = workroot,
                    forceReinitialize = forceReinitialize,
                    syncExisting = shouldSyncExisting,
                    processedDocuments = processedDocuments,
                    processedChunks = processedChunks,
                    vectorDimension = 1024,  // 默认维度
                    embeddingModel = "bge-m3:latest",  // 默认模型
                    ollamaEndpoint = RagFlowVectorStoreService.EmbeddingApiUrl,  // 嵌入服务端点
                    cacheStatus = GetCacheStatus()
                };
            });

            // Exceptions thrown inside the task surface here wrapped in an AggregateException.
            task.Wait();
            return task.Result;
        }
    }
}
