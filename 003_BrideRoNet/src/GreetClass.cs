/*
 * Builds a shared service container on first use and offers depreciation calculations over
 * dictionaries of item fields. The static constructor and the instance constructor both go through
 * InitializeHost. It prefers an IBrideRoService already exposed as BrideRoService.Current;
 * otherwise it builds and starts a generic host and resolves the service from it. The host and the
 * service live in static fields shared by all instances. The sequential, Parallel.For and
 * Task-based calculations each run records through ValidateRequiredFields, then ProcessItemData
 * (filter empty values, normalise numbers, then dates), then CreateDtailItem. DefaultMethod
 * dispatches a "Class.Method" string by reflection and wraps the outcome in DotNetApiResponse, and
 * ReadIniFile turns a GBK key=value file into a flat dictionary.
 */
using OpenAI;
using System.ClientModel;
using BrideRo.Net;
using System.Threading;
using System.Linq;
using System.Data;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using BrideRo.Net.Services;
using BrideRo.Net.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using System.Net.Mime;
using System.Dynamic;
using Newtonsoft.Json;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.Reflection;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;


namespace BrideRo.Net
{
    /// <summary>
    /// Instances hold no state of their own, so every instance and every static call share one host
    /// and one service.
    /// </summary>
    public class GreetClass
    {
        private static readonly Type _licenseManager = typeof(SyncfusionLicenseManager);
        /// <summary>
        /// Set by InitializeHost and cleared only by DisposeAsync.
        /// </summary>
        private static Microsoft.Extensions.Hosting.IHost _host;
        private static BrideRo.Net.Services.IBrideRoService _service;
        /// <summary>
        /// Guards host creation so that concurrent first calls build at most one host.
        /// </summary>
        private static readonly object _lockObject = new object();

        /// <summary>
        /// Runs once, before the first use of GreetClass. The bootstrap call comes before
        /// InitializeHost, whose registration uses the bootstrap's ConfigureDefaultOptions.
        /// </summary>
        static GreetClass()
        {
            BrideRoRuntimeBootstrap.Initialize();
            InitializeHost();
        }

        /// <summary>
        /// Re-checks the shared state because DisposeAsync may have cleared it since the static
        /// constructor ran; creating a new instance then rebuilds the host.
        /// </summary>
        public GreetClass()
        {
            EnsureHostInitialized();
        }

        private static void InitializeHost()
        {
            // A service already exposed through BrideRoService.Current wins. In that case no host
            // is built, _host is left as it is (null on a first call), and GetHost then returns
            // null.
            _service ??= BrideRo.Net.Services.BrideRoService.Current;
            if (_service != null) return;
            if (_host == null)
            {
                // Double-checked locking: the outer test skips the lock once a host exists. The
                // inner test stops a thread that waited on the lock from building a second host.
                lock (_lockObject)
                {
                    if (_host == null)
                    {
                        _host = Host.CreateDefaultBuilder()
                            .ConfigureServices((context, services) =>
                            {
                                // The IBrideRoService resolved below must come from this
                                // registration.
                                services.AddBrideRoServices(BrideRoRuntimeBootstrap.ConfigureDefaultOptions);
                            })
                            .ConfigureLogging((context, logging) =>
                            {
                                // 配置日志记录，使用统一的日志输出
                                logging.ClearProviders();
                                // After ClearProviders removes the default providers, console
                                // output at Information level and above is all that remains.
                                logging.AddConsole();
                                logging.SetMinimumLevel(LogLevel.Information);
                            })
                            .Build();

                        _host.StartAsync();
                        // GetRequiredService throws InvalidOperationException when nothing is
                        // registered for the interface; _host is then set but _service stays null.
                        _service = _host.Services.GetRequiredService<BrideRo.Net.Services.IBrideRoService>();
                    }
                }
            }
        }

        /// <summary>
        /// Used before each service call. It re-enters InitializeHost whenever either field is
        /// null, which also covers the first call after DisposeAsync. When the service came from
        /// BrideRoService.Current, _host stays null, so each call re-enters InitializeHost and
        /// returns at its early check.
        /// </summary>
        private static void EnsureHostInitialized()
        {
            if (_host == null || _service == null)
            {
                InitializeHost();
            }
        }

        /// <summary>
        /// Can return null before initialization or after DisposeAsync, and when the service was
        /// taken from BrideRoService.Current.
        /// </summary>
        public static Microsoft.Extensions.Hosting.IHost GetHost()
        {
            return _host;
        }

