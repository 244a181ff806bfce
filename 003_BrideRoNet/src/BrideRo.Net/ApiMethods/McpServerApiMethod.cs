/*
 * Controls a single MCP server kept in a static field so that it outlives the per-request object
 * that started it. Execute reads an action from dynamic parameters, which defaults to start, and
 * routes it to one of four Task-returning methods. It blocks on each result and wraps the payload
 * with SuccessResult. Start and restart rethrow their failures to Execute, which turns them into
 * SystemErrorResult. Stop and status catch their own errors and return a message object as an
 * ordinary payload. Restart stops a running instance, waits one second, then goes through the same
 * start path.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using BrideRo.Net.McpServer;
using BrideRo.Net.Utils;

namespace BrideRo.Net.ApiMethods
{
    /// <summary>
    /// MCP服务器管理API方法
    /// 提供MCP服务器的启动、停止和状态管理功能
    /// </summary>
    [ApiMethod(
        "McpServer",
        Description = "MCP server management operations",
        Module = "McpServer"
    )]
    public class McpServerApiMethod : ApiMethodBase
    {
        /// <summary>
        /// This field is shared by every instance of this class. A successful start replaces it,
        /// and stop, restart and status read it. A start while it is running leaves it unchanged.
        /// </summary>
        private static TELTAVEXMcpServer _mcpServerInstance;
        private readonly ILogger<McpServerApiMethod> _logger;
        /// <summary>
        /// This static factory is only used when the constructor receives no logger.
        /// </summary>
        private static readonly ILoggerFactory _loggerFactory = BrideRo.Net.Utils.Logging.Factory;

        public McpServerApiMethod(ILogger<McpServerApiMethod> logger = null) : base()
        {
            // With a null argument, for example when the parameterless form is used, a logger is
            // created from the shared factory.
            _logger = logger ?? _loggerFactory.CreateLogger<McpServerApiMethod>();
        }

        /// <summary>
        /// MCP服务器管理API执行入口
        /// </summary>
        /// <param name="workroot">工作目录路径</param>
        /// <param name="parameters">请求参数</param>
        /// <returns>API执行结果</returns>
        public override object Execute(string workroot, object parameters)
        {
            try
            {
                dynamic dynamicParameters = parameters;

                // 获取操作类型参数
                string action = dynamicParameters?.action ?? "start";

                // Matching is case-insensitive, so "STOP" and "Stop" both reach the stop branch.
                switch (action.ToLower())
                {
                    case "start":
                        // Start throws synchronously because it is not async, so its
                        // ArgumentException reaches the catch below unwrapped.
                        return SuccessResult(StartMcpServerAsync(dynamicParameters).Result);

                    case "stop":
                        return SuccessResult(StopMcpServerAsync().Result);

                    case "restart":
                        return SuccessResult(RestartMcpServerAsync(dynamicParameters).Result);

                    case "status":
                        return SuccessResult(GetMcpServerStatusAsync().Result);

                    default:
                        // The message echoes the action in its original casing.
                        return FailResult("INVALID_PARAMETERS", $"Unknown action: {action}");
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error executing McpServerApiMethod");
                // The stack trace goes back to the caller along with the message.
                return SystemErrorResult($"Execution failed: {ex.Message}", ex.StackTrace);
            }
        }

        /// <summary>
        /// 启动MCP服务器
        /// </summary>
        /// <param name="parameters">启动参数</param>
        /// <returns>启动结果</returns>
        public Task<object> StartMcpServerAsync(dynamic parameters)
        {
            try
            {
                // 检查是否已经启动
                if (_mcpServerInstance != null && _mcpServerInstance.IsRunning)
                {
                    // This early return happens before the parameters are read, so a start request
                    // without contentRootPath still succeeds while a server is running.
                    return Task.FromResult<object>(new { message = "MCP server is already running" });
                }

                // 获取参数
                string contentRootPath = parameters?.contentRootPath ?? "";
                // The workspaceId parameter is optional, unlike contentRootPath.
                string workspaceId = parameters?.workspaceId ?? "";

                // 验证必需参数
                if (string.IsNullOrEmpty(contentRootPath))
                {
                    // This exception is logged and rethrown below, and Execute turns it into a
                    // system error.
                    throw new ArgumentException("contentRootPath is required");
                }

                // 检查工作空间ID是否提供，如果未提供则生成一个
                if (string.IsNullOrEmpty(workspaceId))
                {
                    // The suffix is the current Unix time in seconds, so two starts within the
                    // same second get the same generated id.
                    workspaceId = $"teltavex-workspace-{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
                }

                // 创建MCP服务器实例
                _mcpServerInstance = new TELTAVEXMcpServer(contentRootPath, workspaceId);

                // 启动服务器
                _mcpServerInstance.StartAsync();

                // The log uses the final workspace id, whether it was supplied or generated.
                _logger.LogInformation("MCP server started with workspace: {WorkspaceId}", workspaceId);

                // The isRunning value is read from the new instance at the moment this result is
                // built.
                return Task.FromResult<object>(new
                {
                    message = "MCP server started successfully",
                    contentRootPath = contentRootPath,
                    workspaceId = workspaceId,
                    isRunning = _mcpServerInstance.IsRunning
                });

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error starting MCP server");
                throw;
            }
        }

        /// <summary>
        /// 停止MCP服务器
        /// </summary>
        /// <returns>停止结果</returns>
        public Task<object> StopMcpServerAsync()
        {
            try
            {
                // A missing instance and a stopped instance give different messages, which lets
                // callers tell the two apart.
                if (_mcpServerInstance == null)
                {
                    return Task.FromResult<object>(new { message = "No MCP server instance to stop" });
                }

                if (!_mcpServerInstance.IsRunning)
                {
                    return Task.FromResult<object>(new { message = "MCP server is not running" });
                }

                // The instance stays in the static field after stopping, so status can still
                // report its paths.
                _mcpServerInstance.StopAsync();

                _logger.LogInformation("MCP server stopped successfully");

                return Task.FromResult<object>(new { message = "MCP server stopped successfully" });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping MCP server");
                // The failure comes back as a normal payload, so Execute still wraps it with
                // SuccessResult.
                return Task.FromResult<object>(new { message = $"Failed to stop MCP server: {ex.Message}" });
            }
        }

        /// <summary>
        /// 重启MCP服务器
        /// </summary>
        /// <param name="parameters">重启参数</param>
        /// <returns>重启结果</returns>
        public async Task<object> RestartMcpServerAsync(dynamic parameters)
        {
            try
            {
                // 先停止现有服务器
                if (_mcpServerInstance != null && _mcpServerInstance.IsRunning)
                {
                    // Here the stop is awaited before the one-second pause and the new start.
                    await _mcpServerInstance.StopAsync();
                    // 等待一秒确保服务器完全停止
                    await System.Threading.Tasks.Task.Delay(1000);
                }

                // 然后启动新服务器
                return await StartMcpServerAsync(parameters);

            }
            catch (Exception ex)
            {
                // Because Execute reads this async method through .Result, a rethrown exception
                // reaches it wrapped in an AggregateException.
                _logger.LogError(ex, "Error restarting MCP server");
                throw;
            }
        }

        /// <summary>
        /// 获取MCP服务器状态
        /// </summary>
        /// <returns>服务器状态</returns>
        public Task<object> GetMcpServerStatusAsync()
        {
            try
            {
                if (_mcpServerInstance == null)
                {
                    // The null fields keep the same shape as the payload for an existing instance.
                    return Task.FromResult<object>(new
                    {
                        message = "No MCP server instance",
                        isRunning = false,
                        contentRootPath = (string)null,
                        workspaceId = (string)null
                    });
                }

                return Task.FromResult<object>(new
                {
                    message = "MCP server status retrieved",
                    isRunning = _mcpServerInstance.IsRunning,
                    contentRootPath = _mcpServerInstance.ContentRootPath,
                    workspaceId = _mcpServerInstance.WorkspaceId
                });

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting MCP server status");
                // As with stop, a failure is returned as a payload rather than thrown.
                return Task.FromResult<object>(new { message = $"Failed to get MCP server status: {ex.Message}" });
            }
        }

        /// <summary>
        /// API方法清理资源
        /// </summary>
        public override void Dispose()
        {
            // 每次请求结束都会释放本对象；静态的 MCP 服务器实例须比启动它的请求活得长，
            // 只由 stop / restart 停止，这里不停止也不释放它

            // 调用基类Dispose方法
            base.Dispose();
        }
    }
}
