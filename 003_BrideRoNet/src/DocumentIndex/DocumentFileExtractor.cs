/*
 * Turns one file into Markdown text plus a list of image files cached under a per-content-hash
 * folder of the work root. ExtractAsync creates that folder, then picks a handler by lowercase
 * extension: Word body text and tables, spreadsheet sheets rendered as Markdown tables capped at
 * MaxSheetRows, PDF page text with embedded images, a copied standalone image, or a plain text
 * read for the rest. Word and spreadsheet tables share BuildMarkdownTable, and Word and PDF images
 * share WriteImage, which names files by probing for the first free number. Cases that cannot be
 * indexed return a SkippedReason instead of text.
 */
using System.Data;
using System.Globalization;
using System.Text;
using ClosedXML.Excel;
using BrideRo.Net.ApiMethods;
using BrideRo.Net.Utils;
using Microsoft.Extensions.Logging;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XWPF.UserModel;
using Syncfusion.Pdf.Parsing;

namespace BrideRo.Net.Services.DocumentIndex;

/// <summary>
/// 文档文本 / 图片抽取。依赖 NPOI（.docx 文本+表格+图片、.xls）、
/// ClosedXML（.xlsx）、Syncfusion.Pdf.Portable（.pdf 文本+图片）。
/// 其余文本扩展名直接读取返回 md。
/// </summary>
public static class DocumentFileExtractor
{
    /// <summary>index.md / images 所在的 workroot 相对缓存根目录。</summary>
    public const string CacheRootRelative = ".workdata/document-index";

    /// <summary>单个 Sheet 转换 Markdown 的最大行数（超出截断，避免巨型表格撑爆索引）。</summary>
    public const int MaxSheetRows = 200;

    /// <summary>
    /// Path.GetExtension keeps the leading dot, so the lookup matches entries such as ".pdf"; a
    /// path with no extension yields an empty string, which is not in the set, so the result is
    /// false. Matching ignores case, so "REPORT.DOCX" is accepted.
    /// </summary>
    public static bool IsSupportedExtension(string relativePath)
    {
        var ext = Path.GetExtension(relativePath);
        return SupportedExtensions.Contains(ext);
    }

