/*
 * Produces a short summary of a file's content by posting it to an OpenAI-compatible
 * chat/completions endpoint. It falls back to the trimmed first 600 characters when the endpoint
 * is unconfigured, returns a non-success status, gives an unparsable or empty reply, or throws.
 * SummarizeDetailedAsync does all the work and reports whether the LLM was used, while
 * SummarizeAsync returns only its text. LastError is per-instance state reset at the start of
 * every detailed call, and one static HttpClient is shared by all instances.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace BrideRo.Net.Services.DocumentIndex;

/// <summary>
/// 文件摘要生成（LLM 直连）。
///
/// 调用 OpenAI 兼容 chat/completions 接口，生成不超过 300 字的概括。
/// 未配置 / 调用失败时降级"原文前 600 字截断摘要"，保证 DocumentIndex 始终有 summary 可用。
///
/// 由调用方传入 <see cref="DocumentIndexAiConfig"/>。
/// </summary>
public class DocumentSummaryService
{
    /// <summary>送给 LLM 的最大内容字符数（超出截断，控制耗时/显存）。</summary>
    public const int MaxContentChars = 12000;

    /// <summary>LLM 不可用时的截断摘要长度。</summary>
    public const int FallbackMaxChars = 600;

    /// <summary>
    /// The per-request token uses 90 seconds, which is below the client's 120-second Timeout, so
    /// this is the limit that normally ends a slow call.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(90);

    private static readonly HttpClient HttpClient = new()
    {
        // 复用单例；超时由 CancellationTokenSource 控制
        Timeout = TimeSpan.FromSeconds(120),
    };

    private const string SystemPrompt =
        "你是一个本地文件索引助手。请用不超过300字的一段话概括给定文件内容的核心主题、关键信息与用途。" +
        "直接输出摘要正文，不要任何前缀、标题或解释。";

    private readonly string _baseUrl;
    private readonly string _apiKey;
    private readonly string _modelName;
    private readonly ILogger? _logger;

    /// <summary>最近一次 LLM 调用未成功时的原因（成功则为 null）。</summary>
    public string? LastError { get; private set; }

    /// <summary>是否已配置可用的 LLM。</summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_baseUrl) && !string.IsNullOrWhiteSpace(_modelName);

    public DocumentSummaryService(DocumentIndexAiConfig? config, ILogger? logger = null)
    {
        _baseUrl = (config?.BaseUrl ?? string.Empty).Trim();
        _apiKey = (config?.ApiKey ?? string.Empty).Trim();
        _modelName = (config?.ModelName ?? string.Empty).Trim();
        _logger = logger;
    }

    /// <summary>
    /// 生成摘要。LLM 未配置 / 调用失败时返回原文前 600 字的截断摘要（不抛异常）。
    /// </summary>
    public async Task<string> SummarizeAsync(string content, string path)
    {
        return (await SummarizeDetailedAsync(content, path)).Text;
    }

    /// <summary>
    /// 生成摘要（结果对象版）。返回实际走 LLM 还是截断兜底，以及未生成/兜底的原因。
    /// </summary>
    public async Task<DocumentSummaryResult> SummarizeDetailedAsync(string content, string path)
    {
        LastError = null;
        if (!IsConfigured)
        {
            LastError = "aiConfig 未配置 LLM 摘要";
            return Fallback(content, LastError);
        }

        // Only the text sent to the model is clipped. A 15,000-character file sends its first
        // 12,000 characters, while any fallback still truncates from the full content.
        var clipped = content.Length > MaxContentChars ? content[..MaxContentChars] : content;
        var endpoint = DocumentIndexEndpoint.Build(_baseUrl, "chat/completions");

        try
        {
            var payload = new
            {
                model = _modelName,
                stream = false,
                messages = new object[]
                {
                    new { role = "system", content = SystemPrompt },
                    new { role = "user", content = $"文件路径: {path}\n\n文件内容:\n{clipped}" },
                },
            };

            var bodyJson = JsonSerializer.Serialize(payload);
            // The same token bounds both sending the request and reading the body, so the 90
            // seconds covers the whole exchange. Cancellation surfaces as an exception and is
            // handled by the catch below.
            using var cts = new CancellationTokenSource(RequestTimeout);
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
            {
                Content = new StringContent(bodyJson, Encoding.UTF8, "application/json"),
            };
            // No Authorization header is sent when the key is empty, so endpoints that need no key
            // can still be used.
            if (!string.IsNullOrEmpty(_apiKey))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
            }

            using var response = await HttpClient.SendAsync(request, cts.Token);
            // The body is read before the status is checked so that failure responses can be
            // logged, cut to 300 characters.
            var responseJson = await response.Content.ReadAsStringAsync(cts.Token);

            if (!response.IsSuccessStatusCode)
            {
                var reason = $"chat/completions 调用失败: {(int)response.StatusCode}";
                _logger?.LogWarning("{Error} url={Url} body={Body}", reason, endpoint, Truncate(responseJson, 300));
                LastError = reason;
                return Fallback(content, reason);
            }

            using var doc = JsonDocument.Parse(responseJson);
            var root = doc.RootElement;
            // Only the first choice's message.content is read, and only when it is a JSON string.
            // Any other shape drops to the parse-error fallback below.
            if (root.TryGetProperty("choices", out var choices)
                && choices.ValueKind == JsonValueKind.Array
                && choices.GetArrayLength() > 0
                && choices[0].TryGetProperty("message", out var msg)
                && msg.TryGetProperty("content", out var msgContent)
                && msgContent.ValueKind == JsonValueKind.String)
            {
                var summary = msgContent.GetString()?.Trim();
                // A reply that is empty or only whitespace after trimming counts as a failure, not
                // a summary.
                if (!string.IsNullOrEmpty(summary))
                {
                    return new DocumentSummaryResult
                    {
                        Text = summary,
                        UsedLlm = true,
                        Model = _modelName,
                    };
                }
            }

            var parseError = "无法从 chat/completions 响应中解析摘要内容";
            _logger?.LogWarning("{Error} url={Url} body={Body}", parseError, endpoint, Truncate(responseJson, 300));
            LastError = parseError;
            return Fallback(content, parseError);
        }
        catch (Exception ex)
        {
            // Network failures, the 90-second timeout and malformed response JSON all land here.
            // The exception message becomes both LastError and the result's Error.
            _logger?.LogWarning(ex, "DocumentIndex LLM 摘要失败（原文截断兜底）: url={Url}", endpoint);
            LastError = ex.Message;
            return Fallback(content, ex.Message);
        }
    }

    // ---- helpers ----

    private static DocumentSummaryResult Fallback(string content, string? error)
    {
        // The reason is kept in Error while Model stays null, so callers can tell a fallback apart
        // from an LLM summary.
        return new DocumentSummaryResult
        {
            Text = Truncate(content, FallbackMaxChars),
            UsedLlm = false,
            Model = null,
            Error = error,
        };
    }

    private static string Truncate(string text, int maxChars)
    {
        // Trimming happens before the length check. For example, a 700-character text with 50
        // leading spaces keeps 600 of its remaining 650 characters, and null or empty input gives
        // an empty string.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var trimmed = text.Trim();
        return trimmed.Length <= maxChars ? trimmed : trimmed[..maxChars];
    }
}
