/*
 * Integration tests that seed throwaway SQLite account databases under a temporary root, call
 * sidecar export commands, then open the written workbooks with ClosedXML and check individual
 * cells. Each test creates a TempRoot and seeds databases through CreateAccountDb. It then calls
 * the shared SidecarFactory with a command name, the root path and an anonymous argument object.
 * It asserts on the returned JObject envelope (success, data, error.code) and on the file that was
 * produced. Relative paths in the arguments, such as sqliteRelPath and exportRelPath, are resolved
 * by the sidecar against the root path passed in.
 */
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrideRo.Tests;

/// <summary>
/// Sharing the "sidecar" xUnit collection keeps these tests from running in parallel with others in
/// that collection. The SidecarFactory fixture is injected through the primary constructor.
/// </summary>
[Collection("sidecar")]
public class ValuationWorkbookTests(SidecarFactory sidecar)
{
    /// <summary>
    /// 在 .workdata/accounts 下建一个账套库：IAM_BALANCE（12 月）、IAM_AUX_BALANCE、IAM_VOUCHER
    /// </summary>
    private static void CreateAccountDb(TempRoot root, string name, params (string Code, string Name, string Dc, string Mx, decimal End)[] balances)
    {
        // The tests later pass only the bare file name as sqliteRelPath, so the database must be
        // placed in .workdata/accounts under the root.
        var path = root.File(Path.Combine(".workdata", "accounts", name));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Pooling=False lets disposing the connection close the file, so nothing holds the
        // database open when the sidecar reads it or TempRoot deletes it.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        // The fixed seed gives account 2202 two auxiliary rows, 50000 and 30000, which add up to
        // the 80000 balance row in Balances. Only auxiliary item 1 gets a voucher. Every row is
        // for month '12'.
        command.CommandText = """
            CREATE TABLE IAM_BALANCE(ACC_CODE TEXT, ACC_NAME TEXT, ACC_DC TEXT, END_DC TEXT, ACC_MONTH TEXT, ISMX TEXT,
                TC_BEGIN_BALANCE REAL, TC_DR_AMT REAL, TC_CR_AMT REAL, TC_END_BALANCE REAL);
            CREATE TABLE IAM_AUX_BALANCE(ACC_CODE TEXT, AUX_ID INTEGER, AUX_DETAIL TEXT, ACC_MONTH TEXT, TC_END_BALANCE REAL);
            CREATE TABLE IAM_VOUCHER(ACC_CODE TEXT, AUX_ID INTEGER, DC TEXT, VOU_TYPE_CODE_MC TEXT, VOU_TYPE_ID TEXT, VOU_DATE TEXT, EXPLANNATION TEXT, INX INTEGER);
            INSERT INTO IAM_AUX_BALANCE VALUES ('2202', 1, '{"ITEM_NAME":"供应商甲"}', '12', 50000), ('2202', 2, '{"ITEM_NAME":"供应商乙"}', '12', 30000);
            INSERT INTO IAM_VOUCHER VALUES ('2202', 1, '贷', '记', '15', '2024-11-20', '采购原料', 1);
            """;
        foreach (var b in balances)
        {
            // Each tuple appends one INSERT that stores Dc as both ACC_DC and END_DC and zeroes
            // the begin, debit and credit amounts, so only the end balance carries data.
            command.CommandText += $"INSERT INTO IAM_BALANCE VALUES ('{b.Code}', '{b.Name}', '{b.Dc}', '{b.Dc}', '12', '{b.Mx}', 0, 0, 0, {b.End});";
        }
        // All the CREATE and INSERT statements run as one batch in a single ExecuteNonQuery call.
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Account 1002 is a non-detail parent (Mx "0") of 100201 and carries the same amount. Assets
    /// 12345.67 + 500000 = 512345.67 equal liabilities 80000 plus capital 432345.67.
    /// </summary>
    private static readonly (string, string, string, string, decimal)[] Balances =
    [
        ("1001", "库存现金", "借", "1", 12345.67m),
        ("1002", "银行存款", "借", "0", 500000m),
        ("100201", "工商银行", "借", "1", 500000m),
        ("2202", "应付账款", "贷", "1", 80000m),
        ("4001", "实收资本", "贷", "1", 432345.67m),
    ];

    [Fact]
    public async Task AssetDeclaration_export_fills_mapped_sheets_from_the_account_db()
    {
        using var root = new TempRoot();
        // Two extra detail accounts, 110101 and 152101, check that each code is written to exactly
        // one sheet.
        CreateAccountDb(root, "acc.sqlite", [.. Balances, ("110101", "股票", "借", "1", 3000m), ("152101", "出租房屋", "借", "1", 7000m)]);

        var result = await sidecar.InvokeAsync("AssetDeclarationExport", root.Path, new
        {
            sqliteRelPath = "acc.sqlite",
            exportRelPath = "archives/申报表.xlsm",
            accountName = "测试公司",
            accountYear = 2024,
            baselineDate = "2024-12-31",
            evaluatorOrg = "测试评估所"
        });

        // The outer success belongs to the sidecar envelope and data.success to the command
        // itself; both must be true.
        Assert.True((bool)result["success"]! && (bool)result["data"]!["success"]!, result.ToString());
        // Because baselineDate is supplied, no empty-baseline warning may appear.
        Assert.DoesNotContain(result["data"]!["warnings"]!, w => ((string)w!).Contains("评估基准日为空"));
        using var workbook = new XLWorkbook(root.File("archives/申报表.xlsm"));
        var cash = workbook.Worksheet("3-1-1现金");
        Assert.Equal(XLWorksheetVisibility.Visible, cash.Visibility);
        Assert.Equal("库存现金", cash.Cell(7, 2).GetString());
        Assert.Equal(12345.67, cash.Cell(7, 6).GetDouble());
        Assert.Equal(500000d, workbook.Worksheet("3-1-2银行存款").Cell(7, 7).GetDouble());
        // 交易性股票只进 3-2-1，不再同时计入其他货币资金
        Assert.Equal((3000d, true), (workbook.Worksheet("3-2-1交易性-股票").Cell(7, 7).GetDouble(), workbook.Worksheet("3-1-3其他货币资金").Cell(7, 2).IsEmpty()));
        // 投资性房地产 152101 不再同时计入其他权益工具投资
        Assert.True(workbook.Worksheet("4-5其他权益工具投资").Cell(7, 2).IsEmpty());

        // 辅助核算：应付账款按 AUX_DETAIL 的 ITEM_NAME 拆行，并带出最近一张凭证
        var payable = workbook.Worksheet("5-5应付账款");
        // The payable sheet gets one row per auxiliary item, starting at row 7. The voucher
        // explanation is checked only on row 7, because only item 1 has a voucher.
        Assert.Equal(("供应商甲", 50000d, "采购原料"), (payable.Cell(7, 2).GetString(), payable.Cell(7, 5).GetDouble(), payable.Cell(7, 4).GetString()));
        Assert.Equal(("供应商乙", 30000d), (payable.Cell(8, 2).GetString(), payable.Cell(8, 5).GetDouble()));

        var settings = workbook.Worksheet("参数设置");
        // Cells K5 to K7 of the settings sheet receive accountName, evaluatorOrg and accountYear.
        Assert.Equal(("测试公司", "测试评估所", 2024d), (settings.Cell("K5").GetString(), settings.Cell("K6").GetString(), settings.Cell("K7").GetDouble()));
        Assert.Equal("√", settings.Cell(5, 8).GetString());
        Assert.Equal("被评估单位：测试公司", workbook.Worksheet("表1资产评估结果汇总表").Cell("A4").GetString());
    }

    [Fact]
    public async Task AssetDeclaration_templateinfo_and_subjects_list_the_template_and_the_db()
    {
        using var root = new TempRoot();
        CreateAccountDb(root, "acc.sqlite", Balances);

        var info = await sidecar.InvokeAsync("AssetDeclarationExport", root.Path, new { action = "templateinfo" });
        var subjects = await sidecar.InvokeAsync("AssetDeclarationExport", root.Path, new { action = "subjects", sqliteRelPath = "acc.sqlite" });
        // This call omits sqliteRelPath, so it must fail with MISSING_PARAMETER.
        var missing = await sidecar.InvokeAsync("AssetDeclarationExport", root.Path, new { action = "export", exportRelPath = "x.xlsm" });

        Assert.Equal(84, (int)info["data"]!["detailSheetCount"]!);  // 模板中 3-1-1 至 6-8 的明细表
        Assert.Equal("3-1-1现金", (string)info["data"]!["sheets"]![0]!["sheetName"]!);
        // The expected list includes the parent 1002 and omits 4001, although 4001 is also in
        // IAM_BALANCE.
        Assert.Equal(new[] { "1001", "1002", "100201", "2202" }, subjects["data"]!["subjects"]!.Select(s => (string)s["ACC_CODE"]!));
        Assert.False((bool)missing["success"]!);
        Assert.Equal("MISSING_PARAMETER", (string)missing["error"]!["code"]!);
    }

    [Fact]
    public async Task DcfBase_export_fills_report_lines_scaled_by_amount_scale()
    {
        using var root = new TempRoot();
        // 带库存股（借方）且平衡的帐套：资产 512345.67 = 负债 80000 + 实收资本 442345.67 − 库存股 10000
        CreateAccountDb(root, "acc.sqlite", [.. Balances[..4], ("4001", "实收资本", "贷", "1", 442345.67m), ("4201", "库存股", "借", "1", 10000m)]);
        // The prior-year database holds only cash 1000 and notes receivable 2000, which become 1
        // and 2 after scaling by 0.001.
        CreateAccountDb(root, "prev.sqlite", ("1001", "库存现金", "借", "1", 1000m), ("1121", "应收票据", "借", "1", 2000m));

        var result = await sidecar.InvokeAsync("DcfBaseExport", root.Path, new
        {
            sqliteRelPath = "acc.sqlite",
            exportRelPath = "参数测算/DCF基础表.xlsx",
            accountName = "测试公司",
            accountYear = 2024,
            baselineDate = "2024-12-31",
            amountScale = 0.001,
            periodAccounts = "{\"前1年\":\"prev.sqlite\"}"
        });

        var data = result["data"]!;
        Assert.True((bool)data["success"]!, result.ToString());
        using var workbook = new XLWorkbook(root.File("参数测算/DCF基础表.xlsx"));
        var report = workbook.Worksheet("1报表");
        Assert.Equal("测试公司", report.Cell("F3").GetString());
        // 512345.67 × 0.001 = 512.34567, which the assertion expects to be stored rounded as
        // 512.35.
        Assert.Equal(512.35, report.Cell("F15").GetDouble());  // (12345.67 + 500000) × 0.001
        Assert.Equal(80d, report.Cell("F55").GetDouble());     // 贷方 80000，负债取正
        Assert.Equal(1d, report.Cell("E15").GetDouble());      // 前1年取自 periodAccounts 指定的帐套
        Assert.Equal((0d, 2d), (report.Cell("E17").GetDouble(), report.Cell("E18").GetDouble()));  // 应收票据只计入 R18，不计入衍生金融资产
        Assert.True(report.Cell("C15").IsEmpty());             // 前3年未配置，留空
        Assert.Equal(-10d, report.Cell("F82").GetDouble());    // 减：库存股 以负数写入
        Assert.Equal("平衡", report.Cell("F92").GetString());  // 模板的检查公式
        Assert.Equal(0.001, (double)data["amountScale"]!);
    }

    [Fact]
    public async Task DcfBase_templateinfo_and_subjects_list_the_template_and_the_db()
    {
        using var root = new TempRoot();
        CreateAccountDb(root, "acc.sqlite", Balances);

        var info = await sidecar.InvokeAsync("DcfBaseExport", root.Path, new { action = "templateinfo" });
        var subjects = await sidecar.InvokeAsync("DcfBaseExport", root.Path, new { action = "subjects", sqliteRelPath = "acc.sqlite" });
        var missing = await sidecar.InvokeAsync("DcfBaseExport", root.Path, new { action = "subjects" });

        Assert.Equal(98, (int)info["data"]!["lineCount"]!);  // 模板「1报表」A 列 R15 至 R122 的行次
        Assert.Equal("12", (string)subjects["data"]!["month"]!);
        // The count of 5 matches the five IAM_BALANCE rows seeded for month 12.
        Assert.Equal(5, (int)subjects["data"]!["count"]!);
        Assert.Equal("MISSING_PARAMETER", (string)missing["error"]!["code"]!);
    }

    [Fact]
    public async Task ClosedXmlSpreadsheetExport_writes_json_workbook_and_resaves_base64()
    {
        using var root = new TempRoot();
        // The JSON describes two sheets with 3 + 1 = 4 cells, plus a column width and a hidden
        // row; the cellCount assertion relies on these totals.
        var workbookJson = new JObject
        {
            ["formatVersion"] = 1,
            ["sheets"] = new JArray
            {
                new JObject
                {
                    ["name"] = "收入",
                    ["cells"] = new JArray
                    {
                        new JObject { ["row"] = 1, ["col"] = 1, ["value"] = "项目" },
                        new JObject { ["row"] = 2, ["col"] = 2, ["value"] = 1200.5 },
                        new JObject { ["row"] = 3, ["col"] = 2, ["formula"] = "=B2*2" }
                    },
                    ["columns"] = new JArray { new JObject { ["index"] = 1, ["width"] = 24 } },
                    ["rows"] = new JArray { new JObject { ["index"] = 4, ["hidden"] = true } }
                },
                new JObject { ["name"] = "成本", ["cells"] = new JArray { new JObject { ["row"] = 1, ["col"] = 1, ["value"] = true } } }
            }
        };

        var export = await sidecar.InvokeAsync("ClosedXmlSpreadsheetExport", root.Path, new { exportRelPath = "out/表.xlsx", workbookJson = workbookJson.ToString() });

        Assert.True((bool)export["success"]!, export.ToString());
        Assert.Equal((2, 4), ((int)export["data"]!["sheetCount"]!, (int)export["data"]!["cellCount"]!));
        using (var workbook = new XLWorkbook(root.File("out/表.xlsx")))
        {
            var income = workbook.Worksheet("收入");
            // The formula is sent as "=B2*2", but FormulaA1 reads it back without the leading
            // equals sign.
            Assert.Equal(("项目", 1200.5, "B2*2"), (income.Cell("A1").GetString(), income.Cell("B2").GetDouble(), income.Cell("B3").FormulaA1));
            Assert.Equal(24d, income.Column(1).Width);
            Assert.True(income.Row(4).IsHidden);
            Assert.True(workbook.Worksheet("成本").Cell("A1").GetBoolean());
        }

        // The second pass sends the saved file back as base64 and expects a re-saved copy with the
        // same sheets and values.
        var base64 = Convert.ToBase64String(File.ReadAllBytes(root.File("out/表.xlsx")));
        var normalized = await sidecar.InvokeAsync("ClosedXmlSpreadsheetExport", root.Path, new { exportRelPath = "out/副本.xlsx", workbookBase64 = base64 });
        // This export path points outside the root, so the call must fail.
        var outside = await sidecar.InvokeAsync("ClosedXmlSpreadsheetExport", root.Path, new { exportRelPath = "../逃逸.xlsx", workbookBase64 = base64 });

        Assert.True((bool)normalized["success"]!, normalized.ToString());
        Assert.Equal(2, (int)normalized["data"]!["sheetCount"]!);
        using (var copy = new XLWorkbook(root.File("out/副本.xlsx")))
        {
            Assert.Equal(1200.5, copy.Worksheet("收入").Cell("B2").GetDouble());
        }
        Assert.False((bool)outside["success"]!);
        // The check looks in the root's parent directory, where "../逃逸.xlsx" would have been
        // written.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(root.Path)!, "逃逸.xlsx")));
    }
}
