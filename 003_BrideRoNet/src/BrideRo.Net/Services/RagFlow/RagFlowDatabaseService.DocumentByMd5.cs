/*
 * Looks up one document task row in the SQLite database by MD5 hash, ignoring letter case, and
 * formats its columns as a multi-line status report. When no row matches, a not-found message is
 * returned instead of throwing.
 */
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using RagFlowSdk.Net;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrideRo.Net.Services.RagFlow;

/// <summary>
/// RagFlow 数据库服务实现
/// 使用 Microsoft.Data.Sqlite 直接访问 RagFlow SQLite 数据库
/// </summary>
public partial class RagFlowDatabaseService : IRagFlowDatabaseService
{
    /// <summary>
    /// 根据 MD5 哈希值获取文档上传状态信息
    /// </summary>
    /// <param name="md5Hash">文档的 MD5 哈希值</param>
    /// <returns>文档状态信息字符串，如果未找到则返回提示信息</returns>
    public async Task<string> GetDocumentByMd5Async(string md5Hash)
    {
        // Each call opens its own connection from _databasePath and disposes it on return; Dapper
        // opens the closed connection for the query.
        using var connection = new SqliteConnection($"Data Source={_databasePath}");
        // Both sides are upper-cased, so "abc" matches a stored "ABC"; if several rows share a
        // hash, only the first is used.
        var row = await connection.QueryFirstOrDefaultAsync(@"
                SELECT Md5Hash, DocumentPath, DatasetId, RagFlowDocumentId, DocumentName, 
                       Status, ProcessingRun, CreatedAt, UpdatedAt, ErrorMessage 
                FROM DocumentTasks 
                WHERE UPPER(Md5Hash) = @Md5Hash",
            new { Md5Hash = md5Hash.ToUpper() });
        
        if (row == null)
            return $"No document task found for MD5: {md5Hash}";

        var sb = new StringBuilder();
        sb.AppendLine($"Document Upload Status for MD5: {md5Hash}");
        sb.AppendLine($"Path: {row.DocumentPath}");
        sb.AppendLine($"Dataset ID: {row.DatasetId}");
        // Nullable columns print as "null", or "none" for the error, so every labelled line still
        // appears when a value is missing.
        sb.AppendLine($"RagFlow Document ID: {row.RagFlowDocumentId ?? "null"}");
        sb.AppendLine($"Document Name: {row.DocumentName ?? "null"}");
        sb.AppendLine($"Status: {row.Status}");
        sb.AppendLine($"Processing Run: {row.ProcessingRun ?? "null"}");
        sb.AppendLine($"Created At: {row.CreatedAt}");
        sb.AppendLine($"Updated At: {row.UpdatedAt}");
        sb.AppendLine($"Error Message: {row.ErrorMessage ?? "none"}");
        return sb.ToString();
    }
}
