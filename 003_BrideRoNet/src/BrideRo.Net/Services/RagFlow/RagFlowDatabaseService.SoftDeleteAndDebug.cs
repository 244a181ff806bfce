/*
 * Marks RagFlow chunks deleted or restores them by document MD5 hash, and builds a text report on
 * document task statuses. Each method opens its own SQLite connection on the shared database path.
 * The two chunk methods flip IsDeleted and stamp UTC times, so a restore undoes a delete. Both log
 * the affected row count, and on failure they log and rethrow.
 */
using System.Text;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace BrideRo.Net.Services.RagFlow;

/// <summary>
/// RagFlow数据库服务实现
/// </summary>
public partial class RagFlowDatabaseService : IRagFlowDatabaseService
{
    private static readonly ILoggerFactory _loggerFactory = Utils.Logging.Factory;

    public async Task SoftDeleteChunksAsync(string md5Hash)
    {
        try
        {
            using var connection = new SqliteConnection($"Data Source={_databasePath}");
            // The one UTC stamp fills both DeletedAt and UpdatedAt, so the two columns match
            // exactly for a deleted row.
            var deletedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

            // Upper-casing both the column and the parameter makes the hash match
            // case-insensitive. The IsDeleted = 0 filter means a repeated call changes no rows and
            // keeps the first DeletedAt.
            var deletedCount = await connection.ExecuteAsync(@"
                    UPDATE RagFlowChunks 
                    SET IsDeleted = 1, DeletedAt = @DeletedAt, UpdatedAt = @UpdatedAt
                    WHERE UPPER(DocumentMd5Hash) = @Md5Hash AND IsDeleted = 0", new { Md5Hash = md5Hash.ToUpper(), DeletedAt = deletedAt, UpdatedAt = deletedAt });

            _logger.LogInformation($"软删除了 {deletedCount} 个 chunks: MD5={md5Hash}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"软删除 chunks 时发生错误: MD5={md5Hash}");
            // Rethrowing after logging lets the caller still see the failure.
            throw;
        }
    }

    public async Task RestoreChunksAsync(string md5Hash)
    {
        try
        {
            using var connection = new SqliteConnection($"Data Source={_databasePath}");
            var updatedAt = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

            // Only deleted rows match, so rows that were never deleted keep their UpdatedAt.
            var restoredCount = await connection.ExecuteAsync(@"
                    UPDATE RagFlowChunks 
                    SET IsDeleted = 0, DeletedAt = NULL, UpdatedAt = @UpdatedAt
                    WHERE UPPER(DocumentMd5Hash) = @Md5Hash AND IsDeleted = 1", new { Md5Hash = md5Hash.ToUpper(), UpdatedAt = updatedAt });

            _logger.LogInformation($"恢复了 {restoredCount} 个软删除的 chunks: MD5={md5Hash}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"恢复 chunks 时发生错误: MD5={md5Hash}");
            throw;
        }
    }

    /// <summary>
    /// 调试方法：检查数据库中的任务状态
    /// </summary>
    /// <returns>数据库中的任务统计信息</returns>
    public async Task<string> DebugTaskStatusAsync()
    {
        using var connection = new SqliteConnection($"Data Source={_databasePath}");

        // 检查所有任务的状态分布
        var statusStats = await connection.QueryAsync(@"
                SELECT Status, COUNT(*) as Count 
                FROM DocumentTasks 
                GROUP BY Status 
                ORDER BY Count DESC");

        var result = new StringBuilder();
        result.AppendLine("Document Tasks Statistics:");
        foreach (var stat in statusStats)
        {
            // Each line holds a status value and its row count, with the highest count first.
            result.AppendLine($"  {stat.Status}: {stat.Count}");
        }

        // 检查有多少任务声称已处理但没有RagFlow文档ID
        var problematicTasks = await connection.QueryFirstOrDefaultAsync<int>(@"
                SELECT COUNT(*) as Count
                FROM DocumentTasks 
                WHERE Status IN ('processing', 'completed') 
                  AND (RagFlowDocumentId IS NULL OR RagFlowDocumentId = '')");

        // The warning appears only when at least one processing or completed task has a null or
        // empty RagFlowDocumentId.
        if (problematicTasks > 0)
        {
            result.AppendLine($"\n⚠️  Warning: {problematicTasks} documents marked as processed but missing RagFlow Document ID");
        }

        return result.ToString();
    }
}
