using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RagFlowSdk.Net.Models;

/// <summary>
/// Chunks and Doc are created up front, so a response that omits them gives an empty list and a
/// blank document instead of null.
/// </summary>
public class RagFlowChunkData
{
    /// <summary>
    /// Gets or sets the total number of chunks
    /// </summary>
    [JsonPropertyName("total")]
    public int Total { get; set; }

    /// <summary>
    /// Gets or sets the list of chunk/document information
    /// </summary>
    [JsonPropertyName("chunks")]
    public List<RagFlowChunk> Chunks { get; set; } = new();

    /// <summary>
    /// Gets or sets the document information
    /// </summary>
    [JsonPropertyName("doc")]
    public RagFlowDocument Doc { get; set; } = new();
}
