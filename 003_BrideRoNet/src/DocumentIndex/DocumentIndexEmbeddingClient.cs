/*
 * Requests one embedding vector per text from a configured endpoint, trying an OpenAI-style route
 * first and an Ollama-style route second. GenerateAsync trims and caps the input, builds both URLs
 * from the effective embedding base URL, and returns the first vector either route yields; a bad
 * status, unparseable body, timeout or exception ends in null rather than a thrown error. Both
 * routes share PostAsync, which adds a bearer token when a key is set, and ReadFloatArray, which
 * converts the JSON array.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace BrideRo.Net.Services.DocumentIndex;

/// <summary>
/// 文档索引的嵌入向量生成（只向用户配置的 OpenAI 兼容端点 POST）。
/// 端点信息（base URL / apiKey / model）取自 image-editor 配置的「向量化模型」
/// （用户可单独配置 Ollama 等）。端点根地址优先尝试 OpenAI 风格 POST {BaseUrl}/v1/embeddings，
/// 失败时回退 Ollama 原生 POST {BaseUrl}/api/embed。解析 `data[0].embedding` 或 `embeddings[0]`。
/// </summary>
public class DocumentIndexEmbeddingClient
{
    /// <summary>单段文本最大嵌入长度（超出截断，兼顾本地模型上下文窗口）。</summary>
    public const int MaxEmbeddingChars = 4000;

    /// <summary>
    /// One HttpClient is shared by all instances; its 90-second timeout is longer than the
    /// 60-second per-request token in PostAsync, so the per-request limit normally applies first.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(90) };
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(60);

    private readonly string _baseUrl;
    private readonly string? _apiKey;
    private readonly ILogger? _logger;

    public string ModelName { get; }

    /// <summary>向量化端点是否完整可用（BaseUrl + ModelName 均非空）。</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(_baseUrl) && !string.IsNullOrWhiteSpace(ModelName);

    /// <summary>
    /// Values come from the effective embedding settings, so the base URL and key may be the
    /// summary ones; with a null config everything is empty and IsConfigured is false.
    /// </summary>
    public DocumentIndexEmbeddingClient(DocumentIndexAiConfig? config, ILogger? logger = null)
    {
        _baseUrl = (config?.EffectiveEmbeddingBaseUrl ?? string.Empty).Trim();
        _apiKey = config?.EffectiveEmbeddingApiKey?.Trim();
        ModelName = (config?.EmbeddingModelName ?? string.Empty).Trim();
        _logger = logger;
    }

    /// <summary>
    /// 生成单段文本的嵌入向量。失败返回 null（由调用方降级为「不生成向量」）。
    /// </summary>
    public async Task<float[]?> GenerateAsync(string? text)
    {
        // Without configuration or text there is nothing to send, so no request is made.
        if (!IsConfigured || string.IsNullOrWhiteSpace(text)) return null;

        var input = text.Trim();
        // The cap counts UTF-16 chars after trimming, e.g. a 5000-char text keeps its first 4000.
        if (input.Length > MaxEmbeddingChars) input = input[..MaxEmbeddingChars];

        // 先尝试 OpenAI 风格端点
        var openAiUrl = DocumentIndexEndpoint.Build(_baseUrl, "embeddings");
        // A null here, including one caused by an empty embedding array, sends the same input to
        // the Ollama route.
        var viaOpenAi = await PostOpenAiStyleAsync(openAiUrl, input);
        if (viaOpenAi is not null) return viaOpenAi;

        // 回退 Ollama 原生端点（兼容 Ollama /api/embed）
        var ollamaUrl = _baseUrl.TrimEnd('/') + "/api/embed";
        // This URL is built by plain appending, so a base ending in /v1 gives a path ending in
        // /v1/api/embed.
        return await PostOllamaNativeAsync(ollamaUrl, input);
    }

    /// <summary>
    /// OpenAI 风格：POST {"model": ..., "input": "..."}，取 `data[0].embedding`。
    /// </summary>
    private async Task<float[]?> PostOpenAiStyleAsync(string url, string input)
    {
        try
        {
            var bodyObj = new { model = ModelName, input = input };
            var body = JsonSerializer.Serialize(bodyObj);
            // PostAsync throws on timeout or network failure; the catch below turns that into null
            // and logs it only at debug level.
            using var response = await PostAsync(url, body);
            if (response is null) return null;

            var respText = await response.Content.ReadAsStringAsync();
            // The body is read before the status check but parsed only on success; a non-success
            // status is logged as a warning.
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("DocumentIndex 嵌入端点调用失败: {Code} url={Url}", (int)response.StatusCode, url);
                return null;
            }

            using var doc = JsonDocument.Parse(respText);
            var root = doc.RootElement;
            // Only the first entry of data is used, since a single input string is sent.
            if (root.TryGetProperty("data", out var data) &&
                data.ValueKind == JsonValueKind.Array &&
                data.GetArrayLength() > 0)
            {
                var first = data[0];
                if (first.TryGetProperty("embedding", out var emb) && emb.ValueKind == JsonValueKind.Array)
                {
                    return ReadFloatArray(emb);
                }
            }

            _logger?.LogWarning("DocumentIndex 嵌入响应格式无法解析: url={Url}", url);
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "DocumentIndex OpenAI 风格嵌入调用失败: url={Url}", url);
            return null;
        }
    }

    /// <summary>
    /// Ollama 原生：POST {model, input} 到 /api/embed，取 embeddings[0] 或 embedding。
    /// </summary>
    private async Task<float[]?> PostOllamaNativeAsync(string url, string input)
    {
        try
        {
            var bodyObj = new { model = ModelName, input = input };
            var body = JsonSerializer.Serialize(bodyObj);
            using var response = await PostAsync(url, body);
            if (response is null) return null;

            var respText = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogDebug("DocumentIndex Ollama 原生嵌入调用失败: {Code} url={Url}", (int)response.StatusCode, url);
                return null;
            }

            using var doc = JsonDocument.Parse(respText);
            var root = doc.RootElement;
            // The array-of-arrays embeddings shape is tried first; if it is missing or its first
            // entry is not an array, a single top-level embedding array is tried instead.
            if (root.TryGetProperty("embeddings", out var embeddings) &&
                embeddings.ValueKind == JsonValueKind.Array &&
                embeddings.GetArrayLength() > 0)
            {
                var first = embeddings[0];
                if (first.ValueKind == JsonValueKind.Array)
                {
                    return ReadFloatArray(first);
                }
            }
            if (root.TryGetProperty("embedding", out var emb2) && emb2.ValueKind == JsonValueKind.Array)
            {
                return ReadFloatArray(emb2);
            }

            // Neither shape matched, so null is returned without a log entry.
            return null;
        }
        catch (Exception ex)
        {
            _logger?.LogDebug(ex, "DocumentIndex Ollama 原生嵌入调用失败: url={Url}", url);
            return null;
        }
    }

    private async Task<HttpResponseMessage?> PostAsync(string url, string jsonBody)
    {
        // The token cancels the send after RequestTimeout; the cancellation surfaces as an
        // exception that both callers catch.
        using var cts = new CancellationTokenSource(RequestTimeout);
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
        };
        if (!string.IsNullOrEmpty(_apiKey))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        }
        // ResponseHeadersRead returns once headers arrive; callers read the body themselves and
        // dispose the response.
        return await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token);
    }

    private static float[]? ReadFloatArray(JsonElement array)
    {
        var count = array.GetArrayLength();
        // An empty array counts as no vector, so null is returned.
        if (count == 0) return null;
        var vec = new float[count];
        var i = 0;
        foreach (var el in array.EnumerateArray())
        {
            // Non-number elements become 0 so the vector keeps its length, e.g. [0.5, null] yields
            // [0.5, 0].
            vec[i++] = el.ValueKind == JsonValueKind.Number ? el.GetSingle() : 0f;
        }
        return vec;
    }
}

/// <summary>嵌入端点 URL 拼接工具（baseUrl 已带 /v1 则直接追加段名）。</summary>
internal static class DocumentIndexEndpoint
{
    /// <summary>
    /// Trailing slashes are removed first, so "x/v1/" and "x/v1" both give "x/v1/embeddings" and
    /// "x" gives "x/v1/embeddings"; the /v1 check ignores case.
    /// </summary>
    public static string Build(string baseUrl, string endpoint)
    {
        var b = baseUrl.Trim().TrimEnd('/');
        return b.EndsWith("/v1", StringComparison.OrdinalIgnoreCase) ? b + "/" + endpoint : b + "/v1/" + endpoint;
    }
}
