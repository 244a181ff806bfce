/*
 * Holds the endpoint, key and model names used to summarize and embed documents, parsed from a
 * request's aiConfig object. The embedding side may name its own base URL and key and otherwise
 * borrows the summary ones, and the Can and AiStatus properties report which side has enough
 * settings to run.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrideRo.Net.Services.DocumentIndex;

/// <summary>
/// 生成模式下文档索引摘要 / 嵌入的 LLM 配置（来自图片编辑器选中的语言模型）。
/// </summary>
public class DocumentIndexAiConfig
{
    /// <summary>OpenAI 兼容端点根地址（如 http://127.0.0.1:11434）。</summary>
    public string BaseUrl { get; init; } = string.Empty;

    /// <summary>API 密钥，可选（本地 Ollama/LM Studio 通常为空）。</summary>
    public string ApiKey { get; init; } = string.Empty;

    /// <summary>摘要用的大模型名称（如 qwen2.5-32b），来自生成模式下选中的语言模型。</summary>
    public string ModelName { get; init; } = string.Empty;

    /// <summary>嵌入用的独立向量化模型名称（image-editor 单独配置的 embedding 模型），可选。为空时嵌入跳过，索引正常生成。</summary>
    public string? EmbeddingModelName { get; init; }

    /// <summary>向量化模型自己的 base URL，可选。为空时回退到 <see cref="BaseUrl"/>。</summary>
    public string? EmbeddingBaseUrl { get; init; }

    /// <summary>向量化模型自己的 API key，可选。为空时回退到 <see cref="ApiKey"/>。</summary>
    public string? EmbeddingApiKey { get; init; }

    /// <summary>生成摘要端是否可用（需 BaseUrl + ModelName）。</summary>
    public bool CanSummarize => !string.IsNullOrWhiteSpace(BaseUrl) && !string.IsNullOrWhiteSpace(ModelName);

    /// <summary>向量化实际使用的 base URL：优先独立的 EmbeddingBaseUrl，为空时回退到大模型 BaseUrl。</summary>
    public string? EffectiveEmbeddingBaseUrl =>
        string.IsNullOrWhiteSpace(EmbeddingModelName)
            ? null
            : (!string.IsNullOrWhiteSpace(EmbeddingBaseUrl) ? EmbeddingBaseUrl
               : !string.IsNullOrWhiteSpace(BaseUrl) ? BaseUrl
               : null);

    /// <summary>向量化实际使用的 API key：优先独立的 EmbeddingApiKey，为空时回退到大模型 ApiKey。</summary>
    public string? EffectiveEmbeddingApiKey =>
        string.IsNullOrWhiteSpace(EmbeddingModelName)
            ? null
            : (!string.IsNullOrWhiteSpace(EmbeddingApiKey) ? EmbeddingApiKey
               : !string.IsNullOrWhiteSpace(ApiKey) ? ApiKey
               : null);

    /// <summary>嵌入端是否可用（需 EmbeddingModelName + EffectiveEmbeddingBaseUrl）。</summary>
    public bool CanEmbed => !string.IsNullOrWhiteSpace(EffectiveEmbeddingBaseUrl) && !string.IsNullOrWhiteSpace(EmbeddingModelName);

    /// <summary>详细状态：用于 index-status 或调试分析。</summary>
    public string AiStatus => CanSummarize && CanEmbed
        ? "ok"
        : CanSummarize
            ? "summary-only"
            : CanEmbed
                ? "embedding-only"
                : "not-configured";

    /// <summary>
    /// 从请求的 parameters 中解析 aiConfig。
    /// 约定字段：aiConfig.baseUrl / apiKey / modelName / embeddingModel{modelName,baseUrl,apiKey}。
    /// 非生成模式（全局索引）或 aiConfig 无关键信息时返回 null。
    /// </summary>
    public static DocumentIndexAiConfig? TryParse(JObject? parameters)
    {
        if (parameters is null) return null;
        // Both camel-case and Pascal-case key spellings are accepted; a missing key or an explicit
        // JSON null means no configuration.
        var token = parameters["aiConfig"] ?? parameters["AiConfig"];
        if (token is null || token.Type == JTokenType.Null) return null;

        JObject cfg;
        if (token is JObject jo)
        {
            cfg = jo;
        }
        else
        {
            // A token that is not already an object is converted with FromObject; any exception
            // there yields null instead of an error.
            try { cfg = JObject.FromObject(token); }
            catch { return null; }
        }

        // If embeddingModel is absent or not an object, embedding is null and all three embedding
        // fields stay null, so CanEmbed is false.
        var embedding = (cfg["embeddingModel"] ?? cfg["EmbeddingModel"]) as JObject;
        // Each field tries the camel-case key and then the Pascal-case one; missing summary fields
        // become empty strings. E.g. an embedding model with no baseUrl of its own still embeds
        // when a top-level baseUrl is set, because EffectiveEmbeddingBaseUrl falls back to it.
        var result = new DocumentIndexAiConfig
        {
            BaseUrl = (string?)cfg["baseUrl"] ?? (string?)cfg["BaseUrl"] ?? string.Empty,
            ApiKey = (string?)cfg["apiKey"] ?? (string?)cfg["ApiKey"] ?? string.Empty,
            ModelName = (string?)cfg["modelName"] ?? (string?)cfg["ModelName"] ?? string.Empty,
            EmbeddingModelName = (string?)embedding?["modelName"] ?? (string?)embedding?["ModelName"],
            EmbeddingBaseUrl = (string?)embedding?["baseUrl"] ?? (string?)embedding?["BaseUrl"],
            EmbeddingApiKey = (string?)embedding?["apiKey"] ?? (string?)embedding?["ApiKey"],
        };

        // A config that can neither summarize nor embed is returned as null, so callers only
        // receive configs with at least one usable side.
        if (!result.CanSummarize && !result.CanEmbed) return null;
        return result;
    }
}
