/*
 * Keeps SQLite document records in step with the file system by soft-deleting or restoring rows
 * keyed by MD5 hash. The path-based handlers first resolve a path to a hash through
 * GetMd5HashByFilePathAsync. They then pass the hash to the injected RagFlowDocumentService when
 * one exists, or to the private Direct methods, which run the SQL themselves.
 * SyncFileSystemStatusAsync works the other way: it scans undeleted DocumentTasks rows and marks
 * those whose file no longer exists under the work root. Each database method opens its own
 * connection from _databasePath, and most methods log errors and return false or 0 instead of
 * throwing.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using BrideRo.Net.Services.RagFlow;
using Dapper;
using System.IO;

namespace BrideRo.Net.Services.FileMonitor;

/// <summary>
/// 文件和文档同步服务
/// 处理文件系统变化与数据库记录的同步
/// </summary>
public class FileDocumentIntegrationService
{
    /// <summary>
    /// Every database method builds a fresh "Data Source=" connection string from this path.
    /// </summary>
    private readonly string _databasePath;
    private readonly ILogger<FileDocumentIntegrationService> _logger;
    /// <summary>
    /// May be null; then every operation falls back to the private Direct methods on the same
    /// database.
    /// </summary>
    private readonly RagFlowDocumentService? _documentService;

    /// <summary>
    /// Static, so it is shared by all instances; it is only used to make a console logger at
    /// Information level when the constructor gets no logger.
    /// </summary>
    private static readonly ILoggerFactory _loggerFactory = LoggerFactory.Create(builder =>
        builder.AddConsole().SetMinimumLevel(LogLevel.Information));

    public FileDocumentIntegrationService(string databasePath, ILogger<FileDocumentIntegrationService>? logger = null, RagFlowDocumentService? documentService = null)
    {
        _databasePath = databasePath;
        _logger = logger ?? _loggerFactory.CreateLogger<FileDocumentIntegrationService>();
        _documentService = documentService;
    }

    /// <summary>
    /// 处理文件删除事件
    /// 当物理文件被删除时，将对应的文档记录标记为已删除
    /// </summary>
    /// <param name="filePath">被删除的文件路径</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功处理</returns>
    public async Task<bool> HandleFileDeletedAsync(string filePath, CancellationToken cancellationToken = default)
    {
        try
        {
            // 通过文件路径查找对应的MD5哈希
            var md5Hash = await GetMd5HashByFilePathAsync(filePath);

            // Null or empty means neither DocumentTasks nor FileMonitorItems had a row for this
            // exact path, or the lookup failed; nothing is updated.
            if (string.IsNullOrEmpty(md5Hash))
            {
                _logger.LogWarning("No MD5 hash found for deleted file: {FilePath}", filePath);
                return false;
            }

            // 标记文档为已删除（软删除）
            var success = false;
            // Both branches take the same hash, so the result only depends on which store does the
            // soft delete.
            if (_documentService != null)
            {
                success = await _documentService.MarkDocumentAsDeletedAsync(md5Hash, cancellationToken);
            }
            else
            {
                // 直接数据库操作（备用方案）
                success = await MarkDocumentAsDeletedDirectAsync(md5Hash);
            }

            if (success)
            {
                _logger.LogInformation("Successfully marked document as deleted for file: {FilePath} (MD5: {Md5Hash})",
                    filePath, md5Hash);
            }
            else
            {
                _logger.LogWarning("Failed to mark document as deleted for file: {FilePath} (MD5: {Md5Hash})",
                    filePath, md5Hash);
            }

            return success;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation from the service call, is logged and reported
            // as false.
            _logger.LogError(ex, "Error handling file deletion for: {FilePath}", filePath);
            return false;
        }
    }

    /// <summary>
    /// 批量处理文件删除事件
    /// </summary>
    /// <param name="filePaths">被删除的文件路径列表</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>成功处理的数量</returns>
    public async Task<int> HandleFilesDeletedAsync(IEnumerable<string> filePaths, CancellationToken cancellationToken = default)
    {
        // Materialized once so the input is enumerated a single time and its count can be logged
        // and returned against.
        var filePathList = filePaths.ToList();
        if (!filePathList.Any())
        {
            return 0;
        }

        _logger.LogInformation("Handling deletion of {Count} files", filePathList.Count);

        var successCount = 0;
        // Paths with no hash are skipped without a warning. If two paths resolve to the same hash,
        // it is added twice. In the direct fallback the second update then matches no row, because
        // IsDeleted is already 1, so it adds 0.
        var md5Hashes = new List<string>();

        // 首先收集所有文件路径对应的MD5哈希
        foreach (var filePath in filePathList)
        {
            try
            {
                var md5Hash = await GetMd5HashByFilePathAsync(filePath);
                if (!string.IsNullOrEmpty(md5Hash))
                {
                    md5Hashes.Add(md5Hash);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting MD5 for file: {FilePath}", filePath);
            }
        }

        // With no hashes at all, no update runs and successCount stays 0.
        if (md5Hashes.Any())
        {
            // 批量标记为已删除
            if (_documentService != null)
            {
                successCount = await _documentService.MarkDocumentsAsDeletedAsync(md5Hashes, cancellationToken);
            }
            else
            {
                // 直接数据库操作
                successCount = await MarkDocumentsAsDeletedDirectAsync(md5Hashes);
            }
        }

        // successCount is whatever the mark call reports, not a count of paths. For example, with
        // 3 paths of which 1 has no hash, the total is 3 while the fallback reports the
        // DocumentTasks rows it changed.
        _logger.LogInformation("Successfully processed deletion for {SuccessCount} out of {TotalCount} files",
            successCount, filePathList.Count);

        return successCount;
    }

    /// <summary>
    /// 处理文件重新上传事件
    /// 当已删除的文件重新出现时，恢复文档记录
    /// </summary>
    /// <param name="filePath">重新上传的文件路径</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>是否成功处理</returns>
    public async Task<bool> HandleFileRestoredAsync(string filePath, CancellationToken cancellationToken = default)
    {
        try
        {
            // 通过文件路径查找对应的MD5哈希（包括已删除的记录）
            var md5Hash = await GetMd5HashByFilePathAsync(filePath);

            if (string.IsNullOrEmpty(md5Hash))
            {
                _logger.LogInformation("File restored but no existing record found: {FilePath}", filePath);
                return false;
            }

            // 恢复已删除的文档
            var success = false;
            if (_documentService != null)
            {
                // The restored document is put back in the "uploading" status; the direct fallback
                // sets the same status in its SQL.
                success = await _documentService.RestoreDeletedDocumentAsync(md5Hash, "uploading", cancellationToken);
            }
            else
            {
                // 直接数据库操作
                success = await RestoreDeletedDocumentDirectAsync(md5Hash);
            }

            // Unlike deletion, a false result is returned without a warning log.
            if (success)
            {
                _logger.LogInformation("Successfully restored document for file: {FilePath} (MD5: {Md5Hash})",
                    filePath, md5Hash);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling file restoration for: {FilePath}", filePath);
            return false;
        }
    }

    /// <summary>
    /// 同步文件系统状态
    /// 检查数据库中的记录是否对应实际存在的文件
    /// </summary>
    /// <param name="workroot">工作目录</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>处理的记录数量</returns>
    public async Task<int> SyncFileSystemStatusAsync(string workroot, CancellationToken cancellationToken = default)
    {
        try
        {
            // Unlike the single-file handlers, this reads DocumentTasks directly even when a
            // document service is present, and uses the service only for the marking step.
            using var connection = new SqliteConnection($"Data Source={_databasePath}");

            // 获取所有未删除的文档记录
            var documents = await connection.QueryAsync<(string Md5Hash, string DocumentPath)>(@"
                    SELECT Md5Hash, DocumentPath 
                    FROM DocumentTasks 
                    WHERE (IsDeleted IS NULL OR IsDeleted = 0)");

            // Collects hashes of rows whose file is gone, so they can be marked in one batch call
            // after the scan.
            var missingFileMd5s = new List<string>();

            foreach (var doc in documents)
            {
                // DocumentPath is treated as relative to workroot; if it is rooted, Path.Combine
                // returns it unchanged and workroot is ignored.
                var fullPath = Path.Combine(workroot, doc.DocumentPath);

                // File.Exists also returns false for directories and for paths the process cannot
                // access, so such rows are counted as missing too.
                if (!File.Exists(fullPath))
                {
                    missingFileMd5s.Add(doc.Md5Hash);
                    _logger.LogDebug("File missing: {FilePath} (MD5: {Md5Hash})", doc.DocumentPath, doc.Md5Hash);
                }
            }

            if (missingFileMd5s.Any())
            {
                _logger.LogInformation("Found {Count} missing files, marking as deleted", missingFileMd5s.Count);

                var updatedCount = 0;
                if (_documentService != null)
                {
                    updatedCount = await _documentService.MarkDocumentsAsDeletedAsync(missingFileMd5s, cancellationToken);
                }
                else
                {
                    updatedCount = await MarkDocumentsAsDeletedDirectAsync(missingFileMd5s);
                }

                _logger.LogInformation("Marked {UpdatedCount} missing files as deleted", updatedCount);
                // Returns the number the mark call reports, which can differ from
                // missingFileMd5s.Count, for example when a row was marked by another caller in
                // between.
                return updatedCount;
            }
            else
            {
                _logger.LogInformation("No missing files found during sync");
                return 0;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during file system status sync");
            // A failure anywhere, including partway through marking, is reported as 0 processed
            // records.
            return 0;
        }
    }

    /// <summary>
    /// 通过文件路径获取MD5哈希
    /// </summary>
    /// <param name="filePath">文件路径</param>
    /// <returns>MD5哈希值</returns>
    private async Task<string?> GetMd5HashByFilePathAsync(string filePath)
    {
        try
        {
            // The path must match the stored value exactly, as the same relative form; no
            // normalization or case folding is applied.
            using var connection = new SqliteConnection($"Data Source={_databasePath}");

            // 从DocumentTasks表查找
            var md5Hash = await connection.QueryFirstOrDefaultAsync<string>(@"
                SELECT Md5Hash FROM DocumentTasks 
                WHERE DocumentPath = @FilePath 
                LIMIT 1", new { FilePath = filePath });

            // FileMonitorItems is only consulted when DocumentTasks has no row or an empty hash
            // for the path. LIMIT 1 without ORDER BY returns any one matching row if several share
            // the path.
            if (string.IsNullOrEmpty(md5Hash))
            {
                // 如果DocumentTasks中没有，从FileMonitorItems中查找
                md5Hash = await connection.QueryFirstOrDefaultAsync<string>(@"
                    SELECT Md5Hash FROM FileMonitorItems 
                    WHERE RelativePath = @FilePath 
                    LIMIT 1", new { FilePath = filePath });
            }

            return md5Hash;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting MD5 hash for file: {FilePath}", filePath);
            // Callers treat null the same as "no record", so a database error here looks like an
            // unknown file to them.
            return null;
        }
    }

    /// <summary>
    /// 直接数据库操作：标记文档为已删除
    /// </summary>
    /// <param name="md5Hash">MD5哈希值</param>
    /// <returns>是否成功</returns>
    private async Task<bool> MarkDocumentAsDeletedDirectAsync(string md5Hash)
    {
        try
        {
            using var connection = new SqliteConnection($"Data Source={_databasePath}");

            // UPPER on the column and ToUpper on the argument make the match case-insensitive, so
            // a stored "ab12" matches a given "AB12". The IsDeleted filter makes a repeat call
            // update 0 rows and return false.
            var rowsUpdated = await connection.ExecuteAsync(@"
                    UPDATE DocumentTasks 
                    SET IsDeleted = 1,
                        DeletedAt = @DeletedAt,
                        UpdatedAt = @UpdatedAt
                    WHERE UPPER(Md5Hash) = @Md5Hash AND (IsDeleted IS NULL OR IsDeleted = 0)",
                new
                {
                    Md5Hash = md5Hash.ToUpper(), // 转换为大写
                    DeletedAt = DateTime.UtcNow.ToString("O"),
                    UpdatedAt = DateTime.UtcNow.ToString("O")
                });

            // 级联软删除对应的切片
            if (rowsUpdated > 0)
            {
                // Chunks are soft-deleted only when a document row actually changed. A failure
                // here is logged but does not change the true result for the document.
                try
                {
                    // Chunk timestamps use this plain format, while the DocumentTasks update above
                    // uses the round-trip "O" format.
                    var now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                    var chunksUpdated = await connection.ExecuteAsync(@"
                            UPDATE RagFlowChunks 
                            SET IsDeleted = 1, DeletedAt = @DeletedAt, UpdatedAt = @UpdatedAt
                            WHERE UPPER(DocumentMd5Hash) = @Md5Hash AND IsDeleted = 0",
                        new { Md5Hash = md5Hash.ToUpper(), DeletedAt = now, UpdatedAt = now });

                    _logger.LogInformation("Soft deleted {Count} chunks for document MD5: {Md5Hash}", chunksUpdated, md5Hash);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error soft deleting chunks for MD5: {Md5Hash}", md5Hash);
                }
            }

            // True means at least one DocumentTasks row went from undeleted to deleted; several
            // rows sharing the hash are all marked.
            return rowsUpdated > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error marking document as deleted: {Md5Hash}", md5Hash);
            return false;
        }
    }

    /// <summary>
    /// 直接数据库操作：批量标记文档为已删除
    /// </summary>
    /// <param name="md5Hashes">MD5哈希列表</param>
    /// <returns>成功数量</returns>
    private async Task<int> MarkDocumentsAsDeletedDirectAsync(IEnumerable<string> md5Hashes)
    {
        try
        {
            // One connection serves every hash, but each document and chunk update is its own
            // statement with no transaction. If an exception escapes, earlier hashes stay marked
            // while the method returns 0.
            using var connection = new SqliteConnection($"Data Source={_databasePath}");

            var totalUpdated = 0;
            var totalChunksDeleted = 0;

            foreach (var md5Hash in md5Hashes)
            {
                var rowsUpdated = await connection.ExecuteAsync(@"
                    UPDATE DocumentTasks 
                    SET IsDeleted = 1,
                        DeletedAt = @DeletedAt,
                        UpdatedAt = @UpdatedAt
                    WHERE UPPER(Md5Hash) = @Md5Hash AND (IsDeleted IS NULL OR IsDeleted = 0)",
                    new
                    {
                        Md5Hash = md5Hash.ToUpper(), // 转换为大写
                        DeletedAt = DateTime.UtcNow.ToString("O"),
                        UpdatedAt = DateTime.UtcNow.ToString("O")
                    });

                // Counts DocumentTasks rows, not hashes, so a hash matching two undeleted rows
                // adds 2.
                totalUpdated += rowsUpdated;

                // 级联软删除对应的切片
                if (rowsUpdated > 0)
                {
                    try
                    {
                        var now = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
                        var chunksUpdated = await connection.ExecuteAsync(@"
                                UPDATE RagFlowChunks 
                                SET IsDeleted = 1, DeletedAt = @DeletedAt, UpdatedAt = @UpdatedAt
                                WHERE UPPER(DocumentMd5Hash) = @Md5Hash AND IsDeleted = 0",
                            new { Md5Hash = md5Hash.ToUpper(), DeletedAt = now, UpdatedAt = now });

                        // Chunk counts are only logged; they are not part of the returned total.
                        totalChunksDeleted += chunksUpdated;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error soft deleting chunks for MD5: {Md5Hash}", md5Hash);
                    }
                }
            }

            _logger.LogInformation("Marked {DocsCount} documents as deleted and soft deleted {ChunksCount} chunks", 
                totalUpdated, totalChunksDeleted);

            return totalUpdated;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error marking documents as deleted");
            return 0;
        }
    }

    /// <summary>
    /// 直接数据库操作：恢复已删除的文档
    /// </summary>
    /// <param name="md5Hash">MD5哈希值</param>
    /// <returns>是否成功</returns>
    private async Task<bool> RestoreDeletedDocumentDirectAsync(string md5Hash)
    {
        try
        {
            using var connection = new SqliteConnection($"Data Source={_databasePath}");

            // Only rows with IsDeleted exactly 1 are restored, and DeletedAt is cleared so the row
            // looks never deleted. RagFlowChunks rows soft-deleted with the document are not
            // touched here.
            var rowsUpdated = await connection.ExecuteAsync(@"
                    UPDATE DocumentTasks 
                    SET IsDeleted = 0,
                        DeletedAt = NULL,
                        Status = 'uploading',
                        UpdatedAt = @UpdatedAt
                    WHERE UPPER(Md5Hash) = @Md5Hash AND IsDeleted = 1",
                new
                {
                    Md5Hash = md5Hash.ToUpper(), // 转换为大写
                    UpdatedAt = DateTime.UtcNow.ToString("O")
                });

            // False when no deleted row matched, for example when the document was never deleted
            // or was already restored.
            return rowsUpdated > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error restoring deleted document: {Md5Hash}", md5Hash);
            return false;
        }
    }
}
