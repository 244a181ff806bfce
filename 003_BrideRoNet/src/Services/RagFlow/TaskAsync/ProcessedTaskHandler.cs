/*
 * Downloads the chunks RAGFlow produced for a parsed document, stores them, refreshes the local
 * vector store and marks the task completed. HandleAsync pages through ListDocumentChunksAsync
 * 1024 chunks at a time. Any failed, empty-body, unparseable or error-coded page aborts the
 * download and discards what was fetched, so the task keeps its status. On success it saves the
 * chunks, then runs UpdateVectorStoreAsync, which finds the workroot through the database
 * service's private path field, ensures the store is initialized and upserts. Finally it writes
 * "completed" and queues a 100% notification. Errors are logged and never rethrown.
 */
using BrideRo.Net.Models;
using BrideRo.Net.Services.RagFlow;
using BrideRo.Net.Utils;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RagFlowSdk.Net;
using RagFlowSdk.Net.Models;
using System.Collections.Generic;

namespace BrideRo.Net.Services.RagFlow.TaskAsync
{
    /// <summary>
    /// Processed 状态任务处理器
    /// </summary>
    public class ProcessedTaskHandler : ITaskHandler
    {
        /// <summary>
        /// Used only to list a document's chunks page by page.
        /// </summary>
        private readonly RagFlowHttpClient _ragFlowClient;
        /// <summary>
        /// Receives the chunks and the final status. Its runtime type is also read by reflection in
        /// GetDatabasePathFromService.
        /// </summary>
        private readonly IRagFlowDatabaseService _databaseService;
        private readonly ILogger<ProcessedTaskHandler> _logger;
        private static readonly ILoggerFactory _loggerFactory = Logging.Factory;

        public ProcessedTaskHandler(
            RagFlowHttpClient ragFlowClient,
            IRagFlowDatabaseService databaseService,
            ILogger<ProcessedTaskHandler>? logger = null)
        {
            _ragFlowClient = ragFlowClient;
            _databaseService = databaseService;
            _logger = logger ?? _loggerFactory.CreateLogger<ProcessedTaskHandler>();
        }

