/*
 * Builds the 「1报表」 sheet of an embedded workbook template from account balances held in per-year
 * SQLite ledgers. Export fills the header cells, then resolves one ledger file for each of columns
 * C–F and calls FillPeriod. FillPeriod reads IAM_BALANCE through QueryBalances, keeps the target
 * month, converts leaf-account balances to signed values and sums them into each mapped template
 * row. Every period records its raw signed sums in the shared result.Lines, which
 * AppendBalanceCheckWarnings reads afterwards, so that check must run after all columns are
 * filled. QuerySubjects is a separate static helper that returns one month's rows as dictionaries.
 */
using System.Data;
using ClosedXML.Excel;
using BrideRo.Net.Data;
using BrideRo.Net.Utils;
using Microsoft.Data.Sqlite;

namespace BrideRo.Net.DcfBase;

/// <summary>
/// 自由现金流折现表「基础」sheet 导出服务。
/// 读取 accounts 目录下各年度帐套 sqlite 中 IAM_BALANCE 的 TC_END_BALANCE，
/// 按 lineId→科目编码前缀映射 汇总到 DcfBaseTemplate.xlsx 的「1报表」sheet。
/// </summary>
public sealed class DcfBaseExportService
{
    /// <summary>各帐套 sqlite 所在子目录。</summary>
    private const string AccountsSubDir = ".workdata/accounts";

    /// <summary>目标 sheet 名（DcfBaseTemplate.xlsx 里『1报表』）。</summary>
    private const string ReportSheetName = "1报表";

