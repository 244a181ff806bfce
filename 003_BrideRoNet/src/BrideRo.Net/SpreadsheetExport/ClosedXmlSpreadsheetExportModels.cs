namespace BrideRo.Net.SpreadsheetExport;

/// <summary>
/// ClosedXML JSON 表格导出请求：由 <c>spreadsheet-edit</c> 回传的 <c>exportData</c> 反序列化并写盘。
/// </summary>
public sealed class ClosedXmlSpreadsheetExportRequest
{
    /// <summary>相对 workroot 的目标路径（规范化后 / 分隔）</summary>
    public string ExportRelPath { get; set; } = string.Empty;

    /// <summary>完整工作簿 JSON（formatVersion、sheets、cells、行列元数据等）</summary>
    public string WorkbookJson { get; set; } = string.Empty;
}

/// <summary>
/// ClosedXML 导出结果：供调试与管线返回。
/// </summary>
public sealed class ClosedXmlSpreadsheetExportResult
{
    /// <summary>绝对路径</summary>
    public string ExportPath { get; set; } = string.Empty;

    /// <summary>相对 workroot 的路径（规范化分隔符）</summary>
    public string ExportRelPath { get; set; } = string.Empty;

    /// <summary>导出工作表数量</summary>
    public int SheetCount { get; set; }

    /// <summary>导出单元格总数（跨全部工作表，含未设值占位）</summary>
    public int CellCount { get; set; }
}
