/*
 * Uploads local files to a RagFlow dataset through the SDK client and records each outcome in the
 * database under the file's MD5 hash. For each file, the content is hashed, the task is marked as
 * uploading, the SDK upload is sent and the reply is parsed. A document found in the reply is
 * saved as a task record; an HTTP failure or a reply without documents is saved as a failed task.
 * The MD5-based entry points first ask the database service whether the document was already
 * uploaded and where the file lives, then pass the resolved path to the single-file upload.
 * Helpers come either from the simple constructor, which builds them from a database path, or from
 * the injecting constructor.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using RagFlowSdk.Net;
using RagFlowSdk.Net.Models;
using BrideRo.Net.Utils;

namespace BrideRo.Net.Services.RagFlow
{
    /// <summary>
    /// RagFlow文档上传服务
    /// </summary>
    public class RagFlowUploadService : IDisposable
    {
        private readonly RagFlowHttpClient ragFlowClient;
        private readonly ILogger<RagFlowUploadService> logger;
        private readonly string apiKey;
        private readonly string baseUrl;
        private readonly IRagFlowDatabaseService databaseService;
        private readonly IRagFlowResponseParser responseParser;
        private readonly IRagFlowFileHelper fileHelper;
        private readonly IRagFlowDebugService debugService;
        /// <summary>
        /// Shared fallback that both constructors use when no logger is passed in.
        /// </summary>
        private static readonly ILoggerFactory _loggerFactory = Logging.Factory;

        /// <summary>
        /// 初始化RagFlow上传服务
        /// </summary>
        /// <param name="baseUrl">RagFlow服务器地址</param>
        /// <param name="apiKey">API密钥</param>
        /// <param name="databasePath">数据库路径</param>
        /// <param name="logger">日志记录器</param>
        public RagFlowUploadService(string baseUrl, string apiKey, string databasePath, ILogger<RagFlowUploadService>? logger = null)
        {
            // Trailing slashes are stripped only from the stored address; the SDK client receives
            // the baseUrl argument as it was given.
            this.baseUrl = baseUrl.TrimEnd('/');
            this.apiKey = apiKey;
            this.logger = logger ?? _loggerFactory.CreateLogger<RagFlowUploadService>();

            // 初始化RagFlow SDK客户端
            ragFlowClient = new RagFlowHttpClient(baseUrl, apiKey);

            // 初始化各个服务
            databaseService = new RagFlowDatabaseService(databasePath, this.logger as ILogger<RagFlowDatabaseService>);
            responseParser = new RagFlowResponseParser(this.logger as ILogger<RagFlowResponseParser>);
            fileHelper = new RagFlowFileHelper();
            // The debug service is built from the database service and parser created just above,
            // so these lines must keep this order.
            debugService = new RagFlowDebugService(databaseService, responseParser, this.logger as ILogger<RagFlowDebugService>);
        }

        /// <summary>
        /// 初始化RagFlow上传服务（带依赖注入）
        /// </summary>
        /// <param name="baseUrl">RagFlow服务器地址</param>
        /// <param name="apiKey">API密钥</param>
        /// <param name="databaseService">数据库服务</param>
        /// <param name="responseParser">响应解析服务</param>
        /// <param name="fileHelper">文件处理服务</param>
        /// <param name="debugService">调试服务</param>
        /// <param name="logger">日志记录器</param>
        public RagFlowUploadService(
            string baseUrl, 
            string apiKey, 
            IRagFlowDatabaseService databaseService,
            IRagFlowResponseParser responseParser,
            IRagFlowFileHelper fileHelper,
            IRagFlowDebugService debugService,
            ILogger<RagFlowUploadService>? logger = null)
        {
            this.baseUrl = baseUrl.TrimEnd('/');
            this.apiKey = apiKey;
            this.logger = logger ?? _loggerFactory.CreateLogger<RagFlowUploadService>();

            // 初始化RagFlow SDK客户端
            ragFlowClient = new RagFlowHttpClient(baseUrl, apiKey);

            // 使用注入的依赖服务
            this.databaseService = databaseService;
            this.responseParser = responseParser;
            this.fileHelper = fileHelper;
            this.debugService = debugService;
        }
        #region "公开方法"
        /// <summary>
        /// 上传单个文件到RagFlow数据集
        /// </summary>
        /// <param name="filePath">要上传的文件路径</param>
        /// <param name="datasetId">目标数据集ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>上传是否成功</returns>
        public async Task<bool> UploadFileAsync(string filePath, string datasetId, CancellationToken cancellationToken = default)
        {
            try
            {
                // 计算文件MD5
                var fileBytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
                var md5Hash = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(fileBytes)).ToUpper();

                // 更新任务状态为上传中
                await databaseService.UpdateTaskStatusAsync(md5Hash, "uploading", null);

                // 使用SDK上传文件
                var (response, responseString) = await ragFlowClient.UploadFilesAsync(
                    new[] { filePath },  // 使用文件路径而不是字节数组
                    datasetId,
                    cancellationToken);

                // Success requires a 2xx status and a non-empty body. A null response also falls
                // to the else branch, where the failure reason defaults to a fixed text.
                if (response?.IsSuccessStatusCode == true && !string.IsNullOrEmpty(responseString))
                {
                    // 解析SDK响应数据
                    var uploadResult = responseParser.ParseUploadResponse(responseString);
                    if (uploadResult?.Data?.Count > 0)
                    {
                        // Only the first document in the reply is recorded, because a single path
                        // was sent.
                        var document = uploadResult.Data.First();

                        // 保存解析信息到数据库
                        await databaseService.SaveDocumentTaskAsync(md5Hash, filePath, datasetId, responseString, document);

                        logger.LogInformation($"文件上传成功: {filePath}, DocumentId: {document.Id}");
                        return true;
                    }
                    else
                    {
                        var errorMessage = "响应中没有文档信息";

                        // 保存失败信息到数据库
                        await databaseService.SaveFailedTaskAsync(md5Hash, filePath, datasetId, errorMessage);

                        logger.LogError($"上传失败: {errorMessage}");
                        return false;
                    }
                }
                else
                {
                    var errorMessage = response?.ReasonPhrase ?? "上传失败";

                    // 保存失败信息到数据库
                    await databaseService.SaveFailedTaskAsync(md5Hash, filePath, datasetId, errorMessage);

                    logger.LogError($"上传文件失败: {errorMessage}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including cancellation through the token, ends with false instead
                // of propagating.
                logger.LogError(ex, $"上传文件时发生错误: {filePath}");
                
                // 尝试计算MD5并保存异常失败记录
                try
                {
                    // The file is read and hashed again because md5Hash from the try block is out
                    // of scope here. If the read itself was what failed, this read can fail again,
                    // and then no failure record is written.
                    var fileBytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
                    var md5Hash = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(fileBytes)).ToUpper();
                    await databaseService.SaveFailedTaskAsync(md5Hash, filePath, datasetId, ex.Message);
                }
                catch (Exception saveEx)
                {
                    logger.LogError(saveEx, "保存失败记录时发生错误");
                }
                
                return false;
            }
        }

        /// <summary>
        /// 批量上传文件到RagFlow数据集
        /// </summary>
        /// <param name="filePaths">要上传的文件路径列表</param>
        /// <param name="datasetId">目标数据集ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>上传是否全部成功</returns>
        public async Task<bool> UploadFilesAsync(IEnumerable<string> filePaths, string datasetId, CancellationToken cancellationToken = default)
        {
            try
            {
                // The input is materialised once so the paths can be indexed later and paired with
                // the documents in the reply.
                var filePathsList = filePaths.ToList();
                var fileMd5Map = new Dictionary<string, string>();

                // 计算所有文件的MD5
                foreach (var filePath in filePathsList)
                {
                    var fileBytes = await File.ReadAllBytesAsync(filePath, cancellationToken);
                    var md5Hash = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(fileBytes)).ToUpper();
                    // The map is keyed by path, so a path listed twice keeps one entry and gets
                    // one failure record, even though it is hashed and marked twice.
                    fileMd5Map[filePath] = md5Hash;

                    // 更新任务状态为上传中
                    await databaseService.UpdateTaskStatusAsync(md5Hash, "uploading", null);
                }

                // 使用SDK上传文件
                var result = await ragFlowClient.UploadFilesAsync(filePaths, datasetId, cancellationToken);

                if (result.Item1?.IsSuccessStatusCode == true && !string.IsNullOrEmpty(result.Item2))
                {
                    // 解析SDK响应数据
                    var parsedResult = responseParser.ParseUploadResponse(result.Item2);

                    if (parsedResult?.Data?.Count > 0)
                    {
                        // 为每个文档分别保存记录
                        for (int i = 0; i < parsedResult.Data.Count && i < filePathsList.Count; i++)
                        {
                            var document = parsedResult.Data[i];
                            var filePath = filePathsList[i];
                            var md5Hash = fileMd5Map[filePath];

                            // 保存解析信息到数据库
                            await databaseService.SaveDocumentTaskAsync(md5Hash, filePath, datasetId, result.Item2, document);
                        }

                        // The logged count is the number of paths sent, not the number of records
                        // saved.
                        logger.LogInformation($"批量上传成功: {filePathsList.Count} 个文件");
                        return true;
                    }
                    else
                    {
                        // 为每个文件保存失败记录
                        foreach (var kvp in fileMd5Map)
                        {
                            await databaseService.SaveFailedTaskAsync(kvp.Value, kvp.Key, datasetId, "响应中没有文档信息");
                        }

                        logger.LogError("批量上传失败: 响应中没有文档信息");
                        return false;
                    }
                }
                else
                {
                    var errorMessage = result.Item1?.ReasonPhrase ?? "批量上传失败";

                    // 为每个文件保存失败记录
                    foreach (var kvp in fileMd5Map)
                    {
                        await databaseService.SaveFailedTaskAsync(kvp.Value, kvp.Key, datasetId, errorMessage);
                    }

                    logger.LogError($"批量上传文件失败: {errorMessage}");
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Unlike the single-file method, an exception here writes no failure records, so
                // tasks already marked uploading keep that status.
                logger.LogError(ex, "批量上传文件时发生错误");
                return false;
            }
        }

        /// <summary>
        /// 根据MD5从数据库读取文件信息并上传到RagFlow
        /// </summary>
        /// <param name="md5Hash">文件的MD5值</param>
        /// <param name="datasetId">目标数据集ID</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>上传是否成功</returns>
        public async Task<bool> UploadDocumentByMd5Async(string md5Hash, string datasetId, CancellationToken cancellationToken = default)
        {
            try
            {
                // 检查是否已经上传过
                if (await databaseService.IsDocumentAlreadyUploadedAsync(md5Hash))
                {
                    logger.LogInformation($"文档已上传，跳过: MD5={md5Hash}");
                    return true;
                }

                // 从数据库获取文件信息
                var fileInfo = await databaseService.GetFileInfoFromMd5Async(md5Hash);
                // False here means the database holds no file record for the hash; this differs
                // from an upload failure only in the log message.
                if (fileInfo == null)
                {
                    logger.LogWarning($"无法找到MD5为 {md5Hash} 的文件信息");
                    return false;
                }

                // 上传文件
                return await UploadFileAsync(fileInfo.AbsolutePath, datasetId, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"根据MD5 {md5Hash} 上传文档时发生错误");
                return false;
            }
        }

        /// <summary>
        /// 根据MD5从数据库读取文件信息并上传到RagFlow（支持工作目录）
        /// </summary>
        /// <param name="md5Hash">文件的MD5值</param>
        /// <param name="datasetId">目标数据集ID</param>
        /// <param name="workRoot">工作目录，用于解析相对路径</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>上传是否成功</returns>
        public async Task<bool> UploadDocumentByMd5Async(string md5Hash, string datasetId, string workRoot, CancellationToken cancellationToken = default)
        {
            try
            {
                // 检查是否已经上传过
                if (await databaseService.IsDocumentAlreadyUploadedAsync(md5Hash))
                {
                    logger.LogInformation($"文档已上传，跳过: MD5={md5Hash}");
                    return true;
                }

                // 从数据库获取文件信息
                var fileInfo = await databaseService.GetFileInfoFromMd5Async(md5Hash);
                if (fileInfo == null)
                {
                    logger.LogWarning($"无法找到MD5为 {md5Hash} 的文件信息");
                    return false;
                }

                // 使用工作目录构建完整路径
                var fullPath = fileInfo.AbsolutePath;
                // The relative path is used only when a work root is given and that path is not
                // rooted; otherwise the stored absolute path is kept. Example: workRoot D:\work
                // and RelativePath docs\a.pdf give D:\work\docs\a.pdf.
                if (!string.IsNullOrEmpty(workRoot) && !Path.IsPathRooted(fileInfo.RelativePath))
                {
                    fullPath = Path.Combine(workRoot, fileInfo.RelativePath);
                }

                // 上传文件
                return await UploadFileAsync(fullPath, datasetId, cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, $"根据MD5 {md5Hash} 上传文档时发生错误");
                return false;
            }
        }

        #endregion

        #region "清理资源"
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Only the SDK client is disposed; the database, parser, file helper and debug
            // services are not, including the ones this class created itself.
            ragFlowClient?.Dispose();
        }
        #endregion
    }
}
