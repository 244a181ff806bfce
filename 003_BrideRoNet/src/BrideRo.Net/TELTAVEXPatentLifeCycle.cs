namespace BrideRo.Net;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using ClosedXML.Excel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Every field defaults to empty, and GetIpcinfoAsync never leaves one null. IndustName is always
/// empty.
/// </summary>
public class CnIpaInfoResult
{
    public string PatName { get; set; } = string.Empty;
    public string PatINFO { get; set; } = string.Empty;
    public string IPC { get; set; } = string.Empty;
    public string OWNER { get; set; } = string.Empty;
    public string SQR { get; set; } = string.Empty;
    public string SQRQ { get; set; } = string.Empty;
    public string PubDate { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string IndustName { get; set; } = string.Empty;
    public string SQnum { get; set; } = string.Empty;
    public string SQpubnum { get; set; } = string.Empty;
    public string Lawstatus { get; set; } = string.Empty;
}
public static class CNipaHelperClass
{
    /// <summary>
    /// 上海知识产权信息服务站点地址的设置（环境变量）；未设置时为该站点本身
    /// </summary>
    public const string BaseAddressVariable = "TELTAVEX_SIPA_BASE_ADDRESS";

    public static async Task<List<CnIpaInfoResult>> GetIpcinfoAsync(string[] sqnums)
    {
        List<CnIpaInfoResult> result = new List<CnIpaInfoResult>();
        // An empty input returns before any request is made.
        if (sqnums.Length == 0)
        {
            Console.WriteLine("No valid patent numbers provided.");
            return new List<CnIpaInfoResult>();
        }
        Console.WriteLine($"Total patent numbers to process: {sqnums.Length}");
        var baseAddress = Environment.GetEnvironmentVariable(BaseAddressVariable);
        if (string.IsNullOrWhiteSpace(baseAddress))
        {
            baseAddress = "https://xxfw.sipa.sh.gov.cn";
        }
        var handler = new HttpClientHandler();
        var client = new HttpClient(handler)
        {
            BaseAddress = new Uri(baseAddress)
        };
        var loginBody = new Dictionary<string, object>
        {
            ["CompanyName"] = "游客",
            ["Type"] = 0,
            ["Username"] = "guest"
        };
        var loginresponse = await client.PostAsJsonAsync("/api/v2/user/register", loginBody);
        var loginResultJson = await loginresponse.Content.ReadAsStringAsync();
        Console.WriteLine($"Login response status: {loginresponse.StatusCode}");
        var loginResult = JObject.Parse(loginResultJson);
        var token = loginResult["token"];
        // Added to the default headers, so every later search request carries the guest token.
        client.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
        int total = sqnums.Length;
        int batchSize = 10;
        // Rounds up so a partial last batch is still sent. For example, 23 numbers give 2.3, which
        // becomes 3 batches.
        int batches = (int)Math.Ceiling(total / (double)batchSize);
        JArray arrayall = new JArray();
        Console.WriteLine($"Starting IP info query, total {batches} batches");
        for (int i = 0; i < batches; i++)
        {
            Console.WriteLine($"Processing batch {i + 1}/{batches}");
            // Pages through the input ten numbers at a time. With 23 numbers the batches are 10,
            // 10 and 3.
            var batch = sqnums.Skip(i * batchSize).Take(Math.Min(batchSize, total - i * batchSize)).ToArray();
            // Joins the batch into a single OR query on application number, for example "AN=(A or
            // B)".
            string expr = "AN=(" + string.Join(" or ", batch) + ")";
            var searchBody = new Dictionary<string, object>
            {
                ["expr"] = expr,
                ["is_cross_language"] = false,
                ["is_include_synonym"] = false,
                ["is_include_company"] = false,
                ["countries"] = "FM,SYXX,WG",
                ["analysis"] = false
            };
            Console.WriteLine($"Sending search request: {expr}");
            var response = await client.PostAsJsonAsync("/api/v2/patent/search", searchBody);
            var resultJson = await response.Content.ReadAsStringAsync();
            Console.WriteLine($"Search response status: {response.StatusCode}");
            var resultObj = JObject.Parse(resultJson);
            var uuid = resultObj["msg"]?.ToString() ?? string.Empty;
            Console.WriteLine($"Got search ID: {uuid}");
            Console.WriteLine("Sending search_result request");
            // Search takes two requests. The first returns a result id in "msg", and this call
            // fetches the records for that id. A missing id is sent as an empty string.
            response = await client.PostAsJsonAsync("/api/v2/patent/search_result", new Dictionary<string, object>
            {
                ["id"] = uuid
            });
            resultJson = await response.Content.ReadAsStringAsync();
            Console.WriteLine($"Search_result response status: {response.StatusCode}");
            resultObj = JObject.Parse(resultJson);
            var data = resultObj["result"];
            if (data != null)
            {
                int count = data is JArray arr ? arr.Count : 0;
                Console.WriteLine($"Got result data: {count} records");
                // Merging a JArray appends its items, so records from all batches build up in
                // order.
                arrayall.Merge(JArray.FromObject(data));
            }
            else
            {
                Console.WriteLine("No result data received");
            }
        }
        Console.WriteLine($"IP info query completed, total results: {arrayall.Count}");
        result = new List<CnIpaInfoResult>();
        // Only object entries are mapped; other entries in the merged array are skipped.
        foreach (var item in arrayall.Children<JObject>())
        {
            result.Add(new CnIpaInfoResult
            {
                PatName = item.GetValue("title")?.ToString() ?? string.Empty,
                PatINFO = item.GetValue("abstract")?.ToString() ?? string.Empty,
                IPC = item.GetValue("main_ipc_large_group")?.ToString()?.Split(';')[0] ?? string.Empty,
                OWNER = item.GetValue("first_applicant_all")?.ToString() ?? string.Empty,
                SQR = item.GetValue("applicant")?.ToString() ?? string.Empty,
                SQRQ = item.GetValue("app_date")?.ToString() ?? string.Empty,
                PubDate = item.GetValue("open_date")?.ToString() ?? string.Empty,
                Address = item.GetValue("applicant_address")?.ToString() ?? string.Empty,
                IndustName = string.Empty,
                SQnum = item.GetValue("app_no")?.ToString() ?? string.Empty,
                SQpubnum = item.GetValue("open_no")?.ToString() ?? string.Empty,
                Lawstatus = item.GetValue("sub_law_status")?.ToString() ?? string.Empty
            });
        }
        Console.WriteLine("Processing completed");
        return result;
    }
}

public class TELTAVEXPatentLifeCycleGRpcClass
{
    public class myModel
    {
        public string modelName { get; set; }
        public DateTime dateTime { get; set; }
        public string jsonArray { get; set; }
    }
    
