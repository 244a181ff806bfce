using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrideRo.Net.Services;

/// <summary>
/// Listener for processed frontend events
/// </summary>
/// <param name="envelope">The processed event envelope</param>
public delegate void FrontendEventListener(FrontendEventEnvelope envelope);
