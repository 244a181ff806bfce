/*
 * Rebuilds a document's vector-store entries from the chunk rows kept in the database, looking
 * them up by MD5 hash when one is given and otherwise by document id. Rows are mapped to chunk
 * objects and upserted into the workroot's vector store under both keys. The caller gets back the
 * resolved hash, the id and the chunk count.
 */
using BrideRo.Net.Services.RagFlow;
using BrideRo.Net.Services.VectorStore;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RagFlowSdk.Net.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BrideRo.Net.ApiMethods;

/// <summary>
/// 矢量检索 API 方法类，提供服务端矢量数据库检索和语义搜索功能
/// </summary>
public partial class VectorSearchApiMethod : ApiMethodBase
{
    /// <summary>
    /// 检查并恢复指定文档的矢量数据
    /// </summary>
    private async Task<object> CheckAndRestoreDocumentVector(string workroot, dynamic documentMd5Hash, dynamic documentId)
    {
        var vectorStoreService = await GetVectorStoreServiceAsync(workroot);
        var databaseService = GetDatabaseService(workroot);
        var chunks = new List<RagFlowChunk>();

        // Null inputs become empty strings, so the returned hash and id are never null even when
        // nothing is found.
        string newDocumentMd5Hash = documentMd5Hash ?? string.Empty;
        string finalDocumentId = documentId ?? string.Empty;

        // The hash takes precedence. If both the hash and the id are empty, no lookup runs and the
        // result reports zero chunks.
        if (!string.IsNullOrEmpty(documentMd5Hash))
        {
            var searchResults = await databaseService.GetRagFlowChunksByMd5HashAsync(documentMd5Hash);
            foreach (var result in searchResults)
            {
                chunks.Add(new RagFlowChunk
                {
                    Id = result.ChunkId,
                    Content = result.Content,
                    DocumentId = result.DocumentId,
                    DocumentKeyword = result.DocumentKeyword,
                    Available = result.Available,
                    CreatedAt = result.CreatedAt?.ToString("O"),
                });
                // Fills a missing id from the first row that carries a non-empty DocumentId, so
                // the upsert and the response have an id.
                if (string.IsNullOrEmpty(finalDocumentId)) finalDocumentId = result.DocumentId;
            }

            // Skips the upsert when no rows match, leaving the vector store untouched.
            if (chunks.Any())
            {
                await vectorStoreService.UpsertChunksAsync(documentMd5Hash, finalDocumentId, chunks);
            }
        }
        else if (!string.IsNullOrEmpty(documentId))
        {
            var searchResults = await databaseService.GetRagFlowChunksByDocumentIdAsync(documentId);
            foreach (var result in searchResults)
            {
                chunks.Add(new RagFlowChunk
                {
                    Id = result.ChunkId,
                    Content = result.Content,
                    DocumentId = result.DocumentId,
                    DocumentKeyword = result.DocumentKeyword,
                    Available = result.Available,
                    CreatedAt = result.CreatedAt?.ToString("O"),
                });
                // Recovers the hash from the rows the same way, so the upsert is keyed by hash
                // even when only an id was passed.
                if (string.IsNullOrEmpty(newDocumentMd5Hash)) newDocumentMd5Hash = result.DocumentMd5Hash;
            }

            if (chunks.Any())
            {
                await vectorStoreService.UpsertChunksAsync(newDocumentMd5Hash, documentId, chunks);
            }
        }

        return new
        {
            DocumentMd5Hash = newDocumentMd5Hash,
            DocumentId = finalDocumentId,
            ChunkCount = chunks.Count,
            RestoredAt = System.DateTime.UtcNow
        };
    }
}
