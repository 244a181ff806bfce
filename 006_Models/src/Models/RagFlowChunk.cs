using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace RagFlowSdk.Net.Models;

/// <summary>
/// Chunk as returned by the RAGFlow API, with JsonPropertyName mapping each property to its
/// snake_case key. Id, Content and DocumentId start as empty strings, so a response that omits them
/// gives "" rather than null. The other strings, lists and numbers stay null when absent, which
/// keeps a missing field apart from a zero or empty one. Available defaults to true, so a chunk
/// with no "available" field counts as available. Positions is a list of integer lists.
/// </summary>
public class RagFlowChunk
{
    /// <summary>
    /// Gets or sets the unique identifier of the document chunk
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the content of the chunk
    /// </summary>
    [JsonPropertyName("content")]
    public string Content { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the tokenized content of the chunk
    /// </summary>
    [JsonPropertyName("content_ltks")]
    public string? ContentLtks { get; set; }

    /// <summary>
    /// Gets or sets the highlighted text snippet that matched
    /// </summary>
    [JsonPropertyName("highlight")]
    public string? Highlight { get; set; }

    /// <summary>
    /// Gets or sets the keywords referencing the source document
    /// </summary>
    [JsonPropertyName("document_keyword")]
    public string? DocumentKeyword { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the document this chunk belongs to
    /// </summary>
    [JsonPropertyName("document_id")]
    public string DocumentId { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the knowledge base identifier (same as dataset_id)
    /// </summary>
    [JsonPropertyName("kb_id")]
    public string? KbId { get; set; }

    /// <summary>
    /// Gets or sets the similarity score of the chunk
    /// </summary>
    [JsonPropertyName("similarity")]
    public double? Similarity { get; set; }

    /// <summary>
    /// Gets or sets the identifier of the knowledge base/dataset this chunk belongs to
    /// </summary>
    [JsonPropertyName("dataset_id")]
    public string? DatasetId { get; set; }

    /// <summary>
    /// Gets or sets the important keywords extracted from the chunk
    /// </summary>
    [JsonPropertyName("important_keywords")]
    public List<string>? ImportantKeywords { get; set; }

    /// <summary>
    /// Gets or sets the document name keyword
    /// </summary>
    [JsonPropertyName("docnm_kwd")]
    public string? DocnmKwd { get; set; }

    /// <summary>
    /// Gets or sets the image identifier associated with the chunk
    /// </summary>
    [JsonPropertyName("image_id")]
    public string? ImageId { get; set; }

    /// <summary>
    /// Gets or sets the positions of the chunk within the source document
    /// </summary>
    [JsonPropertyName("positions")]
    public List<List<int>>? Positions { get; set; }

    /// <summary>
    /// Gets or sets the questions associated with this chunk
    /// </summary>
    [JsonPropertyName("questions")]
    public List<string>? Questions { get; set; }

    /// <summary>
    /// Gets or sets the position index of the chunk
    /// </summary>
    [JsonPropertyName("position")]
    public int? Position { get; set; }

    /// <summary>
    /// Gets or sets the importance score of the chunk
    /// </summary>
    [JsonPropertyName("importance_score")]
    public double? ImportanceScore { get; set; }

    /// <summary>
    /// Gets or sets the creation timestamp of the chunk
    /// </summary>
    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }

    /// <summary>
    /// Gets or sets whether the chunk is available
    /// </summary>
    [JsonPropertyName("available")]
    public bool Available { get; set; } = true;
}
