namespace BrideRo.Net.Models;

/// <summary>
/// 请求上下文 - 包含追踪和诊断信息
/// </summary>
public class RequestContext
{
    /// <summary>
    /// 工作区 ID - 标识多租户场景下的工作区
    /// </summary>
    public string? WorkspaceId { get; set; }

    /// <summary>
    /// 内容根目录 - 所有文件操作的限制范围
    /// </summary>
    public string RootPath { get; set; } = string.Empty;

    /// <summary>
    /// 追踪 ID - 用于全链路日志追踪（符合 hex-encoded）
    /// </summary>
    public string TraceId { get; set; } = Guid.NewGuid().ToString("N");
}
