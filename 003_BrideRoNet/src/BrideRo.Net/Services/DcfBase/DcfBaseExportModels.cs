/*
 * Plain property bags for a DCF base export. The request holds the account year, baseline date,
 * evaluated target, optional per-period account and line-mapping dictionaries, relative paths and
 * an amount scale. The result echoes several of these and adds success, error, paths, per-period
 * and per-line outcomes, warnings and a log.
 */
using System.Collections.Generic;

namespace BrideRo.Net.DcfBase;

public sealed class DcfBaseExportRequest
{
    public int AccountYear { get; set; }
    public string BaselineDate { get; set; }
    public string EvaluatedTarget { get; set; }
    public Dictionary<string, string>? PeriodAccounts { get; set; }
    public Dictionary<string, string[]>? LineMappings { get; set; }
    public string SqliteRelPath { get; set; } = "";
    public string AccountName { get; set; } = "";
    public string ExportRelPath { get; set; } = "";
    /// <summary>
    /// Both request and result default this to 0.0001 when the caller leaves it unset.
    /// </summary>
    public double AmountScale { get; set; } = 0.0001;
}

public sealed class DcfBaseExportResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? ExportPath { get; set; }
    public string? ExportRelPath { get; set; }
    public int AccountYear { get; set; }
    public string BaselineDate { get; set; }
    public string AccountName { get; set; } = "";
    public double AmountScale { get; set; } = 0.0001;
    public List<DcfBasePeriodResult> Periods { get; set; } = [];
    public List<DcfBaseLineFillResult> Lines { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public string? Log { get; set; }
}
