/*
 * Keeps a local SQLite DocumentTasks table in step with the documents held on a RagFlow server,
 * and handles soft deletion, restore and purge of those tasks together with their RagFlowChunks
 * rows and optional vector-store entries. ListDocumentsAsync pages through the server's document
 * list. The status-sync methods feed that list into per-document UPDATE statements keyed on
 * RagFlowDocumentId and can start parsing for documents still marked UNSTART.
 * AutoSyncDocumentStatusAsync reads tasks still in UNSTART or RUNNING, reduces them to distinct
 * dataset ids and runs the batch sync over them. The delete, restore and purge paths work only on
 * the database and vector store, matching rows by upper-cased MD5 hash, and most methods log their
 * own exceptions and return null, 0, false or an empty list.
 */
using RagFlowSdk.Net;
using RagFlowSdk.Net.Models;
using Microsoft.Extensions.Logging;
using BrideRo.Net.Services.VectorStore;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;

namespace BrideRo.Net.Services.RagFlow
{
    /// <summary>
    /// RagFlow文档服务，负责访问RagFlow API获取文档列表并更新状态
    /// </summary>
    public class RagFlowDocumentService : IDisposable
    {
        /// <summary>
        /// Created in the constructor and released in Dispose; every call to the server in this
        /// class goes through this one client.
        /// </summary>
        private readonly RagFlowHttpClient _ragFlowClient;
        private readonly ILogger<RagFlowDocumentService> _logger;
        private readonly string _baseUrl;
        private readonly string _databasePath;
        /// <summary>
        /// Optional; when null, delete and restore only change SQLite rows and skip the
        /// vector-store step.
        /// </summary>
        private readonly IRagFlowVectorStoreService? _vectorStoreService;

        /// <summary>
        /// Static and shared by all instances; used only to build a logger when the caller passes
        /// none.
        /// </summary>
        private static readonly ILoggerFactory _loggerFactory = Utils.Logging.Factory;

        /// <summary>
        /// RagFlow文档服务构造函数
        /// </summary>
        /// <param name="baseUrl">RagFlow服务器地址</param>
        /// <param name="apiKey">API密钥</param>
        /// <param name="databasePath">数据库路径</param>
        /// <param name="logger">日志记录器</param>
        /// <param name="vectorStoreService">向量存储服务，可为null</param>
        public RagFlowDocumentService(string baseUrl, string apiKey, string databasePath, ILogger<RagFlowDocumentService>? logger = null, IRagFlowVectorStoreService? vectorStoreService = null)
        {
            // TrimEnd removes every trailing slash, so "base//" becomes "base"; the client created
            // below is given baseUrl as passed, not this trimmed value.
            _baseUrl = baseUrl.TrimEnd('/');
            _databasePath = databasePath;
            // Falls back to a logger from the shared factory, so _logger is never null after
            // construction.
            _logger = logger ?? _loggerFactory.CreateLogger<RagFlowDocumentService>();
            _vectorStoreService = vectorStoreService;

            // The client is owned by this instance, so callers must dispose the service to release
            // it.
            _ragFlowClient = new RagFlowHttpClient(baseUrl, apiKey);
        }

        /// <summary>
        /// 获取指定知识库的文档列表
        /// </summary>
        /// <param name="datasetId">知识库ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>文档列表</returns>
        public async Task<List<RagFlowDocument>?> ListDocumentsAsync(string datasetId, CancellationToken cancellationToken = default)
        {
            // Result rules: null when the first page returns nothing or any exception occurs,
            // including cancellation and JSON errors; an empty list when the first page parses but
            // has no documents; otherwise every page collected in order.
            try
            {
                _logger.LogInformation($"Fetching documents from dataset: {datasetId}");

                // 使用新的 SDK 方法逐页列出文档
                const int pageSize = 30;
                // Pages are appended in the order the server returns them, so the list follows the
                // create_time ordering requested below.
                var allDocuments = new List<RagFlowDocument>();
                int page = 1;
                while (true)
                {
                    // Requests one page of pageSize documents ordered on create_time; the SDK
                    // returns the raw JSON text, which is parsed here rather than by the SDK.
                    string result = await _ragFlowClient.ListDocumentsAsync(
                        datasetId,
                        page,
                        pageSize,
                        "create_time",
                        true,
                        null,
                        null,
                        null,
                        cancellationToken);

                    // An empty body on page 1 counts as failure and yields null, but on a later
                    // page it only ends paging and keeps what was read. For example, if pages 1
                    // and 2 return 30 documents each and page 3 returns nothing, the method
                    // returns 60 documents.
                    if (string.IsNullOrEmpty(result))
                    {
                        if (page == 1)
                        {
                            _logger.LogError($"Failed to list documents for dataset {datasetId}: SDK returned null response");
                            return null;
                        }
                        break;
                    }

                    // 解析结果为 RagFlowListDocumentsResponse
                    var response = JsonSerializer.Deserialize<RagFlowListDocumentsResponse>(result);

                    // A missing or empty Data array ends paging. The warning is logged only when
                    // page 1 lacks Data altogether, so a dataset with zero documents returns an
                    // empty list without a warning.
                    if (response?.Data == null || response.Data.Count == 0)
                    {
                        if (page == 1 && response?.Data == null)
                        {
                            _logger.LogWarning($"No documents data in response for dataset {datasetId}");
                        }
                        break;
                    }

                    allDocuments.AddRange(response.Data);
                    // A short page is taken as the last page. For 65 documents the pages hold 30,
                    // 30 and 5, and the loop stops after the third request. For exactly 60, a
                    // third request is still made and ends the loop through the empty-page checks
                    // above.
                    if (response.Data.Count < pageSize)
                    {
                        break;
                    }
                    // The page number starts at 1 and grows by one per full page, so each request
                    // reads the next block of pageSize documents.
                    page++;
                }

                _logger.LogInformation($"Retrieved {allDocuments.Count} documents from dataset {datasetId}");
                return allDocuments;
            }
            catch (Exception ex)
            {
                // Every error is turned into null, so callers cannot tell a network fault from a
                // parse fault or a cancelled token.
                _logger.LogError(ex, $"Error listing documents for dataset {datasetId}");
                return null;
            }
        }