    /// <summary>
    /// Once inside the try block, any exception becomes a returned result with Success=false and
    /// the message in Error, so callers check Success rather than catching exceptions.
    /// </summary>
    public DcfBaseExportResult Export(string workroot, DcfBaseExportRequest req, TextWriter? log = null)
    {
        // 只用项目基本设置里的基准日；未设置则兜底帐套年度-12-31，并写告警。
        var baselineDate = !string.IsNullOrWhiteSpace(req.BaselineDate)
            ? req.BaselineDate!
            : $"{req.AccountYear}-12-31";

        // A zero or negative scale is replaced with 1/10000, so raw amounts are shown in units of
        // ten thousand. For example, 123456 is scaled to 12.3456 and later rounded to 12.35.
        var result = new DcfBaseExportResult
        {
            AccountName = req.AccountName,
            AccountYear = req.AccountYear,
            BaselineDate = baselineDate,
            AmountScale = req.AmountScale <= 0 ? 1.0 / 10000.0 : req.AmountScale,
        };

        // The warning is tied to the raw request field, not to baselineDate, because baselineDate
        // is always non-blank after the fallback.
        if (string.IsNullOrWhiteSpace(req.BaselineDate))
        {
            result.Warnings.Add($"项目基本设置中未设置基准日，使用帐套年度-12-31 兜底（{baselineDate}）。");
        }

        try
        {
            log?.WriteLine($"[DcfBaseExport] start: {req.AccountName} ({req.AccountYear}) sqlite={req.SqliteRelPath}");

            // This check sits inside the try, so a missing workroot produces a failed result
            // instead of an exception.
            if (string.IsNullOrWhiteSpace(workroot) || !Directory.Exists(workroot))
                throw new InvalidOperationException("workroot 不存在: " + workroot);

            // This applies both to an unparseable user date and to the fallback string. For
            // example, "2023-06-30" gives month 6, while "abc" gives December 31 of AccountYear
            // and month 12.
            if (!DateTime.TryParse(baselineDate, out var baseline))
            {
                baseline = new DateTime(req.AccountYear, 12, 31);
                result.Warnings.Add($"基准日 '{baselineDate}' 无法解析为日期，退回 {req.AccountYear}-12-31 取数。");
            }

            // The two-digit padding matters because FillPeriod matches ACC_MONTH by exact ordinal
            // text, so month 6 only matches rows stored as "06".
            var baseMonth = baseline.Month.ToString("D2");

            // 加载模板（嵌入资源）。
            using var templateStream = new MemoryStream(
                DcfBaseTemplateResources.LoadTemplate()
                ?? throw new InvalidOperationException("找不到嵌入资源 'Templates.DcfBaseTemplate.xlsx'，请确认 BrideRo.Net.csproj 已 <EmbeddedResource> 包含该模板。"));
            using var wb = new XLWorkbook(templateStream);
            // The sheet name must match exactly, with case-sensitive ordinal comparison.
            var report = wb.Worksheets.FirstOrDefault(ws => string.Equals(ws.Name, ReportSheetName, StringComparison.Ordinal))
                ?? throw new InvalidOperationException("模板中没有 '1报表' sheet，请检查 DcfBaseTemplate.xlsx。");

            // ── 表头（评估对象 / 基准日）─────────
            report.Cell(3, 6).Value = string.IsNullOrWhiteSpace(req.EvaluatedTarget) ? req.AccountName : req.EvaluatedTarget;
            // F5 receives a DateTime, not the text the user entered.
            report.Cell(5, 6).Value = baseline;   // 基准日

            // ── 帐套取数（C/D/E 三年年末 + F 基准那套）────────────────
            // C: 基准年 -3 年 12 月；D: -2 年 12 月；E: -1 年 12 月；F: 基准年 baseMonth
            var periodDefs = new (string Period, int Year, string Month, string? DefaultSqlite)[]
            {
                ("C", req.AccountYear - 3, "12",         req.PeriodAccounts != null && (req.PeriodAccounts.TryGetValue("C", out var s3) || req.PeriodAccounts.TryGetValue("前3年", out s3)) && !string.IsNullOrWhiteSpace(s3) ? s3 : null),
                ("D", req.AccountYear - 2, "12",         req.PeriodAccounts != null && (req.PeriodAccounts.TryGetValue("D", out var s2) || req.PeriodAccounts.TryGetValue("前2年", out s2)) && !string.IsNullOrWhiteSpace(s2) ? s2 : null),
                ("E", req.AccountYear - 1, "12",         req.PeriodAccounts != null && (req.PeriodAccounts.TryGetValue("E", out var s1) || req.PeriodAccounts.TryGetValue("前1年", out s1)) && !string.IsNullOrWhiteSpace(s1) ? s1 : null),
                ("F", req.AccountYear,     baseMonth,    req.PeriodAccounts != null && (req.PeriodAccounts.TryGetValue("F", out var s0) || req.PeriodAccounts.TryGetValue("基准年", out s0)) && !string.IsNullOrWhiteSpace(s0) ? s0 : req.SqliteRelPath),
            };

            // Each ledger path in periodDefs is relative to this accounts directory. FillPeriod
            // combines the two.
            var accountsRoot = Path.GetFullPath(Path.Combine(workroot, AccountsSubDir));

            // Each column looks up its ledger in PeriodAccounts by its letter first, then by its
            // Chinese alias. Only F falls back to SqliteRelPath. With AccountYear 2024, columns C,
            // D and E read month 12 of 2021–2023, and F reads baseMonth of 2024.
            foreach (var (period, year, month, sqliteRel) in periodDefs)
            {
                // A column without a ledger still gets a period entry, but it has no lines, and
                // its template cells are left as they were.
                if (string.IsNullOrWhiteSpace(sqliteRel))
                {
                    // 该列没配置帐套 —— 留空并提示。
                    result.Periods.Add(new DcfBasePeriodResult
                    {
                        Period = period, Year = year, Sqlite = null, Month = month, Warnings = { $"第{period}列（{year}年）未配置帐套，该列留空，请在生成后手工补录。" }
                    });
                    result.Warnings.Add($"第{period}列（{year}年12月）未配置帐套，该列留空。");
                    continue;
                }

                // FillPeriod writes the cells itself and also appends to result.Warnings and
                // result.Lines.
                var pr = FillPeriod(report, accountsRoot, sqliteRel, period, year, month, req, result, log);
                result.Periods.Add(pr);
            }

            // 资产负债表平衡性校验（C~F 列）。
            AppendBalanceCheckWarnings(result);

            // ── 输出 ───────────────────────────────────────────────
            if (string.IsNullOrWhiteSpace(req.ExportRelPath))
                throw new InvalidOperationException("ExportRelPath 未设置（前端必须给出以 / 开头的相对路径）");

            // Leading slashes are stripped and backslashes normalised. For example, "/out\\a.xlsx"
            // becomes "out/a.xlsx" before it is resolved under workroot.
            var relPath = req.ExportRelPath!.TrimStart('/', '\\').Replace('\\', '/');
            var fullPath = PathUtils.GetSafePath(workroot, relPath);

            var dir = Path.GetDirectoryName(fullPath);
            // Missing output folders are created so that SaveAs can write the file.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Success, ExportPath and ExportRelPath are set only after the save returns.
            wb.SaveAs(fullPath);
            result.ExportPath = fullPath;
            result.ExportRelPath = relPath;
            result.Success = true;

            log?.WriteLine($"[DcfBaseExport] done: {fullPath}, periods={result.Periods.Count}");
            return result;
        }
        catch (Exception ex)
        {
            // The partial result is returned as it stands, including any Periods, Lines and
            // Warnings gathered before the failure.
            result.Success = false;
            result.Error = ex.Message;
            log?.WriteLine($"[DcfBaseExport] FAILED: {ex}");
            return result;
        }
    }

