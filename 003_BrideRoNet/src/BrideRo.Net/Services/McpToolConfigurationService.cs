/*
 * Keeps an on/off switch and usage counters for each MCP tool, persisted as two JSON files in a
 * .workdata folder under the workspace root. The constructor loads both files into memory once.
 * After that, every read answers from _config and _usageStats, and every change first mutates them
 * and then rewrites the whole file. A tool with no entry counts as enabled, so the config holds
 * only names that a caller has set. The single, bulk, JSON-list and enable/disable entry points
 * all funnel into SetToolEnabledAsync. The full-configuration update instead merges into the map
 * directly and saves once.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.AI;
using BrideRo.Net.Utils;

namespace BrideRo.Net.Services
{
    /// <summary>
    /// MCP工具配置管理服务 - 支持客户端按需启用/禁用MCP工具
    /// </summary>
    public class McpToolConfigurationService
    {
        /// <summary>
        /// Supplies a logger when the caller passes none, and is shared by all instances.
        /// </summary>
        private static readonly ILoggerFactory _loggerFactory = Logging.Factory;
        private readonly ILogger<McpToolConfigurationService> _logger;
        private readonly string _configFilePath;
        private readonly string _usageStatsFilePath;
        private readonly string _workspaceRoot;
        /// <summary>
        /// Both are assigned in the constructor and never set to null afterwards, which the
        /// null-forgiving operators in the methods rely on.
        /// </summary>
        private McpToolsConfig? _config;
        private Dictionary<string, ToolUsageStats>? _usageStats;

        public McpToolConfigurationService(ILogger<McpToolConfigurationService>? logger = null, string? workspaceRoot = null)
        {
            _logger = logger ?? _loggerFactory.CreateLogger<McpToolConfigurationService>();
            _workspaceRoot = workspaceRoot ?? Environment.CurrentDirectory;
            // Both JSON files live together in a .workdata folder built from the workspace root.
            // That root defaults to the process's current directory at construction time.
            var dataDirectory = PathUtils.GetSafePath(_workspaceRoot, ".workdata");
            PathUtils.EnsureDirectoryExists(dataDirectory);
            _configFilePath = Path.Combine(dataDirectory, "mcp-tools-config.json");
            _usageStatsFilePath = Path.Combine(dataDirectory, "mcp-tools-usage.json");

            _logger.LogInformation("MCP Tools configuration will be stored in: {ConfigPath}", dataDirectory);
            // The file paths above must be set first because both loaders read them. Load failures
            // fall back to empty data instead of throwing.
            _config = LoadConfiguration();
            _usageStats = LoadUsageStats();
        }

        /// <summary>
        /// 检查特定工具是否启用
        /// </summary>
        /// <param name="toolName">工具名称（方法名）</param>
        /// <returns>如果工具未设置为false则返回true（默认启用）</returns>
        public async Task<bool> IsToolEnabledAsync(string toolName)
        {
            await Task.CompletedTask;

            // Absence means enabled: a never-configured "search" returns true, and only an
            // explicit false entry disables a tool. Names match by exact, case-sensitive key.
            if (!_config!.EnabledTools.ContainsKey(toolName))
            {
                // 默认启用所有工具
                return true;
            }

            return _config.EnabledTools[toolName];
        }

        /// <summary>
        /// 设置单个工具的启用/禁用状态
        /// </summary>
        /// <param name="toolName">工具名称</param>
        /// <param name="enabled">启用状态</param>
        /// <returns>是否成功更新配置</returns>
        public async Task<bool> SetToolEnabledAsync(string toolName, bool enabled)
        {
            try
            {
                // The in-memory flag changes before the save. If the save throws, this method
                // returns false, but the new value stays in effect for this instance.
                _config!.EnabledTools[toolName] = enabled;
                await SaveConfigurationAsync();
                _logger.LogInformation("Tool {ToolName} {Status}", toolName, enabled ? "enabled" : "disabled");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to set tool {ToolName} status to {Status}", toolName, enabled);
                return false;
            }
        }

        /// <summary>
        /// 批量设置多个工具的启用/禁用状态
        /// </summary>
        /// <param name="toolSettings">工具名称到启用状态的映射</param>
        /// <returns>操作结果详情</returns>
        public async Task<Dictionary<string, bool>> SetToolsEnabledAsync(Dictionary<string, bool> toolSettings)
        {
            // Each entry triggers its own save through SetToolEnabledAsync, so N settings mean N
            // file writes. An entry whose save failed is reported false while earlier entries stay
            // saved.
            var results = new Dictionary<string, bool>();

            foreach (var setting in toolSettings)
            {
                var success = await SetToolEnabledAsync(setting.Key, setting.Value);
                results[setting.Key] = success;
            }

            return results;
        }

        /// <summary>
        /// 获取所有启用的工具列表
        /// </summary>
        /// <returns>启用的工具名称列表</returns>
        public async Task<List<string>> GetEnabledToolsAsync()
        {
            await Task.CompletedTask;
            // Lists only explicitly configured names, so tools enabled by default through absence
            // do not appear.
            return _config!.EnabledTools
                .Where(kv => kv.Value)
                .Select(kv => kv.Key)
                .ToList();
        }

        /// <summary>
        /// 获取所有禁用的工具列表
        /// </summary>
        /// <returns>禁用的工具名称列表</returns>
        public async Task<List<string>> GetDisabledToolsAsync()
        {
            await Task.CompletedTask;
            return _config!.EnabledTools
                .Where(kv => !kv.Value)
                .Select(kv => kv.Key)
                .ToList();
        }

        /// <summary>
        /// 从JSON配置文件批量更新工具配置
        /// </summary>
        /// <param name="configJson">JSON配置字符串</param>
        /// <returns>配置更新结果</returns>
        public async Task<(bool success, string message, Dictionary<string, bool> results)> ConfigureToolsFromJsonAsync(string configJson)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(configJson))
                {
                    return (false, "Configuration JSON cannot be empty", new Dictionary<string, bool>());
                }

                // Expects a JSON array of items with PascalCase names such as ToolName and
                // Enabled, because default serializer options match property names
                // case-sensitively. An item without Enabled keeps its default of true.
                var toolConfigs = JsonSerializer.Deserialize<List<ToolConfigurationItem>>(configJson);
                // Both a literal null and an empty array end here.
                if (toolConfigs == null || !toolConfigs.Any())
                {
                    return (false, "Invalid or empty tool configuration", new Dictionary<string, bool>());
                }

                var results = new Dictionary<string, bool>();
                var successCount = 0;
                var errorMessages = new List<string>();

                foreach (var config in toolConfigs)
                {
                    // A null ToolName is recorded under "unknown" and a blank one under its own
                    // whitespace key. Several bad items can therefore collapse into one result
                    // entry, while each one still adds an error message.
                    if (string.IsNullOrWhiteSpace(config.ToolName))
                    {
                        errorMessages.Add("Tool name cannot be empty");
                        results[config.ToolName ?? "unknown"] = false;
                        continue;
                    }

                    try
                    {
                        var success = await SetToolEnabledAsync(config.ToolName, config.Enabled);
                        results[config.ToolName] = success;

                        if (success) successCount++;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to configure tool {ToolName}", config.ToolName);
                        results[config.ToolName] = false;
                        errorMessages.Add($"Failed to configure {config.ToolName}: {ex.Message}");
                    }
                }

                // totalCount includes skipped and duplicate items, so overall success needs every
                // item to be valid and saved. For example, two items with one blank name give
                // "Configured 1/2 tools successfully. Errors: Tool name cannot be empty" and
                // success false.
                var totalCount = toolConfigs.Count;
                var message = $"Configured {successCount}/{totalCount} tools successfully";

                if (errorMessages.Any())
                {
                    message += $". Errors: {string.Join("; ", errorMessages)}";
                }

                return (successCount == totalCount, message, results);
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "Failed to parse configuration JSON");
                return (false, $"Invalid JSON format: {ex.Message}", new Dictionary<string, bool>());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to configure tools from JSON");
                return (false, $"Configuration failed: {ex.Message}", new Dictionary<string, bool>());
            }
        }

        /// <summary>
        /// 从JSON文件完整更新MCP工具配置
        /// </summary>
        /// <param name="configJson">完整配置JSON</param>
        /// <returns>配置更新结果</returns>
        public async Task<(bool success, string message)> UpdateFullConfigurationFromJsonAsync(string configJson)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(configJson))
                {
                    return (false, "Configuration JSON cannot be empty");
                }

                // Unlike the per-item import, property names match case-insensitively here, so the
                // camelCase output of ExportConfigurationToJsonAsync can be read back. Its extra
                // fields, such as exportDate and usageStatistics, are ignored by default.
                var configuration = JsonSerializer.Deserialize<McpToolsConfigurationRequest>(configJson, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
                if (configuration == null)
                {
                    return (false, "Invalid configuration format");
                }

                // 更新工具的启用状态
                if (configuration.ToolSettings != null && configuration.ToolSettings.Any())
                {
                    // Entries are merged into the existing map rather than replacing it, so tools
                    // absent from toolSettings keep their current state. Blank keys are skipped
                    // without an error.
                    foreach (var toolSetting in configuration.ToolSettings)
                    {
                        if (!string.IsNullOrWhiteSpace(toolSetting.Key))
                        {
                            _config!.EnabledTools[toolSetting.Key] = toolSetting.Value;
                        }
                    }
                }

                // 处理全局设置
                if (configuration.GlobalSettings != null)
                {
                    if (configuration.GlobalSettings.ContainsKey("defaultEnabled"))
                    {
                        var defaultEnabled = bool.Parse(configuration.GlobalSettings["defaultEnabled"]?.ToString() ?? "false");
                    }
                }

                // One save covers all merged entries. It runs even when no tool settings were
                // given, which then only refreshes LastUpdated. If the save throws, the merged
                // values stay in memory while the method returns false.
                await SaveConfigurationAsync();
                _logger.LogInformation("Successfully updated full configuration from JSON");
                return (true, "Configuration updated successfully");
            }
            catch (JsonException ex)
            {
                _logger.LogError(ex, "Failed to parse full configuration JSON");
                return (false, $"Invalid JSON format: {ex.Message}");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update full configuration from JSON");
                return (false, $"Configuration update failed: {ex.Message}");
            }
        }

        /// <summary>
        /// 导出当前配置为JSON字符串
        /// </summary>
        /// <returns>配置JSON字符串</returns>
        public async Task<string> ExportConfigurationToJsonAsync()
        {
            try
            {
                await Task.CompletedTask;

                // The tool map is copied, so later changes do not alter the export. Usage stats
                // are reduced to counts and timestamps, with the recent list replaced by its
                // length (0 when the list is null).
                var exportConfig = new McpToolsConfigurationExport
                {
                    ExportDate = DateTime.UtcNow,
                    ConfigVersion = "1.0",
                    ToolSettings = new Dictionary<string, bool>(_config!.EnabledTools),
                    UsageStatistics = _usageStats!.ToDictionary(
                        kv => kv.Key,
                        kv => new ToolUsageSummary
                        {
                            UsageCount = kv.Value.UsageCount,
                            FirstUsed = kv.Value.FirstUsed,
                            LastUsed = kv.Value.LastUsed,
                            RecentUsageCount = kv.Value.RecentUsages?.Count ?? 0
                        })
                };

                // CamelCase naming here differs from the PascalCase that the save methods write,
                // so this output is not the on-disk config format.
                var exportedJson = JsonSerializer.Serialize(exportConfig, new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase
                });

                _logger.LogInformation("Exported configuration to JSON successfully");
                return exportedJson;
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown, whereas the import methods return a failure
                // tuple instead.
                _logger.LogError(ex, "Failed to export configuration to JSON");
                throw;
            }
        }

        /// <summary>
        /// 更新工具使用统计
        /// </summary>
        /// <param name="toolName">工具名称</param>
        public async Task UpdateToolUsageAsync(string toolName)
        {
            try
            {
                // Initialize usage stats if needed
                if (!_usageStats!.ContainsKey(toolName))
                {
                    // The first call for a name creates its record and sets FirstUsed. Later calls
                    // never change FirstUsed.
                    _usageStats[toolName] = new ToolUsageStats
                    {
                        ToolName = toolName,
                        FirstUsed = DateTime.UtcNow,
                        UsageCount = 0,
                        RecentUsages = new List<DateTime>()
                    };
                }

                var stats = _usageStats[toolName];
                stats.UsageCount++;
                stats.LastUsed = DateTime.UtcNow;
                stats.RecentUsages.Add(DateTime.UtcNow);

                // Keep only recent usage records (last 30)
                if (stats.RecentUsages.Count > 30)
                {
                    // Each call adds one timestamp and removes at most the single oldest one. For
                    // example, 30 entries plus the new one make 31, index 0 is dropped, and 30
                    // remain.
                    stats.RecentUsages.RemoveAt(0);
                }

                // SaveUsageStatsAsync logs and swallows write failures, so counters keep advancing
                // in memory even when the file is not updated. Other errors here are also only
                // logged, so callers never see a failure.
                await SaveUsageStatsAsync();
                UnifiedLogger.LogDebug(_logger, "Updated usage stats for tool {ToolName}", toolName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to update usage stats for tool {ToolName}", toolName);
            }
        }

        /// <summary>
        /// 获取工具使用统计
        /// </summary>
        /// <param name="toolName">工具名称</param>
        /// <returns>工具使用统计</returns>
        public async Task<ToolUsageStats?> GetToolUsageStatsAsync(string toolName)
        {
            await Task.CompletedTask;
            // Returns the live record rather than a copy, so changes a caller makes alter the
            // stored stats.
            return _usageStats!.ContainsKey(toolName) ? _usageStats[toolName] : null;
        }

        /// <summary>
        /// 获取所有工具使用统计
        /// </summary>
        /// <returns>所有工具使用统计</returns>
        public async Task<Dictionary<string, ToolUsageStats>> GetAllUsageStatsAsync()
        {
            await Task.CompletedTask;
            // The dictionary is copied, but its ToolUsageStats objects are shared with the
            // service.
            return new Dictionary<string, ToolUsageStats>(_usageStats!);
        }

        /// <summary>
        /// 加载配置
        /// </summary>
        private McpToolsConfig LoadConfiguration()
        {
            try
            {
                // A missing file, a literal null, and unreadable or malformed JSON all lead to the
                // empty default below.
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    // Default options read PascalCase names, matching what SaveConfigurationAsync
                    // writes.
                    var config = JsonSerializer.Deserialize<McpToolsConfig>(json);

                    if (config != null)
                    {
                        _logger.LogInformation("Loaded MCP tools configuration from {ConfigPath}", _configFilePath);
                        return config;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load configuration from {ConfigPath}, using default", _configFilePath);
            }

            // 返回空配置，默认所有工具启用
            return new McpToolsConfig
            {
                EnabledTools = new Dictionary<string, bool>(),
                LastUpdated = DateTime.UtcNow
            };
        }

        /// <summary>
        /// 保存配置
        /// </summary>
        private async Task SaveConfigurationAsync()
        {
            try
            {
                // LastUpdated is stamped on every save, and the whole map is rewritten each time.
                _config!.LastUpdated = DateTime.UtcNow;
                var json = JsonSerializer.Serialize(_config, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                await File.WriteAllTextAsync(_configFilePath, json);
                UnifiedLogger.LogDebug(_logger, "Saved MCP tools configuration to {ConfigPath}", _configFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save configuration to {ConfigPath}", _configFilePath);
                // Rethrown so that SetToolEnabledAsync and the full update can report failure.
                throw;
            }
        }

        /// <summary>
        /// 加载使用统计
        /// </summary>
        private Dictionary<string, ToolUsageStats> LoadUsageStats()
        {
            try
            {
                if (File.Exists(_usageStatsFilePath))
                {
                    var json = File.ReadAllText(_usageStatsFilePath);
                    // Uses default options, matching the PascalCase names written by
                    // SaveUsageStatsAsync.
                    var stats = JsonSerializer.Deserialize<Dictionary<string, ToolUsageStats>>(json);

                    if (stats != null)
                    {
                        _logger.LogInformation("Loaded usage stats from {StatsPath}", _usageStatsFilePath);
                        return stats;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to load usage stats from {StatsPath}, using empty stats", _usageStatsFilePath);
            }

            return new Dictionary<string, ToolUsageStats>();
        }

        /// <summary>
        /// 保存使用统计
        /// </summary>
        private async Task SaveUsageStatsAsync()
        {
            try
            {
                // Unlike SaveConfigurationAsync, failures stop here and are not passed to the
                // caller.
                var json = JsonSerializer.Serialize(_usageStats, new JsonSerializerOptions
                {
                    WriteIndented = true
                });

                await File.WriteAllTextAsync(_usageStatsFilePath, json);
                UnifiedLogger.LogDebug(_logger, "Saved usage stats to {StatsPath}", _usageStatsFilePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to save usage stats to {StatsPath}", _usageStatsFilePath);
            }
        }

        /// <summary>
        /// 启用单个工具
        /// </summary>
        /// <param name="toolName">工具名称</param>
        /// <returns>操作结果</returns>
        public async Task<(bool success, string message)> EnableToolAsync(string toolName)
        {
            try
            {
                // SetToolEnabledAsync catches its own errors, so a failure normally arrives as
                // false and produces the second message.
                var success = await SetToolEnabledAsync(toolName, true);
                return success
                    ? (true, $"Tool '{toolName}' enabled successfully")
                    : (false, $"Failed to enable tool '{toolName}'");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error enabling tool {ToolName}", toolName);
                return (false, $"Error enabling tool '{toolName}': {ex.Message}");
            }
        }

        /// <summary>
        /// 禁用单个工具
        /// </summary>
        /// <param name="toolName">工具名称</param>
        /// <returns>操作结果</returns>
        public async Task<(bool success, string message)> DisableToolAsync(string toolName)
        {
            try
            {
                // Mirrors EnableToolAsync with false as the stored value.
                var success = await SetToolEnabledAsync(toolName, false);
                return success
                    ? (true, $"Tool '{toolName}' disabled successfully")
                    : (false, $"Failed to disable tool '{toolName}'");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error disabling tool {ToolName}", toolName);
                return (false, $"Error disabling tool '{toolName}': {ex.Message}");
            }
        }

        /// <summary>
        /// 从JSON批量更新工具配置
        /// </summary>
        /// <param name="configJson">JSON配置字符串</param>
        /// <returns>操作结果</returns>
        public async Task<(bool success, string message)> UpdateToolConfigurationsFromJsonAsync(string configJson)
        {
            // Keeps only the success flag and summary message, and drops the per-tool results.
            var result = await ConfigureToolsFromJsonAsync(configJson);
            return (result.success, result.message);
        }
    }

    /// <summary>
    /// MCP工具配置
    /// </summary>
    public class McpToolsConfig
    {
        /// <summary>
        /// Serialized as is to mcp-tools-config.json. A tool missing from this map is treated as
        /// enabled.
        /// </summary>
        public Dictionary<string, bool> EnabledTools { get; set; } = new();
        public DateTime LastUpdated { get; set; }
    }

    /// <summary>
    /// 工具使用统计
    /// </summary>
    public class ToolUsageStats
    {
        public string ToolName { get; set; } = "";
        public DateTime? FirstUsed { get; set; }
        public DateTime? LastUsed { get; set; }
        public int UsageCount { get; set; }
        /// <summary>
        /// Ordered oldest first and capped at 30 entries by UpdateToolUsageAsync.
        /// </summary>
        public List<DateTime> RecentUsages { get; set; } = new();
    }

    /// <summary>
    /// 工具配置项
    /// </summary>
    public class ToolConfigurationItem
    {
        public string ToolName { get; set; } = "";
        /// <summary>
        /// An imported item without Enabled turns the tool on.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public string? Category { get; set; }
        public Dictionary<string, object>? Metadata { get; set; }
    }

    /// <summary>
    /// MCP工具配置请求
    /// </summary>
    public class McpToolsConfigurationRequest
    {
        /// <summary>
        /// Merged into the current map by UpdateFullConfigurationFromJsonAsync rather than
        /// replacing it.
        /// </summary>
        public Dictionary<string, bool>? ToolSettings { get; set; }
        public Dictionary<string, object>? GlobalSettings { get; set; }
        public string? ConfigVersion { get; set; }
        public DateTime? Timestamp { get; set; }
    }

    /// <summary>
    /// MCP工具配置导出
    /// </summary>
    public class McpToolsConfigurationExport
    {
        public DateTime ExportDate { get; set; }
        public string ConfigVersion { get; set; } = "";
        public Dictionary<string, bool> ToolSettings { get; set; } = new();
        public Dictionary<string, ToolUsageSummary> UsageStatistics { get; set; } = new();
    }

    /// <summary>
    /// 工具使用统计摘要
    /// </summary>
    public class ToolUsageSummary
    {
        public int UsageCount { get; set; }
        public DateTime? FirstUsed { get; set; }
        public DateTime? LastUsed { get; set; }
        /// <summary>
        /// Length of RecentUsages at export time, or 0 when that list is null.
        /// </summary>
        public int RecentUsageCount { get; set; }
    }
}
