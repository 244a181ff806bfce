using System.Text.Json.Serialization;

namespace BrideRo.Net.Models;

/// <summary>
/// 文档摘要 JSON 响应 DTO（对齐 Rust 版 JSON 格式）
/// <para>
/// Why: 向前端返回 camelCase JSON 格式的摘要元数据（避免直接暴露原始数据库字段）
/// </para>
/// <para>
/// 对应 Rust 版本: Models/Documents/DocumentSummaryItem.cs
/// </para>
/// </summary>
public class DocumentSummaryItem
{
    /// <summary>主键 ID。</summary>
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>用于 MD5 相同性判定的文档哈希值。</summary>
    [JsonPropertyName("md5Hash")]
    public string Md5Hash { get; set; } = string.Empty;

    /// <summary>Markdown 文档的相对路径（相对 summary 产物目录）。</summary>
    [JsonPropertyName("relativePath")]
    public string RelativePath { get; set; } = string.Empty;

    /// <summary>该文档被 AI 总结生成时使用的模型名。</summary>
    [JsonPropertyName("summaryModel")]
    public string? SummaryModel { get; set; }

    /// <summary>Markdown 原文（带绝对 URL + base64 图片注入）。</summary>
    [JsonPropertyName("mdText")]
    public string? MdText { get; set; }

    /// <summary>图片摘要 JSON（反序列化自 TEXT，失败为 null）。</summary>
    [JsonPropertyName("imageSummaries")]
    public string? ImageSummaries { get; set; }

    /// <summary>图片计数（cover_image_path 非空时恒为 1）。</summary>
    [JsonPropertyName("imageCount")]
    public int ImageCount { get; set; }

    /// <summary>摘要的存放位置分类（如 top / private / unknown）。</summary>
    [JsonPropertyName("placement")]
    public string? Placement { get; set; }

    /// <summary>摘要文本（完整片段）。</summary>
    [JsonPropertyName("summaryText")]
    public string SummaryText { get; set; } = string.Empty;

    /// <summary>embedding 向量二进制数据 — Rust 版本为 BLOB，C# 版本目前暂不使用（VectorDim 总是 0）</summary>
    [JsonPropertyName("embedding")]
    public byte[]? Embedding { get; set; }

    /// <summary>向量维度 — 当前为 0（未实现向量化）</summary>
    [JsonPropertyName("vectorDim")]
    public int VectorDim { get; set; }

    /// <summary>创建时间（UTC）。</summary>
    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>最后更新时间（UTC）。</summary>
    [JsonPropertyName("updatedAt")]
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>软删除标志。</summary>
    [JsonPropertyName("isDeleted")]
    public bool IsDeleted { get; set; } = false;

    /// <summary>软删除时间戳。</summary>
    [JsonPropertyName("deletedAt")]
    public DateTime? DeletedAt { get; set; }
}
