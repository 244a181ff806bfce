using BrideRo.Net.ApiMethods;
using BrideRo.Net.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using Syncfusion.EJ2.DocumentEditor;

namespace BrideRo.Net
{
    /// <summary>
    /// Document editor operation API method.
    /// </summary>
    [ApiMethod("DocumentEditor", Description = "Document editor import and export operations", Module = "DocumentEditor")]
    [SupportedOSPlatform("windows")]
    public class DocumentEditorApiMethod : ApiMethodBase
    {
        /// <summary>
        /// Executes document editor operations.
        /// </summary>
        /// <param name="workroot">Working directory path.</param>
        /// <param name="parameters">Operation parameters.</param>
        /// <returns>Document editor operation result.</returns>
        public override object? Execute(string workroot, dynamic? parameters)
        {
            // Any exception from an action, including unsupported formats and malformed Base64,
            // ends up here and is reported as a system error with its message only.
            try
            {
                string action = GetStringParameter(parameters, "action", "import");

                // Matching ignores case, and a missing action falls back to "import".
                switch (action.ToLowerInvariant())
                {
                    case "import":
                        return ImportDocument(parameters);
                    case "export":
                        return ExportDocument(parameters);
                    case "systemclipboard":
                        return ConvertClipboardContent(parameters);
                    case "restrictediting":
                        return ComputeRestrictEditingHash(parameters);
                    default:
                        return FailResult("INVALID_PARAMETERS", "Unknown action: " + action);
                }
            }
            catch (Exception ex)
            {
                return SystemErrorResult("Document editor operation failed", ex.Message);
            }
        }

