using BrideRo.Net.Models;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.VectorData;
using Microsoft.SemanticKernel.Connectors.SqliteVec;
using RagFlowSdk.Net.Models;
using System.Text.Json.Serialization;

namespace BrideRo.Net.Services.VectorStore;
