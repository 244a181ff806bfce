/*
 * Reads the non-deleted chunk rows stored for one document hash from a local SQLite database and
 * turns each Dapper dynamic row into a RagFlowChunkRecord, logging and rethrowing any failure.
 */
using Dapper;
using BrideRo.Net.Models;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace BrideRo.Net.Services.RagFlow
{
    public partial class RagFlowDatabaseService : IRagFlowDatabaseService
    {
        public async Task<IEnumerable<RagFlowChunkRecord>> GetRagFlowChunksByMd5HashAsync(string md5Hash)
        {
            try
            {
                // Each call builds its own connection to the file at _databasePath, which the
                // using disposes when the method exits.
                using var connection = new SqliteConnection($"Data Source={_databasePath}");
                // UPPER on the column plus ToUpper on the argument makes the match
                // case-insensitive, so "ab12" finds rows stored as "AB12"; rows with IsDeleted = 1
                // are left out and results come oldest first.
                var sql = @"
                    SELECT 
                        ChunkId, DocumentMd5Hash, DocumentId, Content,
                        Available, ImportantKeywords, DocnmKwd, ImageId, Positions,
                        IsDeleted, DeletedAt, CreatedAt, UpdatedAt
                    FROM RagFlowChunks 
                    WHERE UPPER(DocumentMd5Hash) = @Md5Hash AND IsDeleted = 0
                    ORDER BY CreatedAt";

                // A null md5Hash throws here on ToUpper, which lands in the catch below.
                var result = await connection.QueryAsync<dynamic>(sql, new { Md5Hash = md5Hash.ToUpper() });

                // Missing ids and content become empty strings, a null Available counts as true
                // and a null IsDeleted as false; timestamps stored as text go through
                // DateTime.Parse, and DocumentKeyword is never filled from this query.
                var resultList = result.Select(r => new RagFlowChunkRecord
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
                    DeletedAt = !string.IsNullOrEmpty(r.DeletedAt?.ToString()) ? DateTime.Parse(r.DeletedAt.ToString()) : null,
                    CreatedAt = !string.IsNullOrEmpty(r.CreatedAt?.ToString()) ? DateTime.Parse(r.CreatedAt.ToString()) : (DateTime?)null,
                    UpdatedAt = !string.IsNullOrEmpty(r.UpdatedAt?.ToString()) ? DateTime.Parse(r.UpdatedAt.ToString()) : (DateTime?)null
                });

                return resultList;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"根据MD5哈希获取 chunks 时发生错误: MD5={md5Hash}");
                // The hash is logged first, then the bare throw passes on the original exception
                // with its stack trace intact.
                throw;
            }
        }
    }
}
