/*
 * Holds fixed values shared across the program, grouped by area in nested static classes: watched
 * file extensions and ignore lists, API action and parameter names, database directory, file,
 * table and index names, retry and timeout defaults, log categories, RagFlow endpoint templates
 * and task states, time formats and vector store settings. The const members are copied into each
 * compiled caller, so changing one means rebuilding callers in other assemblies. The static
 * readonly arrays are single shared instances; readonly stops the field being reassigned but not
 * its elements being overwritten.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrideRo.Net.Constants
{
    /// <summary>
    /// 系统常量定义
    /// </summary>
    public static class SystemConstants
    {
        /// <summary>
        /// 文件拆分大小单位说明
        /// </summary>
        public static readonly string[] FileSizeUnits = new[] { "B", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// 文件监控相关常量
        /// </summary>
        public static class FileMonitoring
        {
            /// <summary>
            /// 默认监控间隔（秒）
            /// </summary>
            public const int MonitorIntervalSeconds = 30;

            /// <summary>
            /// 支持的文件扩展名
            /// </summary>
            public static readonly string[] SupportedExtensions = new[]
            {
                ".xlsx", ".xls", ".csv", ".json", ".txt", ".sqlite",
                ".docx", ".doc", ".pdf", ".xml", ".log", ".ini", ".conf"
            };

            /// <summary>
            /// 文档文件扩展名
            /// </summary>
            public static readonly string[] DocumentExtensions = new[]
            {
                ".pdf", ".doc", ".docx", ".txt", ".md", ".html", ".rtf"
            };

            /// <summary>
            /// 文件状态常量
            /// </summary>
            public static class FileStatus
            {
                /// <summary>
                /// These values are capitalised words, while the RagFlow TaskStatus values further
                /// down are lower-case, so an ordinal comparison never matches text written in the
                /// other set's style.
                /// </summary>
                public const string Active = "Active";
                public const string Deleted = "Deleted";
                public const string Modified = "Modified";
                public const string New = "New";
            }

            /// <summary>
            /// 默认忽略文件名（跨平台）
            /// </summary>
            public static readonly string[] DefaultIgnoredFiles = new[]
            {
                ".DS_Store", "Thumbs.db", "desktop.ini", ".gitignore", ".gitkeep",
                ".gitattributes", "Icon\r", "ehthumbs.db"
            };

            /// <summary>
            /// 默认忽略目录（以子串匹配 /name/）
            /// </summary>
            public static readonly string[] DefaultIgnoredDirectoryPrefixes = new[]
            {
                ".git", ".svn", ".hg", ".bzr", "node_modules", ".vscode", ".idea",
                "bin", "obj", "target", "build", ".next", "dist", "coverage", ".nyc_output",
                "logs", "tmp", "temp"
            };
        }

        /// <summary>
        /// API相关常量
        /// </summary>
        public static class Api
        {
            /// <summary>
            /// API 动作常量
            /// </summary>
            public static class Actions
            {
                /// <summary>
                /// Every action is one lower-case word with no separator, as in getfile, checkfile
                /// and fileinfo, so a case-sensitive match of an incoming action must use exactly
                /// this form.
                /// </summary>
                public const string Initialize = "initialize";
                public const string Start = "start";
                public const string Stop = "stop";
                public const string Status = "status";
                public const string Upload = "upload";
                public const string Scan = "scan";
                public const string Chunks = "chunks";
                public const string Stats = "stats";
                public const string GetFile = "getfile";
                public const string CheckFile = "checkfile";
                public const string List = "list";
                public const string Cleanup = "cleanup";
                public const string Optimize = "optimize";
                /// <summary>
                /// Inside Actions, the simple name FileInfo means this string constant, so code
                /// placed in this class would need a qualified name to reach System.IO.FileInfo.
                /// </summary>
                public const string FileInfo = "fileinfo";
            }

            /// <summary>
            /// API 参数常量
            /// </summary>
            public static class Parameters
            {
                /// <summary>
                /// The names mix casing: action and workroot are all lower-case, while filePath,
                /// datasetId, apiKey, supportedExtensions and relativePath are camelCase. A
                /// case-sensitive key lookup needs each name exactly as written; for example,
                /// WorkRoot holds workroot, not workRoot.
                /// </summary>
                public const string Action = "action";
                public const string WorkRoot = "workroot";
                public const string FilePath = "filePath";
                public const string DatasetId = "datasetId";
                public const string ApiKey = "apiKey";
                public const string Url = "url";
                public const string SupportedExtensions = "supportedExtensions";
                public const string RelativePath = "relativePath";
            }
        }

        /// <summary>
        /// 数据库相关常量
        /// </summary>
        public static class Database
        {
            /// <summary>
            /// 数据目录名
            /// </summary>
            public const string WorkDataDirectory = ".workdata";

            /// <summary>
            /// 数据库文件名
            /// </summary>
            public const string DatabaseFileName = "workspace.db";

            /// <summary>
            /// 数据库表名
            /// </summary>
            public static class Tables
            {
                /// <summary>
                /// The index names below embed lower-cased forms of these table names, so renaming
                /// a table here leaves its index constants unchanged.
                /// </summary>
                public const string FileMonitorItems = "FileMonitorItems";
                public const string DocumentTasks = "DocumentTasks";
                public const string RagFlowChunks = "RagFlowChunks";
                public const string DocumentSummaries = "DocumentSummaries";
            }

            /// <summary>
            /// 数据库索引名
            /// </summary>
            public static class Indexes
            {
                /// <summary>
                /// All eight names are distinct and start with idx_. Most then carry a table form
                /// and a last part such as path, md5 or status, as in idx_filemonitor_md5; CrossMd5
                /// alone has no table form.
                /// </summary>
                public const string FileMonitorPath = "idx_filemonitor_path";
                public const string FileMonitorMd5 = "idx_filemonitor_md5";
                public const string FileMonitorStatus = "idx_filemonitor_status";
                public const string DocumentTasksMd5 = "idx_documenttasks_md5";
                public const string DocumentTasksStatus = "idx_documenttasks_status";
                public const string RagFlowChunksMd5 = "idx_ragflow_chunks_md5";
                public const string CrossMd5 = "idx_cross_md5";
                public const string DocumentSummariesMd5 = "idx_documentsummaries_md5";
            }
        }

        /// <summary>
        /// 默认配置常量
        /// </summary>
        public static class Defaults
        {
            /// <summary>
            /// HTTP超时时间（秒）
            /// </summary>
            public const int HttpTimeoutSeconds = 300;

            /// <summary>
            /// 默认重试次数
            /// </summary>
            public const int MaxRetryAttempts = 3;

            /// <summary>
            /// 默认重试延迟（秒）
            /// </summary>
            public const int RetryDelaySeconds = 5;

            /// <summary>
            /// 是否启用详细日志
            /// </summary>
            public const bool EnableDetailedLogging = true;

            /// <summary>
            /// 最大并发任务数
            /// </summary>
            public const int MaxConcurrentOperations = 5;
        }

        /// <summary>
        /// 日志类别常量
        /// </summary>
        public static class Logging
        {
            /// <summary>
            /// Plain category labels rather than type names, so they differ from the category
            /// ILogger&lt;T&gt; takes from a type's full name.
            /// </summary>
            public const string FileMonitorCategory = "FileMonitor";
            public const string RagFlowCategory = "RagFlow";
            public const string DatabaseCategory = "Database";
            public const string ApiCategory = "Api";
        }

        /// <summary>
        /// RagFlow相关常量
        /// </summary>
        public static class RagFlow
        {
            /// <summary>
            /// API端点模板
            /// </summary>
            public static class ApiEndpoints
            {
                /// <summary>
                /// Composite-format templates: string.Format(DocumentsTemplate, "ds1") gives
                /// /v1/datasets/ds1/documents, and string.Format(ChunksTemplate, "ds1", "doc7")
                /// gives /v1/datasets/ds1/documents/doc7/chunks. ChunksTemplate needs two
                /// arguments, and string.Format throws FormatException with only one. Arguments go
                /// in unescaped, so an id containing / adds path segments. Each template starts
                /// with /, so resolving it against a base Uri replaces any path the base already
                /// has.
                /// </summary>
                public const string DocumentsTemplate = "/v1/datasets/{0}/documents";
                public const string ChunksTemplate = "/v1/datasets/{0}/documents/{1}/chunks";
            }

            /// <summary>
            /// 任务状态
            /// </summary>
            public static class TaskStatus
            {
                /// <summary>
                /// Seven distinct lower-case values. Processed and Completed are different strings,
                /// so a check against one never matches the other.
                /// </summary>
                public const string Pending = "pending";
                public const string Ready = "ready";
                public const string Uploading = "uploading";
                public const string Processing = "processing";
                public const string Processed = "processed";
                public const string Completed = "completed";
                public const string Failed = "failed";
            }

            /// <summary>
            /// 轮询间隔（秒）
            /// </summary>
            public const int PollIntervalSeconds = 10;

            /// <summary>
            /// 临时文件清理天数
            /// </summary>
            public const int CleanupDays = 7;
        }

        /// <summary>
        /// 时间格式常量
        /// </summary>
        public static class TimeFormats
        {
            /// <summary>
            /// 标准ISO格式
            /// </summary>
            public const string Iso8601 = "O";

            /// <summary>
            /// 显示格式
            /// </summary>
            public const string DisplayFormat = "yyyy-MM-dd HH:mm:ss";
        }

        /// <summary>
        /// 向量存储相关常量
        /// </summary>
        public static class VectorStore
        {
            /// <summary>
            /// Embedding 配置
            /// </summary>
            public static class Embedding
            {
                /// <summary>
                /// The embedding endpoint, key and model name are compiled-in constants, and
                /// BrideRoOptions has no setting for any of them. Pointing at another embedding
                /// service therefore means editing these lines and rebuilding.
                /// </summary>
                public const string ApiUrl = "http://embedding-host.example:11434";
                public const string ApiKey = "ollama";
                public const string ModelName = "bge-m3:latest";
                /// <summary>
                /// Nothing here ties Dimensions to ModelName, so a model change needs this set by
                /// hand to the vector length the new model produces.
                /// </summary>
                public const int Dimensions = 1024;
            }

            /// <summary>
            /// 搜索配置
            /// </summary>
            public static class Search
            {
                /// <summary>
                /// 默认返回结果数
                /// </summary>
                public const int DefaultTopResults = 10;

                /// <summary>
                /// 最大返回结果数
                /// </summary>
                public const int MaxTopResults = 100;

                /// <summary>
                /// 默认相似度阈值
                /// </summary>
                public const double DefaultSimilarityThreshold = 0.7;
            }

            /// <summary>
            /// 向量存储表名
            /// </summary>
            public static class Tables
            {
                /// <summary>
                /// RagFlowChunks 向量集合表名
                /// </summary>
                public const string RagFlowChunksVector = "RagFlowChunksVector";

                /// <summary>
                /// 向量集合表前缀（自动添加）
                /// </summary>
                public const string VectorTablePrefix = "vec_";
            }
        }
    }
}
