namespace BrideRo.Net.Models;

/// <summary>
/// 数据库配置模型（SQLite）。
/// </summary>
public class DatabaseConfiguration
{
    // ==================== 路径 ====================

    /// <summary>SQLite 数据库绝对路径（<c>{ContentRoot}/rules-builder-v2.db</c>）。</summary>
    public string DatabasePath { get; set; } = string.Empty;

    /// <summary>工作根目录绝对路径（<c>{ContentRoot}/Temp</c>）。</summary>
    public string WorkrootPath { get; set; } = string.Empty;
}
