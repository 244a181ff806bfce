/*
 * Fills a two-sheet Excel template of patents and their survival rates, and returns the saved
 * workbook as bytes. Generate opens the template and checks its named sheets, tables, column
 * counts, totals rows and prototype formulas. It then grows both tables to one data row per input
 * row, copies the first data row's formatting down, and writes values and formulas. Finally it
 * turns on the totals rows and reopens the saved bytes to confirm the data row count. Both tables
 * always get the same number of data rows, at least one, so row N of one sheet lines up with row N
 * of the other.
 */
using ClosedXML.Excel;

namespace BrideRo.Net.PatentLifeCycle;

/// <summary>
/// One input row: PatentValues is looked up by the header keys in PatentValueKeys, and
/// SurvivalRates fills the survival value columns in ascending key order.
/// </summary>
public sealed class PatentLifeCycleExportRow
{
    public IReadOnlyDictionary<string, string> PatentValues { get; init; } = new Dictionary<string, string>();

    public IReadOnlyDictionary<double, double> SurvivalRates { get; init; } = new Dictionary<double, double>();
}

public static class PatentLifeCycleWorkbookService
{
    private const string PatentSheetName = "专利清单";
    private const string PatentTableName = "专利清单表";
    private const string SurvivalSheetName = "平均生存率";
    private const string SurvivalTableName = "平均生存率表";
    /// <summary>
    /// The template layout is fixed: headers on row 2, the prototype data row on row 3, the totals
    /// row directly below the last data row. Survival values run from column 3 to column 18, which
    /// gives 16 slots.
    /// </summary>
    private const int HeaderRow = 2;
    private const int FirstDataRow = 3;
    private const int PatentColumnCount = 13;
    private const int SurvivalColumnCount = 18;
    private const int SurvivalValueStartColumn = 3;

    /// <summary>
    /// Order matters: key i is written to column i + 2, so these nine keys fill columns 2 to 10.
    /// </summary>
    private static readonly string[] PatentValueKeys =
    [
        "申请号",
        "国际分类",
        "申请日期",
        "案件名称",
        "申请人",
        "权利人",
        "专利状态",
        "技术状态",
        "说明书摘要",
    ];

    public static byte[] Generate(
        string templatePath,
        DateTime baseDate,
        IReadOnlyList<PatentLifeCycleExportRow> rows)
    {
        if (string.IsNullOrWhiteSpace(templatePath) || !File.Exists(templatePath))
        {
            throw new FileNotFoundException("专利生命周期模板不存在", templatePath);
        }

        using var workbook = new XLWorkbook(templatePath);
        var patentSheet = GetWorksheet(workbook, PatentSheetName);
        var survivalSheet = GetWorksheet(workbook, SurvivalSheetName);
        var patentTable = GetTable(workbook, PatentTableName, PatentSheetName);
        var survivalTable = GetTable(workbook, SurvivalTableName, SurvivalSheetName);
        ValidateTemplate(patentTable, survivalTable);

        // Formulas are read from the prototype row before anything is cleared, because
        // WritePatentRows and WriteSurvivalRows wipe row 3 and then put these formulas back on
        // each row.
        var patentLevelFormula = patentSheet.Cell(FirstDataRow, 12).FormulaA1;
        var patentLifeFormula = patentSheet.Cell(FirstDataRow, PatentColumnCount).FormulaA1;
        var sequenceFormula = survivalSheet.Cell(FirstDataRow, 1).FormulaA1;
        var nameFormula = survivalSheet.Cell(FirstDataRow, 2).FormulaA1;
        if (string.IsNullOrWhiteSpace(patentLevelFormula) ||
            string.IsNullOrWhiteSpace(patentLifeFormula) ||
            string.IsNullOrWhiteSpace(sequenceFormula) ||
            string.IsNullOrWhiteSpace(nameFormula))
        {
            throw new InvalidDataException("专利生命周期模板中的结构化公式不完整");
        }

        // An empty input still keeps one blank data row, and ValidateGeneratedWorkbook expects the
        // same minimum. For example, 5 rows means inserting 4 rows above row 4, so data sits on
        // rows 3 to 7 and the totals row moves to row 8.
        var dataRowCount = Math.Max(rows.Count, 1);
        var rowsToInsert = dataRowCount - 1;
        if (rowsToInsert > 0)
        {
            patentSheet.Row(FirstDataRow + 1).InsertRowsAbove(rowsToInsert);
            survivalSheet.Row(FirstDataRow + 1).InsertRowsAbove(rowsToInsert);
        }

        // The resize range runs from the header row to FirstDataRow + dataRowCount, so it covers
        // the totals row as well; for 5 rows that is rows 2 to 8.
        var lastTableRow = FirstDataRow + dataRowCount;
        patentTable.Resize(HeaderRow, 1, lastTableRow, PatentColumnCount);
        survivalTable.Resize(HeaderRow, 1, lastTableRow, SurvivalColumnCount);
        NormalizeTemplateFilters(workbook);
        CopyPrototypeFormatting(patentSheet, FirstDataRow, FirstDataRow + dataRowCount - 1, PatentColumnCount);
        CopyPrototypeFormatting(survivalSheet, FirstDataRow, FirstDataRow + dataRowCount - 1, SurvivalColumnCount);

        // Puts the base date in C1, above the header row, outside both tables.
        patentSheet.Cell("C1").Value = baseDate;
        WritePatentRows(patentSheet, rows, dataRowCount, patentLevelFormula, patentLifeFormula);
        WriteSurvivalRows(
            survivalSheet,
            survivalTable,
            rows,
            dataRowCount,
            sequenceFormula,
            nameFormula);
        ConfigureTotals(patentTable, survivalTable);

        using var stream = new MemoryStream();
        workbook.SaveAs(stream, false, false);
        var binary = stream.ToArray();
        ValidateGeneratedWorkbook(binary, rows.Count);
        return binary;
    }