    // 支持抽取的扩展名集合（带点，不区分大小写）。
    private static readonly HashSet<string> SupportedExtensions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".txt", ".md", ".json", ".csv", ".xml", ".log", ".ini", ".conf", ".html", ".htm",
            ".docx", ".doc", ".xlsx", ".xls", ".pdf",
        };

    /// <summary>给定内容哈希，计算其缓存目录绝对路径。</summary>
    public static string GetHashDirectory(string workroot, string md5Upper)
    {
        // The cache root is stored with forward slashes and converted to the platform separator;
        // the hash is lowercased so both spellings of one hash share a folder, e.g. "AB12" maps to
        // <workroot>/.workdata/document-index/ab12.
        return Path.Combine(
            workroot,
            CacheRootRelative.Replace('/', Path.DirectorySeparatorChar),
            md5Upper.ToLowerInvariant());
    }

    /// <summary>
    /// 抽取结果：Markdown 文本 + 相对工作根目录的图片路径列表（正斜杠）。
    /// </summary>
    public static async Task<DocumentExtractionResult> ExtractAsync(
        string workroot,
        string absolutePath,
        string relativePath,
        string md5Upper,
        ILogger? logger = null)
    {
        var ext = Path.GetExtension(relativePath).ToLowerInvariant();
        var hashDir = GetHashDirectory(workroot, md5Upper);
        var imagesDir = Path.Combine(hashDir, "images");
        // The images folder is created for every type, plain text included, so image writers can
        // assume it exists; this also creates the hash folder and does nothing when both already
        // exist.
        Directory.CreateDirectory(imagesDir);

        switch (ext)
        {
            case ".docx":
                return ExtractDocx(absolutePath, workroot, imagesDir);
            // Legacy .doc returns a SkippedReason with no text and no images, without opening the
            // file.
            case ".doc":
                return new DocumentExtractionResult
                {
                    SkippedReason = "unsupported-format: 旧版 .doc 二进制格式不受支持（NPOI 2.8.0 已移除 HWPF）",
                };
            case ".xlsx":
                return ExtractXlsx(absolutePath);
            case ".xls":
                return ExtractXls(absolutePath);
            case ".pdf":
                return ExtractPdf(absolutePath, workroot, imagesDir, logger);
            // Image files are not decoded; they are copied so the result carries the picture
            // itself as its single image.
            case ".jpeg":
            case ".webp":
            case ".jpg":
            case ".png":
                return ExtractStandaloneImage(absolutePath, workroot, relativePath, md5Upper, imagesDir);
            default:
                // Every other extension is read as text; a null read becomes an empty string so
                // MdText is never null on this path.
                var text = await DocumentIndexApiMethod.ReadFileContentAsync(new FileInfo(absolutePath), relativePath);
                return new DocumentExtractionResult { MdText = text ?? string.Empty };
        }
    }

    /// <summary>独立图片文件（jpeg/webp/jpg/png）：不解码，拷贝到 images 缓存目录为 001.&lt;ext&gt;，返回相对路径。</summary>
    private static DocumentExtractionResult ExtractStandaloneImage(
        string absolutePath, string workroot, string relativePath, string md5Upper, string imagesDir)
    {
        try
        {
            // The source extension keeps its dot but is lowercased, so photo.PNG is cached as
            // 001.png.
            var extension = Path.GetExtension(absolutePath);
            var fileName = "001" + extension.ToLowerInvariant();
            var destPath = Path.Combine(imagesDir, fileName);
            // The fixed name with overwrite: true means re-extracting the same content replaces
            // the earlier copy instead of adding 002 as WriteImage would.
            File.Copy(absolutePath, destPath, overwrite: true);
            // The path is made relative to workroot and separators are forced to forward slashes,
            // matching the result's documented path format.
            var relImage = PathUtils.NormalizePath(Path.GetRelativePath(workroot, destPath)).Replace('\\', '/');
            return new DocumentExtractionResult
            {
                MdText = $"（图片文件：{Path.GetFileName(relativePath)}，内容见附件图片）",
                Images = [relImage],
            };
        }
        catch (Exception ex)
        {
            // Any copy failure becomes a SkippedReason carrying the exception message rather than
            // propagating to the caller.
            return new DocumentExtractionResult { SkippedReason = $"image-copy-failed: {ex.Message}" };
        }
    }

    // ─────────────────────────── DOCX（NPOI） ───────────────────────────

    /// <summary>
    /// 用 NPOI.XWPF 抽 docx，按 BodyElements 顺序遍历段落+表格（保留文本层次，避免
    /// 先全量 Paragraphs 再全量 Tables 组合带来的先表后文问题）。
    /// </summary>
    private static DocumentExtractionResult ExtractDocx(
        string absolutePath,
        string workroot,
        string imagesDir)
    {
        // FileShare.ReadWrite lets the file be opened even while another process holds it open for
        // writing.
        using var fs = new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var doc = new XWPFDocument(fs);

        var sb = new StringBuilder();
        // 保持段落/表格的原始相对顺序
        foreach (IBodyElement element in doc.BodyElements)
        {
            if (element.ElementType == BodyElementType.PARAGRAPH)
            {
                if (element is XWPFParagraph para)
                {
                    var txt = para.ParagraphText;
                    // Blank paragraphs are dropped so empty lines in the document do not pile up;
                    // kept paragraphs lose trailing whitespace and get one blank line after them.
                    if (string.IsNullOrWhiteSpace(txt)) continue;
                    sb.AppendLine(txt.TrimEnd());
                    sb.AppendLine();
                }
            }
            else if (element.ElementType == BodyElementType.TABLE)
            {
                if (element is XWPFTable table)
                {
                    var rows = new List<List<string>>();
                    foreach (XWPFTableRow row in table.Rows)
                    {
                        // Each cell becomes one string in row order; rows with fewer cells are
                        // padded later by BuildMarkdownTable to the widest row.
                        var cells = row.GetTableCells()
                            .Select(cell => cell.GetText() ?? string.Empty)
                            .ToList();
                        rows.Add(cells);
                    }
                    sb.AppendLine(BuildMarkdownTable(rows));
                    sb.AppendLine();
                }
            }
        }

        // 图片：NPOI XWPFPictureData 的二进制流 → 落盘为 NNN.<ext>
        var images = new List<string>();
        // Pictures come from AllPictures after the body walk, so they follow all text and are not
        // placed next to the paragraph that showed them; pictures with no data are skipped.
        foreach (XWPFPictureData pic in doc.AllPictures)
        {
            var data = pic.Data;
            if (data is not { Length: > 0 }) continue;
            // The suggested extension is trimmed, stripped of a leading dot and lowercased; an
            // empty suggestion falls back to png.
            var ext = NormalizeImageExtension(pic.SuggestFileExtension());
            images.Add(WriteImage(workroot, imagesDir, data, ext));
        }

        // TrimEnd plus one appended newline guarantees the text ends in exactly one line break,
        // even for a document with no text, where MdText is just "\n".
        return new DocumentExtractionResult
        {
            MdText = sb.ToString().TrimEnd() + "\n",
            Images = images,
        };
    }

    // ─────────────────────────── XLSX（ClosedXML） ───────────────────────────

    /// <summary>ClosedXML：每个 Sheet 转为 "## sheetName" + Markdown 表格（首行作表头，≤200 行）。</summary>
    private static DocumentExtractionResult ExtractXlsx(string absolutePath)
    {
        var sb = new StringBuilder();
        using (var workbook = new XLWorkbook(absolutePath))
        {
            foreach (var ws in workbook.Worksheets)
            {
                AppendSheetHeader(sb, ws.Name);

                // A sheet with no used cells returns null for these, which is reported as an empty
                // sheet instead of a table.
                var firstRow = ws.FirstRowUsed();
                var lastRow = ws.LastRowUsed();
                var lastCol = ws.LastColumnUsed();
                if (firstRow is null || lastRow is null || lastCol is null)
                {
                    sb.AppendLine("（空工作表）").AppendLine();
                    continue;
                }

                var startRow = firstRow.RowNumber();
                var endRow = lastRow.RowNumber();
                var colCount = lastCol.ColumnNumber();
                // Rows are counted from the first used row, not row 1; e.g. used rows 3 to 502
                // give a span of 500, so take is 200, rows 3 to 202 are read, and the truncation
                // note reports 500.
                var take = Math.Min(endRow - startRow + 1, MaxSheetRows);

                var rows = new List<List<string>>(take);
                for (var r = startRow; r < startRow + take; r++)
                {
                    var cells = new List<string>(colCount);
                    // Columns always start at 1 and run to the last used column, so leading empty
                    // columns appear as blank cells.
                    for (var c = 1; c <= colCount; c++)
                    {
                        // GetFormattedString applies each cell's number format in the current
                        // culture, so dates and decimals can render differently on different
                        // machines.
                        cells.Add(ws.Cell(r, c).GetFormattedString(CultureInfo.CurrentCulture));
                    }
                    rows.Add(cells);
                }

                sb.AppendLine(BuildMarkdownTable(rows));
                // total counts every row in the used span, blank rows inside it included.
                var total = endRow - startRow + 1;
                if (total > MaxSheetRows)
                {
                    sb.AppendLine();
                    sb.Append("（已截断，共 ").Append(total).AppendLine(" 行）");
                }
                sb.AppendLine();
            }
        }

        return new DocumentExtractionResult { MdText = sb.ToString().TrimEnd() + "\n" };
    }

    // ─────────────────────────── XLS（NPOI HSSFWorkbook） ───────────────────────────

    /// <summary>NPOI：遍历 HSSFWorkbook 各 Sheet，单元格经 DataFormatter 格式化为文本。</summary>
    private static DocumentExtractionResult ExtractXls(string absolutePath)
    {
        using var fs = new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var workbook = new HSSFWorkbook(fs);
        var formatter = new DataFormatter();
        var sb = new StringBuilder();

        for (var i = 0; i < workbook.NumberOfSheets; i++)
        {
            var sheet = workbook.GetSheetAt(i);
            AppendSheetHeader(sb, sheet.SheetName);

            var rows = new List<List<string>>();
            var colCount = 0;
            // GetRow returns null for rows never written; those are skipped, so blank rows vanish
            // and do not count toward the row total.
            for (var r = sheet.FirstRowNum; r <= sheet.LastRowNum; r++)
            {
                var row = sheet.GetRow(r);
                if (row is null) continue;
                var cells = new List<string>();
                // LastCellNum is one past the last cell index, so c covers every position up to
                // the last cell; missing cells in between become empty strings so later cells keep
                // their column.
                for (var c = 0; c < row.LastCellNum; c++)
                {
                    var cell = row.GetCell(c);
                    cells.Add(cell is null ? string.Empty : formatter.FormatCellValue(cell));
                }
                colCount = Math.Max(colCount, cells.Count);
                rows.Add(cells);
            }

            // A sheet with no stored rows, or only rows without cells, is reported as empty.
            if (rows.Count == 0 || colCount == 0)
            {
                sb.AppendLine("（空工作表）").AppendLine();
                continue;
            }

            // Unlike the .xlsx path, every stored row is read before truncating, and the note
            // reports the count of stored rows rather than the used span.
            var take = rows.Take(MaxSheetRows).ToList();
            sb.AppendLine(BuildMarkdownTable(take));
            if (rows.Count > MaxSheetRows)
            {
                sb.AppendLine();
                sb.Append("（已截断，共 ").Append(rows.Count).AppendLine(" 行）");
            }
            sb.AppendLine();
        }

        return new DocumentExtractionResult { MdText = sb.ToString().TrimEnd() + "\n" };
    }

    // ─────────────────────────── PDF（Syncfusion.Pdf.Portable） ───────────────────────────

    private static DocumentExtractionResult ExtractPdf(
        string absolutePath,
        string workroot,
        string imagesDir,
        ILogger? logger)
    {
        string fullText;
        // The first pass only collects page text; its stream and document are disposed before
        // image extraction reopens the file.
        using (var fileStream = new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var loaded = new PdfLoadedDocument(fileStream))
        {
            // 提取文本（逐页）。
            var textSb = new StringBuilder();
            foreach (PdfLoadedPage page in loaded.Pages)
            {
                textSb.AppendLine(page.ExtractText());
                textSb.AppendLine();
            }
            fullText = textSb.ToString();
        }

        // 没有文本层即视为扫描件，跳过。
        if (string.IsNullOrWhiteSpace(fullText))
        {
            // Image extraction is never attempted for such files.
            return new DocumentExtractionResult { SkippedReason = "no-text-layer" };
        }

        // 提取 PDF 内嵌图片（写入 images，供多模态模型理解）；抽取失败不影响文本索引。
        var images = new List<string>();
        try
        {
            // The file is opened a second time for a separate extractor; a failure from here on is
            // only logged, and images keeps whatever was written before it.
            using var fileStream = new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var extractor = new PdfDocumentExtractor();
            extractor.Load(fileStream);
            var imgs = extractor.ExtractImages();
            if (imgs is not null)
            {
                foreach (var img in imgs)
                {
                    // Each image stream is disposed after its bytes are copied, including when it
                    // is skipped for being empty.
                    using (img)
                    {
                        var bytes = ReadAllBytes(img);
                        if (bytes.Length == 0) continue;
                        // The extractor supplies only bytes, so the file extension is chosen from
                        // the leading signature bytes.
                        var ext = SniffImageExtension(bytes);
                        images.Add(WriteImage(workroot, imagesDir, bytes, ext));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            logger?.LogWarning(ex, "DocumentIndex PDF 图片抽取失败（忽略，仅保留文本）: {Path}", absolutePath);
        }

        return new DocumentExtractionResult
        {
            MdText = fullText.TrimEnd() + "\n",
            Images = images,
        };
    }

    // ─────────────────────────── 公共工具 ───────────────────────────

    /// <summary>把单张图片写入 images 目录（按 001, 002, ... 顺序落盘），返回相对 workroot 的路径。</summary>
    private static string WriteImage(string workroot, string imagesDir, byte[] data, string extension)
    {
        Directory.CreateDirectory(imagesDir);

        // Probing restarts at 1 each call and stops at the first name not on disk, e.g. with
        // 001.png and 002.png present the next PNG is 003.png; the check uses the full name, so an
        // existing 001.jpg does not block 001.png. D3 pads without capping, so a thousandth image
        // is 1000.<ext>.
        var idx = 1;
        string fileName, fullPath;
        do
        {
            fileName = $"{idx:D3}.{extension}";
            fullPath = Path.Combine(imagesDir, fileName);
            idx++;
        } while (File.Exists(fullPath));

        File.WriteAllBytes(fullPath, data);
        return PathUtils.GetRelativePath(workroot, fullPath);
    }

    /// <summary>NPOI SuggestFileExtension() 返回如 "jpeg"、"png" 的扩展名（无点）。</summary>
    private static string NormalizeImageExtension(string? suggested)
    {
        var ext = (suggested ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(ext)) return "png";
        return ext;
    }

    /// <summary>按 magic bytes 嗅探图片后缀（用于 Syncfusion 图片未给出扩展名的场景）。</summary>
    private static string SniffImageExtension(byte[] data)
    {
        // Signatures are checked in a fixed order, each guarded by a minimum length so short
        // buffers are never indexed out of range; data matching none of them is labelled png.
        if (data.Length >= 8 &&
            data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47 &&
            data[4] == 0x0D && data[5] == 0x0A)
        {
            return "png";
        }
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF)
        {
            return "jpg";
        }
        if (data.Length >= 4 && data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x38)
        {
            return "gif";
        }
        if (data.Length >= 2 && data[0] == 0x42 && data[1] == 0x4D)
        {
            return "bmp";
        }
        if (data.Length >= 12 &&
            data[0] == 0x52 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x46 &&
            data[8] == 0x57 && data[9] == 0x45 && data[10] == 0x42 && data[11] == 0x50)
        {
            return "webp";
        }
        if (data.Length >= 4 &&
            ((data[0] == 0x49 && data[1] == 0x49 && data[2] == 0x2A && data[3] == 0x00) ||
             (data[0] == 0x4D && data[1] == 0x4D && data[2] == 0x00 && data[3] == 0x2A)))
        {
            return "tiff";
        }
        return "png";
    }

    /// <summary>从 Stream 读出全部字节。</summary>
    private static byte[] ReadAllBytes(Stream stream)
    {
        // ToArray on a MemoryStream returns its whole buffer regardless of position; other streams
        // are copied from their current position to the end.
        if (stream is MemoryStream ms)
        {
            return ms.ToArray();
        }
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>
    /// Writes a level-two heading with the sheet name and a blank line, so each sheet's table or
    /// empty note sits in its own section.
    /// </summary>
    private static void AppendSheetHeader(StringBuilder sb, string sheetName)
    {
        sb.Append("## ").AppendLine(sheetName);
        sb.AppendLine();
    }

    /// <summary>把二维单元格数组转为 GitHub 风格 Markdown 表格（首行作表头）。</summary>
    private static string BuildMarkdownTable(IReadOnlyList<List<string>> rows)
    {
        // With no rows there is no header to emit, so the caller appends only an empty line.
        if (rows.Count == 0) return string.Empty;

        // The widest row sets the column count and every row, header included, is padded with
        // empty cells to it, e.g. rows [a,b] and [c] give "| a | b |", "| --- | --- |", "| c |
        // |".
        var maxCols = rows.Max(row => row.Count);
        var sb = new StringBuilder();

        // 表头（首行）
        AppendMarkdownRow(sb, rows[0], maxCols);
        // 分隔线
        sb.Append('|');
        // Markdown needs this separator line directly after the first row for it to be read as the
        // table header.
        for (var i = 0; i < maxCols; i++) sb.Append(" --- |");
        sb.AppendLine();

        // 数据行
        for (var r = 1; r < rows.Count; r++)
        {
            AppendMarkdownRow(sb, rows[r], maxCols);
        }

        return sb.ToString();
    }

    private static void AppendMarkdownRow(StringBuilder sb, List<string> cells, int columnCount)
    {
        sb.Append('|');
        for (var i = 0; i < columnCount; i++)
        {
            var cell = i < cells.Count ? cells[i] : string.Empty;
            sb.Append(' ').Append(EscapeMarkdownCell(cell)).Append(" |");
        }
        sb.AppendLine();
    }

    /// <summary>转义 Markdown 表格单元格内的管道符与换行符。</summary>
    private static string EscapeMarkdownCell(string? cell)
    {
        // A line break would end the table row and a bare pipe would start a new column, so CR and
        // LF become spaces and pipes are escaped before trimming, e.g. "a|b" plus newline plus "c"
        // becomes "a\|b c".
        return (cell ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace("|", "\\|").Trim();
    }
}
