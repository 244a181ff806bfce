using System.Collections.Generic;

namespace BrideRo.Net.Services.DocumentIndex;

/// <summary>
/// 文档提取结果
/// </summary>
public sealed class DocumentExtractionResult
{
    /// <summary>
    /// 解析为 DOCX 后的 Markdown（文档提取期间已经将图片替换为 `[图片(N)](imageN)` 形式）
    /// </summary>
    public string MdText { get; init; } = string.Empty;

    /// <summary>
    /// 提取到的图片集合（base64 或 data URL 编码）
    /// </summary>
    public List<string> Images { get; init; } = new();

    /// <summary>
    /// 跳过原因（如空间模版非标准、模块不属于目标空间）
    /// 非空时不应视为提取失败，只是该文档没满足入索引条件
    /// </summary>
    public string? SkippedReason { get; init; }
}