    /// <summary>
    /// 资产负债表平衡性校验（C~F 四列）。用带符号数算：资产行、负债与权益行、
    /// 其余行（未结转损益）三者合计的绝对值 &gt; 0.5 则写告警（金额按 AmountScale 折算为万元显示）。
    /// </summary>
    private static void AppendBalanceCheckWarnings(DcfBaseExportResult result)
    {
        // Values are grouped per column key taken from SignedValuesByPeriod, so only columns where
        // FillPeriod actually wrote lines are checked. Formula rows carry no values and are
        // excluded.
        foreach (var g in result.Lines
            .Where(l => !l.IsFormula)
            .SelectMany(l => l.SignedValuesByPeriod.Keys.Select(k => (Key: k, Line: l)))
            .GroupBy(x => x.Key))
        {
            // SignedValuesByPeriod holds raw sums (debit positive, credit negative), not the
            // sign-flipped cell values. A balanced ledger therefore totals about zero. For
            // example, assets 1000, liabilities -600, equity -350 and unclosed P&L -50 give 0.
            decimal assets = 0m, liabAndEquity = 0m, equityTail = 0m;
            foreach (var item in g)
            {
                var l = item.Line;
                var val = l.SignedValuesByPeriod[g.Key];
                switch (l.Section)
                {
                    case "BS_A":
                        assets += val;
                        break;
                    case "BS_L":
                    case "BS_E":
                        liabAndEquity += val;
                        break;
                    default:
                        equityTail += val;   // 未结转损益，计入差额
                        break;
                }
            }
            var diffSigned = assets + liabAndEquity + equityTail;
            // The 0.5 tolerance applies to raw ledger units, before scaling.
            if (Math.Abs(diffSigned) > 0.5m)
            {
                // Export has already replaced a non-positive scale with 1/10000, so the 0.0001
                // branch matches that default.
                var scale = result.AmountScale <= 0 ? 0.0001m : (decimal)result.AmountScale;
                // Any key other than C, D or E is labelled as the base-year column.
                var pname = g.Key switch { "C" => "第C列（前3年）", "D" => "第D列（前2年）", "E" => "第E列（前1年）", _ => "第F列（基准年）" };
                // Liabilities plus equity is negated for display, so it reads as a positive amount
                // next to assets.
                result.Warnings.Add(
                    $"{pname}资产负债表不平衡：资产 {assets * scale:0.00} 万元 ≠ " +
                    $"负债+权益 {-liabAndEquity * scale:0.00} 万元" +
                    $"（未结转损益 {equityTail * scale:0.00} 万元已计入），差额 {diffSigned * scale:0.00} 万元。" +
                    $"请核对帐套数据/科目映射，或生成后手工调整（模板『1报表』R91/R92 有检查公式）。");
            }
        }
    }