        public static BrideRo.Net.Services.IBrideRoService GetService()
        {
            return _service;
        }

        /// <summary>
        /// Because input is dynamic, the call to TellMeTimeofNowAsync is bound at run time.
        /// </summary>
        public async Task<object> TellMeTimeofNow(dynamic input)
        {
            EnsureHostInitialized();
            return await _service.TellMeTimeofNowAsync(input);
        }

        /// <summary>
        /// Same guard as TellMeTimeofNow, but the service's task is handed back without awaiting
        /// it. Errors inside that task surface only when the caller awaits it.
        /// </summary>
        public Task<object> DotNetApi(dynamic input)
        {
            EnsureHostInitialized();
            return _service.DotNetApiAsync(input);
        }

        /// <summary>
        /// Stops and disposes the shared host, then clears both fields so that the next constructor
        /// or service call builds a fresh one. Does nothing when no host was built, for example
        /// when the service came from BrideRoService.Current, so _service is then left in place.
        /// </summary>
        public static async Task DisposeAsync()
        {
            if (_host != null)
            {
                await _host.StopAsync();
                _host.Dispose();
                _host = null;
                _service = null;
            }
        }

        // 折旧摊销计算
        protected List<DtailItemClass> DepreciationTableCalc(List<Dictionary<string, object>> jsonData, DateTime baselineDate, DateTime forecastEndDate, double projectDiscountRate, bool isChecked)
        {
            try
            {
                Console.WriteLine("模块修改日期：2025-02-20");

                // The Newtonsoft round trip produces new dictionaries, so the preprocessing below
                // never alters the caller's dictionaries. Values come back as the types Json.NET
                // produces.
                var itemDataListString = JsonConvert.SerializeObject(jsonData);
                var itemDataList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(itemDataListString);

                // Empty input fails here. The outer catch rewraps it, so the caller sees the
                // "折旧摊销计算失败: " prefix in front of this message.
                if (itemDataList == null || !itemDataList.Any())
                {
                    throw new ArgumentException("jsonData 为空或格式不正确。");
                }

                // 存储原始记录数，用于后续检查
                int originalCount = itemDataList.Count;

                // 首先验证所有数据的必要字段，确保在处理前所有数据都是有效的
                foreach (var item in itemDataList)
                {
                    // Every record is validated before any is processed, so one bad record fails
                    // the whole call before a single DtailItemClass is built.
                    ValidateRequiredFields(item);
                }

                // 使用for循环代替foreach，确保所有记录都被处理
                var resultDataTable = new List<DtailItemClass>();

                for (int i = 0; i < itemDataList.Count; i++)
                {
                    try
                    {
                        // 仅对原始数据进行副本处理，保持字段信息完整
                        var item = itemDataList[i];

                        // 创建结果数据 - 会先过滤出有值的字段，再预处理数值
                        var resultData = ProcessItemData(item);

                        // 确保至少有必要的日期字段
                        Console.WriteLine($"正在处理记录 {i}, 购置日期: {resultData["购置日期"]}, 支出日期: {resultData["支出日期"]}");

                        // 创建DtailItemClass实例
                        var dtailItem = CreateDtailItem(
                            resultData,                    // 包含所有非空字段及预处理后的数值
                            baselineDate,                  // 基准日期
                            forecastEndDate,              // 结束日期
                            projectDiscountRate,          // 折现率
                            isChecked                     // 是否更新投资额
                        );

                        resultDataTable.Add(dtailItem);
                    }
                    catch (Exception ex)
                    {
                        // The record index is kept, and the outer catch wraps the error again. For
                        // example, a bad 残值率 in record 3 ends as "折旧摊销计算失败: 处理记录失败, 索引 3:
                        // 残值率百分比格式不正确: ...". The original exception is not kept as InnerException.
                        throw new ArgumentException($"处理记录失败, 索引 {i}: {ex.Message}");
                    }
                }

                // 检查结果记录数是否与原始记录数匹配
                if (resultDataTable.Count < originalCount)
                {
                    throw new ArgumentException($"不完整的处理结果: 只处理了 {resultDataTable.Count}/{originalCount} 条记录");
                }

                // One result per input dictionary, in input order.
                return resultDataTable;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"折旧摊销计算失败: {ex.Message}");
                throw new ArgumentException("折旧摊销计算失败: " + ex.Message);
            }
        }

