using System.Text.Json.Serialization;

namespace RagFlowSdk.Net.Models;

/// <summary>
/// Delimiter, Graphrag and Raptor have no JsonPropertyName, so they are read and written under
/// their C# names unless the serializer options set a naming policy. The other settings use
/// snake_case keys. Absent counts read as 0, and an absent LayoutRecognize reads as an empty
/// string.
/// </summary>
public class RagFlowParserConfig
{
    /// <summary>
    /// Gets or sets the delimiter used to split the document into chunks
    /// </summary>
    public string Delimiter { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether HTML format is enabled in Excel files
    /// </summary>
    [JsonPropertyName("html4excel")]
    public bool Html4Excel { get; set; }

    /// <summary>
    /// Gets or sets the number of tokens in each chunk
    /// </summary>
    [JsonPropertyName("chunk_token_num")]
    public int ChunkTokenNum { get; set; }

    /// <summary>
    /// Gets or sets the number of keywords to extract automatically
    /// </summary>
    [JsonPropertyName("auto_keywords")]
    public int AutoKeywords { get; set; }

    /// <summary>
    /// Gets or sets the number of questions to generate automatically
    /// </summary>
    [JsonPropertyName("auto_questions")]
    public int AutoQuestions { get; set; }

    /// <summary>
    /// Gets or sets the GraphRAG configuration
    /// </summary>
    public RagFlowGraphRagConfig? Graphrag { get; set; }

    /// <summary>
    /// Gets or sets the layout recognition setting
    /// </summary>
    [JsonPropertyName("layout_recognize")]
    public string LayoutRecognize { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the RAPTOR configuration
    /// </summary>
    public RagFlowRaptorConfig? Raptor { get; set; }
}

/// <summary>
/// Nested under the Graphrag property, so the flag is written as an inner use_graphrag key.
/// </summary>
public class RagFlowGraphRagConfig
{
    /// <summary>
    /// Gets or sets whether to enable GraphRAG
    /// </summary>
    [JsonPropertyName("use_graphrag")]
    public bool UseGraphrag { get; set; }
}

/// <summary>
/// Nested under the Raptor property, so the flag is written as an inner use_raptor key.
/// </summary>
public class RagFlowRaptorConfig
{
    /// <summary>
    /// Gets or sets whether to enable RAPTOR
    /// </summary>
    [JsonPropertyName("use_raptor")]
    public bool UseRaptor { get; set; }
}