        /// <summary>
        /// 获取文档列表并更新本地数据库中DocumentTasks表的状态信息
        /// </summary>
        /// <param name="datasetId">知识库ID</param>
        /// <param name="autoStartUnstart">是否自动启动UNSTART状态的文档解析</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>更新成功的记录数</returns>
        public async Task<int> UpdateDocumentStatusFromApiAsync(string datasetId, bool autoStartUnstart = true, CancellationToken cancellationToken = default)
        {
            // Returns how many server documents matched at least one local task, not the total
            // number of rows changed. A listing failure and a dataset with no matching tasks both
            // return 0.
            try
            {
                // 获取文档列表
                var documents = await ListDocumentsAsync(datasetId, cancellationToken);
                if (documents == null)
                {
                    _logger.LogError($"Failed to retrieve documents for dataset {datasetId}");
                    return 0;
                }

                // updatedCount grows by one per document, even when several local rows share that
                // RagFlowDocumentId.
                int updatedCount = 0;
                // Ids are collected during the loop and sent to the server in a single parse
                // request after all updates.
                var unstartDocuments = new List<string>();

                // One connection serves every UPDATE in the loop and is disposed when the method
                // returns.
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                foreach (var doc in documents)
                {
                    // A document without an id cannot match RagFlowDocumentId, so it is skipped.
                    // It is also left out of the auto-start list.
                    if (string.IsNullOrEmpty(doc.Id))
                    {
                        _logger.LogWarning("Document with empty ID found, skipping update");
                        continue;
                    }

                    // 如果是UNSTART状态，加入自动启动列表
                    if (autoStartUnstart && doc.Run == "UNSTART")
                    {
                        // The id is queued whether or not a local task exists for it, so UNSTART
                        // documents with no local row are still sent for parsing.
                        unstartDocuments.Add(doc.Id);
                    }

                    // 更新数据库中对应的DocumentTasks记录
                    var updateSql = @"
                        UPDATE DocumentTasks 
                        SET ProcessingRun = @ProcessingRun,
                            DocumentName = @DocumentName,
                            DocumentType = @DocumentType,
                            DocumentSize = @DocumentSize,
                            ChunkMethod = @ChunkMethod,
                            Status = CASE 
                                WHEN @ProcessingRun = 'DONE' THEN 'completed'
                                WHEN @ProcessingRun = 'FAIL' THEN 'failed'
                                WHEN @ProcessingRun = 'RUNNING' THEN 'processing'
                                ELSE Status 
                            END,
                            UpdatedAt = @UpdatedAt
                        WHERE RagFlowDocumentId = @RagFlowDocumentId
                        AND (IsDeleted IS NULL OR IsDeleted = 0)";

                    // Copies the server's run state and metadata onto every non-deleted task with
                    // this id. The CASE maps DONE to completed, FAIL to failed and RUNNING to
                    // processing. Any other run value, such as UNSTART, leaves Status as it was
                    // while ProcessingRun still takes the new value. UpdatedAt is written in the
                    // round-trip "O" format.
                    int rowsAffected = await connection.ExecuteAsync(updateSql, new
                    {
                        RagFlowDocumentId = doc.Id,
                        ProcessingRun = doc.Run,
                        DocumentName = doc.Name,
                        DocumentType = doc.Type,
                        DocumentSize = doc.Size,
                        ChunkMethod = doc.ChunkMethod,
                        UpdatedAt = DateTime.UtcNow.ToString("O")
                    });

                    // Zero rows means no local task has this id, or only soft-deleted ones do.
                    if (rowsAffected > 0)
                    {
                        updatedCount++;
                        _logger.LogDebug($"Updated document task for RagFlow document ID: {doc.Id}, Run: {doc.Run}");
                    }
                    else
                    {
                        _logger.LogDebug($"No matching task found for RagFlow document ID: {doc.Id}");
                    }
                }

                // 如果有需要自动启动的UNSTART文档，启动解析
                if (autoStartUnstart && unstartDocuments.Any())
                {
                    // Unlike AutoStartUnstartDocumentsAsync, this path does not rewrite local rows
                    // to RUNNING. They keep ProcessingRun UNSTART from the update above until a
                    // later sync reports the new server state.
                    _logger.LogInformation($"Found {unstartDocuments.Count} UNSTART documents, starting parsing automatically");

                    // The parse outcome is only logged. The returned count reflects the database
                    // updates alone.
                    bool parseSuccess = await StartDocumentParsingAsync(datasetId, unstartDocuments, cancellationToken);
                    if (parseSuccess)
                    {
                        _logger.LogInformation($"Successfully started parsing for {unstartDocuments.Count} UNSTART documents");
                    }
                    else
                    {
                        _logger.LogWarning($"Failed to start parsing for some UNSTART documents");
                    }
                }

                _logger.LogInformation($"Updated {updatedCount} document tasks from {documents.Count} API documents for dataset {datasetId}");
                return updatedCount;
            }
            catch (Exception ex)
            {
                // No transaction wraps the loop, so UPDATEs that ran before an exception stay
                // applied even though 0 is returned.
                _logger.LogError(ex, $"Error updating document status from API for dataset {datasetId}");
                return 0;
            }
        }

