/*
 * Keeps one vector store service per workspace root in a static dictionary shared by every
 * instance of the class, and the reads here take a single lock. Clearing either empties the whole
 * cache or drops one workspace, and the status call returns a snapshot of the cached keys.
 */
using BrideRo.Net.Services.RagFlow;
using Microsoft.Extensions.Logging;
using BrideRo.Net.Services.VectorStore;
using BrideRo.Net.Utils;

namespace BrideRo.Net.ApiMethods;

/// <summary>
/// 向量搜索API方法
/// 提供向量检索、语义搜索等功能，支持缓存管理
/// </summary>
public partial class VectorSearchApiMethod : ApiMethodBase
{
    private static readonly ILoggerFactory _loggerFactory = Utils.Logging.Factory;
    /// <summary>
    /// Keyed by the workroot string; because it is static, entries outlive any single instance.
    /// </summary>
    private static readonly Dictionary<string, IRagFlowVectorStoreService> _vectorStoreCache = new();
    private static readonly object _cacheLock = new();

    /// <summary>
    /// 清理向量存储缓存
    /// </summary>
    private object ClearCache(string? workroot, dynamic parameters)
    {
        // A missing clearAll defaults to false, so a plain call clears only the given workspace.
        var clearAll = GetBoolParameterValue(parameters, "clearAll", false);

        if (clearAll)
        {
            ClearAllVectorStoreCache();
            _logger.LogInformation("已清理所有向量存储服务缓存");

            return new
            {
                clearedType = "all",
                timestamp = DateTime.UtcNow
            };
        }
        else
        {
            ClearVectorStoreCache(workroot);

            return new
            {
                clearedType = "workspace",
                workroot,
                timestamp = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// 获取缓存状态
    /// </summary>
    private object GetCacheStatus()
    {
        lock (_cacheLock)
        {
            return new
            {
                cachedWorkspaces = _vectorStoreCache.Keys.ToList(),
                cacheCount = _vectorStoreCache.Count
            };
        }
    }

    /// <summary>
    /// 检查缓存使用情况
    /// </summary>
    private bool CheckCacheUsage(string workroot)
    {
        lock (_cacheLock)
        {
            return _vectorStoreCache.ContainsKey(workroot);
        }
    }
}
