/*
 * Thin HTTP layer over RuntimeService. Each route forwards its request body, and for async routes
 * the request's cancellation token, then wraps the result in 200 OK. Only execute and python-tool
 * catch exceptions: they turn any failure into an ordinary response with exit code 1 and the
 * message in Output. The file and search routes have no catch, so their exceptions reach the
 * ASP.NET Core pipeline. Because of ApiController, an invalid or missing body is rejected with 400
 * before an action runs.
 */
using MiviNor.Infrastructure.Runtime;
using Microsoft.AspNetCore.Mvc;

namespace MiviNor.Controllers;

[ApiController]
[Route("api/runtime")]
public sealed class RuntimeController : ControllerBase
{
    private readonly RuntimeService _runtimeService;

    public RuntimeController(RuntimeService runtimeService)
    {
        _runtimeService = runtimeService;
    }

    [HttpGet("health")]
    public ActionResult<RuntimeHealthResponse> GetHealth()
    {
        // Synchronous; the service result is returned unchanged.
        return Ok(_runtimeService.GetHealth());
    }

    [HttpPost("execute")]
    public async Task<ActionResult<RuntimeExecuteResponse>> Execute([FromBody] RuntimeExecuteRequest request, CancellationToken cancellationToken)
    {
        // IMPORTANT: Always return 200 OK with a RuntimeExecuteResponse body,
        // even on failure, so the failure is surfaced inside the response body
        // instead of as an HTTP error status.
        try
        {
            var response = await _runtimeService.ExecuteAsync(request, cancellationToken);
            return Ok(response);
        }
        catch (Exception ex)
        {
            // Output holds only the exception message, so Truncated is always false here.
            return Ok(new RuntimeExecuteResponse
            {
                Output = $"Runtime execute failed: {ex.Message}",
                ExitCode = 1,
                Truncated = false,
            });
        }
    }

    [HttpPost("python-tool")]
    public async Task<ActionResult<RuntimeExecuteResponse>> RunPythonTool([FromBody] RuntimePythonToolRequest request, CancellationToken cancellationToken)
    {
        try
        {
            var response = await _runtimeService.RunPythonToolAsync(request, cancellationToken);
            return Ok(response);
        }
        catch (Exception ex)
        {
            // Same failure shape as execute, with a different prefix so callers can tell which
            // route failed.
            return Ok(new RuntimeExecuteResponse
            {
                Output = $"Runtime python tool failed: {ex.Message}",
                ExitCode = 1,
                Truncated = false,
            });
        }
    }

    /// <summary>
    /// Synchronous and without a cancellation token, unlike read and grep.
    /// </summary>
    [HttpPost("ls")]
    public ActionResult<IReadOnlyList<RuntimeFileInfo>> ListDirectory([FromBody] RuntimePathRequest request)
    {
        return Ok(_runtimeService.ListDirectory(request));
    }

    [HttpPost("read")]
    public async Task<ActionResult<RuntimeReadResponse>> ReadFile([FromBody] RuntimeReadRequest request, CancellationToken cancellationToken)
    {
        var response = await _runtimeService.ReadFileAsync(request, cancellationToken);
        return Ok(response);
    }

    /// <summary>
    /// Synchronous like ls; the matches come straight back from the service.
    /// </summary>
    [HttpPost("glob")]
    public ActionResult<IReadOnlyList<RuntimeFileInfo>> Glob([FromBody] RuntimeGlobRequest request)
    {
        return Ok(_runtimeService.Glob(request));
    }

    [HttpPost("grep")]
    public async Task<ActionResult<IReadOnlyList<RuntimeGrepMatch>>> Grep([FromBody] RuntimeGrepRequest request, CancellationToken cancellationToken)
    {
        var matches = await _runtimeService.GrepAsync(request, cancellationToken);
        return Ok(matches);
    }

    /// <summary>
    /// No catch, unlike execute, so a failed write surfaces as a server error rather than inside
    /// the body.
    /// </summary>
    [HttpPost("write")]
    public async Task<ActionResult<RuntimeWriteResponse>> Write([FromBody] RuntimeWriteRequest request, CancellationToken cancellationToken)
    {
        var response = await _runtimeService.WriteAsync(request, cancellationToken);
        return Ok(response);
    }

    [HttpPost("edit")]
    public async Task<ActionResult<RuntimeEditResponse>> Edit([FromBody] RuntimeEditRequest request, CancellationToken cancellationToken)
    {
        var response = await _runtimeService.EditAsync(request, cancellationToken);
        return Ok(response);
    }

    /// <summary>
    /// Upload and download each return a list of transfer results built by the service.
    /// </summary>
    [HttpPost("upload")]
    public async Task<ActionResult<IReadOnlyList<RuntimeFileTransferResponse>>> Upload([FromBody] RuntimeUploadFilesRequest request, CancellationToken cancellationToken)
    {
        var response = await _runtimeService.UploadAsync(request, cancellationToken);
        return Ok(response);
    }

    [HttpPost("download")]
    public async Task<ActionResult<IReadOnlyList<RuntimeFileTransferResponse>>> Download([FromBody] RuntimeDownloadFilesRequest request, CancellationToken cancellationToken)
    {
        var response = await _runtimeService.DownloadAsync(request, cancellationToken);
        return Ok(response);
    }
}
