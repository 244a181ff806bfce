/*
 * Each xUnit test calls an ExcelHelperClass method through sidecar.InvokeAsync, passing base64
 * workbook content, or posts to the /api/spreadsheet routes. It then checks the JSON reply or the
 * file returned. Ledger builds a known workbook in memory with ClosedXML, so each assertion can
 * target exact cells. ReadXlsx turns base64 results back into a workbook. Tests that invoke
 * helpers each create and dispose their own TempRoot.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrideRo.Tests;

/// <summary>
/// 电子表格：ExcelHelperClass（经 /api/dotnet/invoke 反射调用）与 /api/spreadsheet 路由
/// </summary>
[Collection("sidecar")]
public class SpreadsheetTests(SidecarFactory sidecar)
{
    /// <summary>
    /// One sheet, 表1, with three rows. The last row holds the formula =B2*2 with a cached value of
    /// 6, which the tests expect back both in the xlsx and in the CSV.
    /// </summary>
    private const string WorkbookJson =
        "{\"Workbook\":{\"sheets\":[{\"name\":\"表1\",\"rows\":[{\"cells\":[{\"value\":\"名称\"},{\"value\":\"数量\"}]}," +
        "{\"cells\":[{\"value\":\"甲\"},{\"value\":\"3\"}]},{\"cells\":[{\"value\":\"合计\"},{\"formula\":\"=B2*2\",\"value\":\"6\"}]}]}]}}";

    // 标题（合并）、序号表头、明细行（金额用内置格式 4 "#,##0.00"）、合计行；可另加一张表、标题旁的日期
    private static byte[] Ledger(string sheet, string[] items, string? extraSheet = null, DateTime? date = null)
    {
        // Fixed layout: row 1 holds the title merged over A1:C1 and row 2 the headers. Items start
        // at row 3, and 合计 sits just below the last item. With two items, the items fill rows 3–4
        // and 合计 sits in row 5.
        using var workbook = new XLWorkbook();
        var ws = workbook.Worksheets.Add(sheet);
        ws.Cell(1, 1).Value = "资产明细表";
        ws.Range(1, 1, 1, 3).Merge();
        ws.Cell(2, 1).Value = "序号";
        ws.Cell(2, 2).Value = "名称";
        ws.Cell(2, 3).Value = "金额";
        for (int i = 0; i < items.Length; i++)
        {
            ws.Cell(3 + i, 1).Value = i + 1;
            ws.Cell(3 + i, 2).Value = items[i];
            // Amounts are 100 times the serial number, so the second item is 200.
            ws.Cell(3 + i, 3).Value = (i + 1) * 100;
            ws.Cell(3 + i, 3).Style.NumberFormat.NumberFormatId = 4;
        }
        ws.Cell(3 + items.Length, 1).Value = "合计";
        if (date != null)
        {
            ws.Cell(1, 4).Value = date.Value; // ClosedXML 给内置日期格式 14
        }
        if (extraSheet != null)
        {
            // Puts 备注 in A1 of the extra sheet. The merge test checks later that this cell comes
            // through unchanged.
            workbook.Worksheets.Add(extraSheet).Cell(1, 1).Value = "备注";
        }
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    private static XLWorkbook ReadXlsx(string base64) => new(new MemoryStream(Convert.FromBase64String(base64)));

    [Fact]
    public async Task ExceltoJson_returns_first_sheet_rows_keyed_by_header()
    {
        // The result rows are keyed by the first row's text where it exists, so column A's key is
        // the merged title. Columns B and C keep their letters. rows[0] is the header row, and
        // rows[2] is the second item, 车辆 with 200.
        using var root = new TempRoot();
        var result = await sidecar.InvokeAsync("ExcelHelperClass.ExceltoJson", root.Path,
            new { content = Convert.ToBase64String(Ledger("明细", ["房屋", "车辆"])), fileName = "a.xlsx" });

        Assert.True((bool)result["success"]!);
        var rows = (JArray)JObject.Parse((string)result["message"]!)["明细"]!;
        Assert.Equal("序号", (string)rows[0]["资产明细表"]!);
        Assert.Equal("车辆", (string)rows[2]["B"]!);
        Assert.Equal(200, (int)rows[2]["C"]!);
    }

    [Fact]
    public async Task ExcelsAutoMerage_appends_rows_before_the_total_and_leaves_skipped_sheets_out()
    {
        using var root = new TempRoot();
        // File a has 房屋 and 车辆, file b has 设备, and both have a sheet named 明细. The merged 明细 must
        // list the three items in rows 3–5 and push 合计 down to row 6. 填表说明 is named in
        // skipsheetnames, so it must be absent.
        var result = await sidecar.InvokeAsync("ExcelHelperClass.ExcelsAutoMerage", root.Path, new
        {
            files = new[]
            {
                new { filename = "a.xlsx", content = Convert.ToBase64String(Ledger("明细", ["房屋", "车辆"], extraSheet: "编制说明")) },
                new { filename = "b.xlsx", content = Convert.ToBase64String(Ledger("明细", ["设备"], extraSheet: "填表说明")) }
            },
            skipsheetnames = new[] { "填表说明" },
            skipsheetnamekeywords = Array.Empty<string>()
        });

        var merged = JObject.Parse((string)result["message"]!);
        Assert.Equal("xlsx", (string)merged["filetype"]!);
        using var workbook = ReadXlsx((string)merged["content"]!);
        Assert.False(workbook.Worksheets.Contains("填表说明"));
        var ws = workbook.Worksheet("明细");
        Assert.Equal(["房屋", "车辆", "设备"], Enumerable.Range(3, 3).Select(r => ws.Cell(r, 2).GetString()));
        Assert.Equal("合计", ws.Cell(6, 1).GetString());
        // 基础文件里没有“序号/合计”的表原样保留，首行不被占位文字覆盖
        Assert.Equal("备注", workbook.Worksheet("编制说明").Cell(1, 1).GetString());
    }

    [Fact]
    public async Task SpreadSheetOpen_turns_an_xlsx_into_workbook_json()
    {
        using var root = new TempRoot();
        var result = await sidecar.InvokeAsync("ExcelHelperClass.SpreadSheetOpen", root.Path,
            new { content = Convert.ToBase64String(Ledger("明细", ["房屋"], date: new DateTime(2024, 3, 5))), fileName = "a.xlsx" });

        var sheet = JObject.Parse((string)result["message"]!)["Workbook"]!["sheets"]![0]!;
        Assert.Equal("明细", (string)sheet["name"]!);
        var title = sheet["rows"]![0]!["cells"]![0]!;
        Assert.Equal("资产明细表", (string)title["value"]!);
        // The A1:C1 merge is reported as colSpan 3 on the first cell.
        Assert.Equal(3, (int)title["colSpan"]!);
        Assert.Equal("房屋", (string)sheet["rows"]![2]!["cells"]![1]!["value"]!);
        Assert.Equal("#,##0.00", (string)sheet["rows"]![2]!["cells"]![2]!["format"]!);
        // The cell is picked by its index field rather than its array position. Index 3 is column
        // D.
        var date = sheet.SelectToken("rows[0].cells[?(@.index == 3)]")!;
        Assert.Equal(new DateTime(2024, 3, 5).ToOADate(), (double)date["value"]!);
        // Built-in format 14 comes back as the pattern mm-dd-yy, and the value as its OLE
        // Automation date number.
        Assert.Equal("mm-dd-yy", (string)date["format"]!);

        // 原样存回：日期仍是带日期格式的数字，金额仍是内置格式
        var saved = JObject.Parse((string)(await sidecar.InvokeAsync("ExcelHelperClass.SpreadSheetToExcel", root.Path,
            new { fileName = "a.xlsx", JSONData = (string)result["message"]! }))["message"]!);
        using var workbook = ReadXlsx((string)saved["content"]!);
        var ws = workbook.Worksheet("明细");
        Assert.Equal(new DateTime(2024, 3, 5), ws.Cell(1, 4).GetDateTime());
        Assert.Equal(4, ws.Cell(3, 3).Style.NumberFormat.NumberFormatId);
    }

    [Fact]
    public async Task SpreadSheetToExcel_saves_xlsx_and_honours_csv_save_type()
    {
        using var root = new TempRoot();
        var xlsx = JObject.Parse((string)(await sidecar.InvokeAsync("ExcelHelperClass.SpreadSheetToExcel", root.Path,
            new { fileName = "t.xlsx", JSONData = WorkbookJson }))["message"]!);
        Assert.Equal("xlsx", (string)xlsx["filetype"]!);
        using (var workbook = ReadXlsx((string)xlsx["content"]!))
        {
            var ws = workbook.Worksheet("表1");
            // B3 holds the formula, and its cached value of 6 must be readable as a number.
            Assert.Equal(3, ws.Cell(2, 2).GetDouble());
            Assert.Equal(6, ws.Cell(3, 2).GetDouble());
        }

        var csv = JObject.Parse((string)(await sidecar.InvokeAsync("ExcelHelperClass.SpreadSheetToExcel", root.Path,
            new { fileName = "t.csv", JSONData = WorkbookJson, saveType = "Csv" }))["message"]!);
        Assert.Equal("csv", (string)csv["filetype"]!);
        // Any leading byte-order mark is trimmed before comparing. Rows are expected to end in
        // CRLF, with the formula cell written as its value 6.
        var text = Encoding.UTF8.GetString(Convert.FromBase64String((string)csv["content"]!)).TrimStart('\uFEFF');
        Assert.Equal("名称,数量\r\n甲,3\r\n合计,6\r\n", text);
    }

    [Fact]
    public async Task Open_route_returns_the_workbook_of_an_uploaded_xlsx()
    {
        using var client = sidecar.CreateClient();
        using var form = new MultipartFormDataContent();
        // The upload goes in the multipart field named file.
        form.Add(new ByteArrayContent(Ledger("明细", ["房屋"])), "file", "a.xlsx");
        var response = await client.PostAsync("/api/spreadsheet/Open", form);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var sheet = JObject.Parse(await response.Content.ReadAsStringAsync())["Workbook"]!["sheets"]![0]!;
        Assert.Equal("房屋", (string)sheet["rows"]![2]!["cells"]![1]!["value"]!);
        Assert.Equal("#,##0.00", (string)sheet["rows"]![2]!["cells"]![2]!["format"]!);
    }

    [Fact]
    public async Task Save_route_returns_the_file_and_needs_JSONData()
    {
        using var client = sidecar.CreateClient();
        var response = await client.PostAsync("/api/spreadsheet/save", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["JSONData"] = WorkbookJson,
            ["fileName"] = "导出",
            ["saveType"] = "Xlsx"
        }));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The saved file is named 导出.xlsx, built from fileName 导出 and saveType Xlsx, and is read
        // here from the encoded filename* parameter.
        Assert.Equal("导出.xlsx", response.Content.Headers.ContentDisposition!.FileNameStar);
        using (var workbook = new XLWorkbook(new MemoryStream(await response.Content.ReadAsByteArrayAsync())))
        {
            Assert.Equal("甲", workbook.Worksheet("表1").Cell(2, 1).GetString());
        }

        // A JSON body that has no JSONData must be refused with 400.
        var missing = await client.PostAsync("/api/spreadsheet/save",
            new StringContent("{\"fileName\":\"x\"}", Encoding.UTF8, "application/json"));
        Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
    }

    [Fact]
    public async Task Open_route_falls_back_to_the_configured_hosted_url_and_reports_502_when_it_is_down()
    {
        // SidecarFactory 把 Spreadsheet:RemoteOpenUrl 设为随即关闭的回环端口，第 3 步的转发立即被拒绝
        using var client = sidecar.CreateClient();
        using var form = new MultipartFormDataContent();
        // These bytes are not a readable workbook, so the route cannot open them itself and
        // forwards them to the configured remote URL.
        var notASpreadsheet = new ByteArrayContent(Encoding.UTF8.GetBytes("not a spreadsheet"));
        notASpreadsheet.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        form.Add(notASpreadsheet, "file", "broken.xlsx");
        var response = await client.PostAsync("/api/spreadsheet/Open", form);

        Assert.Equal(HttpStatusCode.BadGateway, response.StatusCode);
    }
}
