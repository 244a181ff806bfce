/*
 * Reads the live (not soft-deleted) chunks of one document from the SQLite database at
 * _databasePath, oldest first, and maps each untyped Dapper row into a RagFlowChunkRecord. Missing
 * values are filled with defaults. Failures during the query are logged through _logger and
 * rethrown to the caller.
 */
using Dapper;
using BrideRo.Net.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Data;

namespace BrideRo.Net.Services.RagFlow
{
    /// <summary>
    /// RAGFlow数据库服务实现
    /// </summary>
    public partial class RagFlowDatabaseService : IRagFlowDatabaseService
    {
        /// <summary>
        /// 根据文档ID获取 chunks
        /// </summary>
        public async Task<IEnumerable<RagFlowChunkRecord>> GetRagFlowChunksByDocumentIdAsync(string documentId)
        {
            try
            {
                // A new connection is made per call and disposed when the method returns. Dapper
                // opens and closes it around the query.
                using var connection = new SqliteConnection($"Data Source={_databasePath}");
                // IsDeleted = 0 leaves out soft-deleted rows. The document ID goes in as the
                // @DocumentId parameter, not spliced into the text.
                var sql = @"
                    SELECT 
                        ChunkId, DocumentMd5Hash, DocumentId, Content,
                        Available, ImportantKeywords, DocnmKwd, ImageId, Positions,
                        IsDeleted, DeletedAt, CreatedAt, UpdatedAt
                    FROM RagFlowChunks 
                    WHERE DocumentId = @DocumentId AND IsDeleted = 0
                    ORDER BY CreatedAt";

                var rows = await connection.QueryAsync(sql, new { DocumentId = documentId });
                // The Select runs lazily when the caller enumerates, over rows Dapper has already
                // buffered. Null text columns become empty for IDs and content, and null for the
                // optional fields. A null Available becomes true and a null IsDeleted becomes
                // false, since 1 and 0 go through Convert.ToBoolean. Null or empty dates stay
                // null. DocumentKeyword is not selected, so it is always null.
                return rows.Select(r => new RagFlowChunkRecord
                {
                    ChunkId = r.ChunkId?.ToString() ?? string.Empty,
                    DocumentMd5Hash = r.DocumentMd5Hash?.ToString() ?? string.Empty,
                    DocumentId = r.DocumentId?.ToString() ?? string.Empty,
                    Content = r.Content?.ToString() ?? string.Empty,
                    DocumentKeyword = null,
                    Available = Convert.ToBoolean(r.Available ?? 1),
                    ImportantKeywords = r.ImportantKeywords?.ToString(),
                    DocnmKwd = r.DocnmKwd?.ToString(),
                    ImageId = r.ImageId?.ToString(),
                    Positions = r.Positions?.ToString(),
                    IsDeleted = Convert.ToBoolean(r.IsDeleted ?? 0),
                    DeletedAt = string.IsNullOrEmpty(r.DeletedAt?.ToString()) ? null : DateTime.Parse(r.DeletedAt.ToString()),
                    CreatedAt = string.IsNullOrEmpty(r.CreatedAt?.ToString()) ? null : DateTime.Parse(r.CreatedAt.ToString()),
                    UpdatedAt = string.IsNullOrEmpty(r.UpdatedAt?.ToString()) ? null : DateTime.Parse(r.UpdatedAt.ToString())
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"根据文档ID获取 chunks 时发生错误: DocumentId={documentId}");
                // A bare throw rethrows with the original stack trace intact.
                throw;
            }
        }
    }
}