    /// <summary>
    /// 填充一个年度列。
    /// </summary>
    private DcfBasePeriodResult FillPeriod(IXLWorksheet report, string accountsRoot, string sqliteRelPath,
        string periodKey, int year, string month, DcfBaseExportRequest req, DcfBaseExportResult result, TextWriter? log)
    {
        // Fills one column (C, D, E or F) for a single ledger and month. The returned entry counts
        // the lines written and totals the scaled cell values.
        var pr = new DcfBasePeriodResult { Period = periodKey, Year = year, Sqlite = sqliteRelPath, Month = month };

        // When the file is missing, the column's cells are not touched, so the template values
        // remain.
        var sqliteFull = Path.GetFullPath(Path.Combine(accountsRoot, sqliteRelPath));
        if (!File.Exists(sqliteFull))
        {
            pr.Warnings.Add($"找不到帐套 sqlite 数据库: {sqliteFull}，第{periodKey}列留空。");
            result.Warnings.Add($"第{periodKey}列（{year}年）帐套数据库不存在（{sqliteRelPath}），该列留空。");
            return pr;
        }

        // ── 读 IAM_BALANCE ─────────────────────────────────────────────────
        var balances = QueryBalances(sqliteFull);
        log?.WriteLine($"[DcfBaseExport] period {periodKey} ({year}, month {month}) rows={balances.Count}");

        // Rows of all months are loaded, and only the exact month text is kept. If a code appears
        // more than once in that month, only its first row is used.
        var monthRows = balances.Where(b => string.Equals(b.AccMonth, month, StringComparison.Ordinal)).ToList();
        if (monthRows.Count == 0)
        {
            pr.Warnings.Add($"帐套 {sqliteRelPath} 没有 {month} 月份余额数据，第{periodKey}列留空。");
            result.Warnings.Add($"第{periodKey}列（{year}年{month}月）在帐套 {sqliteRelPath} 中无余额数据，该列留空。");
            return pr;
        }

        // 各科目原始余额（含明细与汇总）
        var balanceByCode = monthRows.Where(b => !string.IsNullOrEmpty(b.AccCode))
            .GroupBy(b => b.AccCode).ToDictionary(g => g.Key, g => g.First().End, StringComparer.Ordinal);
        // 各科目带符号余额（按期末方向，缺省时按科目方向）
        var balanceLeafCodes = monthRows.Where(b => !string.IsNullOrEmpty(b.AccCode))
            .GroupBy(b => b.AccCode)
            .ToDictionary(g => g.Key,
                g => NormalizeSignedBalance(g.First().End, !string.IsNullOrWhiteSpace(g.First().EndDc) ? g.First().EndDc : g.First().AccDc),
                StringComparer.Ordinal);
        // 叶子科目：不作为其他编码的严格前缀
        var leafCodes = balanceByCode
            .Where(kv => IsLeafCode(balanceByCode.Keys, kv.Key))
            .Select(kv => kv.Key)
            .ToHashSet(StringComparer.Ordinal);

        // ── 逐行汇总 ─────────────────────────────────────────────
        foreach (var line in DcfBaseLineMappings.Lines)
        {
            // Formula rows are skipped so the template's totals and subtotals keep their formulas.
            if (line.IsFormula) continue;

            // 当前映射：用户请求覆盖，否则用默认
            var codes = (req.LineMappings != null && req.LineMappings.TryGetValue(line.LineId, out var userCodes))
                ? (userCodes ?? Array.Empty<string>())
                : line.AccountPrefixes;

            var items = new HashSet<string>(StringComparer.Ordinal);
            var sum = 0m;
            foreach (var code in codes)
            {
                // Blank prefixes are ignored, so a user mapping of empty strings writes a zero.
                if (string.IsNullOrWhiteSpace(code)) continue;

                // Prefixes match only leaf codes, meaning codes this month that are not a strict
                // prefix of another code present. Parent summary accounts are therefore not added
                // on top of their children. For example, with 1122, 112201 and 112202 present,
                // prefix 1122 hits only 112201 and 112202.
                var hits = leafCodes.Where(lc => lc.StartsWith(code, StringComparison.Ordinal)).ToList();
                if (hits.Count == 0)
                {
                    // Only the first 20 period warnings are kept, which limits noise from large
                    // mappings.
                    if (pr.Warnings.Count < 20)
                        pr.Warnings.Add($"第{periodKey}列行「{line.LineName}」编码 {code} 无命中末级科目。");
                    continue;
                }

                // The items set counts each leaf once even when prefixes overlap; "1002" and
                // "100201" both hit 100201, but it is added once. Each value is the absolute
                // balance, negated when END_DC (or ACC_DC if END_DC is blank) is neither 借 nor 1.
                foreach (var hit in hits)
                    if (items.Add(hit))
                        sum += balanceLeafCodes[hit];
            }

            // 写入 C/D/E/F 列。
            var col = periodKey switch { "C" => 3, "D" => 4, "E" => 5, _ => 6 };
            // 带正负号：
            // - 资产类（BS_A）：借方记 +
            // - 负债（BS_L）与权益（BS_E）：贷方余额为负，直接取负
            // - 其余（利润表等）科目：取绝对值
            var signed = line.Section switch
            {
                "BS_A"     => sum,
                "BS_L"     => -sum,
                "BS_E"     => -sum,
                _          => Math.Abs(sum),
            };
            // Rounding uses decimal's default midpoint-to-even rule. For example, a liability sum
            // of -1234567 flips to 1234567, is scaled to 123.4567 and is written as 123.46.
            var cellValue = Math.Round(signed * (decimal)result.AmountScale, 2);
            // This overwrites whatever the template holds in that cell.
            report.Cell(line.Row, col).Value = cellValue;

            // 记录行结果
            var existing = result.Lines.FirstOrDefault(l => l.LineId == line.LineId);
            // result.Lines is shared across periods. The first filled period creates the entry,
            // and later periods add their values to it.
            if (existing == null)
            {
                existing = new DcfBaseLineFillResult
                {
                    LineId = line.LineId,
                    LineName = line.LineName,
                    Row = line.Row,
                    Section = line.Section,
                    Category = line.Category,
                    IsFormula = line.IsFormula,
                    HasMapping = codes.Length > 0 || (req.LineMappings != null && req.LineMappings.ContainsKey(line.LineId)),
                };
                result.Lines.Add(existing);
            }
            // HasMapping stays true once any period had prefixes. An override with an empty list
            // also counts as mapped.
            existing.HasMapping = existing.HasMapping || codes.Length > 0 || (req.LineMappings != null && req.LineMappings.ContainsKey(line.LineId));
            existing.ValuesByPeriod[periodKey] = cellValue;
            // The unflipped, unscaled sum is kept for the balance check.
            existing.SignedValuesByPeriod[periodKey] = sum;

            // 记录哪些科目参与当期汇总（供诊断）
            foreach (var hit in items) existing.MatchedAccCodes.Add(hit);

            pr.LinesWritten++;
            // This adds rounded scaled cell values, including absolute-value P&L rows, so it is
            // not a balance total.
            pr.TotalBookValue += cellValue;
        }

        return pr;
    }

