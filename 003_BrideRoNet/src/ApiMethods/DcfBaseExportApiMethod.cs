/*
 * Routes a DCF base-table API call on its "action" parameter. "export" builds a request from
 * parameters and optional JSON overrides, runs DcfBaseExportService, and returns its result fields
 * with the captured log. "templateinfo" lists the static line mappings and the four period columns
 * C to F. "subjects" opens an accounts SQLite file read-only and lists the subjects for one month.
 * Exceptions thrown in any branch are caught in Execute and returned as a system error result,
 * while malformed override JSON is only logged.
 */
using System.Text.Json;
using BrideRo.Net.DcfBase;
using BrideRo.Net.Models;
using BrideRo.Net.Utils;

namespace BrideRo.Net.ApiMethods;

/// <summary>
/// DCF 计算（稳健版）底稿 —— 基础表（1报表）导出。
///
/// 按「收益法底稿（空表，非整年度）V5.2.xlsx」的1报表结构，将会计核算
/// SQLite 数据库中的科目、金额填入新文件（按行映射，借方/贷方加减规则制表）。
/// </summary>
[ApiMethod("DcfBaseExport", Description = "Generate DCF base table (fill 1报表 of income-approach working paper) with account balances.", Module = "DcfBase")]
public class DcfBaseExportApiMethod : ApiMethodBase
{
    /// <summary>
    /// Shared by the periodAccounts and lineMappings parses in DoExport.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpt =
        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };

    public override object Execute(string workroot, dynamic parameters)
    {
        try
        {
            // The action defaults to "export" and is lower-cased before matching, so
            // "TemplateInfo" also works. An unrecognised value returns an INVALID_PARAMETERS
            // result rather than throwing.
            string action = ParameterHelper.GetStringValue(parameters, "action", "export");
            return action.ToLowerInvariant() switch
            {
                "export"       => DoExport(workroot, parameters),
                "templateinfo" => GetTemplateInfo(),
                "subjects"     => GetSubjects(workroot, parameters),
                _              => FailResult("INVALID_PARAMETERS", $"Unknown action: {action}", null, null)
            };
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[DcfBaseExportApiMethod] FAILED: {ex}");
            // Exceptions raised inside the export service or the SQLite queries also end up here,
            // so callers get a result object instead of an exception.
            return SystemErrorResult(ex.Message, ex.StackTrace, null);
        }
    }

    private UnifiedResponse DoExport(string workroot, dynamic parameters)
    {
        // AccountYear defaults to the current calendar year. AmountScale defaults to 0.0001, and
        // templateinfo reports the unit as 万元.
        var request = new DcfBaseExportRequest
        {
            SqliteRelPath = ParameterHelper.GetStringValue(parameters, "sqliteRelPath"),
            AccountName = ParameterHelper.GetStringValue(parameters, "accountName"),
            AccountYear = ParameterHelper.GetIntValue(parameters, "accountYear", DateTime.Now.Year),
            BaselineDate = ParameterHelper.GetStringValue(parameters, "baselineDate"),
            EvaluatedTarget = ParameterHelper.GetStringValue(parameters, "evaluatedTarget"),
            ExportRelPath = ParameterHelper.GetStringValue(parameters, "exportRelPath"),
            AmountScale = ParameterHelper.GetDoubleValue(parameters, "amountScale", 0.0001),
        };

        // Only these two paths are required, and they are checked before any JSON is parsed.
        if (string.IsNullOrWhiteSpace(request.SqliteRelPath))
            return FailResult("MISSING_PARAMETER", "sqliteRelPath is required (relative to .workdata/accounts)");
        if (string.IsNullOrWhiteSpace(request.ExportRelPath))
            return FailResult("MISSING_PARAMETER", "exportRelPath is required (relative to workroot, e.g. 参数测算/DCF基础表-XX.xlsx)");

        // periodAccounts: { "前3年":"2024-12", "前2年":"2025-12", "前1年":"2026-03", "基准年":"2026-06" }
        if (ParameterHelper.HasParameter(parameters, "periodAccounts"))
        {
            string? paJson = ParameterHelper.GetStringValue(parameters, "periodAccounts");
            if (!string.IsNullOrWhiteSpace(paJson))
            {
                // If parsing fails, PeriodAccounts stays unset and the export still runs; the log
                // message says only the base year is then filled.
                try { request.PeriodAccounts = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(paJson, JsonOpt); }
                catch (Exception ex) { Console.WriteLine($"[DcfBaseExportApiMethod] periodAccounts 解析失败（忽略，仅基准年取数）: {ex.Message}"); }
            }
        }
        // lineMappings: { "A3":["11012","11004"], "A46":[...] } （可选覆盖）
        if (ParameterHelper.HasParameter(parameters, "lineMappings"))
        {
            string? lmJson = ParameterHelper.GetStringValue(parameters, "lineMappings");
            if (!string.IsNullOrWhiteSpace(lmJson))
            {
                // If parsing fails, LineMappings stays unset and the export falls back to the
                // default mappings, as the log message states.
                try { request.LineMappings = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string[]>>(lmJson, JsonOpt); }
                catch (Exception ex) { Console.WriteLine($"[DcfBaseExportApiMethod] lineMappings 解析失败（忽略，按默认映射导出）: {ex.Message}"); }
            }
        }

        var svc = new DcfBaseExportService();
        // The service writes its progress here, so the same text can be printed to the console and
        // returned in the Log field.
        var sb = new StringWriter();
        var result = svc.Export(workroot, request, sb);
        var log = sb.ToString();
        Console.WriteLine(log);

        // This is a success response even when result.Success is false, so callers must read the
        // inner Success and Error fields.
        return SuccessResult(new
        {
            result.Success, result.Error, result.ExportPath, result.ExportRelPath,
            result.AccountName, result.AccountYear, result.BaselineDate, result.AmountScale,
            result.Periods, result.Lines, result.Warnings, Log = log
        });
    }

    /// <summary>返回 DCF 基础表可用的科目行映射说明（1报表行 → 会计科目）。</summary>
    private UnifiedResponse GetTemplateInfo()
    {
        // The projection is lazy, so Count() and the later serialization each enumerate
        // DcfBaseLineMappings.Lines.
        var lines = DcfBaseLineMappings.Lines.Select(m => new
        {
            lineId = m.LineId,
            row = m.Row,
            lineName = m.LineName,
            section = m.Section,
            category = m.Category,
            isFormula = m.IsFormula,
            accountPrefixes = m.AccountPrefixes
        });
        return SuccessResult(new
        {
            templateFile = "1@收益法底稿（空表，非整年度）V5.2.xlsx",
            sheet = "1报表",
            unit = "万元",
            periods = new[]
            {
                new { period = "C", label = "前3年（12月末）" },
                new { period = "D", label = "前2年（12月末）" },
                new { period = "E", label = "前1年（12月末）" },
                new { period = "F", label = "基准年（基准日月末）" },
            },
            lineCount = lines.Count(),
            lines
        });
    }

    /// <summary>查询帐套数据库中有发生额的科目（科目编码、名称、月份发生额、期初），便于核查取数范围。</summary>
    private UnifiedResponse GetSubjects(string workroot, dynamic parameters)
    {
        string? sqliteRelPath = ParameterHelper.GetStringValue(parameters, "sqliteRelPath");
        if (string.IsNullOrWhiteSpace(sqliteRelPath))
            return FailResult("MISSING_PARAMETER", "sqliteRelPath is required (relative to .workdata/accounts)");

        // Both paths are normalised with GetFullPath so that ".." segments are resolved before the
        // containment check.
        var accountsRoot = Path.GetFullPath(Path.Combine(workroot, ".workdata/accounts"));
        var sqlitePath = Path.GetFullPath(Path.Combine(workroot, ".workdata/accounts", sqliteRelPath));
        var relToAccounts = Path.GetRelativePath(accountsRoot, sqlitePath);
        // For example, a sqliteRelPath of "../x.db" resolves outside the accounts folder, its
        // relative path starts with "..", and it is rejected. A rooted relative path means the
        // target lies on a different root, and it is rejected too.
        if (relToAccounts == ".."
            || relToAccounts.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || relToAccounts.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
            || Path.IsPathRooted(relToAccounts))
            return FailResult("INVALID_PARAMETERS", "sqliteRelPath must be inside .workdata/accounts");
        if (!File.Exists(sqlitePath))
            return FailResult("FILE_NOT_FOUND", $"找不到帐套 sqlite 数据库: {sqlitePath}");

        string? month = ParameterHelper.GetStringValue(parameters, "month", "");
        if (string.IsNullOrWhiteSpace(month))
        {
            // A read-only connection is used just to find the latest month in IAM_BALANCE. It is
            // disposed at the end of this block, before QuerySubjects opens its own connection.
            using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={sqlitePath};Mode=ReadOnly");
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT MAX(ACC_MONTH) FROM IAM_BALANCE";
            month = cmd.ExecuteScalar()?.ToString() ?? "12";
        }

        // The month is passed on as a string, either as the caller supplied it or as read from the
        // database.
        var list = DcfBaseExportService.QuerySubjects(sqlitePath, month);
        return SuccessResult(new { count = list.Count, month, subjects = list });
    }
}
