/*
 * Removes a document's chunks from the work root's vector store by MD5 hash, then by document ID,
 * and returns an anonymous object: the hash and ID on success, skip messages when either is empty,
 * or empty strings when deletion throws.
 */
using ModelContextProtocol.Protocol;
using BrideRo.Net.Services.VectorStore;

namespace BrideRo.Net.ApiMethods;

/// <summary>
/// Vector search and semantic similarity API method
/// </summary>
public partial class VectorSearchApiMethod : ApiMethodBase
{
    #region Document Management

    /// <summary>
    /// 删除文档的向量/文档块数据
    /// </summary>
    /// <param name="workroot">工作根目录</param>
    /// <param name="documentId">文档ID</param>
    /// <param name="documentMd5Hash">文档MD5哈希值</param>
    /// <param name="filePath">文档文件路径（可选）</param>
    /// <returns>返回删除操作的结果：(文档MD5哈希值, 文档ID, 0, 删除时间)</returns>
    private async Task<dynamic> DeleteDocumentCompleteAsync(string workroot, dynamic documentMd5Hash, dynamic documentId, string? filePath = null)
    {
        // 只要有一个参数为空则直接返回
        if (string.IsNullOrEmpty(documentMd5Hash) || string.IsNullOrEmpty(documentId))
            return new { VectorResult = "跳过删除，文档md5hash:" + documentMd5Hash,
                SummaryResult = "跳过删除，文档ID:" + documentId, FileResult = 0, DeletedAt = DateTime.UtcNow };
    
        // Exceptions from resolving the service or deleting are swallowed below, so callers get
        // the empty-string result instead.
        try
        {
            // The vector store service is resolved on each call from the work root.
            var deleteChunksAsync = async () =>
            {
                // 初始化服务
                var vectorStoreService = await GetVectorStoreServiceAsync(workroot);
                // 1. 删除向量/文档块数据
                if (!string.IsNullOrEmpty(documentMd5Hash))
                {
                    await vectorStoreService.DeleteChunksByMd5HashAsync(documentMd5Hash);
                }
                // 2. 通过文档ID删除
                if (!string.IsNullOrEmpty(documentId))
                {
                    // Runs after the hash pass, and the guard above means both passes always run
                    // here.
                    await vectorStoreService.DeleteChunksByDocumentIdAsync(documentId);
                }
                return new { documentMd5Hash, documentId, DeletedAt = DateTime.UtcNow };
            };
            await deleteChunksAsync();
            // FileResult is 0 on every path, including the skip and failure results.
            return new { VectorResult = documentMd5Hash,
                SummaryResult = documentId, FileResult = 0, DeletedAt = DateTime.UtcNow };

        }
        catch
        {
        }
        return new { VectorResult = "", SummaryResult = "", FileResult = 0, DeletedAt = DateTime.UtcNow };
    }
    #endregion
}