    public static async Task<string> GetPatentsInfo(string workroot, dynamic p)
    {
        Console.WriteLine("dotnet Startting GetPatentsInfo ... ");
        string[] patentsNums = new string[0];
        try
        {
            if (p.patentsNums != null)
            {
                string patAN = null;
                object patNumsObj = p.patentsNums;
                if (patNumsObj is string patNumsString)
                {
                    patAN = patNumsString;
                }
                else if (patNumsObj != null)
                {
                    patAN = patNumsObj.ToString();
                }
                if (!string.IsNullOrEmpty(patAN))
                {
                    // Splits on commas and drops empty entries. Entries are not trimmed, so
                    // surrounding spaces stay in each number.
                    patentsNums = patAN.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                }
                Console.WriteLine($"成功接收专利号数组，共 {patentsNums.Length} 个专利号");
            }
            else
            {
                Console.WriteLine("警告: 接收到的专利号数组为null");
                patentsNums = new string[0];
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("转换专利号数组时出错: " + ex.Message);
            patentsNums = new string[0];
        }
        string modelName = (string)p.modelName;
        Console.WriteLine("模型名称:" + modelName);
        
        List<string> sqNum = new List<string>();
        System.Linq.Enumerable.ToList(patentsNums).ForEach(s =>
        {
            sqNum.Add(s);
        });
        LocalServicesClass localServices = new LocalServicesClass();
        Console.WriteLine("开始异步处理!");
        JArray jsonArray = new JArray();
        try
        {
            var resultObject = await CNipaHelperClass.GetIpcinfoAsync(sqNum.ToArray());
            foreach (var s in resultObject)
            {
                // Links a result back to the caller's number by substring. It takes the first
                // input number contained in app_no, or null if none is contained. Output order
                // follows the service's result order, not the input order.
                string num = sqNum.Where(it => s.SQnum.Contains(it)).FirstOrDefault();
                var iowa = await localServices.GetIAIowaLevelAsync(s.IPC, modelName);
                JObject o = new JObject();
                o.Add("申请号", num);
                o.Add("申请日", s.SQRQ);
                o.Add("名称", s.PatName);
                o.Add("分类号", s.IPC);
                o.Add("分类平均年限", iowa.IAAverageYear.ToString());
                o.Add("爱荷华曲线级别", iowa.IAIowaLevel);
                o.Add("发明人", s.OWNER);
                o.Add("申请人", s.SQR);
                o.Add("地址", s.Address);
                o.Add("申请公布日", s.PubDate);
                o.Add("申请公布号", s.SQpubnum);
                o.Add("摘要", s.PatINFO);
                jsonArray.Add(o);
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("Error in GetPatentsInfo: " + e.Message);
            Console.WriteLine("Stack trace: " + e.StackTrace);
            if (e.InnerException != null)
            {
                Console.WriteLine("Inner exception: " + e.InnerException.Message);
            }
            // Rethrows after logging so the caller sees the original exception and stack.
            throw;
        }
        Console.WriteLine(jsonArray.ToString());
        Console.WriteLine("异步处理完成!返回结果");
        return jsonArray.ToString();
    }
    
    public static async Task<string> DocumentOutpt_button_Click(string workroot, dynamic jsObjectString)
    {
        Console.WriteLine("BrideRo.net Startting DocumentOutpt_button_Click 底稿Excel生成 开始执行 ");
        JObject jsonObject = JObject.Parse(jsObjectString as string ?? string.Empty);
        Console.WriteLine(jsObjectString);
        string modelName = jsonObject.GetValue("modelName")?.ToString();
        Console.WriteLine(modelName);
        // "dateTime" must be present and parseable. Otherwise this throws before any row is
        // handled.
        DateTime dateTime = DateTime.Parse(jsonObject.GetValue("dateTime").ToString());
        Console.WriteLine(dateTime);
        JArray jsonArray = jsonObject.GetValue("data") as JArray ?? new JArray();
        Console.WriteLine(jsonArray);
        LocalServicesClass localServices = new LocalServicesClass();
        List<IAInfoResult> result = new List<IAInfoResult>();
        Console.WriteLine("step 1");
        foreach (JToken item in jsonArray)
        {
            IAInfoResult r = new IAInfoResult();
            string IType = item["分类号"]?.ToString() ?? string.Empty;
            Console.WriteLine($"step {IType} 申请日={item["申请日"]?.ToString()} 名称={item["名称"]?.ToString()}");
            // Rows with no classification or no application date are skipped instead of failing
            // the whole export.
            if (string.IsNullOrEmpty(item["分类号"]?.ToString()) || string.IsNullOrEmpty(item["申请日"]?.ToString()))
            {
                Console.WriteLine("警告：分类号或者申请日为空，跳过该行");
            }
            else
            {
                DateTime _sqrq;
                // Dotted dates are rewritten with dashes before parsing, so "2019.05.20" parses as
                // "2019-05-20". An unparseable date falls back to now, which gives an age near
                // zero.
                var _sqrqResult = DateTime.TryParse(item["申请日"]?.ToString().Replace('.', '-'), out _sqrq);
                if (!_sqrqResult)
                {
                    _sqrq = DateTime.Now;
                }
                DateTime _bd = dateTime;
                // Without a model name, the default workbook name is used for every lookup and for
                // the template.
                var _reply = await localServices.GetIAIowaLevelAsync(IType, modelName ?? "LifeCycle.xlsx");
                // Age of the patent in years, as whole days between the base date and the
                // application date divided by 365, rounded to two places. For example, 1000 days
                // gives 2.74. The result is negative when the application date falls after the
                // base date.
                double _currectYear = Math.Round((_bd.Subtract(_sqrq).Days) / 365d, 2, MidpointRounding.AwayFromZero);
                // Fraction of the year left from the base date to 31 December of the same year,
                // rounded to two places. For example, a base date of 2023-06-30 is 184 days before
                // year end, and 184/365 gives 0.50.
                double _modifierYear = Math.Round((Math.Abs(_bd.Subtract(DateTime.Parse(_bd.Year.ToString() + "-12-31")).TotalDays) / 365d), 2, MidpointRounding.AwayFromZero);
                var pair = await localServices.GetIAIowaTableAsync("爱荷华比例表", modelName ?? "LifeCycle.xlsx");
                Dictionary<string, double[]> IAIowaMeta = new Dictionary<string, double[]>();
                foreach (var m in pair)
                {
                    // A duplicate key in the proportion table throws here.
                    IAIowaMeta.Add(m.Key, m.Value);
                    Console.WriteLine("key:" + m.Key + " value:" + string.Join<double>(",", m.Value));
                }
                IOWAMetaInitClass IAF = new IOWAMetaInitClass(_modifierYear, _reply.IAAverageYear, _currectYear
                    , _reply.IAIowaLevel.ToString(), IAIowaMeta);
                r.DictIA = new Dictionary<string, string>
                {
                    ["申请号"] = item["申请号"]?.ToString() ?? string.Empty,
                    ["国际分类"] = item["分类号"]?.ToString() ?? string.Empty,
                    ["申请日期"] = item["申请日"]?.ToString()?.Replace('.', '/') ?? string.Empty,
                    ["案件名称"] = item["名称"]?.ToString() ?? string.Empty,
                    ["申请人"] = item["申请人"]?.ToString() ?? string.Empty,
                    ["权利人"] = item["发明人"]?.ToString() ?? string.Empty,
                    ["专利状态"] = string.Empty,
                    ["技术状态"] = string.Empty,
                    ["说明书摘要"] = item["摘要"]?.ToString() ?? string.Empty
                };
                r.DicArray = IAF.SeriesSpeac;
                result.Add(r);
            }
        }
        Console.WriteLine("step 2");
        string templatePath = await localServices.GetFileFormLocalAsync(modelName ?? "LifeCycle.xlsx");
        try
        {
            // Null dictionaries become empty ones, so the workbook service never receives null
            // rows.
            var exportRows = result.Select(item => new PatentLifeCycle.PatentLifeCycleExportRow
            {
                PatentValues = item.DictIA ?? new Dictionary<string, string>(),
                SurvivalRates = item.DicArray ?? new Dictionary<double, double>()
            }).ToList();
            byte[] content = PatentLifeCycle.PatentLifeCycleWorkbookService.Generate(templatePath, dateTime, exportRows);
            Console.WriteLine($"step 3 template:{templatePath} bytes:{content.Length}");
            return Convert.ToBase64String(content);
        }
        catch (Exception e)
        {
            Console.WriteLine($"error:{e}");
            // The original exception is kept as the inner exception.
            throw new InvalidOperationException("专利生命周期底稿生成失败：" + e.Message, e);
        }
        finally
        {
            // The temporary template is removed whether generation succeeded or failed. A failed
            // delete is only logged, so it cannot replace the result or the original error.
            try
            {
                if (File.Exists(templatePath))
                {
                    File.Delete(templatePath);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("删除专利生命周期临时模板失败: " + e.Message);
            }
        }
    }
    /// <summary>
    /// One exported row: the labelled patent fields plus the series produced by IOWAMetaInitClass.
    /// </summary>
    private class IAInfoResult
    {
        public Dictionary<string, string> DictIA { get; set; }
        public Dictionary<double, double> DicArray { get; set; }
    }
}
