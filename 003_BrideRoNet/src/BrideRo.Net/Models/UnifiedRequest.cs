namespace BrideRo.Net.Models;

/// <summary>
/// 统一请求结构体 - C# 与 TypeScript 之间的请求传输
/// </summary>
public class UnifiedRequest
{
    /// <summary>
    /// 命令名称
    /// 例如: "GetAppVersion"
    /// </summary>
    public string Method { get; set; } = string.Empty;

    /// <summary>
    /// 传递给命令的参数
    /// 类型为 object?，可以是任意可序列化的对象
    /// </summary>
    public object? Params { get; set; }

    /// <summary>
    /// 请求上下文信息
    /// 包含工作区 ID、请求 ID 等追踪信息
    /// </summary>
    public RequestContext? Context { get; set; }
}
