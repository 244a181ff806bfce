namespace BrideRo.Net.Configuration
{
    /// <summary>
    /// BrideRo服务配置选项
    /// </summary>
    public class BrideRoOptions
    {
        /// <summary>
        /// 配置节名称
        /// </summary>
        public const string SectionName = "BrideRo";

        /// <summary>
        /// 默认根目录路径
        /// </summary>
        public string DefaultRootPath { get; set; } = string.Empty;

        /// <summary>
        /// 默认工作目录路径
        /// </summary>
        public string DefaultWorkroot { get; set; }

        /// <summary>
        /// API请求超时时间（秒）
        /// </summary>
        public int TimeoutSeconds { get; set; } = 30;

        /// <summary>
        /// 默认请求超时时间（秒）
        /// </summary>
        public int DefaultTimeoutSeconds { get; set; } = 30;

        /// <summary>
        /// 是否启用性能监控
        /// </summary>
        public bool EnablePerformanceMonitoring { get; set; }

        /// <summary>
        /// 是否启用日志记录
        /// </summary>
        public bool EnableLogging { get; set; } = true;

        /// <summary>
        /// 日志级别
        /// </summary>
        public string LogLevel { get; set; } = "Information";

        /// <summary>
        /// 任务进度保留时间（分钟）
        /// </summary>
        public int TaskProgressRetentionMinutes { get; set; } = 5;

        /// <summary>
        /// 最大并发任务数
        /// </summary>
        public int MaxConcurrentTasks { get; set; } = 10;

        /// <summary>
        /// 是否启用向量存储（需要 DataDb 已初始化）
        /// </summary>
        public bool EnableVectorStore { get; set; } = true;
    }
}