        public async Task HandleAsync(DocumentTask task)
        {
            try
            {
                _logger.LogInformation($"开始处理 Processed 状态任务: MD5={task.Md5Hash}, DocumentId={task.RagFlowDocumentId}, DatasetId={task.DatasetId}");

                // The chunk API needs both ids, so the method returns without any state change if
                // either is missing.
                if (string.IsNullOrEmpty(task.RagFlowDocumentId) || string.IsNullOrEmpty(task.DatasetId))
                {
                    _logger.LogError($"任务缺少必要信息无法下载 chunks: MD5={task.Md5Hash}, DocumentId={task.RagFlowDocumentId}, DatasetId={task.DatasetId}");
                    return;
                }

                // 分页获取所有切片数据
                var allChunks = new List<RagFlowChunk>();
                int page = 1;
                bool hasMorePages = true;

                while (hasMorePages)
                {
                    _logger.LogDebug($"获取 chunks 第 {page} 页: MD5={task.Md5Hash}, DocumentId={task.RagFlowDocumentId}");

                    // pageSize 1024 matches the literal in the end-of-data test below; changing
                    // one without the other breaks paging.
                    var chunksJson = await _ragFlowClient.ListDocumentChunksAsync(
                        datasetId: task.DatasetId,
                        documentId: task.RagFlowDocumentId,
                        keywords: null,
                        page: page,
                        pageSize: 1024,
                        chunkId: null);

                    // Breaking here leaves hasMorePages true, so the check after the loop discards
                    // any chunks already collected from earlier pages.
                    if (string.IsNullOrEmpty(chunksJson))
                    {
                        _logger.LogWarning($"无法获取 chunks 第 {page} 页: MD5={task.Md5Hash}, DocumentId={task.RagFlowDocumentId}");
                        break;
                    }

                    // 记录原始响应用于调试
                    _logger.LogDebug($"API 响应第 {page} 页: {chunksJson.Substring(0, Math.Min(200, chunksJson.Length))}...");

                    // 尝试解析响应并处理各种结构
                    RagFlowChunkResponse? chunkResponse = null;
                    List<RagFlowChunk> pageChunks;

                    try
                    {
                        // Names are matched case-insensitively, so lowercase keys such as "code"
                        // bind to the model, and numbers sent as strings are accepted.
                        // WhenWritingNull only affects serialization and changes nothing in this
                        // read.
                        var options = new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true,
                            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, // 序列化时忽略 null 值属性
                            ReadCommentHandling = JsonCommentHandling.Skip,              // 跳过注释
                            AllowTrailingCommas = true,                                  // 允许末尾逗号
                            NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString // 允许从字符串读取数字
                        };

                        chunkResponse = JsonSerializer.Deserialize<RagFlowChunkResponse>(chunksJson, options);

                        _logger.LogDebug($"成功解析 chunks 响应: MD5={task.Md5Hash}, Page={page}, Code={chunkResponse?.Code}, ChunksCount={chunkResponse?.Data?.Chunks?.Count}");
                    }
                    catch (JsonException jsonEx)
                    {
                        // After a typed-deserialization failure the body is reparsed loosely, only
                        // to log the API's code and message. Every path out of this catch breaks
                        // the loop, so one malformed page aborts the whole download.
                        _logger.LogError(jsonEx, $"JSON 解析异常: MD5={task.Md5Hash}, Page={page}, JsonPath={jsonEx.Path}, LineNumber={jsonEx.LineNumber}, Response前500字符={chunksJson.Substring(0, Math.Min(500, chunksJson.Length))}");

                        // 如果是 JSON 结构问题，尝试自定义解析
                        try
                        {
                            using var document = JsonDocument.Parse(chunksJson);
                            var root = document.RootElement;

                            // 检查实际的错误响应
                            if (root.TryGetProperty("code", out var codeProp))
                            {
                                // GetInt32 throws if "code" is not an integer. That lands in the
                                // inner catch and also breaks.
                                var code = codeProp.GetInt32();
                                _logger.LogInformation($"API 返回 code: {code}");

                                if (code != 0 && root.TryGetProperty("message", out var messageProp))
                                {
                                    var message = messageProp.GetString();
                                    _logger.LogWarning($"API 返回错误: code={code}, message={message}");
                                }
                            }

                            break; // 发生 JSON 解析错误，停止分页获取
                        }
                        catch (Exception parseEx)
                        {
                            _logger.LogError(parseEx, $"无法解析 JSON 响应结构: MD5={task.Md5Hash}, Page={page}");
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Non-JSON failures log the entire response body rather than a prefix.
                        _logger.LogError(ex, $"解析 chunks 响应失败: MD5={task.Md5Hash}, Page={page}, Response={chunksJson}");
                        break;
                    }

                    // A non-zero Code or a missing Chunks list counts as failure, even if chunks
                    // are present, and triggers the same discard.
                    if (chunkResponse?.Data?.Chunks == null || chunkResponse.Code != 0)
                    {
                        _logger.LogWarning($"Chunks API 返回错误或空数据: MD5={task.Md5Hash}, Page={page}, Code={chunkResponse?.Code}");
                        break;
                    }

                    pageChunks = chunkResponse.Data.Chunks;
                    allChunks.AddRange(pageChunks);

                    _logger.LogDebug($"第 {page} 页获取到 {pageChunks.Count} 个 chunks，总计 {allChunks.Count} 个: MD5={task.Md5Hash}");

                    // 如果当前页返回的数据少于 pageSize，说明没有更多数据了
                    if (pageChunks.Count < 1024)
                    {
                        // A page is full at exactly 1024 chunks, and anything shorter is the last
                        // page. Example: 2500 chunks come back as 1024, 1024 and 452, so there are
                        // three calls and 2500 collected. With exactly 2048, a third call is made
                        // and must return an empty list with Code 0. If it returns no Chunks list
                        // instead, the null check above discards all 2048.
                        hasMorePages = false;
                    }
                    else
                    {
                        page++;
                    }
                }

                // hasMorePages is still true only when the loop ended through a break. Clearing
                // then ensures a partial download is never saved, and the empty list routes to the
                // retry branch below.
                if (hasMorePages)
                {
                    allChunks.Clear();
                }

                _logger.LogInformation($"所有 chunks 获取完成，共 {allChunks.Count} 个: MD5={task.Md5Hash}, DocumentId={task.RagFlowDocumentId}");

                // 保存切片数据到数据库
                if (allChunks.Any())
                {
                    // Order matters: chunks are saved first, then the vector upsert runs, then the
                    // status becomes completed, and the 100 notification comes last.
                    // UpdateVectorStoreAsync catches its own errors, so the task is marked
                    // completed even when the vector update fails.
                    await _databaseService.SaveChunksAsync(task.Md5Hash, task.RagFlowDocumentId, allChunks);
                    _logger.LogInformation($"Chunks 已保存到数据库: MD5={task.Md5Hash}, Count={allChunks.Count}");

                    // 更新向量存储并检测重复
                    await UpdateVectorStoreAsync(task);

                    // 更新任务状态为 completed
                    await _databaseService.UpdateTaskStatusAsync(task.Md5Hash, "completed");
                    // The notifier builds its message from this task object's Status, so the field
                    // is set before SendStatusUpdateAsync is called.
                    _logger.LogInformation($"任务已完成，状态更新为 completed: MD5={task.Md5Hash}, DocumentId={task.RagFlowDocumentId}");

                    // 更新本地任务对象的状态，确保后续使用正确的状态
                    task.Status = "completed";

                    // 通知任务状态更新
                    await TaskStatusNotifier.SendStatusUpdateAsync(task, "Processing completed successfully", 100, _logger);
                }
                else
                {
                    // No status is written here, so the task keeps the status it arrived with.
                    _logger.LogWarning($"未获取到任何 chunks，任务保持 processed 状态待重试: MD5={task.Md5Hash}, DocumentId={task.RagFlowDocumentId}");
                }
            }
            catch (Exception ex)
            {
                // This catch covers SaveChunksAsync and UpdateTaskStatusAsync. If the status
                // update throws, the chunks are already saved.
                _logger.LogError(ex, $"处理 Processed 状态任务时发生错误: MD5={task.Md5Hash}");
            }
        }