    private static void WritePatentRows(
        IXLWorksheet sheet,
        IReadOnlyList<PatentLifeCycleExportRow> rows,
        int dataRowCount,
        string levelFormula,
        string averageLifeFormula)
    {
        // Contents are cleared across the whole data block first, so an empty input leaves the
        // placeholder row with no values or formulas.
        sheet.Range(
                FirstDataRow,
                1,
                FirstDataRow + dataRowCount - 1,
                PatentColumnCount)
            .Clear(XLClearOptions.Contents);

        for (var index = 0; index < rows.Count; index++)
        {
            var rowNumber = FirstDataRow + index;
            var row = rows[index];
            // Column 1 holds a 1-based sequence number. A missing key becomes an empty string, and
            // column 11 is always blanked.
            sheet.Cell(rowNumber, 1).Value = index + 1;
            for (var fieldIndex = 0; fieldIndex < PatentValueKeys.Length; fieldIndex++)
            {
                var value = row.PatentValues.GetValueOrDefault(
                    PatentValueKeys[fieldIndex],
                    string.Empty);
                sheet.Cell(rowNumber, fieldIndex + 2).Value = value;
            }

            sheet.Cell(rowNumber, 11).Value = string.Empty;
            sheet.Cell(rowNumber, 12).FormulaA1 = levelFormula;
            sheet.Cell(rowNumber, PatentColumnCount).FormulaA1 = averageLifeFormula;
        }
    }

