/*
 * These chunk operations expose a workroot's vector store to callers through synchronous methods
 * that take a dynamic parameter object. Each method resolves the store for the given workroot with
 * GetVectorStoreServiceAsync, runs its async calls inside Task.Run, and blocks on the task before
 * returning an anonymous result object stamped with the current UTC time. Searching maps each
 * stored record to a compact preview, while the statistics and purge operations pass a single
 * store call through.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace BrideRo.Net.ApiMethods
{
    /// <summary>
    /// 向量搜索API方法
    /// 支持查询、管理和优化向量化的文档片段
    /// </summary>
    public partial class VectorSearchApiMethod : ApiMethodBase
    {
        /// <summary>
        /// 查询向量片段
        /// 搜索与查询文本语义相似的向量片段
        /// </summary>
        /// <param name="workroot">工作根目录</param>
        /// <param name="parameters">参数对象</param>
        /// <returns>搜索结果</returns>
        private object SearchChunks(string workroot, dynamic parameters)
        {
            // The empty-string default means a missing "query" parameter and an empty one are both
            // rejected by the check below.
            string query = GetParameterValue(parameters, "query", "");

            if (string.IsNullOrEmpty(query))
            {
                throw new ArgumentException("查询文本不能为空");
            }

            _logger.LogInformation("执行向量搜索，查询文本: {Query}", query);

            // Task.Run puts the async store calls on the thread pool, so blocking on the task
            // afterwards does not wait on the caller's own synchronization context.
            var task = Task.Run(async () =>
            {
                var vectorStore = await GetVectorStoreServiceAsync(workroot);
                // 存储的检索结果映射为下面读取的字段（Position 为片段序号，DocnmKwd 为文档名）
                var results = (await vectorStore.SearchAsync(query)).Select(result => new
                {
                    result.Record.Id,
                    result.Record.DocumentId,
                    ChunkIndex = result.Record.Position,
                    Heading = result.Record.DocnmKwd,
                    Text = result.Record.Content,
                    VectorEmbedding = result.Record.ContentEmbedding.IsEmpty ? (ReadOnlyMemory<float>?)null : result.Record.ContentEmbedding
                }).ToList();

                return new
                {
                    Results = results.Select(record => new
                    {
                        Id = record.Id,
                        DocumentId = record.DocumentId,
                        ChunkIndex = record.ChunkIndex,
                        Heading = record.Heading ?? "",
                        TextPreview = record.Text.Length > 200 ? record.Text.Substring(0, 200) : record.Text,
                        HasVector = record.VectorEmbedding != null
                    }).ToList(),
                    TotalResults = results.Count,
                    SearchTime = DateTime.UtcNow
                };
            });
            // Wait throws an AggregateException if the store lookup or search fails, so errors
            // reach the caller wrapped rather than as the original exception.
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// 添加或更新向量片段
        /// 从文档重新生成或更新特定文档的向量片段
        /// </summary>
        /// <param name="workroot">工作根目录</param>
        /// <param name="parameters">参数对象</param>
        /// <returns>操作结果</returns>
        private object UpsertChunks(string workroot, dynamic parameters)
        {
            string documentMd5Hash = GetParameterValue(parameters, "documentMd5Hash", "");
            string documentId = GetParameterValue(parameters, "documentId", "");

            // Either identifier is enough; the request is rejected only when both are empty.
            if (string.IsNullOrEmpty(documentMd5Hash) && string.IsNullOrEmpty(documentId))
            {
                throw new ArgumentException("必须提供文档MD5哈希或文档ID");
            }

            var task = Task.Run(async () =>
            {
                var vectorStore = await GetVectorStoreServiceAsync(workroot);
                
                await Task.CompletedTask;

                return new
                {
                    Success = false,
                    Message = "向量索引构建功能需要进一步实现文档路径获取逻辑",
                    Timestamp = DateTime.UtcNow
                };
            });
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// 删除向量片段
        /// 逻辑删除指定文档的向量片段
        /// </summary>
        /// <param name="workroot">工作根目录</param>
        /// <param name="parameters">参数对象</param>
        /// <returns>操作结果</returns>
        private object DeleteChunks(string workroot, dynamic parameters)
        {
            string documentMd5Hash = GetParameterValue(parameters, "documentMd5Hash");
            string documentId = GetParameterValue(parameters, "documentId");

            // As in UpsertChunks, the request passes when at least one of the two identifiers is
            // given.
            if (string.IsNullOrEmpty(documentMd5Hash) && string.IsNullOrEmpty(documentId))
            {
                throw new ArgumentException("必须提供文档MD5哈希或文档ID");
            }

            var task = Task.Run(async () =>
            {
                var vectorStore = await GetVectorStoreServiceAsync(workroot);
                
                await Task.CompletedTask;

                return new
                {
                    Success = false,
                    Message = "向量删除功能需要进一步实现",
                    Timestamp = DateTime.UtcNow
                };
            });
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// 获取向量统计信息
        /// 返回向量数据库的统计信息
        /// </summary>
        /// <param name="workroot">工作根目录</param>
        /// <param name="parameters">参数对象</param>
        /// <returns>统计信息</returns>
        private object GetStatistics(string workroot, dynamic parameters)
        {
            var task = Task.Run(async () =>
            {
                var vectorStore = await GetVectorStoreServiceAsync(workroot);
                // Only the "TotalChunks" entry of the returned statistics is passed on to the
                // caller.
                var stats = await vectorStore.GetStatisticsAsync();

                return new
                {
                    TotalChunks = stats["TotalChunks"],
                    Timestamp = DateTime.UtcNow
                };
            });
            task.Wait();
            return task.Result;
        }

        /// <summary>
        /// 清理已删除向量
        /// 物理删除标记为已删除的向量片段
        /// </summary>
        /// <param name="workroot">工作根目录</param>
        /// <param name="parameters">参数对象</param>
        /// <returns>清理结果</returns>
        private object PurgeDeletedChunks(string workroot, dynamic parameters)
        {
            var task = Task.Run(async () =>
            {
                var vectorStore = await GetVectorStoreServiceAsync(workroot);
                // Success is reported as true once this call returns without throwing; a failure
                // surfaces as an exception from Wait instead.
                await vectorStore.PurgeDeletedChunksAsync();

                return new
                {
                    Success = true,
                    Timestamp = DateTime.UtcNow
                };
            });
            task.Wait();
            return task.Result;
        }
    }
}
