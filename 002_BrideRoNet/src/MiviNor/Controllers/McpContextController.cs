/*
 * Reads and replaces the current workspace context through a shared accessor. GET returns the
 * workspace id and content root, or a 503 carrying the accessor's failure. POST stores a new root
 * and id and echoes what the accessor returns.
 */
using MiviNor.Infrastructure.Mcp;
using Microsoft.AspNetCore.Mvc;

namespace MiviNor.Controllers;

[ApiController]
[Route("api/mcp/context")]
public class McpContextController : ControllerBase
{
    private readonly SidecarWorkspaceContextAccessor _contextAccessor;

    public McpContextController(SidecarWorkspaceContextAccessor contextAccessor)
    {
        _contextAccessor = contextAccessor;
    }

    [HttpGet]
    public IActionResult GetContext()
    {
        // Success needs both a true result and a non-null context.
        if (_contextAccessor.TryGetCurrent(out var context, out var failure) && context is not null)
        {
            return Ok(new { ok = true, workspaceId = context.WorkspaceId, contentRootPath = context.ContentRootPath });
        }

        return StatusCode(StatusCodes.Status503ServiceUnavailable, new { ok = false, failure });
    }

    [HttpPost]
    public IActionResult SetContext([FromBody] UpdateWorkspaceContextRequest request)
    {
        var context = _contextAccessor.SetCurrent(request.ContentRootPath, request.WorkspaceId);
        return Ok(new { ok = true, workspaceId = context.WorkspaceId, contentRootPath = context.ContentRootPath });
    }

    public sealed class UpdateWorkspaceContextRequest
    {
        /// <summary>
        /// Empty-string defaults mean missing JSON fields reach the accessor as empty, not null.
        /// </summary>
        public string ContentRootPath { get; set; } = string.Empty;
        public string WorkspaceId { get; set; } = string.Empty;
    }
}