    /// <summary>是否借方方向：缺方向信息时视为借，「借」或「1」为借方。</summary>
    private static bool IsDebitDirection(string? accDc)
    {
        // Blank direction is treated as debit, so such balances stay positive.
        if (string.IsNullOrWhiteSpace(accDc)) return true;   // 缺方向信息时默认借
        return accDc == "借" || accDc == "1";
    }

    /// <summary>
    /// Only the magnitude of the stored balance is used, and the direction decides the sign. For
    /// example, -50 with 借 gives 50, and 50 with 贷 gives -50.
    /// </summary>
    private static decimal NormalizeSignedBalance(decimal balance, string? endDc)
    {
        // 借方余额取正、贷方余额取负。
        if (!IsDebitDirection(endDc))
        {
            return -Math.Abs(balance);
        }

        return Math.Abs(balance);
    }

    /// <summary>是否「叶子」科目：本集合中不存在以它为严格前缀的另一编码。</summary>
    private static bool IsLeafCode(IEnumerable<string> allCodes, string code)
    {
        // The check scans every code, so building the leaf set costs about n² comparisons for n
        // codes in the month. For example, 1001 is not a leaf if 100101 exists.
        foreach (var other in allCodes)
        {
            if (other.Length > code.Length && other.StartsWith(code, StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /// <summary>
    /// 读取帐套 IAM_BALANCE 中的期末余额：<see cref="BalanceRow.End"/> 对应 TC_END_BALANCE。
    /// </summary>
    private static List<BalanceRow> QueryBalances(string dbPath)
    {
        SqliteInitializer.Initialize(null, false);
        var rows = new List<BalanceRow>();
        // The connection is read-only and unpooled, so the file is released when the connection is
        // disposed.
        var connStr = new SqliteConnectionStringBuilder { DataSource = dbPath, Pooling = false, Mode = SqliteOpenMode.ReadOnly }.ToString();
        using var conn = new SqliteConnection(connStr);
        conn.Open();
        // The busy timeout makes reads wait up to 5000 ms when another connection holds a lock.
        using (var pragma = conn.CreateCommand()) { pragma.CommandText = "PRAGMA busy_timeout=5000;"; pragma.ExecuteNonQuery(); }
        // A ledger without the table yields no rows, which FillPeriod reports as having no month
        // data.
        if (!TableExists(conn, "IAM_BALANCE")) return rows;

        // NULL balances read as 0. All months are fetched, and the month is filtered in memory by
        // the caller.
        using var cmd = new SqliteCommand(@"
                SELECT ACC_CODE, ACC_DC, END_DC, ACC_MONTH, ISMX,
                       IFNULL(TC_END_BALANCE,0) AS TC_END_BALANCE
                FROM IAM_BALANCE
                ORDER BY ACC_CODE, ACC_MONTH;
            ", conn);
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            // Null columns become empty strings, so missing direction text falls through to the
            // debit default.
            rows.Add(new BalanceRow
            {
                AccCode = r["ACC_CODE"]?.ToString() ?? "",
                AccDc = r["ACC_DC"]?.ToString() ?? "",
                EndDc = r["END_DC"]?.ToString() ?? "",
                AccMonth = r["ACC_MONTH"]?.ToString() ?? "",
                IsMx = (r["ISMX"]?.ToString() ?? "") == "1",
                End = ParseDecimal(r["TC_END_BALANCE"]),
            });
        }
        return rows;
    }

    /// <summary>
    /// Holds one IAM_BALANCE record, with End taken from TC_END_BALANCE.
    /// </summary>
    private sealed class BalanceRow
    {
        public string AccCode { get; set; } = "";
        public string AccDc { get; set; } = "";
        public string EndDc { get; set; } = "";
        public string AccMonth { get; set; } = "";
        public bool IsMx { get; set; }
        public decimal End { get; set; }
    }

    private static bool TableExists(SqliteConnection conn, string name)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=$name";
        cmd.Parameters.AddWithValue("$name", name);
        // A count above zero means a table with that exact name exists in sqlite_master.
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) > 0;
    }

    /// <summary>
    /// Text that does not parse with the current culture's number format yields 0, not an error.
    /// </summary>
    private static decimal ParseDecimal(object? value)
    {
        if (value == null || value is DBNull) return 0m;
        return decimal.TryParse(value.ToString(), out var d) ? d : 0m;
    }

    // ── 静态工具 ────────────────────────────────────────────────────────

    /// <summary>
    /// 供面板查「<paramref name="sqliteFullPath"/> 这份帐套在 <paramref name="month"/> 月的全部科目余额」的辅助方法。
    /// 给控制器复用，避免把 SQLite 逻辑散落到 Controller。
    /// </summary>
    public static List<Dictionary<string, object>> QuerySubjects(string sqliteFullPath, string month)
    {
        // Unlike QueryBalances, this filters the month in SQL, has no table check and sets no busy
        // timeout, so SQLite errors reach the caller. ACC_MONTH is echoed back from the argument.
        var list = new List<Dictionary<string, object>>();
        var connStr = new SqliteConnectionStringBuilder { DataSource = sqliteFullPath, Mode = SqliteOpenMode.ReadOnly }.ToString();
        using var conn = new SqliteConnection(connStr);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
                SELECT ACC_CODE, ACC_NAME, ACC_DC, END_DC, ISMX, TC_END_BALANCE
                FROM IAM_BALANCE
                WHERE ACC_MONTH = $month
                ORDER BY ACC_CODE";
        cmd.Parameters.AddWithValue("$month", month);
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read())
        {
            list.Add(new Dictionary<string, object>
            {
                ["ACC_CODE"] = rdr["ACC_CODE"]?.ToString() ?? "",
                ["ACC_NAME"] = rdr["ACC_NAME"]?.ToString() ?? "",
                ["ACC_DC"] = rdr["ACC_DC"]?.ToString() ?? "",
                ["END_DC"] = rdr["END_DC"]?.ToString() ?? "",
                ["ISMX"] = rdr["ISMX"]?.ToString() ?? "0",
                ["TC_END_BALANCE"] = rdr["TC_END_BALANCE"] is DBNull ? 0m : Convert.ToDecimal(rdr["TC_END_BALANCE"]),
                ["ACC_MONTH"] = month,
            });
        }
        return list;
    }
}
