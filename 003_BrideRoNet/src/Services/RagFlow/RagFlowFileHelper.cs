/*
 * Computes an MD5 digest of a file as an uppercase hex string, and maps a file extension to a MIME
 * type. Both methods keep no instance state, so one instance can be shared across callers.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace BrideRo.Net.Services.RagFlow
{
    /// <summary>
    /// 文件工具类，提供与文件相关的辅助方法集合。
    /// 
    /// 设计目标：
    /// - 提供无状态、可复用的辅助方法
    /// - 降低业务代码对底层文件 API 的直接依赖
    /// </summary>
    public class RagFlowFileHelper : IRagFlowFileHelper
    {
        /// <summary>
        /// 异步计算指定文件的 MD5 哈希值（流式处理）。
        /// 使用流式读取方式，避免一次性加载整个文件到内存，
        /// 适合处理大文件场景。
        /// </summary>
        public async Task<string> CalculateMd5HashAsync(string filePath, CancellationToken cancellationToken = default)
        {
            // A new hasher is created for each call and disposed when the method returns, so
            // concurrent calls never share hashing state.
            using var md5 = MD5.Create();

            // 使用流式读取，避免一次性加载整个文件到内存
            using var stream = File.OpenRead(filePath);

            // The stream is read in chunks, and cancellation stops the read part way through. A
            // missing file has already thrown from OpenRead above; there is no catch here, so the
            // error goes to the caller.
            var hashBytes = await md5.ComputeHashAsync(stream, cancellationToken);
            // MD5 yields 16 bytes, so the result is 32 hex characters. For example, bytes 0x0A and
            // 0xFF become "0AFF".
            return Convert.ToHexString(hashBytes).ToUpper();
        }

        /// <summary>
        /// 根据文件扩展名获取对应的 MIME 内容类型
        /// </summary>
        public string GetContentType(string extension) => extension switch
        {
            ".pdf" => "application/pdf",
            ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            ".doc" => "application/msword",
            ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            ".xls" => "application/vnd.ms-excel",
            ".txt" => "text/plain",
            ".md" => "text/markdown",
            _ => "application/octet-stream"
        };
    }
}