    private static void WriteSurvivalRows(
        IXLWorksheet sheet,
        IXLTable table,
        IReadOnlyList<PatentLifeCycleExportRow> rows,
        int dataRowCount,
        string sequenceFormula,
        string nameFormula)
    {
        sheet.Range(
                FirstDataRow,
                1,
                FirstDataRow + dataRowCount - 1,
                SurvivalColumnCount)
            .Clear(XLClearOptions.Contents);

        // 18 - 3 + 1 = 16 value columns.
        const int maxSurvivalPoints = SurvivalColumnCount - SurvivalValueStartColumn + 1;
        // Headers come only from the first row's keys, sorted ascending and capped at 16. With no
        // rows, the template headers are kept.
        var sampledYears = rows.FirstOrDefault()?.SurvivalRates.Keys.OrderBy(value => value)
            .Take(maxSurvivalPoints)
            .ToList() ?? [];
        for (var index = 0; index < sampledYears.Count; index++)
        {
            // Field indexes are zero-based, so index 2 + i renames the header in sheet column 3 +
            // i.
            table.Field(SurvivalValueStartColumn - 1 + index).Name =
                FormatSurvivalHeader(sampledYears[index]);
        }

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var rowNumber = FirstDataRow + rowIndex;
            var row = rows[rowIndex];
            sheet.Cell(rowNumber, 1).FormulaA1 = sequenceFormula;
            sheet.Cell(rowNumber, 2).FormulaA1 = nameFormula;
            for (var column = SurvivalValueStartColumn; column <= SurvivalColumnCount; column++)
            {
                // Every value cell is zero-filled first, so a row with fewer than 16 rates shows 0
                // in its remaining columns rather than empty cells.
                sheet.Cell(rowNumber, column).Value = 0d;
            }

            // Each row's values are placed by position in its own sorted keys, not by matching
            // them to the header labels.
            var values = row.SurvivalRates.OrderBy(pair => pair.Key)
                .Select(pair => pair.Value)
                .Take(maxSurvivalPoints)
                .ToList();
            for (var valueIndex = 0; valueIndex < values.Count; valueIndex++)
            {
                sheet.Cell(rowNumber, SurvivalValueStartColumn + valueIndex).Value = values[valueIndex];
            }
        }
    }

    private static void ConfigureTotals(IXLTable patentTable, IXLTable survivalTable)
    {
        patentTable.ShowTotalsRow = true;
        // These fields are found by header text, so the template must keep the headers 序号 and
        // 分类平均寿命.
        patentTable.Field("序号").TotalsRowLabel = "汇总";
        patentTable.Field("分类平均寿命").TotalsRowFunction = XLTotalsRowFunction.Average;

        survivalTable.ShowTotalsRow = true;
        survivalTable.EmphasizeFirstColumn = true;
        survivalTable.ShowColumnStripes = true;
        survivalTable.Field("序号").TotalsRowLabel = "平均数";
        // Skips the sequence and name columns; every survival value column shows an average in the
        // totals row.
        foreach (var field in survivalTable.Fields.Skip(2))
        {
            field.TotalsRowFunction = XLTotalsRowFunction.Average;
        }
    }

    private static void NormalizeTemplateFilters(XLWorkbook workbook)
    {
        // Every other table in the workbook has its filter buttons turned off, and the two
        // generated tables have theirs turned on.
        foreach (var worksheetTable in workbook.Worksheets.SelectMany(worksheet => worksheet.Tables))
        {
            if (!string.Equals(worksheetTable.Name, PatentTableName, StringComparison.Ordinal) &&
                !string.Equals(worksheetTable.Name, SurvivalTableName, StringComparison.Ordinal))
            {
                worksheetTable.ShowAutoFilter = false;
            }
        }

        workbook.Table(PatentTableName, StringComparison.OrdinalIgnoreCase).ShowAutoFilter = true;
        workbook.Table(SurvivalTableName, StringComparison.OrdinalIgnoreCase).ShowAutoFilter = true;
    }

    /// <summary>
    /// Copies the height and each cell style of the prototype row onto the rows below it, up to
    /// lastDataRow. When there is a single data row, the loop does nothing.
    /// </summary>
    private static void CopyPrototypeFormatting(
        IXLWorksheet sheet,
        int prototypeRow,
        int lastDataRow,
        int lastColumn)
    {
        var prototypeHeight = sheet.Row(prototypeRow).Height;
        for (var rowNumber = prototypeRow + 1; rowNumber <= lastDataRow; rowNumber++)
        {
            sheet.Row(rowNumber).Height = prototypeHeight;
            for (var column = 1; column <= lastColumn; column++)
            {
                sheet.Cell(rowNumber, column).Style = sheet.Cell(prototypeRow, column).Style;
            }
        }
    }

    /// <summary>
    /// Checks that each table sits on its expected sheet and has the exact column count. This
    /// matters because GetTable finds a table by name on any sheet. Both totals rows must already
    /// exist, since Generate resizes the tables on the assumption that the totals row sits below
    /// the data.
    /// </summary>
    private static void ValidateTemplate(IXLTable patentTable, IXLTable survivalTable)
    {
        if (!string.Equals(patentTable.Worksheet.Name, PatentSheetName, StringComparison.Ordinal) ||
            patentTable.ColumnCount() != PatentColumnCount)
        {
            throw new InvalidDataException("“专利清单表”的工作表或列结构不正确");
        }

        if (!string.Equals(survivalTable.Worksheet.Name, SurvivalSheetName, StringComparison.Ordinal) ||
            survivalTable.ColumnCount() != SurvivalColumnCount)
        {
            throw new InvalidDataException("“平均生存率表”的工作表或列结构不正确");
        }

        if (!patentTable.ShowTotalsRow || !survivalTable.ShowTotalsRow)
        {
            throw new InvalidDataException("专利生命周期模板缺少汇总行");
        }
    }

    private static void ValidateGeneratedWorkbook(byte[] binary, int sourceRowCount)
    {
        if (binary.Length == 0)
        {
            throw new InvalidDataException("生成的专利生命周期工作簿为空");
        }

        using var stream = new MemoryStream(binary, false);
        using var workbook = new XLWorkbook(stream);
        var patentTable = GetTable(workbook, PatentTableName, PatentSheetName);
        var survivalTable = GetTable(workbook, SurvivalTableName, SurvivalSheetName);
        var expectedDataRows = Math.Max(sourceRowCount, 1);
        // DataRange leaves out the header and totals rows. A null range never equals the expected
        // count, so it also throws.
        if (patentTable.DataRange?.RowCount() != expectedDataRows ||
            survivalTable.DataRange?.RowCount() != expectedDataRows)
        {
            throw new InvalidDataException("生成后的专利生命周期表格行数校验失败");
        }
    }

    private static IXLWorksheet GetWorksheet(XLWorkbook workbook, string worksheetName)
    {
        return workbook.TryGetWorksheet(worksheetName, out var worksheet)
            ? worksheet
            : throw new InvalidDataException($"模板缺少“{worksheetName}”工作表");
    }

    /// <summary>
    /// Matches the table name exactly, with case counted, across all worksheets. worksheetName is
    /// used only in the error message.
    /// </summary>
    private static IXLTable GetTable(XLWorkbook workbook, string tableName, string worksheetName)
    {
        return workbook.Worksheets
                   .SelectMany(worksheet => worksheet.Tables)
                   .FirstOrDefault(candidate => string.Equals(candidate.Name, tableName, StringComparison.Ordinal))
               ?? throw new InvalidDataException(
                   $"“{worksheetName}”工作表缺少“{tableName}”表格");
    }

    /// <summary>
    /// Drops trailing zeros and rounds to two decimals with invariant culture: 10 gives "10", 0.5
    /// gives "0.5", and 1.234 gives "1.23".
    /// </summary>
    private static string FormatSurvivalHeader(double value)
    {
        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }
}
