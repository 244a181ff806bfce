/*
 * Serves the spreadsheet editor's open and save endpoints. Open reads the multipart form into an
 * OpenRequest and tries up to three ways to get workbook JSON, in order: the local SDK open
 * (retried once with external workbooks allowed), then an XlsIO pass that strips shapes and
 * pictures and reopens the rewritten bytes, then a forward of the original form to a hosted open
 * service. Each stage's text output goes through the same usability check, and the first usable
 * result is returned. Save turns the editor's JSON back into an xlsx, csv or pdf file download.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using MiviNor.Infrastructure;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using Syncfusion.EJ2.Spreadsheet;
using Syncfusion.XlsIO;
using System.IO;

namespace MiviNor.Controllers;

[ApiController]
[Route("api/spreadsheet")]
public class SpreadsheetController : ControllerBase
{
    /// <summary>
    /// Default hosted open endpoint, used by stage 3 only when no configured address is present.
    /// </summary>
    private const string RemoteSpreadsheetOpenUrl = "https://document.syncfusion.com/web-services/spreadsheet-editor/api/spreadsheet/open";

    // 设置 Spreadsheet:RemoteOpenUrl 可改第 3 步转发的地址（默认即上面的常量）
    private readonly string _remoteSpreadsheetOpenUrl;

    public SpreadsheetController(IConfiguration configuration)
    {
        // Only a missing (null) setting falls back to the constant; a setting present but empty is
        // kept as is.
        _remoteSpreadsheetOpenUrl = configuration["Spreadsheet:RemoteOpenUrl"] ?? RemoteSpreadsheetOpenUrl;
    }

    [HttpPost("Open")]
    public async Task<IActionResult> Open()
    {
        // Reads the whole multipart body; both the file and the text fields come from this one
        // form.
        var form = await Request.ReadFormAsync();
        // Only the first uploaded file is used; any further files are ignored, apart from being
        // counted in the log line below.
        var requestFile = form.Files.FirstOrDefault();
        var open = new OpenRequest();
        if (requestFile != null)
        {
            open.File = requestFile;
        }

        // Flattens every form field to one string, so a key sent more than once arrives as its
        // values joined by commas.
        var parameters = JObject.FromObject(form.Keys.ToDictionary(key => key, key => form[key].ToString()));
        // Each lookup passes both the camel-case and Pascal-case key names, so clients may send
        // either spelling.
        open.Guid = RequestPayloadReader.GetString(parameters, "guid", "Guid");
        open.ChunkPayload = RequestPayloadReader.GetString(parameters, "chunkPayload", "ChunkPayload");
        open.Password = RequestPayloadReader.GetString(parameters, "password", "Password");
        open.SheetPassword = RequestPayloadReader.GetString(parameters, "sheetPassword", "SheetPassword");
        open.IsManualCalculationEnabled = RequestPayloadReader.GetBoolean(parameters, false, "isManualCalculationEnabled", "IsManualCalculationEnabled");
        // The default here is true, which means the external-workbook retry below runs only when
        // the client explicitly sent this flag as false.
        open.AllowExternalWorkbook = RequestPayloadReader.GetBoolean(parameters, true, "allowExternalWorkbook", "AllowExternalWorkbook");
        open.SheetIndex = RequestPayloadReader.GetInt32(parameters, 0, "sheetIndex", "SheetIndex");

        var parseOptions = RequestPayloadReader.GetJsonObject<WorkbookParseOptions>(parameters, "parseOptions", "ParseOptions");
        if (parseOptions != null)
        {
            open.ParseOptions = parseOptions;
        }

        var thresholdLimit = RequestPayloadReader.GetJsonObject<ThresholdLimit>(parameters, "thresholdLimit", "ThresholdLimit");
        if (thresholdLimit != null)
        {
            open.ThresholdLimit = thresholdLimit;
        }

        // A request must carry either an uploaded file or a chunk payload; with neither there is
        // nothing to open, so it stops with 400.
        if (open.File == null && string.IsNullOrWhiteSpace(open.ChunkPayload))
        {
            return BadRequest(new { error = "No spreadsheet uploaded." });
        }

        Console.WriteLine($"[SpreadsheetSidecar] Open request: fileCount={form.Files.Count}, hasFile={requestFile != null}, fileName='{requestFile?.FileName ?? string.Empty}', guid='{open.Guid ?? string.Empty}', hasChunkPayload={!string.IsNullOrWhiteSpace(open.ChunkPayload)}, fileLength={requestFile?.Length ?? -1}, contentType='{requestFile?.ContentType ?? string.Empty}', allowExternal={open.AllowExternalWorkbook}'");

        // Stage 1: try the SDK Open as-is.
        var result = TryOpenWorkbook(open);
        Console.WriteLine($"[SpreadsheetSidecar] Stage1: result length={result.Length}, preview={SafePreview(result, 200)}");

        // If stage 1 reported an external workbook while external workbooks
        // were disallowed, retry with AllowExternalWorkbook=true.
        if (IsExternalWorkbookResponse(result) && !open.AllowExternalWorkbook)
        {
            Console.WriteLine("[SpreadsheetSidecar] Stage1 returned ExternalWorkbook; retrying with AllowExternalWorkbook=true.");
            open.AllowExternalWorkbook = true;
            // The retry reuses the same request object with only the flag changed, and its result
            // replaces the first attempt whether or not it is usable.
            result = TryOpenWorkbook(open);
            Console.WriteLine($"[SpreadsheetSidecar] Stage1b: result length={result.Length}, preview={SafePreview(result, 200)}");
        }

        // Stage 2 needs the raw file bytes, so chunk-payload-only requests skip straight to the
        // hosted fallback.
        if (!IsUsableWorkbookResponse(result) && requestFile != null)
        {
            // Stage 2: XlsIO clean-and-reopen. Strips shapes and pictures
            // and rewrites the file before retrying the SDK Open.
            Console.WriteLine("[SpreadsheetSidecar] Stage1 unusable; attempting XlsIO clean-and-reopen as Stage2.");
            var stageTwo = await CleanAndReopenWithXlsIOAsync(requestFile);
            Console.WriteLine($"[SpreadsheetSidecar] Stage2: result length={stageTwo.Length}, preview={SafePreview(stageTwo, 200)}");
            // The cleaned result is only adopted when usable, so a failed stage 2 leaves the stage
            // 1 text in place.
            if (IsUsableWorkbookResponse(stageTwo))
            {
                result = stageTwo;
            }
        }

        if (IsUsableWorkbookResponse(result))
        {
            return Content(result, "application/json");
        }

        // Stage 3: forward to Syncfusion's hosted Spreadsheet service.
        Console.WriteLine("[SpreadsheetSidecar] Stages 1+2 failed; falling back to Syncfusion hosted service (Stage3).");
        string hostedBody;
        int hostedStatus;
        try
        {
            (hostedBody, hostedStatus) = await ForwardOpenToHostedServiceAsync(_remoteSpreadsheetOpenUrl, form, requestFile);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SpreadsheetSidecar] Hosted fallback request failed: {ex.GetType().Name}: {ex.Message}");
            // Network or request failures surface as 502, with the exception message included in
            // the error text.
            return StatusCode(502, new { error = "Spreadsheet open failed: hosted service unreachable (" + ex.Message + ")." });
        }

        Console.WriteLine($"[SpreadsheetSidecar] Stage3: HTTP={(System.Net.HttpStatusCode)hostedStatus}, length={hostedBody.Length}, preview={SafePreview(hostedBody, 300)}");

        // The hosted body is accepted on content alone; its HTTP status is only logged, never
        // checked.
        if (IsUsableWorkbookResponse(hostedBody))
        {
            return Content(hostedBody, "application/json");
        }

        // Keeps at most the first 200 characters of the hosted reply as diagnostic detail for the
        // 422 response.
        var snippet = !string.IsNullOrWhiteSpace(hostedBody)
            ? hostedBody[..Math.Min(hostedBody.Length, 200)]
            : "hosted fallback returned no data";

        Console.WriteLine($"[SpreadsheetSidecar] All stages failed. Detail: {snippet}");

        return StatusCode(422, new
        {
            error = "无法打开文件：文件包含外部工作簿引用、表单控件或超出 Spreadsheet 组件解析能力的内容。已尝试本地清理后重转，仍失败。",
            detail = snippet,
            fileLength = requestFile?.Length ?? -1
        });
    }

    // Success check: the response must contain a "Workbook" property
    // whose value is a JSON object.
    private static bool IsUsableWorkbookResponse(string body)
    {
        // This is a text scan, not a JSON parse. For example, {"Workbook": {"sheets":[]}} passes,
        // while {"Workbook":null} fails because the first significant character after the name is
        // 'n'.
        if (string.IsNullOrWhiteSpace(body))
        {
            return false;
        }

        // Don't bother validating tiny placeholder responses.
        if (body.Length < 30)
        {
            return false;
        }

        // The first case-insensitive match wins, even if that text sits inside a string value
        // rather than being a property name.
        var workbookProp = body.IndexOf("\"Workbook\"", StringComparison.OrdinalIgnoreCase);
        if (workbookProp < 0)
        {
            return false;
        }

        // Skip whitespace and the colon after the property name to find the value.
        var i = workbookProp + "\"Workbook\"".Length;
        while (i < body.Length)
        {
            var c = body[i];
            if (c == ' ' || c == ':' || c == '\t' || c == '\r' || c == '\n')
            {
                i++;
                continue;
            }

            // The first character that is neither whitespace nor the colon decides the result.
            return c == '{';
        }

        // Reached when the property name ends the text with nothing after it.
        return false;
    }

    private static bool IsExternalWorkbookResponse(string body)
    {
        // Plain substring test for the quoted name, ignoring case; it does not check where in the
        // JSON the name appears.
        return !string.IsNullOrWhiteSpace(body) &&
               body.IndexOf("\"ExternalWorkbook\"", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static string SafePreview(string body, int max)
    {
        if (string.IsNullOrEmpty(body)) return "<empty>";
        // Truncates to max characters so log lines stay bounded; for example, a 500-character body
        // with max 200 logs its first 200 characters.
        return body.Length <= max ? body : body[..max];
    }

    // Pre-process the uploaded workbook with XlsIO to remove shapes
    // and pictures, then re-run Syncfusion's SDK Open against the rewritten
    // bytes. Failures here are intentionally non-fatal; we return an empty
    // string so the caller moves on to the next stage.
    private static async Task<string> CleanAndReopenWithXlsIOAsync(IFormFile file)
    {
        try
        {
            byte[] sourceBytes;
            // The whole upload is copied into a byte array so XlsIO can read it from a
            // non-writable in-memory stream.
            using (var source = file.OpenReadStream())
            using (var buffer = new MemoryStream())
            {
                await source.CopyToAsync(buffer);
                sourceBytes = buffer.ToArray();
            }

            byte[] cleanedBytes;
            using (var engine = new ExcelEngine())
            {
                // Saving below uses the engine's default version, so the rewritten file is
                // produced as xlsx whatever the upload's format was.
                engine.Excel.DefaultVersion = ExcelVersion.Xlsx;
                using (var memory = new MemoryStream(sourceBytes, writable: false))
                {
                    var workbook = engine.Excel.Workbooks.Open(memory);
                    var removedShapes = 0;
                    var removedPictures = 0;

                    // Worksheets are cast to ITabSheet to reach their Shapes and Pictures
                    // collections.
                    foreach (var sheet in workbook.Worksheets)
                    {
                        // Iterate by snapshot so removals don't mutate the collection mid-loop.
                        foreach (var shape in ((ITabSheet)sheet).Shapes.OfType<IShape>().ToList())
                        {
                            try
                            {
                                // A failure on one shape is logged and skipped, so the remaining
                                // shapes and sheets are still processed.
                                shape.Remove();
                                removedShapes++;
                            }
                            catch (Exception innerEx)
                            {
                                Console.WriteLine($"[SpreadsheetSidecar]   XlsIO shape.Remove failed: {innerEx.Message}");
                            }
                        }

                        // Pictures are snapshotted and removed the same way, after the shapes of
                        // the same sheet.
                        foreach (var picture in ((ITabSheet)sheet).Pictures.OfType<IPictureShape>().ToList())
                        {
                            try
                            {
                                picture.Remove();
                                removedPictures++;
                            }
                            catch (Exception innerEx)
                            {
                                Console.WriteLine($"[SpreadsheetSidecar]   XlsIO picture.Remove failed: {innerEx.Message}");
                            }
                        }
                    }

                    Console.WriteLine($"[SpreadsheetSidecar]   XlsIO cleaned: shapes={removedShapes}, pictures={removedPictures}, sheets={workbook.Worksheets.Count}");

                    using (var saved = new MemoryStream())
                    {
                        // The modified workbook is serialized to a fresh buffer; these bytes are
                        // what the SDK opens next.
                        workbook.SaveAs(saved);
                        cleanedBytes = saved.ToArray();
                    }
                }
            }

            // Re-run the SDK Open against the cleaned bytes.
            using var replay = new MemoryStream(cleanedBytes);
            // Only the file is passed into this method, so the reopen carries none of the client's
            // password, parse or threshold options; it uses sheet 0 and allows external workbooks.
            var request = new OpenRequest
            {
                SheetIndex = 0,
                File = new ProbeFormFile(
                    replay,
                    file.FileName,
                    string.IsNullOrWhiteSpace(file.ContentType)
                        ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                        : file.ContentType),
                AllowExternalWorkbook = true
            };

            // A null result is turned into an empty string so callers can check usability without
            // a null test.
            return Workbook.Open(request, 150) ?? string.Empty;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SpreadsheetSidecar] CleanAndReopenWithXlsIOAsync failed: {ex.GetType().Name}: {ex.Message}");
            if (ex.InnerException != null)
            {
                Console.WriteLine($"[SpreadsheetSidecar]   inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
            }
            // An empty string is this method's failure signal and is never usable, so Open keeps
            // its earlier result.
            return string.Empty;
        }
    }

    private static string TryOpenWorkbook(OpenRequest open)
    {
        try
        {
            // Any SDK exception is logged and reported as an empty string, keeping stage failures
            // from ending the request.
            return Workbook.Open(open, 150) ?? string.Empty;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SpreadsheetSidecar] TryOpenWorkbook caught: {ex.GetType().Name}: {ex.Message}");
            return string.Empty;
        }
    }

    [HttpPost("save")]
    public async Task<IActionResult> Save()
    {
        JObject parameters;
        try
        {
            // The three catch clauses below turn body-read timeouts, cancellations and broken
            // streams into 408 replies instead of unhandled errors.
            parameters = await RequestPayloadReader.ReadPayloadAsync(Request);
        }
        catch (BadHttpRequestException ex) when (ex.StatusCode == StatusCodes.Status408RequestTimeout)
        {
            return StatusCode(StatusCodes.Status408RequestTimeout, new { error = "Spreadsheet save request body timed out while uploading." });
        }
        catch (OperationCanceledException)
        {
            return StatusCode(StatusCodes.Status408RequestTimeout, new { error = "Spreadsheet save request was canceled while reading payload." });
        }
        catch (IOException)
        {
            return StatusCode(StatusCodes.Status408RequestTimeout, new { error = "Spreadsheet save payload stream was interrupted." });
        }

        var saveTypeRaw = RequestPayloadReader.GetString(parameters, "saveType", "SaveType");
        var requestedFileName = RequestPayloadReader.GetString(parameters, "fileName", "FileName");
        // JSONData is the only required field; its key names are checked with upper-case first.
        var jsonData = RequestPayloadReader.GetString(parameters, "JSONData", "jsonData");
        var pdfLayoutSettings = RequestPayloadReader.GetString(parameters, "PdfLayoutSettings", "pdfLayoutSettings");
        if (string.IsNullOrWhiteSpace(jsonData))
        {
            return BadRequest(new { error = "Spreadsheet JSONData is required." });
        }

        // A missing or unrecognised save type falls back to Xlsx instead of being rejected.
        if (!Enum.TryParse(saveTypeRaw, true, out SaveType saveType))
        {
            saveType = SaveType.Xlsx;
        }

        var fileName = ResolveSpreadsheetFileName(requestedFileName, saveType);
        var saveSettings = new SaveSettings
        {
            JSONData = jsonData,
            FileName = fileName,
            SaveType = saveType,
            PdfLayoutSettings = string.IsNullOrWhiteSpace(pdfLayoutSettings) ? "{\"FitSheetOnOnePage\":false}" : pdfLayoutSettings
        };

        // The produced stream is copied fully into memory and returned as a byte-array file result
        // under the resolved name.
        using var stream = Workbook.Save<Stream>(saveSettings);
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return new FileContentResult(memory.ToArray(), ResolveSpreadsheetContentType(saveType))
        {
            FileDownloadName = fileName
        };
    }

    private static string ResolveSpreadsheetFileName(string requestedFileName, SaveType saveType)
    {
        // An empty name becomes "Worksheet". For example, with Pdf it becomes "Worksheet.pdf",
        // while "report.xlsx" with Csv stays "report.xlsx" because any existing extension is kept
        // unchanged.
        var baseName = string.IsNullOrWhiteSpace(requestedFileName) ? "Worksheet" : requestedFileName;
        var existingExtension = Path.GetExtension(baseName);
        if (!string.IsNullOrWhiteSpace(existingExtension))
        {
            return baseName;
        }

        return saveType switch
        {
            SaveType.Csv => baseName + ".csv",
            SaveType.Pdf => baseName + ".pdf",
            _ => baseName + ".xlsx"
        };
    }

    private static string ResolveSpreadsheetContentType(SaveType saveType)
    {
        // Save types other than Csv and Pdf are served with the xlsx content type, matching the
        // file name rule above.
        return saveType switch
        {
            SaveType.Csv => "text/csv",
            SaveType.Pdf => "application/pdf",
            _ => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
        };
    }

    private static async Task<(string body, int httpStatus)> ForwardOpenToHostedServiceAsync(string remoteOpenUrl, IFormCollection form, IFormFile? requestFile)
    {
        // A client is created and disposed for each forwarded request.
        using var client = new HttpClient();
        using var content = new MultipartFormDataContent();

        foreach (var key in form.Keys)
        {
            // Every form field is resent as a text part under its original key, so the hosted
            // service gets the same options the client sent.
            content.Add(new StringContent(form[key].ToString()), key);
        }

        if (requestFile != null)
        {
            using var sourceStream = requestFile.OpenReadStream();
            // The upload is buffered and rewound to position 0 so the multipart content sends the
            // file from its first byte.
            var buffer = new MemoryStream();
            await sourceStream.CopyToAsync(buffer);
            buffer.Position = 0;

            var streamContent = new StreamContent(buffer);
            streamContent.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue(
                    string.IsNullOrWhiteSpace(requestFile.ContentType)
                        ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
                        : requestFile.ContentType);
            // The file part is always named "file" and keeps the uploaded file name.
            content.Add(streamContent, "file", requestFile.FileName);
        }

        // A non-success status does not throw here; the status is returned alongside the body, and
        // only transport failures propagate to Open's 502 handler.
        using var response = await client.PostAsync(remoteOpenUrl, content);
        var status = (int)response.StatusCode;
        
        var body = await response.Content.ReadAsStringAsync();
        return (body, status);
    }

    /// <summary>
    /// Wraps an in-memory workbook as an IFormFile so the SDK open can be fed rewritten bytes.
    /// Every read method first rewinds the same shared stream, so repeated reads each start at the
    /// beginning.
    /// </summary>
    private sealed class ProbeFormFile : IFormFile
    {
        private readonly MemoryStream _stream;

        public ProbeFormFile(MemoryStream stream, string fileName, string contentType)
        {
            _stream = stream;
            FileName = fileName;
            ContentType = contentType;
        }

        public Stream OpenReadStream()
        {
            _stream.Position = 0;
            // Returns the wrapped stream itself rather than a copy, so a caller disposing it also
            // disposes the backing data.
            return _stream;
        }

        public void CopyTo(Stream target)
        {
            _stream.Position = 0;
            _stream.CopyTo(target);
        }

        public async Task CopyToAsync(Stream target, CancellationToken cancellationToken = default)
        {
            _stream.Position = 0;
            await _stream.CopyToAsync(target, cancellationToken);
        }

        public string ContentType { get; }
        /// <summary>
        /// Built from the file name without quoting, so a name containing spaces or semicolons
        /// appears unescaped.
        /// </summary>
        public string ContentDisposition => $"form-data; name=file; filename={FileName}";
        public IHeaderDictionary Headers { get; } = new HeaderDictionary();
        public long Length => _stream.Length;
        public string Name => "file";
        public string FileName { get; }
    }
}