        /// <summary>
        /// 更新向量存储并检测重复
        /// </summary>
        /// <param name="task">文档任务</param>
        private async Task UpdateVectorStoreAsync(DocumentTask task)
        {
            try
            {
                _logger.LogInformation($"开始更新向量存储: MD5={task.Md5Hash}, DocumentId={task.RagFlowDocumentId}");

                // 从任务信息中提取 workroot，无法提取时跳过
                var workroot = ExtractWorkrootFromTask(task);
                // An empty workroot means no ".workdata" layout was found. Vector work is then
                // skipped with only a warning, and the caller still completes the task.
                if (string.IsNullOrEmpty(workroot))
                {
                    _logger.LogWarning($"无法推断工作根目录，跳过向量更新: MD5={task.Md5Hash}");
                    return;
                }

                // A fresh instance per call, shared by the initialization check and the upsert.
                var vectorSearchApi = new ApiMethods.VectorSearchApiMethod();

                // 检查向量存储是否已初始化，如果未初始化则先初始化
                await EnsureVectorStoreInitialized(vectorSearchApi, workroot);

                // 使用 upsert 操作来处理可能的重复
                var args = new { action = "upsert", documentMd5Hash = task.Md5Hash, documentId = task.RagFlowDocumentId };
                // A result of any type other than UnifiedResponse becomes null here and takes the
                // failure branch.
                var result = vectorSearchApi.Execute(workroot, args) as UnifiedResponse;

                // Data is converted to a JObject so "ChunkCount" can be read without knowing
                // Data's concrete type. A missing key leaves chunksCount at 0, which is reported
                // as no new data.
                if (result?.Data != null && Newtonsoft.Json.Linq.JObject.FromObject(result.Data) is Newtonsoft.Json.Linq.JObject jObj)
                {
                    var chunksCount = 0;
                    try
                    {
                        var chunksCountToken = jObj["ChunkCount"];
                        if (chunksCountToken != null)
                        {
                            chunksCount = chunksCountToken.ToObject<int>();
                        }

                        // 检查是否实际添加了新的切片
                        if (chunksCount > 0)
                        {
                            _logger.LogInformation($"向量存储更新成功: MD5={task.Md5Hash}, ChunksCount={chunksCount}");

                            await TaskStatusNotifier.SendStatusUpdateAsync(task, $"Vector store updated successfully ({chunksCount} chunks)", 90, _logger);
                        }
                        else
                        {
                            _logger.LogWarning($"向量存储更新完成但无新增数据: MD5={task.Md5Hash}");

                            await TaskStatusNotifier.SendStatusUpdateAsync(task, "Vector store update completed (no new data)", 90, _logger);
                        }
                    }
                    catch
                    {
                        // Reached when ChunkCount cannot be converted to int. The upsert is still
                        // reported as completed, just without a count.
                        _logger.LogInformation($"向量存储更新完成: MD5={task.Md5Hash}");

                        await TaskStatusNotifier.SendStatusUpdateAsync(task, "Vector store update completed", 90, _logger);
                    }
                }
                else
                {
                    _logger.LogWarning($"向量存储更新失败: MD5={task.Md5Hash}");

                    // Failure is notified with null progress, unlike the 90 sent on success.
                    await TaskStatusNotifier.SendStatusUpdateAsync(task, "Vector store update failed", null, _logger);
                }
            }
            catch (Exception ex)
            {
                // Errors here never reach HandleAsync, which goes on to mark the task completed.
                _logger.LogError(ex, $"更新向量存储时发生错误: MD5={task.Md5Hash}");
            }
        }

