/*
 * Validates an export request, merges its rows into summed amounts keyed by (category, subject,
 * period), and writes them as a static XLSX table. The table has a header row of sorted periods, a
 * bold subtotal row for each category followed by that category's subject rows, and a final
 * grand-total row. Export does all validation and aggregation before touching the disk. It then
 * saves the workbook to a hidden temp file beside the target, reopens it to check the worksheet,
 * and moves it over the target; a finally block removes the temp file if any step failed.
 * WriteWorksheet only places and styles cells, using SumPeriod for the grand-total row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ClosedXML.Excel;

namespace BrideRo.Net.IncomeCostAnalysis
{
    /// <summary>
    /// 生成“收入成本分析”工作底稿。导出阶段把按类别、科目、期间汇总的金额写成静态 XLSX；
    /// 工作区路径校验和原子替换保证导出失败时不破坏已有文件。
    /// </summary>
    public sealed class IncomeCostAnalysisExportService
    {
        /// <summary>
        /// Row 1 holds the title, row 2 the metadata and row 3 stays empty. Data starts on the next
        /// row, which WriteWorksheet writes as the literal 5, so changing this constant alone would
        /// misalign the table.
        /// </summary>
        private const int HeaderRow = 4;

        /// <summary>
        /// Every failed check throws InvalidOperationException before any file is created. The
        /// result reports the absolute path, the normalized relative path and counts taken after
        /// normalization.
        /// </summary>
        public IncomeCostAnalysisExportResult Export(string workroot, IncomeCostAnalysisExportRequest request)
        {
            if (string.IsNullOrWhiteSpace(workroot) || !Directory.Exists(workroot))
                throw new InvalidOperationException("workroot 不存在: " + workroot);
            // Only an empty list is rejected here. Rows whose fields are all blank pass this check
            // and are caught by the period check or the row check further down.
            if (request.Rows.Count == 0)
                throw new InvalidOperationException("没有可导出的收入成本分析数据");
            if (string.IsNullOrWhiteSpace(request.ExportRelPath))
                throw new InvalidOperationException("ExportRelPath 未设置");

            // Periods are trimmed, deduplicated and sorted by ordinal string order, so column
            // order is text order. For example, "2024-02" sorts before "2024-10", but "2024-9"
            // would sort after "2024-10".
            var periods = request.Rows
                .Select(row => row.Period?.Trim() ?? string.Empty)
                .Where(period => period.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(period => period, StringComparer.Ordinal)
                .ToList();
            if (periods.Count == 0)
                throw new InvalidOperationException("导出数据中没有有效的统计期间");
            // Three columns are reserved for category, subject and total, so the last column used,
            // periods + 3, never exceeds the Excel maximum.
            if (periods.Count > XLHelper.MaxColumnNumber - 3)
                throw new InvalidOperationException("统计期间数量超过 Excel 最大列数限制");

            // Rows with a blank category, subject or period are dropped without error. The
            // survivors are copied with trimmed keys, so " 收入" and "收入" fall into the same group.
            var normalizedRows = request.Rows
                .Where(row => !string.IsNullOrWhiteSpace(row.Category)
                    && !string.IsNullOrWhiteSpace(row.Subject)
                    && !string.IsNullOrWhiteSpace(row.Period))
                .Select(row => new IncomeCostAnalysisExportRow
                {
                    Category = row.Category.Trim(),
                    Subject = row.Subject.Trim(),
                    Period = row.Period.Trim(),
                    Amount = row.Amount
                })
                .ToList();
            if (normalizedRows.Count == 0)
                throw new InvalidOperationException("导出数据中没有有效的科目记录");

            // Rows that share a key are summed. For example, two rows (收入, 主营, 2024-01) with
            // amounts 100 and 50 give one entry of 150.
            var amounts = normalizedRows
                .GroupBy(row => (row.Category, row.Subject, row.Period))
                .ToDictionary(group => group.Key, group => group.Sum(row => row.Amount));

            // Only categories that actually occur in the data; the requested order below is
            // filtered against this list.
            var categoryUniverse = normalizedRows
                .Select(row => row.Category)
                .Distinct(StringComparer.Ordinal)
                .ToList();
            // The set is shared by both Where clauses. Concat enumerates the requested order
            // first, so categories already placed are skipped when the remaining ones are
            // appended.
            var categorySet = new HashSet<string>(StringComparer.Ordinal);
            // Requested names are trimmed and deduplicated, and names with no data are dropped;
            // unrequested categories follow in ordinal order. For example, order [成本, 收入, 其他] with
            // data in 收入, 成本 and 费用 gives 成本, 收入, 费用.
            var categories = request.CategoryOrder
                .Select(category => category?.Trim() ?? string.Empty)
                .Where(category => category.Length > 0 && categorySet.Add(category))
                .Where(categoryUniverse.Contains)
                .Concat(categoryUniverse
                    .Where(category => categorySet.Add(category))
                    .OrderBy(category => category, StringComparer.Ordinal))
                .ToList();
            // Each category maps to its distinct subjects, sorted ordinally; this is also the row
            // order inside the category.
            var subjectsByCategory = categories.ToDictionary(
                category => category,
                category => normalizedRows
                    .Where(row => row.Category == category)
                    .Select(row => row.Subject)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(subject => subject, StringComparer.Ordinal)
                    .ToList(),
                StringComparer.Ordinal);
            int subjectCount = subjectsByCategory.Values.Sum(subjects => subjects.Count);
            // The last row used is the header row plus one row per category, one per subject and
            // one for the grand total. For example, 2 categories with 5 subjects end on row 4 + 2
            // + 5 + 1 = 12.
            if (HeaderRow + categories.Count + subjectCount + 1 > XLHelper.MaxRowNumber)
                throw new InvalidOperationException("科目数量超过 Excel 最大行数限制");

            // Leading slashes are stripped so that Path.Combine does not treat the path as rooted
            // and drop the workspace. Other escapes, such as ".." segments, are resolved by
            // GetFullPath and rejected by EnsurePathInsideWorkspace.
            string normalizedRelPath = request.ExportRelPath.TrimStart('/', '\\').Replace('\\', '/');
            if (!string.Equals(Path.GetExtension(normalizedRelPath), ".xlsx", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("收入成本分析底稿必须导出为 .xlsx 文件");

            string absoluteRoot = Path.GetFullPath(workroot);
            string targetPath = Path.GetFullPath(Path.Combine(absoluteRoot, normalizedRelPath));
            EnsurePathInsideWorkspace(absoluteRoot, targetPath);
            // Missing parent folders are created only after the path check has passed.
            Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

            // The temp file sits in the target's own directory, so the final move is a rename
            // within one folder. The leading dot and a random GUID keep it apart from the target
            // and from concurrent exports.
            string tempPath = Path.Combine(
                Path.GetDirectoryName(targetPath)!,
                $".{Path.GetFileNameWithoutExtension(targetPath)}-{Guid.NewGuid():N}.tmp.xlsx");
            try
            {
                using (var workbook = new XLWorkbook())
                {
                    var sheet = workbook.AddWorksheet("收入成本分析");
                    WriteWorksheet(sheet, request, categories, subjectsByCategory, periods, amounts);
                    workbook.SaveAs(tempPath);
                }

                // 写后读回验证，确保替换进去的是完整可读的 xlsx。
                using (var workbook = new XLWorkbook(tempPath))
                {
                    // Reopening parses the saved file, so a truncated or unreadable workbook fails
                    // here and the target is left untouched.
                    if (!workbook.TryGetWorksheet("收入成本分析", out _))
                        throw new InvalidDataException("生成的工作簿缺少“收入成本分析”工作表");
                }

                // An existing target is overwritten. After the move the temp path no longer
                // exists, so the finally block has nothing to delete.
                File.Move(tempPath, targetPath, true);
            }
            finally
            {
                // Runs on success and on failure alike; on failure the exception still propagates
                // after the temp file is removed.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }

            // SourceRowCount counts rows kept after blank filtering, not the rows in the request.
            return new IncomeCostAnalysisExportResult
            {
                ExportPath = targetPath,
                ExportRelPath = normalizedRelPath,
                SourceRowCount = normalizedRows.Count,
                SubjectCount = subjectCount,
                PeriodCount = periods.Count
            };
        }

        /// <summary>
        /// Column 1 holds the category, column 2 the subject, columns 3 to periods + 2 the periods,
        /// and the last column the row total.
        /// </summary>
        private static void WriteWorksheet(
            IXLWorksheet sheet,
            IncomeCostAnalysisExportRequest request,
            IReadOnlyList<string> categories,
            IReadOnlyDictionary<string, List<string>> subjectsByCategory,
            IReadOnlyList<string> periods,
            IReadOnlyDictionary<(string Category, string Subject, string Period), decimal> amounts)
        {
            // For example, 3 periods fill columns 3 to 5, and the 合计 column is 6.
            int lastColumn = periods.Count + 3;

            var title = sheet.Range(1, 1, 1, lastColumn).Merge();
            title.Value = "收入成本分析";
            title.Style.Font.Bold = true;
            title.Style.Font.FontSize = 16;
            title.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            title.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            title.Style.Fill.BackgroundColor = XLColor.FromHtml("#1F4E78");
            title.Style.Font.FontColor = XLColor.White;
            sheet.Row(1).Height = 28;

            var metadata = sheet.Range(2, 1, 2, lastColumn).Merge();
            metadata.Value = $"账套：{request.AccountName}    分析区间：{request.DateRange}    统计周期：{request.PeriodName}";
            metadata.Style.Font.FontColor = XLColor.FromHtml("#44546A");
            metadata.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            metadata.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            sheet.Row(2).Height = 22;

            sheet.Cell(HeaderRow, 1).Value = "类别";
            sheet.Cell(HeaderRow, 2).Value = "科目";
            for (int i = 0; i < periods.Count; i++)
                sheet.Cell(HeaderRow, i + 3).Value = periods[i];
            sheet.Cell(HeaderRow, lastColumn).Value = "合计";

            var header = sheet.Range(HeaderRow, 1, HeaderRow, lastColumn);
            header.Style.Font.Bold = true;
            header.Style.Font.FontColor = XLColor.White;
            header.Style.Fill.BackgroundColor = XLColor.FromHtml("#4472C4");
            header.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            header.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            header.Style.Alignment.WrapText = true;
            sheet.Row(HeaderRow).Height = 30;

            // Equals HeaderRow + 1: the first category row sits directly under the header.
            int nextRow = 5;
            foreach (string category in categories)
            {
                var subjects = subjectsByCategory[category];
                // Category rows merge the category and subject columns, and the category name
                // appears only here.
                var categoryRange = sheet.Range(nextRow, 1, nextRow, 2).Merge();
                categoryRange.Value = category;
                categoryRange.Style.Font.Bold = true;
                categoryRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#D9EAF7");

                decimal categoryTotal = 0m;
                for (int i = 0; i < periods.Count; i++)
                {
                    var period = periods[i];
                    // Combinations that are missing from amounts count as 0, so a category with no
                    // data in a period shows 0.00.
                    decimal subtotal = subjects.Sum(subject => amounts.GetValueOrDefault((category, subject, period)));
                    sheet.Cell(nextRow, i + 3).Value = subtotal;
                    categoryTotal += subtotal;
                }
                // The category total is the sum across its period subtotals.
                sheet.Cell(nextRow, lastColumn).Value = categoryTotal;
                sheet.Range(nextRow, 3, nextRow, lastColumn).Style.Fill.BackgroundColor = XLColor.FromHtml("#D9EAF7");
                sheet.Range(nextRow, 1, nextRow, lastColumn).Style.Font.Bold = true;
                nextRow++;

                foreach (var subject in subjects)
                {
                    // Subject rows leave column 1 empty under their category row.
                    sheet.Cell(nextRow, 2).Value = subject;
                    decimal total = 0m;
                    for (int i = 0; i < periods.Count; i++)
                    {
                        decimal amount = amounts.GetValueOrDefault((category, subject, periods[i]));
                        sheet.Cell(nextRow, i + 3).Value = amount;
                        total += amount;
                    }
                    sheet.Cell(nextRow, lastColumn).Value = total;
                    nextRow++;
                }
            }

            int totalRow = nextRow;
            var grandTotalLabel = sheet.Range(totalRow, 1, totalRow, 2).Merge();
            grandTotalLabel.Value = "总计";
            decimal grandTotal = 0m;
            for (int i = 0; i < periods.Count; i++)
            {
                // SumPeriod adds every category's amount for the period. Because categories covers
                // every category in the data, this equals the sum of the category subtotal rows.
                decimal periodTotal = SumPeriod(amounts, periods[i]);
                sheet.Cell(totalRow, i + 3).Value = periodTotal;
                grandTotal += periodTotal;
            }
            sheet.Cell(totalRow, lastColumn).Value = grandTotal;
            var grandTotalRow = sheet.Range(totalRow, 1, totalRow, lastColumn);
            grandTotalRow.Style.Font.Bold = true;
            grandTotalRow.Style.Fill.BackgroundColor = XLColor.FromHtml("#B4C6E7");

            // Borders cover the header row through the total row; the title and metadata rows stay
            // outside the table.
            var tableRange = sheet.Range(HeaderRow, 1, totalRow, lastColumn);
            tableRange.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
            tableRange.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
            tableRange.Style.Border.OutsideBorderColor = XLColor.FromHtml("#A6A6A6");
            tableRange.Style.Border.InsideBorderColor = XLColor.FromHtml("#D9D9D9");
            tableRange.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;

            var amountsRange = sheet.Range(HeaderRow + 1, 3, totalRow, lastColumn);
            // Amounts use a thousands separator and two decimals, and negative values are shown in
            // red with a minus sign.
            amountsRange.Style.NumberFormat.Format = "#,##0.00;[Red]-#,##0.00";
            amountsRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Right;

            sheet.Column(1).Width = 18;
            sheet.Column(2).Width = 32;
            for (int column = 3; column <= lastColumn; column++)
                sheet.Column(column).Width = 17;
            // Freezing keeps the title, metadata and header rows, plus the category and subject
            // columns, visible while scrolling.
            sheet.SheetView.FreezeRows(HeaderRow);
            sheet.SheetView.FreezeColumns(2);
            sheet.ShowGridLines = false;
        }

        /// <summary>
        /// Both paths are already full paths. The comparison ignores case on Windows only. The
        /// separator is appended so that a root "C:\work" does not accept the sibling
        /// "C:\work2\a.xlsx". A target equal to the root itself is rejected.
        /// </summary>
        private static void EnsurePathInsideWorkspace(string workroot, string targetPath)
        {
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            string rootWithSeparator = workroot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            if (!targetPath.StartsWith(rootWithSeparator, comparison))
                throw new InvalidOperationException("导出路径必须位于当前工作目录内");
        }

        /// <summary>
        /// Item3 of the key is the period, matched with ordinal ==. Each call scans every entry, so
        /// the total row costs periods × entries.
        /// </summary>
        internal static decimal SumPeriod(IReadOnlyDictionary<(string, string, string), decimal> values, string period)
            => values.Where(pair => pair.Key.Item3 == period).Sum(pair => pair.Value);
    }
}
