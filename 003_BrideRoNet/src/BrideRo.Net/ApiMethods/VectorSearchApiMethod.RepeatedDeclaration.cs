using System.Text.Json;
using BrideRo.Net.Services;
using BrideRo.Net.Services.VectorStore;

namespace BrideRo.Net.ApiMethods
{
    [ApiMethod("VectorSearch", Description = "Vector search and semantic similarity operations", Module = "VectorSearch")]
    public partial class VectorSearchApiMethod : ApiMethodBase
    {
    }
}