        /// <summary>
        /// 获取知识库中的指定文档
        /// </summary>
        /// <param name="datasetId">知识库ID</param>
        /// <param name="documentId">文档ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>文档信息，未找到时为null</returns>
        public async Task<RagFlowDocument?> GetDocumentAsync(string datasetId, string documentId, CancellationToken cancellationToken = default)
        {
            // Loads the whole dataset through ListDocumentsAsync and searches it in memory, so
            // each lookup costs a full paged listing.
            try
            {
                var documents = await ListDocumentsAsync(datasetId, cancellationToken);
                // Ordinal string equality on Id. The result is null when the listing failed or
                // when no document has this id.
                return documents?.FirstOrDefault(d => d.Id == documentId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error getting document {documentId} from dataset {datasetId}");
                return null;
            }
        }

        /// <summary>
        /// 批量获取文档并更新多个知识库的状态
        /// </summary>
        /// <param name="datasetIds">知识库ID列表</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>总共更新的记录数</returns>
        public async Task<int> BatchUpdateDocumentStatusAsync(IEnumerable<string> datasetIds, CancellationToken cancellationToken = default)
        {
            // Running sum of UpdateDocumentStatusFromApiAsync results across all datasets.
            int totalUpdated = 0;

            // Datasets are processed one after another, and each sync always auto-starts UNSTART
            // documents.
            foreach (string datasetId in datasetIds)
            {
                // The try sits inside the loop, so an exception for one dataset is logged and the
                // remaining datasets still run.
                try
                {
                    int updated = await UpdateDocumentStatusFromApiAsync(datasetId, true, cancellationToken);
                    // A failed dataset adds 0, because the called method returns 0 on its own
                    // errors.
                    totalUpdated += updated;
                    _logger.LogDebug($"Updated {updated} documents for dataset {datasetId}");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error updating documents for dataset {datasetId}");
                }
            }

            _logger.LogInformation($"Batch update completed. Total documents updated: {totalUpdated}");
            return totalUpdated;
        }

        /// <summary>
        /// 获取需要状态更新的任务列表（从DocumentTasks表）
        /// </summary>
        /// <returns>需要更新状态的文档任务列表</returns>
        public async Task<List<(string DatasetId, string RagFlowDocumentId, string CurrentStatus)>> GetTasksNeedingStatusUpdateAsync()
        {
            // The query covers only live tasks that already carry a RagFlow id and whose run state
            // is not final.
            try
            {
                // A new connection is opened for this query alone and disposed on return.
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // 查询那些有RagFlowDocumentId且状态不是最终状态的任务
                var sql = @"
                    SELECT DISTINCT DatasetId, RagFlowDocumentId, ProcessingRun
                    FROM DocumentTasks 
                    WHERE RagFlowDocumentId IS NOT NULL 
                    AND RagFlowDocumentId != ''
                    AND ProcessingRun IN ('UNSTART', 'RUNNING')
                    AND (IsDeleted IS NULL OR IsDeleted = 0)
                    ORDER BY UpdatedAt DESC";

                // Dapper fills the value tuple from the columns by position. DISTINCT covers all
                // three columns, so one document id can appear twice if its rows differ in
                // ProcessingRun. Rows come out with the most recently updated first.
                var results = await connection.QueryAsync<(string DatasetId, string RagFlowDocumentId, string ProcessingRun)>(sql);
                // The third element is renamed CurrentStatus but holds the ProcessingRun value
                // (UNSTART or RUNNING), not the Status column.
                return results.Select(r => (r.DatasetId, r.RagFlowDocumentId, r.ProcessingRun)).ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting tasks needing status update");
                // An empty list on error makes AutoSyncDocumentStatusAsync treat the failure as
                // having nothing to sync.
                return new List<(string, string, string)>();
            }
        }

        /// <summary>
        /// 自动更新所有需要状态更新的文档
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>更新结果</returns>
        public async Task<int> AutoSyncDocumentStatusAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // 获取需要更新状态的任务
                var tasks = await GetTasksNeedingStatusUpdateAsync();
                // A query error and a table with no pending tasks both end here with 0.
                if (!tasks.Any())
                {
                    _logger.LogInformation("No tasks need status update");
                    return 0;
                }

                // 按知识库分组
                var datasetIds = tasks.Select(t => t.DatasetId).Distinct().ToList();

                // Only the dataset ids are passed on, so the batch sync refreshes every listed
                // document in those datasets, not just the pending tasks. For example, 5 pending
                // tasks spread over 2 datasets produce two full dataset syncs.
                _logger.LogInformation($"Found {tasks.Count} tasks needing update across {datasetIds.Count} datasets");

                // 批量更新
                return await BatchUpdateDocumentStatusAsync(datasetIds, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in auto sync document status");
                return 0;
            }
        }