        /// <summary>
        /// Converts a document file content to SFDT format.
        /// </summary>
        /// <param name="parameters">Must contain content and optional fileName.</param>
        /// <returns>SFDT content and original file name.</returns>
        private UnifiedResponse ImportDocument(dynamic? parameters)
        {
            string content = GetStringParameter(parameters, "content");
            string fileName = GetStringParameter(parameters, "fileName", "document.docx");
            string extension = Path.GetExtension(fileName).ToLowerInvariant();

            if (string.IsNullOrWhiteSpace(content))
            {
                return FailResult("MISSING_PARAMETER", "content is required");
            }

            // SFDT input is only Base64-decoded to UTF-8 text and returned as-is, without being
            // loaded or validated.
            if (extension == ".sfdt")
            {
                string sfdtText = DecodeBase64Text(content);

                return SuccessResult(new
                {
                    content = sfdtText,
                    fileName = Path.GetFileNameWithoutExtension(fileName)
                });
            }

            // The Base64 decode runs before the extension lookup, so bad Base64 is reported before
            // an unsupported extension.
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(content)))
            {
                FormatType formatType = GetImportFormatType(extension);
                string sfdtContent = ConvertDocumentStreamToSfdt(stream, formatType);

                // The returned name has its extension removed, so "report.docx" becomes "report".
                return SuccessResult(new
                {
                    content = sfdtContent,
                    fileName = Path.GetFileNameWithoutExtension(fileName)
                });
            }
        }

        /// <summary>
        /// Exports SFDT content to a document file.
        /// </summary>
        /// <param name="parameters">Must contain content, optional format and fileName.</param>
        /// <returns>Base64 document content and suggested file name.</returns>
        private UnifiedResponse ExportDocument(dynamic? parameters)
        {
            string content = GetStringParameter(parameters, "content");
            string format = GetStringParameter(parameters, "format", "Docx");
            string fileName = GetStringParameter(parameters, "fileName", "document");

            if (string.IsNullOrWhiteSpace(content))
            {
                return FailResult("MISSING_PARAMETER", "content is required");
            }

            // SFDT export skips conversion and returns the SFDT text itself as UTF-8 Base64, with
            // the format normalized to "Sfdt".
            if (string.Equals(format, "Sfdt", StringComparison.OrdinalIgnoreCase))
            {
                return SuccessResult(new
                {
                    content = EncodeBase64Text(content),
                    fileName = fileName,
                    format = "Sfdt"
                });
            }

            using (Stream resultStream = WordDocument.Save(content, GetExportFormatType(format)))
            using (MemoryStream memoryStream = new MemoryStream())
            {
                resultStream.CopyTo(memoryStream);

                // The format is echoed exactly as the caller sent it, and no extension is added to
                // fileName.
                return SuccessResult(new
                {
                    content = Convert.ToBase64String(memoryStream.ToArray()),
                    fileName = fileName,
                    format = format
                });
            }
        }

        /// <summary>
        /// Converts clipboard-supported document content to SFDT.
        /// </summary>
        /// <param name="parameters">Must contain content and optional type.</param>
        /// <returns>SFDT content.</returns>
        private UnifiedResponse ConvertClipboardContent(dynamic? parameters)
        {
            string content = GetStringParameter(parameters, "content");
            string type = GetStringParameter(parameters, "type", "html");

            // Unlike import and export, empty clipboard content succeeds with empty SFDT instead
            // of failing.
            if (string.IsNullOrWhiteSpace(content))
            {
                return SuccessResult(new { content = string.Empty });
            }

            FormatType formatType = GetClipboardFormatType(type);
            string sfdtContent = ConvertDocumentStringToSfdt(content, formatType);

            return SuccessResult(new { content = sfdtContent });
        }

        /// <summary>
        /// Computes restricted editing password hash and salt values.
        /// </summary>
        /// <param name="parameters">Must contain Base64 password and salt values.</param>
        /// <returns>Hash and salt values.</returns>
        private UnifiedResponse ComputeRestrictEditingHash(dynamic? parameters)
        {
            string passwordBase64 = GetStringParameter(parameters, "passwordBase64");
            string saltBase64 = GetStringParameter(parameters, "saltBase64");
            // A missing or non-integer spinCount falls back to 0.
            int spinCount = int.TryParse(GetStringParameter(parameters, "spinCount", "0"), out int parsedSpinCount) ? parsedSpinCount : 0;

            if (string.IsNullOrWhiteSpace(passwordBase64) || string.IsNullOrWhiteSpace(saltBase64))
            {
                return FailResult("MISSING_PARAMETER", "passwordBase64 and saltBase64 are required");
            }

            // The Base64 strings are passed through without being decoded here, and the array
            // ComputeHash returns becomes the response payload.
            string[] hashAndSalt = WordDocument.ComputeHash(passwordBase64, saltBase64, spinCount);
            return SuccessResult(hashAndSalt);
        }

        /// <summary>
        /// Converts a document stream to SFDT.
        /// </summary>
        /// <param name="stream">Document stream.</param>
        /// <param name="formatType">Document format.</param>
        /// <returns>SFDT text.</returns>
        private static string ConvertDocumentStreamToSfdt(Stream stream, FormatType formatType)
        {
            // The metafile event is static, so the handler is attached only for the duration of
            // Load. The finally block detaches it even when Load throws, so handlers do not pile
            // up across calls.
            WordDocument.MetafileImageParsed += OnMetafileImageParsed;
            WordDocument document;
            try
            {
                document = WordDocument.Load(stream, formatType);
            }
            finally
            {
                WordDocument.MetafileImageParsed -= OnMetafileImageParsed;
            }

            try
            {
                // The document is serialized to SFDT JSON and then disposed in the finally block,
                // which still runs if serialization throws.
                return Newtonsoft.Json.JsonConvert.SerializeObject(document);
            }
            finally
            {
                document.Dispose();
            }
        }

        /// <summary>
        /// Converts document string content to SFDT.
        /// </summary>
        /// <param name="content">Document content.</param>
        /// <param name="formatType">Document format.</param>
        /// <returns>SFDT text.</returns>
        private static string ConvertDocumentStringToSfdt(string content, FormatType formatType)
        {
            // Same attach-and-detach pattern as the stream overload, so the static handler is
            // attached only while LoadString runs.
            WordDocument.MetafileImageParsed += OnMetafileImageParsed;
            WordDocument document;
            try
            {
                document = WordDocument.LoadString(content, formatType);
            }
            finally
            {
                WordDocument.MetafileImageParsed -= OnMetafileImageParsed;
            }

            try
            {
                return Newtonsoft.Json.JsonConvert.SerializeObject(document);
            }
            finally
            {
                document.Dispose();
            }
        }

        /// <summary>
        /// Converts metafile image data to PNG while converting WordDocument.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="args">Metafile parsed event data.</param>
        private static void OnMetafileImageParsed(object sender, MetafileImageParsedEventArgs args)
        {
            try
            {
                using System.Drawing.Image image = System.Drawing.Image.FromStream(args.MetafileStream);
                // This stream is not disposed here because ownership passes to args.ImageStream
                // for the loader to read.
                MemoryStream imageStream = new MemoryStream();
                image.Save(imageStream, System.Drawing.Imaging.ImageFormat.Png);
                // The position is rewound after Save so the loader reads the PNG from its first
                // byte.
                imageStream.Position = 0;
                args.ImageStream = imageStream;
            }
            catch
            {
                // Keep the original metafile when the server cannot decode it.
            }
        }

        /// <summary>
        /// Maps import file extension to Syncfusion FormatType.
        /// </summary>
        /// <param name="extension">File extension.</param>
        /// <returns>Syncfusion document format.</returns>
        private static FormatType GetImportFormatType(string extension)
        {
            // The extension arrives already lower-cased. A file name with no extension yields an
            // empty string, which reaches the throwing default branch.
            return extension switch
            {
                ".dotx" or ".docx" or ".docm" or ".dotm" => FormatType.Docx,
                ".dot" or ".doc" => FormatType.Doc,
                ".rtf" => FormatType.Rtf,
                ".txt" => FormatType.Txt,
                ".xml" => FormatType.WordML,
                ".html" or ".htm" => FormatType.Html,
                _ => throw new NotSupportedException("Unsupported import format: " + extension)
            };
        }

        /// <summary>
        /// Maps clipboard type to Syncfusion FormatType.
        /// </summary>
        /// <param name="type">Clipboard content type.</param>
        /// <returns>Syncfusion document format.</returns>
        private static FormatType GetClipboardFormatType(string type)
        {
            // Clipboard types are trimmed and ignore case, and they accept bare names, dotted
            // extensions or MIME types.
            return type.Trim().ToLowerInvariant() switch
            {
                "html" or ".html" or "text/html" => FormatType.Html,
                "rtf" or ".rtf" or "application/rtf" or "text/rtf" => FormatType.Rtf,
                "text" or "txt" or ".txt" or "text/plain" => FormatType.Txt,
                _ => throw new NotSupportedException("Unsupported clipboard format: " + type)
            };
        }

        /// <summary>
        /// Maps export format name to Syncfusion FormatType.
        /// </summary>
        /// <param name="format">Export format name.</param>
        /// <returns>Syncfusion document format.</returns>
        private static FormatType GetExportFormatType(string format)
        {
            // There is no "sfdt" entry here because ExportDocument handles SFDT before calling
            // this method.
            return format.ToLowerInvariant() switch
            {
                "docx" => FormatType.Docx,
                "doc" => FormatType.Doc,
                "rtf" => FormatType.Rtf,
                "txt" => FormatType.Txt,
                "wordml" => FormatType.WordML,
                "html" => FormatType.Html,
                _ => throw new NotSupportedException("Unsupported export format: " + format)
            };
        }

        /// <summary>
        /// Decodes UTF-8 Base64 text content.
        /// </summary>
        /// <param name="contentBase64">Base64 encoded text.</param>
        /// <returns>Text content.</returns>
        private static string DecodeBase64Text(string contentBase64)
        {
            byte[] data = Convert.FromBase64String(contentBase64);
            // Byte sequences that are not valid UTF-8 decode to replacement characters rather than
            // throwing.
            return System.Text.Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Encodes UTF-8 text content to Base64.
        /// </summary>
        /// <param name="content">Text content.</param>
        /// <returns>Base64 encoded text.</returns>
        private static string EncodeBase64Text(string content)
        {
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(content));
        }
    }
}
