/*
 * Data types for vector search: a result pairs a stored chunk record with a double score, and the
 * options carry paging (10 results, none skipped) and optional filters.
 */
using BrideRo.Net.Models;

namespace BrideRo.Net.Services.VectorStore;

public class VectorSearchResult
{
    public VectorizedRagFlowChunk Record { get; set; } = null!;
    public double Score { get; set; }
}

public class VectorSearchOptions
{
    public int Top { get; set; } = 10;
    public int Skip { get; set; } = 0;
    public string? DocumentId { get; set; }
    public string? DocumentMd5Hash { get; set; }
    public string? KbId { get; set; }
    public bool IncludeDeleted { get; set; } = false;
    public bool? Available { get; set; } = true;
}
