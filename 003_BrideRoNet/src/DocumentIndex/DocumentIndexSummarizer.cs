/*
 * Carries a document summary's text, whether a language model produced it, the model name and any
 * error message.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace BrideRo.Net.Services.DocumentIndex;

public sealed class DocumentSummaryResult
{
    public string Text { get; init; } = string.Empty;
    public bool UsedLlm { get; init; }
    public string? Model { get; init; }
    public string? Error { get; init; }
}