        // 获取动态类型属性值（不区分大小写）
        protected static T GetDynamicPropertyCaseInsensitive<T>(dynamic obj, string propertyName)
        {
            // JObject path: property names are compared ignoring case, and the first match is
            // converted with ToObject<T>, which can throw when the JSON value does not fit T. A
            // missing property gives default(T).
            if (obj is JObject jObj)
            {
                // Case-insensitive search for the property
                var prop = jObj.Properties()
                    .FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));

                return prop == null ? default : prop.Value.ToObject<T>();
            }

            // ExpandoObject path: the key lookup ignores case, but the value is cast straight to T
            // outside any try, so a mismatched type throws InvalidCastException to the caller.
            if (obj is ExpandoObject expando)
            {
                var dict = expando as IDictionary<string, object>;
                var key = dict?.Keys.FirstOrDefault(k =>
                    string.Equals(k, propertyName, StringComparison.OrdinalIgnoreCase));

                return key == null ? default : (T)dict[key];
            }

            // Handle dynamic JSON objects
            try
            {
                // Try the lower-case property name first
                dynamic value = obj.GetType().GetProperty(propertyName.ToLower())?.GetValue(obj);
                // Any other object gets two exact-case reflection lookups: the all-lower name,
                // then the name with its first letter upper-cased. For example, "userName" is
                // tried as "username" and then "UserName". A property whose value is null counts
                // as missing.
                if (value != null)
                {
                    return (T)value;
                }

                // Try the property name with an upper-case first letter
                value = obj.GetType().GetProperty(char.ToUpperInvariant(propertyName[0]) + propertyName.Substring(1))?.GetValue(obj);
                if (value != null)
                {
                    return (T)value;
                }

                return default;
            }
            catch
            {
                // Any failure on this path gives default(T), including a failed cast, or an empty
                // propertyName where propertyName[0] throws.
                return default;
            }
        }

        // 并行计算

        protected static List<DtailItemClass> DepreciationTableCalcParallel(
List<Dictionary<string, object>> jsonData, DateTime baseDate, DateTime forecastEndDate, double discountRate, bool isInvestmentUpdatedDuringForecast)
        {
            // 参数验证
            if (jsonData == null || jsonData.Count == 0)
                throw new ArgumentException("输入的数据不能为空");

            // Shared by all loop bodies: the first failing record cancels it so the other
            // iterations stop early. It is disposed in the finally block.
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // Captured locals written from worker threads; the lock below makes sure only the
                // first error is recorded.
                bool errorOccurred = false;
                string errorMessage = string.Empty;

                // 处理每个项目
                try
                {
                    // Keyed by input index because iterations finish in any order; sorting by key
                    // afterwards restores input order.
                    var resultDictionary = new System.Collections.Concurrent.ConcurrentDictionary<int, DtailItemClass>();

                    // 并行选项
                    var options = new ParallelOptions
                    {
                        MaxDegreeOfParallelism = Environment.ProcessorCount,
                        CancellationToken = cancellationTokenSource.Token
                    };

                    Console.WriteLine($"开始并行处理 {jsonData.Count} 条记录，使用 {Environment.ProcessorCount} 个处理线程");

                    // Unlike DepreciationTableCalc, validation happens per record inside the loop,
                    // so records ahead of a bad one may already have been built when it fails.
                    System.Threading.Tasks.Parallel.For(0, jsonData.Count, options, (index, loopState) =>
                    {
                        // 检查取消请求
                        if (cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            loopState.Stop();
                            return;
                        }

                        try
                        {
                            // 完成项目处理
                            var item = jsonData[index];

                            try
                            {
                                // 字段验证
                                ValidateRequiredFields(item);

                                // 数据处理
                                var processedData = ProcessItemData(item);

                                // 创建DtailItemClass实例
                                var result = CreateDtailItem(processedData, baseDate, forecastEndDate, discountRate, isInvestmentUpdatedDuringForecast);

                                // 使用索引保存结果
                                resultDictionary[index] = result;

                                // 每处理完一条记录时打印进度
                                if (index % 100 == 0 || index == jsonData.Count - 1)
                                {
                                    // Prints at indices 0, 100, 200, ... and at the last index.
                                    // Because the loop is parallel, these lines can appear out of
                                    // order.
                                    Console.WriteLine($"已处理 {index + 1}/{jsonData.Count} 条记录");
                                }
                            }
                            catch (Exception ex)
                            {
                                // The catch below adds the index, giving for example "处理项目 7 时出错:
                                // 处理数据失败: 缺少必要字段: 原值".
                                throw new ArgumentException($"处理数据失败: {ex.Message}");
                            }
                        }
                        catch (Exception ex)
                        {
                            string errorDetail = $"处理项目 {index} 时出错: {ex.Message}";
                            Console.WriteLine(errorDetail);

                            // 防止并发异常赋值
                            if (!errorOccurred)
                            {
                                // The unlocked test skips the lock once an error is recorded. The
                                // locked test makes sure only the first failing index sets
                                // errorMessage and cancels.
                                lock (cancellationTokenSource)
                                {
                                    if (!errorOccurred)
                                    {
                                        errorOccurred = true;
                                        errorMessage = errorDetail;
                                        cancellationTokenSource.Cancel();
                                        loopState.Stop();
                                    }
                                }
                            }
                        }
                    });

                    // 如果发生错误，抛出异常
                    if (errorOccurred)
                    {
                        // This throw sits inside the try, so the general catch below rewraps it
                        // with the "计算过程中发生错误: " prefix. If the loop instead ends with
                        // OperationCanceledException, the handler below throws the recorded
                        // message without that prefix.
                        throw new ApplicationException(errorMessage);
                    }

                    // 按索引顺序重新构建结果列表
                    List<DtailItemClass> finalResults = resultDictionary
                        .OrderBy(kv => kv.Key)
                        .Select(kv => kv.Value)
                        .ToList();

                    Console.WriteLine($"成功完成处理，共 {finalResults.Count} 条记录");
                    return finalResults;
                }
                catch (OperationCanceledException)
                {
                    // Within this method, cancellation comes only from the error path, so the
                    // recorded message is preferred; the plain cancel text covers the case where
                    // none was stored.
                    if (errorOccurred)
                        throw new ApplicationException(errorMessage);
                    throw new ApplicationException("操作被取消");
                }
                catch (Exception ex)
                {
                    string outerErrorMsg = "计算过程中发生错误: " + ex.Message;
                    Console.WriteLine(outerErrorMsg);
                    throw new ApplicationException(outerErrorMsg, ex);
                }
            }
            finally
            {
                if (cancellationTokenSource != null)
                {
                    // Runs on every exit path, whether the method succeeds or throws.
                    cancellationTokenSource.Dispose();
                }
            }
        }
        // 异步计算

        protected static async Task<List<DtailItemClass>> DepreciationTableCalcAsync(
            List<Dictionary<string, object>> jsonData,
            DateTime baseDate,
            DateTime forecastDeadline,
            double rate,
            bool whetherTheInvestmentIsUpdatedDuringTheForecastPeriod)
        {
            // Cancelled by the first failing task, so tasks that start later skip their work.
            using var cts = new CancellationTokenSource();
            try
            {
                var errorMessage = string.Empty;
                // Only ever completes with an exception, and TrySetException lets just the first
                // failure set it. It gives WhenAny below a way to return before every task
                // finishes.
                var errorTcs = new TaskCompletionSource<bool>();

                // 处理每个数据项并创建任务
                var tasks = jsonData.Select((item, index) => Task.Run(() =>
                {
                    try
                    {
                        // A task that starts after cancellation returns null without computing.
                        // Passing cts.Token to Task.Run also cancels tasks that have not started
                        // at all.
                        if (cts.Token.IsCancellationRequested) return null;

                        ValidateRequiredFields(item);
                        return CreateDtailItem(ProcessItemData(item), baseDate, forecastDeadline, rate, whetherTheInvestmentIsUpdatedDuringTheForecastPeriod);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Error processing item at index {index}: {ex.Message}");
                        // Item errors are caught here and become a null result, so WhenAll over
                        // the tasks does not fault for them; the failure travels through errorTcs
                        // instead.
                        errorMessage = $"处理项目 {index} 时出错: {ex.Message}";
                        cts.Cancel();
                        errorTcs.TrySetException(new ApplicationException(errorMessage));
                        return null;
                    }
                }, cts.Token)).ToList();

                // 等待所有任务完成或出错
                var completedTask = await Task.WhenAny(Task.WhenAll(tasks), errorTcs.Task);
                // Even when WhenAll wins the race, errorTcs may already have faulted, so both
                // conditions are checked. Awaiting it rethrows the ApplicationException. On
                // success, null results are dropped before returning.
                if (completedTask == errorTcs.Task || errorTcs.Task.IsFaulted)
                {
                    try { await errorTcs.Task; } catch (Exception) { throw; }
                }

                // 汇总结果
                return (await Task.WhenAll(tasks.Cast<Task<DtailItemClass>>()))
                    .Where(r => r != null)
                    .ToList();
            }
            catch (Exception ex)
            {
                // Every failure, including a rethrown item error, ends as an ApplicationException
                // with the "计算过程中发生错误: " prefix and the original exception as InnerException.
                throw new ApplicationException("计算过程中发生错误: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// The one place where DtailItemClass is constructed for all three calculation paths.
        /// itemData is the dictionary produced by ProcessItemData.
        /// </summary>
        private static DtailItemClass CreateDtailItem(
     Dictionary<string, object> itemData,
     DateTime baseDate,
     DateTime forecastEndDate,
     double discountRate,
     bool isUpdatedDuringForecast)
        {
            return new DtailItemClass(
                itemData,
                baseDate,
                forecastEndDate,
                discountRate,
                isUpdatedDuringForecast
            );
        }

        /// <summary>
        /// Copies the non-empty entries again, then turns 购置日期 and 支出日期 into DateTime values. A
        /// number is read as an OLE Automation date via DateTime.FromOADate; other text goes
        /// through DateTime.TryParse with the current culture. 购置日期 must convert or the record
        /// fails. A bad or missing 支出日期 silently takes the purchase date's value.
        /// </summary>
        private static Dictionary<string, object> PreprocessDateFields(Dictionary<string, object> item)
        {
            // 首先复制参数，以免影响原始数据
            var processedItem = new Dictionary<string, object>(item
                .Where(kv => kv.Value != null && !string.IsNullOrEmpty(kv.Value.ToString()))
                .ToDictionary(kv => kv.Key, kv => kv.Value));

            // 处理购置日期字段
            if (processedItem.ContainsKey("购置日期"))
            {
                string dateStr = processedItem["购置日期"].ToString();
                // double.TryParse is tried first, so a purely numeric value is always taken as an
                // OA date serial, never as date text.
                if (double.TryParse(dateStr, out double oaDate))
                {
                    // OLE自动化日期，直接转换并存储
                    try
                    {
                        var date = DateTime.FromOADate(oaDate);
                        processedItem["购置日期"] = date; // 存储DateTime对象而不是字符串
                    }
                    catch (Exception ex)
                    {
                        throw new FormatException($"日期值 '{dateStr}' 转换失败: {ex.Message}");
                    }
                }
                else if (DateTime.TryParse(dateStr, out DateTime parsedDate))
                {
                    processedItem["购置日期"] = parsedDate; // 统一为DateTime对象
                }
                else
                {
                    throw new ArgumentException($"购置日期格式不正确: {dateStr}");
                }
            }

            // 处理支出日期字段
            if (processedItem.ContainsKey("支出日期"))
            {
                string dateStr = processedItem["支出日期"].ToString();
                if (double.TryParse(dateStr, out double oaDate))
                {
                    try
                    {
                        var date = DateTime.FromOADate(oaDate);
                        processedItem["支出日期"] = date; // 存储DateTime对象
                    }
                    catch
                    {
                        // Unlike 购置日期, an OA value outside FromOADate's range does not fail the
                        // record here; it falls back to the already converted purchase date.
                        processedItem["支出日期"] = processedItem["购置日期"];
                    }
                }
                else if (DateTime.TryParse(dateStr, out DateTime parsedDate))
                {
                    processedItem["支出日期"] = parsedDate; // 统一为DateTime对象
                }
                else
                {
                    processedItem["支出日期"] = processedItem["购置日期"];
                }
            }
            else
            {
                // 如果没有提供支出日期，默认与购置日期相同
                processedItem["支出日期"] = processedItem["购置日期"];
            }

            return processedItem;
        }

        /// <summary>
        /// Normalises up to five numeric fields in place and returns the same dictionary; fields
        /// that are absent stay absent. For 残值率, "5%" gives 0.05. A plain number from 1 to 100 is
        /// also read as a percent, so 5 gives 0.05 and 1 gives 0.01, while 0.05 stays 0.05.
        /// </summary>
        private static Dictionary<string, object> PreprocessNumericFields(Dictionary<string, object> filteredItem)
        {
            // 处理数值型字段
            string[] numericFields = { "原值", "净值", "折旧年限（年）", "残值率", "经济寿命年限" };
            foreach (var field in numericFields)
            {
                if (filteredItem.ContainsKey(field))
                {
                    string valueStr = filteredItem[field].ToString()?.Trim();

                    // 如果为空或为 "-"，则设置默认值
                    if (string.IsNullOrWhiteSpace(valueStr) || valueStr == "-")
                    {
                        // This default skips the percent and year rules below, so "-" for a year
                        // field ends as 0 rather than being raised to 1.
                        filteredItem[field] = 0.0;
                    }
                    else if (field == "残值率" && valueStr.EndsWith("%"))
                    {
                        // 处理带百分号的残值率（例如 "5%"）
                        if (double.TryParse(valueStr.TrimEnd('%'), out double percentValue))
                        {
                            // 自动转换为小数形式 (5% -> 0.05)
                            filteredItem[field] = percentValue / 100.0;
                            Console.WriteLine($"将百分比格式的残值率 '{valueStr}' 转换为小数: {percentValue / 100.0}");
                        }
                        else
                        {
                            // A "%" value that does not parse fails the record instead of falling
                            // back to a default.
                            throw new ArgumentException($"残值率百分比格式不正确: {valueStr}");
                        }
                    }
                    else if (double.TryParse(valueStr, out double numValue))
                    {
                        // 检查残值率是否是百分比形式（1到100之间的数）
                        if (field == "残值率" && numValue >= 1 && numValue <= 100)
                        {
                            // 自动转换为小数形式 (5 -> 0.05)
                            filteredItem[field] = numValue / 100.0;
                            Console.WriteLine($"将百分比数值的残值率 {numValue} 转换为小数: {numValue / 100.0}");
                        }
                        // 处理年限字段，确保是整数
                        else if (field == "经济寿命年限" || field == "折旧年限（年）")
                        {
                            // 如果年限不是整数（如2.7），则四舍五入为最接近的整数
                            if (Math.Abs(numValue - Math.Round(numValue)) > 0.0001)
                            {
                                // Values within 0.0001 of a whole number count as whole. Others
                                // are rounded with Math.Round's default to-even rule and floored
                                // at 1: 2.7 gives 3, 2.5 gives 2, and 0.4 gives 0, which becomes
                                // 1.
                                double roundedValue = Math.Round(numValue);
                                Console.WriteLine($"将{field} '{numValue}' 四舍五入为整数: {roundedValue}");

                                // 如果四舍五入后小于1，则设为1（最小年限）
                                if (roundedValue < 1)
                                {
                                    roundedValue = 1;
                                    Console.WriteLine($"{field}不能小于1，已调整为: {roundedValue}");
                                }

                                filteredItem[field] = roundedValue;
                            }
                            else
                            {
                                // 确保至少为1
                                if (numValue < 1)
                                {
                                    // Whole values below 1, including 0 and negatives, are raised
                                    // to 1.
                                    numValue = 1;
                                    Console.WriteLine($"{field}不能小于1，已调整为: {numValue}");
                                }

                                filteredItem[field] = numValue;
                            }
                        }
                        else
                        {
                            // 其他字段保持原值
                            filteredItem[field] = numValue;
                        }
                    }
                    else
                    {
                        // Unparsable text fails the record; the calling calculation adds the
                        // record index to the message.
                        throw new ArgumentException($"字段 \"{field}\" 的格式不正确: {valueStr}");
                    }
                }
            }

            return filteredItem;
        }

        /// <summary>
        /// Checks only that each field exists and has a non-empty ToString. Content is not checked,
        /// so "-" or whitespace passes and is handled later by PreprocessNumericFields. 支出日期 is not
        /// required because PreprocessDateFields falls back to 购置日期.
        /// </summary>
        private static void ValidateRequiredFields(Dictionary<string, object> item)
        {
            // 验证必要字段（根据DtailItemClass需要的参数）
            string[] requiredFields = {
        "购置日期", "原值", "净值", "折旧年限（年）", "经济寿命年限", "残值率"
    };

            foreach (var field in requiredFields)
            {
                if (!item.ContainsKey(field) || item[field] == null || string.IsNullOrEmpty(item[field].ToString()))
                {
                    throw new ArgumentException($"缺少必要字段: {field}");
                }
            }
        }

        /// <summary>
        /// ToDictionary builds a new filtered dictionary, so PreprocessNumericFields mutates that
        /// copy rather than the input. The date step then runs on the result, with numbers already
        /// converted.
        /// </summary>
        private static Dictionary<string, object> ProcessItemData(Dictionary<string, object> item)
        {
            // 首先过滤掉null或空字符串的值
            var filteredItem = item
                .Where(kv => kv.Value != null && !string.IsNullOrEmpty(kv.Value.ToString()))
                .ToDictionary(kv => kv.Key, kv => kv.Value);

            // 预处理各种字段
            return PreprocessDateFields(PreprocessNumericFields(filteredItem));
        }

        /// <summary>
        /// Public wrapper around the protected sequential calculation; callers get the same
        /// exceptions.
        /// </summary>
        public List<DtailItemClass> DepreciationTableCalcPublic(List<Dictionary<string, object>> jsonData, DateTime baselineDate, DateTime forecastEndDate, double projectDiscountRate, bool isChecked)
        {
            return DepreciationTableCalc(jsonData, baselineDate, forecastEndDate, projectDiscountRate, isChecked);
        }

        /// <summary>
        /// Builds a throwaway instance only to reach the private reader. Its constructor runs
        /// EnsureHostInitialized, so this call also brings up the shared host or service.
        /// </summary>
        public static Dictionary<string, string> ReadIniFilePublic(string filePath)
        {
            var instance = new GreetClass();
            return instance.ReadIniFile(filePath);
        }


        private DateTime GetDateTime()
        {
            return DateTime.Now;
        }

        /// <summary>
        /// Reads the file as GBK, which .NET Core provides only after CodePagesEncodingProvider is
        /// registered. Each non-blank line not starting with ";" that splits on "=" into exactly
        /// two parts becomes a trimmed key and value. "a=b=c" and section headers like "[x]" are
        /// skipped, so keys from all sections share one dictionary and a later duplicate key
        /// overwrites an earlier one.
        /// </summary>
        private Dictionary<string, string> ReadIniFile(string filePath)
        {
            // Register the code pages encoding provider
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            System.Text.Encoding encoding = System.Text.Encoding.GetEncoding("GBK");

            string[] lines = File.ReadAllLines(filePath, encoding);
            Dictionary<string, string> iniProperties = new Dictionary<string, string>();

            foreach (string line in lines)
            {
                if (!string.IsNullOrWhiteSpace(line) && !line.Trim().StartsWith(";"))
                {
                    string[] parts = line.Split('=');
                    if (parts.Length == 2)
                    {
                        iniProperties[parts[0].Trim()] = parts[1].Trim();
                    }
                }
            }

            return iniProperties;
        }



        /// <summary>
        /// Request shape for a reflective call. Because all three members are required, an object
        /// initializer must set every one of them.
        /// </summary>
        public class DotNetApiRequest
        {
            public required string Method { get; set; }
            public required string RootPath { get; set; }
            public required JObject Parameters { get; set; }
        }

        /// <summary>
        /// Result wrapper that DefaultMethod returns with success set to true.
        /// </summary>
        public class DotNetApiResponse
        {
            public bool success { get; set; }
            public required object message
            {
                get => _message;
                // Strings and value types are stored as they are. Anything else is stored as its
                // Newtonsoft JSON text: a List holding 1 and 2 becomes the string "[1,2]", and
                // null becomes "null".
                set => _message = value is string || value is ValueType
                    ? value
                    : JsonConvert.SerializeObject(value);
            }
            private object _message = string.Empty;
        }

        /// <summary>
        /// Resolves a method from a "Method" or "Class.Method" string and invokes it by reflection.
        /// Lookup failures and errors from a synchronous target throw instead of producing a
        /// response.
        /// </summary>
        private Task<object> DefaultMethod(string method, string workroot, object parameters)
        {
            Console.WriteLine("Entering DefaultMethod - method: " + method + ", workroot: " + workroot);

            // Parse method into class and method names
            string className;
            string methodName;
            string[] parts = method.Split('.');
            // "Run" targets GreetClass.Run and "Tools.Run" targets class Tools, method Run. Any
            // name with two or more dots, such as "A.B.C", is rejected.
            if (parts.Length == 1)
            {
                className = nameof(GreetClass);
                methodName = parts[0];
            }
            else if (parts.Length == 2)
            {
                className = parts[0];
                methodName = parts[1];
            }
            else
            {
                throw new ArgumentException("Invalid method format: " + method);
            }

            Console.WriteLine("Parsed - className: " + className + ", methodName: " + methodName);

            // Get type of the class
            Type type = Type.GetType(className) ??
                        Type.GetType("BrideRo.Net." + className);
            // Type.GetType without an assembly name searches only the calling assembly and the
            // core library, and it needs a namespace-qualified name. A bare "GreetClass" is
            // therefore found through the "BrideRo.Net." retry.
            if (type == null)
            {
                throw new ArgumentException("Class " + className + " not found");
            }
            Console.WriteLine("Found class type: " + type.FullName);

            // Get method info
            MethodInfo methodInfo = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            // Public and non-public, static and instance methods are all eligible. An overloaded
            // name makes GetMethod throw AmbiguousMatchException rather than return null.
            if (methodInfo == null)
            {
                throw new ArgumentException("Method " + methodName + " not found in class " + className);
            }
            Console.WriteLine($"Found method: {methodInfo.Name}, IsStatic: {methodInfo.IsStatic}");

            // Create instance if method is not static
            object instance = null;
            // Instance methods get a fresh object from the type's public parameterless
            // constructor; for GreetClass that constructor also runs EnsureHostInitialized.
            if (!methodInfo.IsStatic)
            {
                instance = Activator.CreateInstance(type);
                Console.WriteLine("Created instance of " + type.Name);
            }

            // Prepare method parameters
            ParameterInfo[] methodParams = methodInfo.GetParameters();
            object[] invokeParams = new object[methodParams.Length];

            // Handle different method signatures
            if (methodParams.Length == 0)
            {
                // Method takes no parameters
                Console.WriteLine("Invoking parameterless method " + methodName);
            }
            else if (methodParams.Length == 2 &&
                     methodParams[0].ParameterType == typeof(string) &&
                     methodParams[1].ParameterType == typeof(object))
            {
                // Method takes (workroot, parameters)
                invokeParams[0] = workroot;
                invokeParams[1] = parameters;
                Console.WriteLine("Invoking method " + methodName + " with workroot and parameters");
            }
            else
            {
                // Try to map parameters by position
                for (int i = 0; i < methodParams.Length; i++)
                {
                    // In this fallback, a string parameter whose name contains "root" in any case
                    // gets workroot. Every other slot, string or not, gets the whole parameters
                    // object, so (string rootDir, JObject args) becomes [workroot, parameters].
                    ParameterInfo param = methodParams[i];
                    if (param.ParameterType == typeof(string))
                    {
                        if (param.Name?.ToLower().Contains("root") ?? false)
                        {
                            invokeParams[i] = workroot;
                            continue;
                        }
                    }
                    // For other parameters, pass entire parameters object
                    invokeParams[i] = parameters;
                }
                Console.WriteLine($"Invoking method {methodName} with {methodParams.Length} parameters");
            }

            // Invoke the method
            object result = methodInfo.Invoke(instance, invokeParams);
            // Exceptions from the target come out of Invoke wrapped in TargetInvocationException.
            Console.WriteLine("Method invoked, result type: " + (result?.GetType().Name ?? "null"));

            // Handle async methods returning Task
            Task task = result as Task;
            if (task != null)
            {
                Console.WriteLine("Result is Task, continuing with continuation");
                // The Result property is read by reflection because the task's generic type is
                // unknown here; a task type without one yields an empty message. If the task
                // faulted, reading Result throws inside the continuation, and the returned task
                // faults instead of producing a response.
                return task.ContinueWith(t =>
                {
                    // Get task result if it's Task<T>
                    object taskResult = null;
                    var resultProperty = t.GetType().GetProperty("Result");
                    if (resultProperty != null)
                    {
                        taskResult = resultProperty.GetValue(t);
                        Console.WriteLine("Task completed, result extracted: " + (taskResult?.GetType().Name ?? "null"));
                    }

                    return (object)new GreetClass.DotNetApiResponse
                    {
                        success = true,
                        message = taskResult ?? string.Empty
                    };
                });
            }

            // Return result wrapped in response for non-async methods
            Console.WriteLine("Returning direct result wrapped in DotNetApiResponse");
            // Synchronous results are wrapped at once, and a null result becomes an empty-string
            // message.
            return Task.FromResult((object)new GreetClass.DotNetApiResponse
            {
                success = true,
                message = result ?? string.Empty
            });
        }
    }
}
