namespace BrideRo.Net.Models;

/// <summary>
/// AI 在巡检/对话中顺手发现的问题（leftover → 问题）模型。
/// 表 <c>ai_issues</c>：id / category / title / body / evidence(JSON) /
/// suggested_actions(JSON) / status / created_at / actioned_at。
/// </summary>
public class AiIssueEvidence
{
    /// <summary>证据标签（显示用，如「本地会话卡住」「云端 HTTP 错误」）。</summary>
    public string? Label { get; set; }

    /// <summary>证据摘要（如「180 秒无新输出」「HTTP 404」）。</summary>
    public string Detail { get; set; } = string.Empty;

    /// <summary>证据来源文件（jsonl / 日志文件），可选，用于跳转预览/终端。</summary>
    public string? FilePath { get; set; }

    /// <summary>证据行号（可选，用于终端逐帧回放定位）。</summary>
    public int? Line { get; set; }
}

/// <summary>
/// 建议动作（一键按钮）：Kind 由前端按钮映射决定执行路径；
/// Payload 为执行所需入参（如 sessionId / cloudProviderName）。
/// </summary>
public class AiIssueAction
{
    /// <summary>动作种类（terminate_session / switch_cloud / open_log 等）。</summary>
    public string? Kind { get; set; }

    /// <summary>按钮文案（如「终止本地会话」「切到 Anthropic（第三方）」）。</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>动作入参（JSON 可序列化，执行时反序列化）。</summary>
    public Dictionary<string, object?>? Payload { get; set; }
}

/// <summary>问题统计（用小蓝箱入口显示未读徽标）。</summary>
public class AiIssueStats
{
    /// <summary>未读/待处理（status=new）数量。</summary>
    public int UnreadCount { get; set; }

    /// <summary>问题总数（全部状态）。</summary>
    public int TotalCount { get; set; }
}

/// <summary>列表查询入参：按状态过滤 + 条数限制（默认 50）。</summary>
public class AiIssueListQuery
{
    /// <summary>new / acted / dismissed / 空串=全部。</summary>
    public string? Status { get; set; }

    /// <summary>条数限制（默认 50）。</summary>
    public int? Limit { get; set; }
}
