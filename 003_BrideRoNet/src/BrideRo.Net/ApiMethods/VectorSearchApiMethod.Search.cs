/*
 * Runs a filtered vector search for a workroot and shapes each hit into a snake_case JSON-ready
 * object. Request parameters become a VectorSearchOptions, the store's hits are mapped one by one,
 * and the response echoes the options that were actually applied, the result count and a cache
 * flag.
 */
using BrideRo.Net.Services.VectorStore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrideRo.Net.ApiMethods
{
    /// <summary>
    /// 向量搜索 API 方法
    /// 提供向量搜索和语义相似度查询功能
    /// </summary>
    public partial class VectorSearchApiMethod : ApiMethodBase
    {
        /// <summary>
        /// 执行向量搜索并返回格式化后的搜索结果
        /// </summary>
        /// <param name="workroot">工作根目录</param>
        /// <param name="parameters">请求参数</param>
        /// <param name="query">查询内容</param>
        private async Task<object> ExecuteSearchAsync(string workroot, dynamic parameters, dynamic query)
        {
            var vectorService = await GetVectorStoreServiceAsync(workroot);

            var options = new VectorSearchOptions();
            // Requests above 100 are capped, so top=250 becomes 100; a missing value gives 10.
            options.Top = Math.Min(GetIntParameterValue(parameters, "top", 10), 100);
            // Negative offsets are raised to zero, so skip=-5 becomes 0.
            options.Skip = Math.Max(0, GetIntParameterValue(parameters, "skip", 0));
            options.DocumentId = GetParameterValue(parameters, "documentId", "");
            options.DocumentMd5Hash = GetParameterValue(parameters, "documentMd5Hash", "");
            options.KbId = GetParameterValue(parameters, "kbId", "");
            options.IncludeDeleted = GetBoolParameterValue(parameters, "includeDeleted", false);

            // The store resolved for this workroot answers the query with the options built above;
            // each hit carries a Record and a Score.
            var searchResults = await vectorService.SearchAsync(query, options);

            var results = new List<object>();
            foreach (var item in searchResults)
            {
                results.Add(new
                {
                    id = item.Record.Id,
                    content = item.Record.Content,
                    document_id = item.Record.DocumentId,
                    document_md5_hash = item.Record.DocumentMd5Hash,
                    document_path = item.Record.DocumentPath,
                    kb_id = item.Record.KbId,
                    document_keyword = item.Record.DocumentKeyword,
                    important_keywords = !string.IsNullOrEmpty(item.Record.ImportantKeywords)
                        ? JsonSerializer.Deserialize<List<string>>(item.Record.ImportantKeywords)
                        : null,
                    docnm_kwd = item.Record.DocnmKwd,
                    content_ltks = item.Record.ContentLtks,
                    position = item.Record.Position,
                    available = item.Record.Available,
                    score = item.Score,
                    created_at = item.Record.CreatedAt,
                    updated_at = item.Record.UpdatedAt
                });
            }

            // The dynamic query is cast to object because an extension method like LogInformation
            // cannot be bound with dynamic arguments.
            _logger.LogInformation("查询 '{Query}' 返回 {Count} 个结果", (object)query, results.Count);

            // The echoed options are the adjusted ones, so a caller who asked for 250 sees top =
            // 100.
            return new
            {
                query = query,
                search_options = new
                {
                    top = options.Top,
                    skip = options.Skip,
                    document_id = options.DocumentId,
                    document_md5_hash = options.DocumentMd5Hash,
                    kb_id = options.KbId,
                    include_deleted = options.IncludeDeleted
                },
                results = results,
                count = results.Count,
                timestamp = DateTime.UtcNow,
                cache_used = CheckCacheUsage(workroot)
            };
        }
    }
}