        /// <summary>
        /// 确保向量存储已初始化
        /// </summary>
        /// <param name="vectorSearchApi">向量搜索API实例</param>
        /// <param name="workroot">工作根目录</param>
        private Task EnsureVectorStoreInitialized(ApiMethods.VectorSearchApiMethod vectorSearchApi, string workroot)
        {
            // Execute is synchronous, so Task.Run moves it to the thread pool. The returned task
            // does not fault, because both paths catch every exception.
            return Task.Run(() =>
            {
                try
                {
                    // 首先尝试获取统计信息来检查是否已初始化
                    var statsArgs = new { action = "stats" };
                    var statsResult = vectorSearchApi.Execute(workroot, statsArgs);

                    // A null stats result is taken to mean not initialized. Any non-null result,
                    // whatever its content, skips initialization.
                    if (statsResult == null)
                    {
                        _logger.LogInformation("向量存储未初始化，正在进行初始化...");

                        // 初始化向量存储
                        var initArgs = new { action = "initialize", forceReinitialize = "false" };
                        // forceReinitialize is passed as the string "false", not a bool.
                        var initResult = vectorSearchApi.Execute(workroot, initArgs);

                        if (initResult != null)
                        {
                            _logger.LogInformation("向量存储初始化完成");
                        }
                        else
                        {
                            _logger.LogWarning("向量存储初始化失败");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // 如果获取统计信息时发生异常，可能需要初始化
                    _logger.LogWarning(ex, "检查向量存储初始化状态时发生错误，尝试进行初始化");

                    try
                    {
                        // 尝试初始化
                        var initArgs = new { action = "initialize", forceReinitialize = "false" };
                        vectorSearchApi.Execute(workroot, initArgs);
                        _logger.LogInformation("向量存储初始化完成");
                    }
                    catch (Exception initEx)
                    {
                        _logger.LogError(initEx, "向量存储初始化失败");
                    }
                }
            });
        }

        /// <summary>
        /// 从任务信息中提取工作根目录
        /// </summary>
        /// <param name="task">文档任务</param>
        /// <returns>工作根目录路径</returns>
        private string ExtractWorkrootFromTask(DocumentTask task)
        {
            // 尝试从数据库路径推断工作根目录
            try
            {
                // The task argument is never read; the result depends only on the database
                // service's path. It uses the same ".workdata" rule as PendingTaskHandler, so
                // "/data/proj/.workdata/tasks.db" gives "/data/proj". Every failure returns an
                // empty string, never null.
                var databasePath = GetDatabasePathFromService();
                if (!string.IsNullOrEmpty(databasePath))
                {
                    var dbDirectory = Path.GetDirectoryName(databasePath);
                    if (dbDirectory != null && dbDirectory.EndsWith(".workdata"))
                    {
                        var workroot = Path.GetDirectoryName(dbDirectory);
                        _logger.LogDebug($"从数据库路径推断工作根目录: {workroot}");
                        return workroot ?? string.Empty;
                    }
                }

                _logger.LogWarning($"无法从数据库路径推断工作根目录，使用默认值");
                return string.Empty;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "提取工作根目录时发生错误");
                return string.Empty;
            }
        }

        /// <summary>
        /// 通过反射获取数据库服务的数据库路径
        /// </summary>
        private string GetDatabasePathFromService()
        {
            try
            {
                // Looks up a non-public instance field named "_databasePath" on the service's
                // runtime type. With these flags GetField does not return private fields declared
                // on base classes, so the field must be declared on the concrete type. If it is
                // not, or its value is not a string, the result is empty.
                var field = _databaseService.GetType().GetField("_databasePath", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (field != null)
                {
                    return field.GetValue(_databaseService) as string ?? string.Empty;
                }
                return string.Empty;
            }
            catch
            {
                // Any reflection exception also yields an empty path.
                return string.Empty;
            }
        }
    }
}