        /// <summary>
        /// 启动文档解析任务
        /// </summary>
        /// <param name="datasetId">知识库ID</param>
        /// <param name="documentIds">文档ID列表</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>启动是否成功</returns>
        public async Task<bool> StartDocumentParsingAsync(string datasetId, IEnumerable<string> documentIds, CancellationToken cancellationToken = default)
        {
            // Returns the SDK's boolean result, or false when no ids are given or an exception
            // occurs.
            try
            {
                // The sequence is materialised once, so it is enumerated only a single time for
                // the empty check, the request and the log.
                var documentIdList = documentIds.ToList();
                // An empty id list returns false without calling the server.
                if (!documentIdList.Any())
                {
                    _logger.LogWarning("No document IDs provided for parsing");
                    return false;
                }

                _logger.LogInformation($"Starting document parsing for {documentIdList.Count} documents in dataset {datasetId}");

                // 使用SDK启动文档解析
                bool result = await _ragFlowClient.ParseDocumentsAsync(datasetId, documentIdList, cancellationToken);

                // The boolean comes straight from the SDK; no ids are checked individually.
                if (result)
                {
                    _logger.LogInformation($"Successfully started parsing for documents: {string.Join(", ", documentIdList)}");
                }
                else
                {
                    _logger.LogError($"Failed to start document parsing for dataset {datasetId}");
                }

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions, including cancellation, are reported as false.
                _logger.LogError(ex, $"Error starting document parsing for dataset {datasetId}");
                return false;
            }
        }

        /// <summary>
        /// 启动单个文档解析
        /// </summary>
        /// <param name="datasetId">知识库ID</param>
        /// <param name="documentId">文档ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>启动是否成功</returns>
        public async Task<bool> StartDocumentParsingAsync(string datasetId, string documentId, CancellationToken cancellationToken = default)
        {
            // Wraps the single id in a one-element array and reuses the list overload with its
            // empty-list and error handling.
            return await StartDocumentParsingAsync(datasetId, new[] { documentId }, cancellationToken);
        }

