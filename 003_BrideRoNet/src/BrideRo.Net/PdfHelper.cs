/*
 * Compresses a batch of PDFs that arrive as Base64 strings and returns them as Base64 with
 * per-file and overall size statistics. PdfCompress reads the `files` collection from a dynamic
 * input, then decodes each item and passes the bytes to CompressPdfContent. CompressPdfContent
 * loads the document with Syncfusion, applies font, page-content and image compression, and saves
 * it back to Base64. A failing file becomes an error entry and the loop goes on. A parse failure
 * or an empty list returns early with an empty success array, and outfilePath is only logged.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;
using Syncfusion.Licensing;
namespace BrideRo.Net
{
    public class PdfHelperClass
    {

        /// <summary>
        /// A static constructor runs once, before the first access to any static member, so license
        /// registration always happens before PdfCompress loads a document.
        /// </summary>
        static PdfHelperClass()
        {
            SyncfusionLicenseManager.RegisterLicense();
        }

        /// <summary>
        /// PDF压缩方法，支持批量处理多个PDF文件（输入Base64，输出Base64）
        /// </summary>
        /// <param name="outfilePath">输出文件路径（仅用于文件命名）</param>
        /// <param name="filesobj">包含files属性的对象，每个文件包含文件名和Base64内容</param>
        /// <returns>压缩后的PDF文件信息数组</returns>
        public static object PdfCompress(string outfilePath, object filesobj)
        {
            var startTime = DateTime.Now;
            Console.WriteLine($"=== PDF批量压缩操作开始 === {startTime:yyyy-MM-dd HH:mm:ss}");
            Console.WriteLine($"输出文件路径: {outfilePath} (仅用于文件命名)");

            // 解析输入参数
            JArray filesArray;
            try
            {
                Console.WriteLine("解析文件信息数组...");
                // Members are bound at runtime, so filesobj can be a JObject or any object
                // exposing `files`; if binding fails, the catch below returns a parse error.
                dynamic inputData = filesobj;

                // 检查输入类型并解析文件数组
                dynamic files = inputData.files;
                if (files != null)
                {
                    // Converting to JArray turns every item into a JToken, so the loop can read
                    // filename, content, filetype and contenttype dynamically in one way.
                    filesArray = JArray.FromObject(files);
                    Console.WriteLine($"成功解析文件数组，共 {filesArray.Count} 个文件");
                }
                else
                {
                    Console.WriteLine("警告: 输入对象中未找到files属性");
                    filesArray = new JArray();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[错误] 解析文件信息数组失败: {ex.GetType().Name}: {ex.Message}");
                return new { success = new JArray(), error = $"文件解析失败: {ex.Message}" };
            }

            try
            {
                // 检查文件数组是否为空
                if (filesArray == null || filesArray.Count == 0)
                {
                    Console.WriteLine("[错误] 未找到可处理的文件");
                    return new { success = new JArray(), error = "没有找到需要处理的文件" };
                }

                // 创建结果数组
                JArray resultArray = new JArray();
                Console.WriteLine($"开始批量处理 {filesArray.Count} 个PDF文件");

                // 统计变量
                int successCount = 0;
                int failureCount = 0;
                long totalOriginalSize = 0;
                long totalCompressedSize = 0;

                // 循环处理每个PDF文件
                for (int i = 0; i < filesArray.Count; i++)
                {
                    dynamic fileInfo = filesArray[i];
                    // This read is outside the per-file try, so an item without a usable filename
                    // throws into the outer catch and aborts the whole batch.
                    string filename = fileInfo.filename.ToString();

                    Console.WriteLine($"[{i + 1}/{filesArray.Count}] 处理文件: {filename}");

                    try
                    {
                        // 解码Base64字符串
                        byte[] pdfContent = Convert.FromBase64String((string)fileInfo.content.ToString());
                        long originalSize = pdfContent.Length;
                        // The original size is added before compression, so a file that later
                        // fails inside CompressPdfContent counts toward totalOriginalSize but not
                        // totalCompressedSize.
                        totalOriginalSize += originalSize;

                        // 使用PDF处理库进行压缩
                        string compressedPdfBase64 = CompressPdfContent(pdfContent);
                        // The returned Base64 is decoded again only to measure the compressed byte
                        // length.
                        byte[] pdfCompressedContent = Convert.FromBase64String(compressedPdfBase64);
                        long compressedSize = pdfCompressedContent.Length;
                        totalCompressedSize += compressedSize;

                        // 计算压缩率
                        double compressionRatio = 100 * (1.0 - ((double)compressedSize / originalSize));

                        // 创建成功结果项
                        JObject resultItem = new JObject();
                        resultItem["filename"] = filename;
                        resultItem["content"] = compressedPdfBase64;
                        // Success entries default the types to application/pdf, while failure
                        // entries default them to an empty string.
                        resultItem["filetype"] = fileInfo.filetype?.ToString() ?? "application/pdf";
                        resultItem["contenttype"] = fileInfo.contenttype?.ToString() ?? "application/pdf";
                        resultItem["error"] = "";
                        resultItem["originalSize"] = originalSize;
                        resultItem["compressedSize"] = compressedSize;
                        resultItem["compressionRatio"] = Math.Round(compressionRatio, 2);
                        resultArray.Add(resultItem);

                        // Integer division floors the KB figures, so 1,500 bytes is logged as 1KB.
                        Console.WriteLine($"  ✓ 文件 {filename} 压缩成功 [{originalSize / 1024:N0}KB → {compressedSize / 1024:N0}KB，减少 {compressionRatio:N2}%]");
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"  ✗ 文件 {filename} 处理失败: {ex.Message}");
                        failureCount++;

                        // 创建失败结果项
                        JObject errorItem = new JObject();
                        errorItem["filename"] = filename;
                        errorItem["content"] = "";
                        errorItem["filetype"] = fileInfo.filetype?.ToString() ?? "";
                        errorItem["contenttype"] = fileInfo.contenttype?.ToString() ?? "";
                        errorItem["error"] = $"处理失败: {ex.Message}";
                        resultArray.Add(errorItem);
                    }
                }

                var endTime = DateTime.Now;
                var processingTime = endTime - startTime;
                // The zero check covers a batch whose files all failed at Base64 decoding, which
                // leaves totalOriginalSize at 0.
                var overallCompressionRatio = totalOriginalSize > 0 ?
                    100 * (1.0 - ((double)totalCompressedSize / totalOriginalSize)) : 0;

                Console.WriteLine($"批量处理完成，成功: {successCount}，失败: {failureCount}，总计: {filesArray.Count}");
                // The long division happens before formatting, so 3,500,000 bytes prints as
                // 3.00MB.
                Console.WriteLine($"总体压缩率: {Math.Round(overallCompressionRatio, 2)}% (原始大小: {totalOriginalSize / 1024 / 1024:N2}MB, 压缩后: {totalCompressedSize / 1024 / 1024:N2}MB)");
                Console.WriteLine($"总耗时: {processingTime.TotalSeconds:F2} 秒");

                // `error` stays empty unless some file failed, and `success` holds entries for
                // both succeeded and failed files, in input order.
                return new
                {
                    success = resultArray,
                    error = failureCount > 0 ? $"部分文件处理失败 ({failureCount}/{filesArray.Count})" : "",
                    successCount = successCount,
                    failureCount = failureCount,
                    totalFiles = filesArray.Count,
                    processingTime = (int)processingTime.TotalMilliseconds,
                    originalSize = totalOriginalSize,
                    compressedSize = totalCompressedSize,
                    compressionRatio = Math.Round(overallCompressionRatio, 2)
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[严重错误] PDF批量处理过程中发生错误: {ex.GetType().Name}: {ex.Message}");
                Console.WriteLine($"异常堆栈: {ex.StackTrace}");

                // Any unexpected error here reports every file as failed and omits the size
                // fields.
                return new
                {
                    success = new JArray(),
                    error = $"处理失败: {ex.Message}",
                    successCount = 0,
                    failureCount = filesArray?.Count ?? 0,
                    totalFiles = filesArray?.Count ?? 0,
                    processingTime = (int)(DateTime.Now - startTime).TotalMilliseconds
                };
            }
        }

        /// <summary>
        /// 压缩单个PDF文件内容
        /// </summary>
        /// <param name="pdfBytes">PDF文件字节数据</param>
        /// <returns>压缩后的PDF文件Base64字符串</returns>
        private static string CompressPdfContent(byte[] pdfBytes)
        {
            // The nested using blocks dispose the output stream, the loaded document and the input
            // stream in that order, even when Compress or Save throws.
            using (MemoryStream inputStream = new MemoryStream(pdfBytes))
            {
                // 加载原始PDF
                using (PdfLoadedDocument loadedDocument = new PdfLoadedDocument(inputStream))
                {
                    //压缩选项设置
                    PdfCompressionOptions options = new PdfCompressionOptions();
                    // 优化字体
                    options.OptimizeFont = true;
                    // 优化页面内容
                    options.OptimizePageContents = true;
                    // 压缩图像
                    options.CompressImages = true;

                    // Compression modifies loadedDocument in place, so it must run before Save.
                    PdfCompressionExtension.Compress(loadedDocument, options);

                    // 保存压缩结果
                    using (MemoryStream outputStream = new MemoryStream())
                    {
                        loadedDocument.Save(outputStream);
                        // ToArray copies the whole buffer regardless of Position, so the reset
                        // does not change the returned bytes.
                        outputStream.Position = 0;
                        return Convert.ToBase64String(outputStream.ToArray());
                    }
                }
            }
        }
    }
}