        /// <summary>
        /// 自动启动知识库中所有UNSTART状态的文档
        /// </summary>
        /// <param name="datasetId">知识库ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>启动的文档数量</returns>
        public async Task<int> AutoStartUnstartDocumentsAsync(string datasetId, CancellationToken cancellationToken = default)
        {
            // Returns the number of documents submitted for parsing, or 0 on any failure.
            try
            {
                // 获取文档列表
                var documents = await ListDocumentsAsync(datasetId, cancellationToken);
                // A failed listing returns 0, the same as a dataset with no UNSTART documents.
                if (documents == null)
                {
                    _logger.LogError($"Failed to retrieve documents for dataset {datasetId}");
                    return 0;
                }

                // 找到所有UNSTART状态的文档
                var unstartDocuments = documents.Where(d => d.Run == "UNSTART" && !string.IsNullOrEmpty(d.Id)).ToList();

                // The filter above also drops documents with empty ids, so only ids the server can
                // act on are sent.
                if (!unstartDocuments.Any())
                {
                    _logger.LogInformation($"No UNSTART documents found in dataset {datasetId}");
                    return 0;
                }

                _logger.LogInformation($"Found {unstartDocuments.Count} UNSTART documents in dataset {datasetId}");

                // 获取UNSTART文档的ID列表
                var documentIds = unstartDocuments.Select(d => d.Id).ToList();

                // 启动解析
                bool result = await StartDocumentParsingAsync(datasetId, documentIds, cancellationToken);

                // Local rows are updated only after the server accepts the parse request. This
                // order keeps a rejected request from marking tasks as processing.
                if (result)
                {
                    // 同时更新本地数据库状态为processing，并设置ProcessingRun为RUNNING
                    await UpdateLocalDocumentStatusAsync(documentIds, "processing", cancellationToken);
                    // The count is the number of documents submitted. It is not the number of
                    // local rows changed, which UpdateLocalDocumentStatusAsync only logs.
                    return unstartDocuments.Count;
                }
                else
                {
                    _logger.LogError($"Failed to start parsing for UNSTART documents in dataset {datasetId}");
                    return 0;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error auto-starting UNSTART documents for dataset {datasetId}");
                return 0;
            }
        }

        /// <summary>
        /// 更新本地数据库中文档的状态
        /// </summary>
        /// <param name="documentIds">文档ID列表</param>
        /// <param name="newStatus">新状态</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>更新的记录数</returns>
        private async Task<int> UpdateLocalDocumentStatusAsync(IEnumerable<string> documentIds, string newStatus, CancellationToken cancellationToken = default)
        {
            // Sets Status to newStatus and ProcessingRun to RUNNING on live tasks for each id. The
            // summed row count is returned, or 0 on error.
            try
            {
                // One connection is used for all the per-id UPDATEs.
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // ProcessingRun is always written as RUNNING, whatever newStatus holds.
                var updateSql = @"
                    UPDATE DocumentTasks 
                    SET Status = @Status, 
                        ProcessingRun = @ProcessingRun,
                        UpdatedAt = @UpdatedAt
                    WHERE RagFlowDocumentId = @DocumentId
                    AND (IsDeleted IS NULL OR IsDeleted = 0)";

                int totalUpdated = 0;
                // One UPDATE runs per id. A task row matching an id listed twice is updated twice
                // and counted twice.
                foreach (var documentId in documentIds)
                {
                    int rowsAffected = await connection.ExecuteAsync(updateSql, new
                    {
                        Status = newStatus,
                        ProcessingRun = "RUNNING", // 启动解析时设置为RUNNING
                        UpdatedAt = DateTime.UtcNow.ToString("O"),
                        DocumentId = documentId
                    });
                    // Rows are summed, so an id shared by two live tasks adds 2.
                    totalUpdated += rowsAffected;
                }

                _logger.LogDebug($"Updated {totalUpdated} local document tasks to status '{newStatus}'");
                return totalUpdated;
            }
            catch (Exception ex)
            {
                // Updates already run before an exception stay applied, although 0 is returned.
                _logger.LogError(ex, $"Error updating local document status to '{newStatus}'");
                return 0;
            }
        }

        /// <summary>
        /// 标记文档为已删除（软删除）
        /// </summary>
        /// <param name="md5Hash">文档的MD5哈希值</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>标记删除是否成功</returns>
        public async Task<bool> MarkDocumentAsDeletedAsync(string md5Hash, CancellationToken cancellationToken = default)
        {
            // Returns true once at least one task row is marked deleted, even if the later chunk
            // or vector steps fail.
            try
            {
                // The same connection is reused for the task UPDATE and the chunk UPDATE below.
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // 软删除：更新IsDeleted标志而不是物理删除
                var updateSql = @"
                    UPDATE DocumentTasks 
                    SET IsDeleted = 1,
                        DeletedAt = @DeletedAt,
                        UpdatedAt = @UpdatedAt
                    WHERE UPPER(Md5Hash) = @Md5Hash AND IsDeleted = 0";

                // Case is ignored by upper-casing both the column and the argument, so "ab12"
                // matches a stored "AB12". The IsDeleted = 0 filter matches only rows whose flag
                // is exactly 0, so a row with NULL is not marked.
                int rowsAffected = await connection.ExecuteAsync(updateSql, new
                {
                    Md5Hash = md5Hash.ToUpper(),
                    DeletedAt = DateTime.UtcNow.ToString("O"),
                    UpdatedAt = DateTime.UtcNow.ToString("O")
                });

                // Chunks and vector entries are touched only when a task row was actually marked.
                if (rowsAffected > 0)
                {
                    _logger.LogInformation($"Marked document task as deleted for MD5: {md5Hash}");

                    // 同时软删除RagFlowChunks表中的相关记录
                    try
                    {
                        // Chunk timestamps are written as "yyyy-MM-dd HH:mm:ss" text, unlike the
                        // round-trip "O" strings used on DocumentTasks.
                        var currentTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                        var updateChunksSql = @"
                            UPDATE RagFlowChunks 
                            SET IsDeleted = 1, DeletedAt = @DeletedAt, UpdatedAt = @UpdatedAt
                            WHERE UPPER(DocumentMd5Hash) = @Md5Hash AND IsDeleted = 0";

                        // Soft-deletes every live chunk row whose document hash matches, using the
                        // same upper-cased comparison as the task UPDATE.
                        int chunksDeleted = await connection.ExecuteAsync(updateChunksSql, new
                        {
                            Md5Hash = md5Hash.ToUpper(),
                            DeletedAt = currentTime,
                            UpdatedAt = currentTime
                        });

                        _logger.LogInformation($"Soft deleted {chunksDeleted} chunks for document MD5: {md5Hash}");

                        // 同时从向量数据库中删除相关片段
                        if (_vectorStoreService != null)
                        {
                            try
                            {
                                // Runs only after the SQLite chunk UPDATE succeeded, because an
                                // exception there skips to the outer chunk catch.
                                await _vectorStoreService.DeleteChunksByMd5HashAsync(md5Hash);
                                _logger.LogInformation($"Successfully soft deleted vector chunks for MD5: {md5Hash}");
                            }
                            catch (Exception vectorEx)
                            {
                                _logger.LogError(vectorEx, $"Error soft deleting vector chunks for MD5: {md5Hash}");
                                // 向量删除失败不影响整体删除流程，继续执行
                            }
                        }
                        else
                        {
                            _logger.LogDebug("Vector store service not available, skipping vector chunk deletion");
                        }
                    }
                    catch (Exception chunkEx)
                    {
                        _logger.LogError(chunkEx, $"Error soft deleting chunks for MD5: {md5Hash}");
                        // 不影响主要文档删除流程，只记录错误
                    }

                    // Reaching this point means the task row is deleted. Chunk or vector failures
                    // above were only logged.
                    return true;
                }
                else
                {
                    // No live row matched, either because the hash is unknown or because it is
                    // already deleted.
                    _logger.LogWarning($"No active document task found for MD5: {md5Hash}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any failure of the task UPDATE itself is reported as false.
                _logger.LogError(ex, $"Error marking document as deleted for MD5: {md5Hash}");
                return false;
            }
        }

        /// <summary>
        /// 批量标记多个文档为已删除
        /// </summary>
        /// <param name="md5Hashes">文档MD5哈希值列表</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>成功标记删除的数量</returns>
        public async Task<int> MarkDocumentsAsDeletedAsync(IEnumerable<string> md5Hashes, CancellationToken cancellationToken = default)
        {
            // Returns the total task rows marked deleted across all hashes, or 0 if an exception
            // escapes the per-hash chunk handling.
            try
            {
                // One connection serves every hash in the list.
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                int totalUpdated = 0;
                int totalChunksDeleted = 0;
                // Each hash goes through the same steps as MarkDocumentAsDeletedAsync. The only
                // difference is that vector success is logged at debug level.
                foreach (var md5Hash in md5Hashes)
                {
                    // 软删除：更新IsDeleted标志而不是物理删除
                    var updateSql = @"
                    UPDATE DocumentTasks 
                    SET IsDeleted = 1,
                        DeletedAt = @DeletedAt,
                        UpdatedAt = @UpdatedAt
                    WHERE UPPER(Md5Hash) = @Md5Hash AND IsDeleted = 0";

                    // Task matching uses the same upper-cased, IsDeleted = 0 filter as the
                    // single-hash version.
                    int rowsAffected = await connection.ExecuteAsync(updateSql, new
                    {
                        Md5Hash = md5Hash.ToUpper(),
                        DeletedAt = DateTime.UtcNow.ToString("O"),
                        UpdatedAt = DateTime.UtcNow.ToString("O")
                    });

                    // Rows are summed, so a hash matching two tasks adds 2 to the result.
                    totalUpdated += rowsAffected;

                    // 如果文档任务被标记为删除，同样软删除相关的RagFlowChunks记录
                    if (rowsAffected > 0)
                    {
                        // Chunk and vector failures are caught per hash, so later hashes are still
                        // processed.
                        try
                        {
                            var currentTime = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                            var updateChunksSql = @"
                                UPDATE RagFlowChunks 
                                SET IsDeleted = 1, DeletedAt = @DeletedAt, UpdatedAt = @UpdatedAt
                                WHERE UPPER(DocumentMd5Hash) = @Md5Hash AND IsDeleted = 0";

                            int chunksDeleted = await connection.ExecuteAsync(updateChunksSql, new
                            {
                                Md5Hash = md5Hash.ToUpper(),
                                DeletedAt = currentTime,
                                UpdatedAt = currentTime
                            });

                            // Tracked only for the closing log line; it does not affect the return
                            // value.
                            totalChunksDeleted += chunksDeleted;

                            // 同时从向量数据库中删除相关片段
                            if (_vectorStoreService != null)
                            {
                                try
                                {
                                    await _vectorStoreService.DeleteChunksByMd5HashAsync(md5Hash);
                                    _logger.LogDebug($"Successfully soft deleted vector chunks for MD5: {md5Hash}");
                                }
                                catch (Exception vectorEx)
                                {
                                    _logger.LogError(vectorEx, $"Error soft deleting vector chunks for MD5: {md5Hash}");
                                    // 向量删除失败不影响整体删除流程，继续执行
                                }
                            }
                        }
                        catch (Exception chunkEx)
                        {
                            _logger.LogError(chunkEx, $"Error soft deleting chunks for MD5: {md5Hash}");
                            // 不影响主要文档删除流程
                        }
                    }
                }

                _logger.LogInformation($"Marked {totalUpdated} document tasks as deleted and soft deleted {totalChunksDeleted} chunks");
                return totalUpdated;
            }
            catch (Exception ex)
            {
                // An exception on a task UPDATE stops the loop and returns 0, while hashes handled
                // earlier stay deleted.
                _logger.LogError(ex, "Error marking documents as deleted");
                return 0;
            }
        }

        /// <summary>
        /// 恢复已删除的文档
        /// </summary>
        /// <param name="md5Hash">文档MD5哈希值</param>
        /// <param name="newStatus">恢复后的状态</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>是否成功恢复</returns>
        public async Task<bool> RestoreDeletedDocumentAsync(string md5Hash, string newStatus = "uploading", CancellationToken cancellationToken = default)
        {
            // Returns true once at least one deleted task row is restored. Chunk and vector
            // restore failures are only logged.
            try
            {
                // One connection is shared by the task and chunk UPDATEs.
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // 撤销删除：恢复IsDeleted标志
                var updateSql = @"
                    UPDATE DocumentTasks 
                    SET IsDeleted = 0,
                        DeletedAt = NULL,
                        Status = @Status,
                        UpdatedAt = @UpdatedAt
                    WHERE UPPER(Md5Hash) = @Md5Hash AND IsDeleted = 1";

                // Only rows with IsDeleted = 1 are restored. Status is set to newStatus, which
                // defaults to "uploading", and ProcessingRun is left unchanged.
                int rowsAffected = await connection.ExecuteAsync(updateSql, new
                {
                    Md5Hash = md5Hash.ToUpper(),
                    Status = newStatus,
                    UpdatedAt = DateTime.UtcNow.ToString("O")
                });

                // Chunks are restored only when a task row was actually restored.
                if (rowsAffected > 0)
                {
                    _logger.LogInformation($"Restored deleted document task for MD5: {md5Hash}");

                    // 同时恢复RagFlowChunks表中的相关记录
                    try
                    {
                        var updateChunksSql = @"
                            UPDATE RagFlowChunks 
                            SET IsDeleted = 0, DeletedAt = NULL, UpdatedAt = @UpdatedAt
                            WHERE UPPER(DocumentMd5Hash) = @Md5Hash AND IsDeleted = 1";

                        // Brings back every deleted chunk for this hash, with UpdatedAt in the
                        // "yyyy-MM-dd HH:mm:ss" format used elsewhere for chunks.
                        int chunksRestored = await connection.ExecuteAsync(updateChunksSql, new
                        {
                            Md5Hash = md5Hash.ToUpper(),
                            UpdatedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                        });

                        _logger.LogInformation($"Restored {chunksRestored} chunks for document MD5: {md5Hash}");

                        // 同时恢复向量数据库中的片段
                        if (_vectorStoreService != null)
                        {
                            // RestoreVectorChunksAsync rethrows its errors, so they are logged
                            // there and again by the catch below.
                            try
                            {
                                // 获取刚恢复的片段并重新同步到向量数据库
                                await RestoreVectorChunksAsync(md5Hash);
                                _logger.LogInformation($"Successfully restored vector chunks for MD5: {md5Hash}");
                            }
                            catch (Exception vectorEx)
                            {
                                _logger.LogError(vectorEx, $"Error restoring vector chunks for MD5: {md5Hash}");
                                // 向量恢复失败不影响整体恢复流程，继续执行
                            }
                        }
                        else
                        {
                            _logger.LogDebug("Vector store service not available, skipping vector chunk restoration");
                        }
                    }
                    catch (Exception chunkEx)
                    {
                        _logger.LogError(chunkEx, $"Error restoring chunks for MD5: {md5Hash}");
                        // 不影响主要文档恢复流程，只记录错误
                    }

                    // The task row is restored at this point, whatever happened with chunks or
                    // vectors.
                    return true;
                }
                else
                {
                    // No deleted row matched the hash, so nothing was restored.
                    _logger.LogWarning($"No deleted document task found for MD5: {md5Hash}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error restoring deleted document for MD5: {md5Hash}");
                return false;
            }
        }

        /// <summary>
        /// 获取已删除的文档列表
        /// </summary>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>已删除的文档列表</returns>
        public async Task<List<(string Md5Hash, string DocumentPath, string DeletedAt)>> GetDeletedDocumentsAsync(CancellationToken cancellationToken = default)
        {
            // Returns an empty list on error, which looks the same as having no deleted documents.
            try
            {
                // A new connection is opened for this query alone.
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                var sql = @"
                    SELECT Md5Hash, DocumentPath, DeletedAt
                    FROM DocumentTasks 
                    WHERE IsDeleted = 1 
                    ORDER BY DeletedAt DESC";

                // The columns map onto the tuple by position. DeletedAt is returned as stored
                // text, newest first by text order.
                var results = await connection.QueryAsync<(string Md5Hash, string DocumentPath, string DeletedAt)>(sql);
                return results.ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting deleted documents");
                return new List<(string, string, string)>();
            }
        }

        /// <summary>
        /// 物理清理已标记为删除的文档（永久删除）
        /// </summary>
        /// <param name="olderThanDays">清理多少天前的删除记录</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>清理的记录数</returns>
        public async Task<int> PurgeDeletedDocumentsAsync(int olderThanDays = 30, CancellationToken cancellationToken = default)
        {
            // Permanently removes soft-deleted task rows whose DeletedAt is earlier than the
            // cutoff. Returns the number removed, or 0 on error.
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // With the default of 30, the cutoff is the UTC instant 30 days before the call in
                // "O" format. A value of 0 puts the cutoff at the current moment, and a negative
                // value moves it into the future.
                var cutoffDate = DateTime.UtcNow.AddDays(-olderThanDays).ToString("O");
                var purgeSql = @"
                    DELETE FROM DocumentTasks 
                    WHERE IsDeleted = 1 AND DeletedAt < @CutoffDate";

                // DeletedAt is compared as text against the cutoff string. Only DocumentTasks rows
                // are removed; RagFlowChunks rows and vector entries are not touched here.
                int rowsDeleted = await connection.ExecuteAsync(purgeSql, new { CutoffDate = cutoffDate });

                // Logs how many task rows were removed and the age threshold used.
                _logger.LogInformation($"Purged {rowsDeleted} deleted document tasks older than {olderThanDays} days");
                return rowsDeleted;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error purging deleted documents older than {olderThanDays} days");
                return 0;
            }
        }

        /// <summary>
        /// 恢复向量数据库中的文档片段
        /// </summary>
        /// <param name="md5Hash">文档MD5哈希值</param>
        private async Task RestoreVectorChunksAsync(string md5Hash)
        {
            // Returns without error when no vector store is configured, so callers get no
            // exception in that case.
            if (_vectorStoreService == null)
            {
                _logger.LogWarning("Vector store service not available for chunk restoration");
                return;
            }

            // Reads the live chunks for the hash back from SQLite and upserts them into the vector
            // store.
            try
            {
                // A separate connection from the caller's is opened here, so it sees the chunk
                // rows the caller has just restored.
                using var connection = new SqliteConnection($"Data Source={_databasePath}");

                // 获取该文档下所有恢复的片段
                var chunksSql = @"
                    SELECT ChunkId, DocumentId, Content, DocumentKeyword, Available, 
                           ImportantKeywords, DocnmKwd, ImageId, Positions, 
                           CreatedAt, UpdatedAt
                    FROM RagFlowChunks 
                    WHERE UPPER(DocumentMd5Hash) = @Md5Hash AND IsDeleted = 0";

                // Rows come back as dynamic objects, and each property keeps the column name
                // selected above.
                var chunks = await connection.QueryAsync(chunksSql, new { Md5Hash = md5Hash.ToUpper() });

                // Nothing is upserted when the hash has no live chunks. That case is only logged.
                if (chunks.Any())
                {
                    // 转换为RagFlowChunk对象
                    var ragFlowChunks = chunks.Select(chunk => new RagFlowChunk
                    {
                        Id = chunk.ChunkId,
                        Content = chunk.Content,
                        DocumentKeyword = chunk.DocumentKeyword,
                        Available = chunk.Available == 1,
                        ImportantKeywords = string.IsNullOrEmpty(chunk.ImportantKeywords) ?
                            null : JsonSerializer.Deserialize<List<string>>(chunk.ImportantKeywords),
                        DocnmKwd = chunk.DocnmKwd,
                        ImageId = chunk.ImageId,
                        Positions = string.IsNullOrEmpty(chunk.Positions) ?
                            null : JsonSerializer.Deserialize<List<List<int>>>(chunk.Positions),
                        CreatedAt = chunk.CreatedAt
                    }).ToList();

                    // 重新添加到向量数据库
                    await _vectorStoreService.UpsertChunksAsync(md5Hash, chunks.First().DocumentId, ragFlowChunks);

                    // All chunks are upserted under the DocumentId of the first row, keyed by the
                    // same md5Hash used for deletion.
                    _logger.LogInformation($"Restored {ragFlowChunks.Count} chunks to vector store for MD5: {md5Hash}");
                }
                else
                {
                    _logger.LogWarning($"No chunks found to restore for MD5: {md5Hash}");
                }
            }
            catch (Exception ex)
            {
                // Unlike the public methods, this rethrows after logging, so
                // RestoreDeletedDocumentAsync sees the failure.
                _logger.LogError(ex, $"Error restoring vector chunks for MD5: {md5Hash}");
                throw;
            }
        }

        /// <summary>
        /// Releases the HTTP client. Methods that call the server should not be used after this.
        /// </summary>
        public void Dispose()
        {
            _ragFlowClient?.Dispose();
        }
    }
}
