/*
 * Converts spreadsheet files sent as Base64 strings inside loosely typed request objects.
 * ExceltoJson turns the first worksheet of one file into JSON. ExcelsAutoMerage merges the data
 * rows of several workbooks into one workbook, finding each table by a 序号 header cell and a 合计
 * footer cell in the first five columns through FindContentRowRange. SpreadSheetOpen and
 * SpreadSheetToExcel wrap the EJ2 Spreadsheet Workbook.Open and Workbook.Save calls. Every public
 * method returns an already completed Task; ExceltoJson and SpreadSheetOpen let exceptions escape,
 * while the merge and save paths report failures inside the returned value.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Syncfusion.EJ2.Spreadsheet;
using Syncfusion.Licensing;
using Syncfusion.XlsIO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace BrideRo.Net
{
    public class ExcelHelperClass
    {
        /// <summary>
        /// A static constructor runs once, before the type is first used, so the license
        /// registration comes before every XlsIO or EJ2 call made by the methods below.
        /// </summary>
        static ExcelHelperClass()
        {
            SyncfusionLicenseManager.RegisterLicense();
        }
        public ExcelHelperClass()
        {
        }

        /// <summary>
        /// Decodes the Base64 content held in filesobj and opens it in a mode chosen from the
        /// extension of its fileName. It returns the JSON that XlsIO's SaveAsJson produces for the
        /// used range of the first worksheet.
        /// </summary>
        public static Task<string> ExceltoJson(string outfilePath, dynamic filesobj)
        {
            Console.WriteLine("Syncfusion XlsIO : Excel to Json ing... |Ok");

            try
            {
                // Both values start as null, so a member missing on either input path leaves them
                // null, and the whitespace check below catches that.
                string content  = null;
                string fileName = null;
                // 传入 JToken（非泛型 JObject）时，dynamic 无法直接访问其属性，
                // 需先按 JToken 显式取值；否则取不到 content。
                if (filesobj is Newtonsoft.Json.Linq.JToken jt)
                {
                    // Camel-case keys are tried first. Pascal-case keys are used only when the
                    // camel-case one is absent or explicitly null. The explicit string cast also
                    // turns a non-string token, such as a number, into text.
                    content  = (string)jt["content"]  ?? (string)jt["Content"];
                    fileName = (string)jt["fileName"] ?? (string)jt["FileName"];
                }
                else
                {
                    // Any other input is read through dynamic binding with camel-case names only.
                    // A member that cannot be bound throws, the empty catch absorbs it, and the
                    // value stays null.
                    try { content  = (string)filesobj.content; } catch { }
                    try { fileName = (string)filesobj.fileName; } catch { }
                }

                // Whitespace-only content is rejected here, before any engine is created. The
                // outer catch logs this ArgumentException and rethrows it unchanged.
                if (string.IsNullOrWhiteSpace(content))
                {
                    // 这里抛详细错误，方便定位"压缩后变成空文件"的真正原因
                    throw new System.ArgumentException(
                        "ExceltoJson 缺少 content 字段（base64 内容）。" +
                        "前端必须上传非空文件。");
                }

                // The engine is disposed when this block exits, including through the return
                // further down. The JSON therefore has to be fully copied into a string before
                // returning.
                using (var excelEngine = new ExcelEngine())
                {
                    IApplication app = excelEngine.Excel;

                    // 1. Base64 → 字节数组（带详细错误）
                    byte[] fileBytes;
                    try
                    {
                        // 去掉可能的 data URI 前缀（"data:application/xlsx;base64,"）
                        int commaIdx = content.IndexOf(',');
                        // A comma counts as a prefix separator only within the first 100
                        // characters. For "data:application/xlsx;base64,..." the comma sits at
                        // index 28, so decoding starts at index 29. Plain Base64 contains no comma
                        // and is decoded whole.
                        string cleanBase64 = commaIdx >= 0 && commaIdx < 100
                            ? content.Substring(commaIdx + 1)
                            : content;
                        fileBytes = Convert.FromBase64String(cleanBase64);
                    }
                    catch (FormatException fe)
                    {
                        // A decode failure is rethrown as a FormatException that carries the
                        // original length in characters and the inner exception. This lets a
                        // truncated upload be told apart from a bad file format.
                        throw new FormatException(
                            "ExceltoJson: Base64 解码失败，文件内容可能已被截断或损坏。" +
                            $"原始大小={content.Length} 字符。原因：{fe.Message}", fe);
                    }

                    using (var ms = new MemoryStream(fileBytes))
                    {
                        // 2. 按 fileName 扩展名选择打开模式（.xlsx 默认 / .xls 需显式指定 / 其他保险默认 xlsx）
                        string ext = (System.IO.Path.GetExtension(fileName ?? "") ?? "").ToLowerInvariant();
                        // The extension is compared in lower case, so "Book.XLS" takes the BIFF
                        // branch. A null or extension-less fileName yields an empty string and
                        // falls through to the last branch.
                        IWorkbook workbook;
                        if (ext == ".xls")
                        {
                            // XLS 显式指定 BIFF 格式
                            workbook = app.Workbooks.Open(ms, Syncfusion.XlsIO.ExcelOpenType.BIFF);
                        }
                        else if (ext == ".csv" || ext == ".tsv")
                        {
                            // CSV / TSV 用文本分隔符解析
                            workbook = app.Workbooks.Open(ms, ext == ".tsv" ? "\t" : ",");
                        }
                        else if (ext == ".xlsx" || ext == ".xlsm" || ext == ".xltx" || ext == ".xltm")
                        {
                            workbook = app.Workbooks.Open(ms, Syncfusion.XlsIO.ExcelOpenType.SpreadsheetML2010);
                        }
                        else
                        {
                            // 无扩展名或其他未知类型 — 按 xlsx 默认尝试；失败时给出明确提示
                            try
                            {
                                // Unknown extensions are still tried as OpenXML. Only in this
                                // branch is an open failure wrapped, in an IOException whose
                                // message shows the first four bytes in hex, or a too-short note
                                // when there are fewer than four bytes.
                                workbook = app.Workbooks.Open(ms, Syncfusion.XlsIO.ExcelOpenType.SpreadsheetML2010);
                            }
                            catch (Exception ex)
                            {
                                throw new System.IO.IOException(
                                    $"ExceltoJson 无法打开文件「{fileName ?? "(未知文件名)"}」。" +
                                    $"扩展名=\"{ext}\"，文件头 {(fileBytes.Length >= 4 ? $"{fileBytes[0]:X2} {fileBytes[1]:X2} {fileBytes[2]:X2} {fileBytes[3]:X2}" : "过短")}。" +
                                    $"若为 .xlsx 文件请确认文件名带正确扩展名。原因：{ex.Message}", ex);
                            }
                        }

                        // 3. 转 JSON —— 以第一个工作表的 UsedRange 为范围
                        IRange jsonRange = workbook.Worksheets[0].UsedRange;
                        // Only the first worksheet's used range is written to the stream. Other
                        // sheets in the workbook do not appear in the returned JSON.
                        using (var jsonStream = new MemoryStream())
                        {
                            workbook.SaveAsJson(jsonStream, jsonRange);
                            // Rewinding is needed because writing leaves the position at the end
                            // of the stream. Without it the Read below would copy nothing.
                            jsonStream.Position = 0;
                            byte[] jsonBytes = new byte[jsonStream.Length];
                            // A single Read fills the whole buffer because the source is a
                            // MemoryStream. The bytes are then decoded as UTF-8 text.
                            jsonStream.Read(jsonBytes, 0, jsonBytes.Length);
                            string jsonText = System.Text.Encoding.UTF8.GetString(jsonBytes);
                            workbook.Close();
                            return Task.FromResult(jsonText);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the ones wrapped above, is logged with its type, its
                // message and one level of inner exception. It is then rethrown with "throw;", so
                // the caller keeps the original stack trace.
                Console.WriteLine("[ExceltoJson][FAIL] " + ex.GetType().Name + ": " + ex.Message);
                if (ex.InnerException != null)
                    Console.WriteLine("[ExceltoJson][FAIL.InnerException] " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
                throw;
            }
        }

        public static Task<string> SpreadsheetJsontoExcel(string jsondata, string name)
        {
            Console.WriteLine("Syncfusion XlsIO:SpreadsheetJson to Excel ing... |Ok");
            IApplication app = new ExcelEngine().Excel;

            try
            {
                return Task.FromResult("base64String");
            }
            catch (Exception ex)
            {
                return Task.FromResult(ex.Message);
            }
        }

        /// <summary>
        /// Merage Excels By MarkID
        /// </summary>
        public static Task<object> ExcelsAutoMerage(string outfilePath, dynamic filesobj)
        {
            // Expects filesobj to carry "files", whose entries hold filename and Base64 content,
            // plus optional "skipsheetnames" and "skipsheetnamekeywords" arrays. The first entry
            // becomes the target workbook. Sheets of each later entry are matched to target sheets
            // by name, and their data rows are inserted there. The result is an anonymous object
            // holding Base64 xlsx. Errors come back in its filetype field instead of being thrown.
            try
            {
                Console.WriteLine("=== Excel自动合并处理开始 ===");
                Console.WriteLine($"输出文件路径: {outfilePath}");
                Console.WriteLine("Syncfusion XlsIO:Excels AutoMerage ing... |Ok");

                // 通过 Newtonsoft.Json 显式取值并做防护。
                Console.WriteLine("开始解析文件信息数组...");
                JArray filesArray = null;
                try
                {
                    Console.WriteLine($"filesobj类型: {filesobj.GetType().FullName}");
                    Console.WriteLine($"filesobj.files类型: {((object)filesobj.files)?.GetType().FullName ?? "null"}");
                    if (filesobj.files != null)
                    {
                        // JArray.FromObject accepts a JArray or any collection that serializes to
                        // an array. Any other value throws, and the catch below turns that into an
                        // ArgumentException.
                        filesArray = JArray.FromObject(filesobj.files);
                        Console.WriteLine($"成功使用JArray.FromObject转换文件数组，共{filesArray.Count}个文件");
                    }
                    else
                    {
                        filesArray = new JArray();  // files 不存在或为 null → 用空数组而非 null
                        Console.WriteLine("文件数组为null，创建了空JArray");
                    }
                    if (filesArray != null && filesArray.Count > 0)
                    {
                        Console.WriteLine("第一个文件信息示例:");
                        // Logging the first entry reads its members through dynamic binding. A
                        // failure here, not only in the log text, fails the whole parse through
                        // the catch below.
                        dynamic firstFile = filesArray[0];
                        Console.WriteLine($"  文件名: {firstFile.filename}");
                        Console.WriteLine($"  内容类型: {firstFile.contenttype ?? "未指定"}");
                        Console.WriteLine($"  内容长度: {firstFile.content.ToString().Length} 字符");
                    }
                }
                catch (Exception filesEx)
                {
                    Console.WriteLine($"解析文件信息数组失败: {filesEx.GetType().Name}: {filesEx.Message}");
                    Console.WriteLine($"异常堆栈: {filesEx.StackTrace}");
                    // filesobj 不是标准 JSON 对象时，显式抛出有意义的异常
                    throw new System.ArgumentException(
                        "无法解析文件信息数组。详细错误: " + filesEx.Message,
                        filesEx);
                }

                // 解析跳过的工作表配置
                Console.WriteLine("解析skipsheetnames和skipsheetnamekeywords...");
                JArray skipSheetNames;
                try
                {
                    // An absent skip list gives an empty array. A list that is present but is not
                    // a JSON array fails the cast and is also replaced by an empty array. In both
                    // cases that list skips no sheet.
                    skipSheetNames = filesobj.skipsheetnames != null
                        ? (JArray)filesobj.skipsheetnames : new JArray();
                    Console.WriteLine($"跳过的表名数量: {skipSheetNames.Count}");
                }
                catch (Exception snEx)
                {
                    Console.WriteLine($"解析skipsheetnames失败: {snEx.Message}");
                    skipSheetNames = new JArray();
                }

                JArray skipSheetNameKeywords;
                try
                {
                    // Keywords follow the same rule. ShouldSkipSheet matches each one as a
                    // case-insensitive substring of the sheet name.
                    skipSheetNameKeywords = filesobj.skipsheetnamekeywords != null
                        ? (JArray)filesobj.skipsheetnamekeywords : new JArray();
                    Console.WriteLine($"跳过的表名关键字数量: {skipSheetNameKeywords.Count}");
                }
                catch (Exception skEx)
                {
                    Console.WriteLine($"解析skipsheetnamekeywords失败: {skEx.Message}");
                    skipSheetNameKeywords = new JArray();
                }

                // 验证filesArray有效性 —— 若为 null 或空，给出清晰错误
                if (filesArray == null || filesArray.Count == 0)
                {
                    Console.WriteLine("文件数组为空或长度为0，无法继续处理");
                    throw new System.ArgumentException(
                        "文件数组为空或长度为 0。");
                }
                
                // 验证输出路径
                if (string.IsNullOrWhiteSpace(outfilePath))
                {
                    // outfilePath is only checked and logged. The merged file is returned as
                    // Base64, and nothing is written to this path.
                    Console.WriteLine("输出文件路径为空，无法继续处理");
                    throw new System.ArgumentException(
                        "outfilePath 为空或格式不正确。");
                }
                
                // 使用excelEngine创建目标工作簿
                using var excelEngine = new ExcelEngine();
                Console.WriteLine("Excel引擎初始化完成");
                
                IApplication app = excelEngine.Excel;
                // With Xlsx as the default version, any workbook made by Workbooks.Create below,
                // such as the fallback target, is an xlsx workbook.
                app.DefaultVersion = Syncfusion.XlsIO.ExcelVersion.Xlsx;
                Console.WriteLine("设置默认Excel版本为XLSX");
                
                // 第一步：使用第一个文件作为基础文件
                IWorkbook targetWorkbook = null;
                string firstFileName = "";
                
                // 处理第一个文件，作为目标基础文件
                if (filesArray.Count > 0)
                {
                    Console.WriteLine("开始处理第一个文件作为基础工作簿...");
                    try
                    {
                        // The first entry is the base, and it is removed from filesArray before it
                        // is decoded. Even if it later fails to decode or open, the loop over the
                        // remaining files does not merge it a second time.
                        dynamic firstFileObj = filesArray[0];
                        // 移除第一个文件，避免后续重复处理
                        filesArray.RemoveAt(0);
                        Console.WriteLine("已从待处理列表中移除第一个文件");
                        
                        string fastFstType = firstFileObj.content.ToString();
                        firstFileName = firstFileObj.filename.ToString();
                        Console.WriteLine($"基础文件信息: 名称={firstFileName}, 内容长度={fastFstType.Length}字符");
                        
                        // 解码第一个文件
                        try
                        {
                            byte[] firstBytes = Convert.FromBase64String(fastFstType);
                            Console.WriteLine($"成功解码Base64内容，解码后大小: {firstBytes.Length} 字节");
                            
                            using (MemoryStream firstStream = new MemoryStream(firstBytes))
                            {
                                Console.WriteLine("创建内存流成功，开始打开工作簿...");
                                // The target keeps the first file's sheets, formatting and header
                                // and footer rows as they are. Later files only add rows or new
                                // sheets to it.
                                targetWorkbook = app.Workbooks.Open(firstStream);
                                Console.WriteLine($"成功打开基础工作簿，包含 {targetWorkbook.Worksheets.Count} 个工作表");
                            }
                            
                            // 应用跳过表格的逻辑到基础工作簿
                            foreach (IWorksheet ws in targetWorkbook.Worksheets)
                            {
                                // Skipped sheets of the base file are only logged here. They stay
                                // in the target, they still get an entry in lastRows, and step
                                // four leaves their visibility unchanged.
                                if (ShouldSkipSheet(ws.Name, skipSheetNames, skipSheetNameKeywords))
                                {
                                    Console.WriteLine($"基础文件中的工作表将被跳过: {ws.Name}");
                                }
                                else
                                {
                                    // 工作表正常处理
                                    Console.WriteLine($"基础文件中的工作表将被处理: {ws.Name}");
                                }
                            }

                            // 确保工作簿至少有一个工作表
                            if (targetWorkbook.Worksheets.Count == 0)
                            {
                                Console.WriteLine("基础文件中没有工作表，添加默认工作表。");
                                // A workbook with no sheets gets one named Sheet1, so the target
                                // always has at least one worksheet.
                                targetWorkbook.Worksheets.Create("Sheet1");
                            }
                        }
                        catch (FormatException ex)
                        {
                            Console.WriteLine($"Base64解码失败: {ex.Message}");
                            throw;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure with the base file is absorbed here, including the rethrown
                        // Base64 FormatException. A fresh one-sheet workbook named 合并结果 replaces
                        // it, and merging goes on with the remaining files, so the first file's
                        // data is dropped.
                        Console.WriteLine($"处理基础文件时出错: {ex.GetType().Name}: {ex.Message}");
                        Console.WriteLine($"异常堆栈: {ex.StackTrace}");
                        
                        // 如果第一个文件处理失败，创建一个新的工作簿
                        targetWorkbook = app.Workbooks.Create(1);
                        targetWorkbook.Worksheets[0].Name = "合并结果";
                        Console.WriteLine("创建了一个新的工作簿作为替代");
                    }
                }
                else
                {
                    // 如果没有文件，创建一个新的工作簿
                    Console.WriteLine("没有提供文件信息，创建一个新的工作簿");
                    targetWorkbook = app.Workbooks.Create(1);
                    targetWorkbook.Worksheets[0].Name = "合并结果";
                }
                
                // 第二步：找到每个工作表的最后一行位置，为数据合并做准备
                Dictionary<string, int> lastRows = new Dictionary<string, int>();

                // lastRows maps each target sheet name to the row where its next block of rows
                // will be inserted. The dictionary uses ordinal, case-sensitive keys, which
                // matches the exact-name lookup used later.
                Console.WriteLine("初始化每个工作表的最后一行位置...");

                // 找到当前工作表的最后内容行
                foreach (IWorksheet ws in targetWorkbook.Worksheets)
                {
                    try
                    {
                        // For a sheet with a 序号 header and a 合计 footer this is the last non-empty
                        // row above the footer. For example, header at row 3, data in rows 4–18
                        // and footer at row 19 give 18, so 19 is stored and later inserts push the
                        // footer down. A sheet without both markers gets 1, so 2 is stored.
                        int lastRow = FindLastContentRow(ws, firstFileName);
                        // 存储下一次插入的起始位置（最后行号 + 1）
                        lastRows[ws.Name] = lastRow + 1;
                        Console.WriteLine($"工作表 '{ws.Name}' 的最后内容行: {lastRow}，下次插入位置: {lastRow + 1}");
                    }
                    catch (Exception ex)
                    {
                        // If the scan throws, inserts for this sheet start at row 1, above
                        // everything already in it.
                        Console.WriteLine($"初始化工作表 '{ws.Name}' 的最后一行时出错: {ex.Message}");
                        // 设置默认值
                        lastRows[ws.Name] = 1;
                    }
                }

                // 第三步：处理剩余的文件
                Console.WriteLine($"开始处理其余 {filesArray.Count} 个文件...");
                // Each remaining file runs in its own try block. A bad Base64 string or an
                // unreadable workbook is logged by index and skipped, but sheets from that file
                // that were merged before the failure stay in the target. The logged index 0 is
                // the second original entry, because the first was removed.
                for (int index = 0; index < filesArray.Count; index++)
                {
                    try
                    {
                        dynamic fileObj = filesArray[index];
                        string fastFstType = fileObj.content.ToString();
                        string fastFstName = fileObj.filename.ToString();

                        Console.WriteLine($"处理待合并文件: {fastFstName}");

                        // Source files are opened with XlsIO's default open mode, without
                        // ExceltoJson's extension handling. No data URI prefix is removed, so
                        // content must be bare Base64.
                        using (MemoryStream fastFst = new MemoryStream(Convert.FromBase64String(fastFstType)))
                        {
                            // 打开当前要处理的文件
                            IWorkbook sourceWorkbook = app.Workbooks.Open(fastFst);

                            // 处理每个工作表
                            for (int wsIndex = 0; wsIndex < sourceWorkbook.Worksheets.Count; wsIndex++)
                            {
                                IWorksheet sourceWs = sourceWorkbook.Worksheets[wsIndex];

                                // 检查是否需要跳过此工作表
                                if (ShouldSkipSheet(sourceWs.Name, skipSheetNames, skipSheetNameKeywords))
                                {
                                    Console.WriteLine($"跳过工作表: {sourceWs.Name}");
                                    continue;
                                }

                                IWorksheet targetWs = null;
                                bool isNewWorksheet = false;

                                // 查找目标工作表是否已存在
                                for (int tIndex = 0; tIndex < targetWorkbook.Worksheets.Count; tIndex++)
                                {
                                    // Sheet names are compared with ordinal, case-sensitive
                                    // equality, and the first target sheet with the same name
                                    // receives the rows.
                                    if (targetWorkbook.Worksheets[tIndex].Name == sourceWs.Name)
                                    {
                                        targetWs = targetWorkbook.Worksheets[tIndex];
                                        break;
                                    }
                                }

                                // 如果目标工作表不存在，则创建它
                                if (targetWs == null)
                                {
                                    // A source sheet with no same-named target sheet gets a new
                                    // target sheet. It is marked new so that it starts at row 1
                                    // and takes the whole-range copy below.
                                    targetWs = targetWorkbook.Worksheets.Create(sourceWs.Name);
                                    isNewWorksheet = true;
                                    Console.WriteLine($"为工作表 '{sourceWs.Name}' 创建新的目标表");
                                }

                                // 获取目标工作表的插入位置
                                if (!lastRows.TryGetValue(targetWs.Name, out int startRow) || isNewWorksheet)
                                {
                                    // This also covers a name that lastRows never recorded. The
                                    // value is stored at once, so it persists even if the source
                                    // sheet then turns out to have no content rows.
                                    startRow = 1;  // 新的工作表从第1行开始
                                    lastRows[targetWs.Name] = startRow;
                                }

                                Console.WriteLine($"合并工作表: {fastFstName} - {sourceWs.Name} 到 {targetWs.Name}，开始行: {startRow}");

                                // 找到内容在源工作表中的范围
                                var (contentFirstRow, contentLastRow) = FindContentRowRange(sourceWs);
                                // Copied columns always start at A and end at the source's last
                                // used column, even when the header sits further right.
                                int lastColumn = sourceWs.UsedRange.LastColumn;

                                // Both ends must be found. A sheet with no 合计 footer returns -1 as
                                // its last row and, like one with no 序号 header, is only logged.
                                if (contentFirstRow > 0 && contentLastRow >= contentFirstRow)
                                {
                                    // 计算需要插入的行数
                                    int rowsToInsert = contentLastRow - contentFirstRow + 1;

                                    // 检查是否是目标工作表的首次插入
                                    if (isNewWorksheet && startRow == 1)
                                    {
                                        // 如果目标工作表是新创建的，直接复制所有内容
                                        sourceWs.UsedRange.CopyTo(targetWs.Range["A1"]);
                                        // After the whole used range, header and footer included,
                                        // has been copied to A1, the next insert position is the
                                        // row after the target's last used row. Later files for
                                        // this sheet therefore land below that footer.
                                        startRow = targetWs.UsedRange.LastRow + 1;
                                    }
                                    else
                                    {
                                        // 在目标工作表的指定位置插入足够的空行
                                        targetWs.InsertRow(startRow, rowsToInsert, ExcelInsertOptions.FormatDefault);

                                        // 复制内容并粘贴到目标工作表
                                        IRange sourceRange = sourceWs.Range[contentFirstRow, 1, contentLastRow, lastColumn];
                                        // Rows are inserted first so that existing rows from
                                        // startRow on, the footer included, shift down and are not
                                        // overwritten. For example, source rows 5–12 give
                                        // rowsToInsert 8. With startRow 19, rows 19–26 are
                                        // inserted, the block is copied starting at A19, and
                                        // startRow becomes 27.
                                        IRange copyToRange = targetWs.Range[startRow, 1];
                                        sourceRange.CopyTo(copyToRange);
                                        
                                        // 更新下次插入位置，为下一个文件预留空间
                                        startRow += rowsToInsert;
                                    }

                                    // 更新目标工作表的下一个插入位置
                                    lastRows[targetWs.Name] = startRow;
                                }
                                else
                                {
                                    Console.WriteLine($"工作表 '{sourceWs.Name}' 中未找到有效内容行");
                                }
                            }

                            // 关闭源工作簿
                            sourceWorkbook.Close();
                        }
                    }
                    catch (Exception fileEx)
                    {
                        Console.WriteLine($"处理文件 {index} 时出错: {fileEx.Message}");
                    }
                }
                
                // 第四步：设置工作表可见性
                foreach (IWorksheet worksheet in targetWorkbook.Worksheets)
                {
                    try
                    {
                        // 应用跳过表格的逻辑
                        if (ShouldSkipSheet(worksheet.Name, skipSheetNames, skipSheetNameKeywords))
                        {
                            Console.WriteLine($"跳过工作表: {worksheet.Name}");
                            continue;
                        }
                        
                        // 找到内容位置并设置工作表可见性
                        var (firstRow, lastRow) = FindContentRowRange(worksheet);
                        // A sheet is hidden when its first and last content rows are equal and
                        // column A of that row is not a number, or when neither marker was found
                        // and both ends are -1. Header at row 3 and footer at row 4 with nothing
                        // between gives 4 for both ends, and A4 holds the footer text, so the
                        // sheet is hidden. A single data row 4 with A4 = "1" stays visible.
                        if (firstRow == lastRow && (firstRow <= 0 || !IsNumeric(worksheet.Range[firstRow, 1].Text?.Trim() ?? "")))
                        {
                            // 设置隐藏
                            worksheet.Visibility = Syncfusion.XlsIO.WorksheetVisibility.Hidden;
                        }
                        else
                        {
                            // 确保可见
                            worksheet.Visibility = Syncfusion.XlsIO.WorksheetVisibility.Visible;
                        }
                    }
                    catch (Exception wsEx)
                    {
                        Console.WriteLine($"调整工作表 '{worksheet.Name}' 列宽时出错: {wsEx.Message}");
                    }
                }

                // 为了正确保存Excel文件，先创建临时文件，保存后再读取并返回
                string tempBasePath = Path.GetTempFileName();
                // GetTempFileName creates an empty .tmp file. The .xlsx path built from it is a
                // second file that SaveAs writes and that is then read back, and the finally block
                // deletes both.
                string tempFilePath = tempBasePath.Replace(".tmp", ".xlsx");
                Console.WriteLine($"临时文件保存位置: {tempFilePath}");

                // 使用同步方法保存到临时文件
                try
                {
                    // 先使用SaveAs保存到临时文件
                    using (FileStream fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write))
                    {
                        if (targetWorkbook != null)
                        {
                            Console.WriteLine("开始保存工作簿到临时文件...");
                            targetWorkbook.SaveAs(fileStream);
                            // 确保所有数据都写入到文件
                            fileStream.Flush();
                            Console.WriteLine($"临时文件已保存，大小: {fileStream.Length} 字节");
                        }
                        else
                        {
                            Console.WriteLine("targetWorkbook为null，无法保存。");
                        }
                    }

                    // 检查临时文件是否有效
                    if (System.IO.File.Exists(tempFilePath))
                    {
                        long fileSize = new FileInfo(tempFilePath).Length;
                        Console.WriteLine($"检查临时文件: {tempFilePath}, 大小: {fileSize} 字节");

                        // 读取临时文件并转换为Base64
                        byte[] fileBytes = System.IO.File.ReadAllBytes(tempFilePath);
                        Console.WriteLine($"读取临时文件成功，大小: {fileBytes.Length} 字节");

                        // On success the result has the fixed filename 合并结果 with no extension. The
                        // extension is given separately as filetype "xlsx", and attachType marks
                        // content as Base64.
                        string base64String = Convert.ToBase64String(fileBytes);
                        Console.WriteLine($"生成Base64编码成功，长度: {base64String.Length} 字符");

                        // 创建并返回结果对象
                        var result = new
                        {
                            filename = "合并结果",
                            content = base64String,
                            filetype = "xlsx",
                            attachType = "base64"
                        };

                        Console.WriteLine($"返回结果对象: filename={result.filename}, contentLength={result.content.Length}, filetype={result.filetype}");
                        Console.WriteLine("=== Excel自动合并处理完成 ===");

                        return Task.FromResult<object>(result);
                    }
                    else
                    {
                        Console.WriteLine("临时文件未成功创建或为空");
                        // Failure results keep the same shape, with empty filename and content and
                        // the reason in filetype. Callers must check content before using it.
                        return Task.FromResult<object>(new { filename = "", content = "", filetype = "临时文件创建失败" });
                    }
                }
                catch (Exception saveEx)
                {
                    Console.WriteLine($"保存临时文件时出错: {saveEx.GetType().Name}: {saveEx.Message}");
                    Console.WriteLine($"异常堆栈: {saveEx.StackTrace}");
                    return Task.FromResult<object>(new { filename = "", content = "", filetype = saveEx.Message });
                }
                finally
                {
                    try
                    {
                        // Both temp paths are deleted whether saving succeeded or not. File.Delete
                        // does not throw for a missing file, and other delete errors are only
                        // logged.
                        System.IO.File.Delete(tempFilePath);
                        System.IO.File.Delete(tempBasePath);
                    }
                    catch (Exception delEx)
                    {
                        Console.WriteLine($"删除临时文件失败: {delEx.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors the inner blocks do not handle, such as an empty file list or a blank
                // outfilePath, end here. They become a failure object whose filetype starts with
                // 处理失败 followed by the message, and nothing is thrown to the caller.
                Console.WriteLine($"Excel自动合并过程中发生严重错误: {ex.GetType().Name}: {ex.Message}");
                Console.WriteLine($"异常堆栈: {ex.StackTrace}");
                return Task.FromResult<object>(new { filename = "", content = "", filetype = "处理失败: " + ex.Message });
            }
        }

        /// <summary>
        /// 检查当前工作表是否需要被跳过
        /// </summary>
        private static bool ShouldSkipSheet(string sheetName, JArray skipSheetNames, JArray skipSheetNameKeywords)
        {
            // 检查是否在跳过的表名列表中
            foreach (var skipName in skipSheetNames)
            {
                // Exact names are compared case-insensitively, so "Summary" in the list also skips
                // a sheet named "SUMMARY".
                if (string.Equals(sheetName, skipName.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // 检查表名是否包含跳过的关键字
            foreach (var keyword in skipSheetNameKeywords)
            {
                // Keywords match as case-insensitive substrings. An empty-string keyword matches
                // every sheet name, because IndexOf returns 0 for an empty search string.
                if (sheetName.IndexOf(keyword.ToString(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 获取源工作表中有效内容的范围（排除表尾行）
        /// 查找逻辑：
        /// 1. 先找到"序号"表头位置
        /// 2. 找到"合计"表尾位置
        /// 3. 确定最后一个有效内容行（表尾行的前一个非空行）
        /// 4. 返回表头下一行到有效内容行的范围
        /// </summary>
        private static int FindLastContentRow(IWorksheet worksheet, string fileName)
        {
            // Returns the target sheet's last content row when FindContentRowRange finds a
            // complete range. Otherwise it falls back to row 1, so the caller stores 2 as the next
            // insert position.
            var (firstContentRow, lastContentRow) = FindContentRowRange(worksheet);
            if (lastContentRow >= firstContentRow && firstContentRow > 0)
            {
                return lastContentRow;
            }

            int defaultRow = 1;
            // 占位只写在空的首行：没有“序号/合计”标记的表（如说明页）首行是原有数据，不能覆盖
            if (string.IsNullOrEmpty(worksheet.Range[defaultRow, 1].Text) && string.IsNullOrEmpty(worksheet.Range[defaultRow, 2].Text))
            {
                // The placeholder goes into the target workbook itself, so it is saved with the
                // merged output. fileName is used only in this note.
                worksheet.Range[defaultRow, 1].Text = "0";
                worksheet.Range[defaultRow, 2].Text = $"未找到内容 - {fileName}";
            }
            return defaultRow;
        }

        /// <summary>
        /// Scans the used range in four passes. A top-down search finds the 序号 header, a bottom-up
        /// search finds the 合计 footer, and a third scan finds the last non-empty row above that
        /// footer. A final pass moves the first row down to the first row with a number in column
        /// A. Either end stays -1 when its marker is missing, and callers depend on that.
        /// </summary>
        private static (int firstContentRow, int lastContentRow) FindContentRowRange(IWorksheet worksheet)
        {
            // 获取工作表的使用范围
            int maxRows = worksheet.UsedRange.LastRow;
            // The used range's last row and column bound every scan. The header and footer
            // searches look at no more than the first five columns.
            int maxCols = worksheet.UsedRange.LastColumn;
            
            // 在工作表中查找"序号"所在的行
            int headerRow = -1;
            int footerRow = -1;

            // 查找表头行
            for (int row = 1; row <= maxRows; row++)
            {
                for (int col = 1; col <= Math.Min(5, maxCols); col++) // 只在前5列查找
                {
                    string cellText = worksheet.Range[row, col].Text?.Trim() ?? "";
                    // Spaces are removed before matching, so a header written as "序 号" is still
                    // found. The cell text only needs to contain the marker.
                    if (cellText.Replace(" ", "").Contains("序号"))
                    {
                        headerRow = row;
                        var headerCell = worksheet.Range[row, col];
                        if (!headerCell.IsMerged)
                        {
                            break;
                        }

                        var mergeArea = headerCell.MergeArea;
                        if (mergeArea == null)
                        {
                            break;
                        }

                        // For a merged header cell, the header row becomes the merge area's last
                        // row. A header spanning rows 3–4 makes the data start at row 5.
                        headerRow = mergeArea.LastRow;
                        Console.WriteLine($"找到合并的表头单元格，范围: {mergeArea.Row},{mergeArea.Column} - {mergeArea.LastRow},{mergeArea.LastColumn}");
                        break;
                    }
                }
                // The first row that contains the marker wins, and this break ends the row loop
                // once headerRow is set.
                if (headerRow > 0) break;
            }

            // 查找表尾行（从底部往上查找"合计"行）
            int remainingOccurrences = 5;
            // The upward scan overwrites footerRow at each matching row and stops after five
            // matching rows. footerRow therefore ends as the highest of up to the five lowest 合计
            // rows. Matches at rows 40 and 25 give footerRow 25.
            for (int row = maxRows; row >= 1; row--)
            {
                bool foundInRow = false;
                for (int col = 1; col <= Math.Min(5, maxCols); col++) // 只在前5列查找
                {
                    string cellText = worksheet.Range[row, col].Text?.Trim() ?? "";
                    if (cellText.Replace(" ", "").Contains("合计"))
                    {
                        footerRow = row;
                        var footerCell = worksheet.Range[row, col];
                        if (footerCell.IsMerged)
                        {
                            var mergeArea = footerCell.MergeArea;
                            if (mergeArea != null)
                            {
                                // A merged footer cell uses the merge area's first row, so the
                                // data range ends above the whole merged footer.
                                footerRow = mergeArea.Row;
                                Console.WriteLine($"找到合并的表尾单元格，范围: {mergeArea.Row},{mergeArea.Column} - {mergeArea.LastRow},{mergeArea.LastColumn}");
                            }
                        }
                        foundInRow = true;
                        break;
                    }
                }

                if (foundInRow)
                {
                    remainingOccurrences--;
                }

                if (foundInRow && remainingOccurrences == 0)
                {
                    break;
                }
            }

            // 确定内容的第一行
            int firstContentRow = headerRow > 0 ? headerRow + 1 : -1;
            
            // 如果找到了表尾行，则内容的最后一行应该是表尾行的前一行
            int lastContentRow = -1;
            // The scan runs from just above the footer down to the row after the header, or down
            // to row 1 when no header was found. It checks up to the first ten columns, and a
            // merged cell counts as content even when it is blank.
            if (footerRow > 0)
            {
                // 从表尾行向上查找第一个非空行作为内容的结束
                for (int row = footerRow - 1; row > (headerRow > 0 ? headerRow : 0); row--)
                {
                    bool hasContent = false;
                    bool hasMergedCell = false;
                    for (int col = 1; col <= Math.Min(maxCols, 10); col++)
                    {
                        string cellText = worksheet.Range[row, col].Text?.Trim() ?? "";
                        if (!string.IsNullOrEmpty(cellText))
                        {
                            hasContent = true;
                        }

                        if (worksheet.Range[row, col].IsMerged)
                        {
                            hasMergedCell = true;
                        }

                        if (hasContent || hasMergedCell)
                        {
                            break;
                        }
                    }

                    if (hasContent || hasMergedCell)
                    {
                        lastContentRow = row;
                        Console.WriteLine($"找到最后内容行: {lastContentRow}, 包含数据: {hasContent}, 包含合并单元格: {hasMergedCell}");
                        break;
                    }
                }
                
                // 如果没找到任何有内容的行，使用表头行+1
                if (lastContentRow == -1)
                {
                    // If every row between header and footer is empty, the end becomes the row
                    // after the header, or 0 without a header. With the header at 3 and the footer
                    // at 4 this is the footer row itself.
                    lastContentRow = (headerRow > 0) ? headerRow + 1 : 0;
                    Console.WriteLine($"未找到有效内容行，使用默认内容行");
                }
            }
            
            // 额外的安全检查，确保内容行确实包含数据
            if (firstContentRow > 0)
            {
                // The first row moves down to the first row at or below it whose column A parses
                // as a number. The search stops at the content end, or at the used range's end
                // when no footer was found. Header at 3, a unit row at 4 and "1" in A5 give 5. If
                // no row is numeric, the row after the header is kept.
                bool foundDataRow = false;
                for (int row = firstContentRow; row <= maxRows && (lastContentRow < 0 || row <= lastContentRow); row++)
                {
                    // 检查这一行是否可能是数据行（通常数据行的第一列会有内容）
                    string firstColText = worksheet.Range[row, 1].Text?.Trim() ?? "";
                    if (IsNumeric(firstColText))
                    {
                        firstContentRow = row; // 更新内容起始行
                        foundDataRow = true;
                        break;
                    }
                }
                
                if (!foundDataRow)
                {
                    Console.WriteLine($"在表头后未找到包含数字的第一列，使用默认内容行");
                }
            }

            Console.WriteLine($"找到内容行范围: {firstContentRow} - {lastContentRow}");
            Console.WriteLine($"第一个内容行第一列的值: {(firstContentRow > 0 ? worksheet.Range[firstContentRow, 1].Text : "无")}");

            return (firstContentRow, lastContentRow);
        }
        
        /// <summary>
        /// 检查字符串是否表示数字
        /// </summary>
        private static bool IsNumeric(string text)
        {
            // Parsing uses the current culture's number format, so "1", " 2.5 " and "1e3" count as
            // numbers and an empty string does not. A null argument would throw on Trim, which is
            // why every caller passes "" instead of null.
            if (int.TryParse(text.Trim(), out _))
                return true;
            if (double.TryParse(text.Trim(), out _))
                return true;
            return false;
        }
        
        /// <summary>
        /// 根据文件名获取Excel文件的MIME类型
        /// </summary>
        private static string GetExcelContentType(string fileName)
        {
            // Extensions are compared in lower case. A null name or any other extension, including
            // .xltx and .tsv, maps to application/octet-stream.
            string extension = System.IO.Path.GetExtension(fileName)?.ToLowerInvariant();
            return extension switch
            {
                ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                ".xls" => "application/vnd.ms-excel",
                ".csv" => "text/csv",
                ".xlsm" => "application/vnd.ms-excel.sheet.macroEnabled.12",
                _ => "application/octet-stream"
            };
        }
        
        /// <summary>
        /// 从请求对象解析Excel操作请求参数
        /// </summary>
        private static T GetSpreadsheetRequestValue<T>(JObject payload, params string[] keys)
        {
            // Keys are tried in order, and the first one present with a convertible value wins.
            // Missing, null or undefined tokens and conversion failures move on to the next key,
            // and default(T) is returned when no key fits. For example, {"guid": null, "Guid":
            // "a1"} gives "a1". For bool? a missing flag gives null, which callers turn into
            // false.
            foreach (var key in keys)
            {
                var valueToken = payload[key];
                if (valueToken == null || valueToken.Type == JTokenType.Null || valueToken.Type == JTokenType.Undefined)
                {
                    continue;
                }
                try
                {
                    return valueToken.ToObject<T>();
                }
                catch
                {
                }
            }
            return default!;
        }
        
        /// <summary>
        /// Builds an EJ2 OpenRequest from filesobj, accepting each setting under a camel-case or
        /// Pascal-case key. It returns the string produced by Workbook.Open, or an empty string in
        /// place of null. With Base64 content the file is passed as an in-memory form file. Without
        /// content only the request fields, such as Guid, are sent.
        /// </summary>
        public static Task<object> SpreadSheetOpen(string outfilePath, dynamic filesobj)
        {
            Console.WriteLine("Starting SpreadSheetOpen method");
            Console.WriteLine($"filesobj type: {filesobj?.GetType()?.FullName ?? "null"}");
            
            // A JObject is used as it is. Any other object goes through JObject.FromObject, which
            // needs it to serialize to a JSON object rather than to an array or a plain value.
            JObject payload = filesobj as JObject ?? JObject.FromObject(filesobj);
            Console.WriteLine($"Payload keys: {string.Join(", ", payload.Properties().Select(p => p.Name))}");
            
            var openRequest = new OpenRequest
            {
                Guid = GetSpreadsheetRequestValue<string>(payload, "guid", "Guid"),
                ChunkPayload = GetSpreadsheetRequestValue<string>(payload, "chunkPayload", "ChunkPayload"),
                Password = GetSpreadsheetRequestValue<string>(payload, "password", "Password"),
                SheetPassword = GetSpreadsheetRequestValue<string>(payload, "sheetPassword", "SheetPassword"),
                IsManualCalculationEnabled = GetSpreadsheetRequestValue<bool?>(payload, "isManualCalculationEnabled", "IsManualCalculationEnabled") ?? false,
                AllowExternalWorkbook = GetSpreadsheetRequestValue<bool?>(payload, "allowExternalWorkbook", "AllowExternalWorkbook") ?? false,
                SheetIndex = GetSpreadsheetRequestValue<int?>(payload, "sheetIndex", "SheetIndex") ?? 0
            };
            
            // Parse options and threshold limits are set only when the payload supplies them.
            // Otherwise OpenRequest keeps its own defaults.
            var parseOptionsToken = GetSpreadsheetRequestValue<WorkbookParseOptions>(payload, "parseOptions", "ParseOptions");
            if (parseOptionsToken != null)
            {
                openRequest.ParseOptions = parseOptionsToken;
            }
            
            var thresholdLimitToken = GetSpreadsheetRequestValue<ThresholdLimit>(payload, "thresholdLimit", "ThresholdLimit");
            if (thresholdLimitToken != null)
            {
                openRequest.ThresholdLimit = thresholdLimitToken;
            }
            
            // fileName defaults to worksheet.xlsx, and its extension picks the content type. For
            // example, report.xls gives application/vnd.ms-excel.
            string fileName = GetSpreadsheetRequestValue<string>(payload, "fileName", "FileName") ?? "worksheet.xlsx";
            string content = GetSpreadsheetRequestValue<string>(payload, "content", "Content");
            
            Console.WriteLine($"SpreadSheetOpen: fileName={fileName}, hasContent={!string.IsNullOrWhiteSpace(content)}, guid={openRequest.Guid}");
            
            if (!string.IsNullOrWhiteSpace(content))
            {
                // Content must be bare Base64 here, because no data URI prefix is removed. A
                // decoding FormatException is not caught, so it reaches the caller as a thrown
                // exception.
                byte[] bytes = Convert.FromBase64String(content);
                Console.WriteLine($"SpreadSheetOpen: fileBytes.Length={bytes.Length}");
                var stream = new MemoryStream(bytes);
                // The form file spans the whole stream and has an empty field name. Its
                // disposition header names the field "file" and carries the file name.
                var formFile = new FormFile(stream, 0, stream.Length, "", fileName)
                {
                    Headers = new HeaderDictionary()
                };
                formFile.ContentType = GetExcelContentType(fileName);
                formFile.ContentDisposition = $"form-data; name=\"file\"; filename=\"{fileName}\"";
                openRequest.File = formFile;
                Console.WriteLine($"SpreadSheetOpen: FormFile Name='{formFile.Name}', FileName='{formFile.FileName}', ContentType='{formFile.ContentType}', Length={formFile.Length}");
                var result = Syncfusion.EJ2.Spreadsheet.Workbook.Open(openRequest);
                // The stream is disposed only after Workbook.Open returns, because the form file
                // reads from it.
                stream.Dispose();
                Console.WriteLine($"SpreadSheetOpen: result length={result?.Length ?? 0}");
                if (!string.IsNullOrEmpty(result))
                {
                    Console.WriteLine($"SpreadSheetOpen: result preview={result.Substring(0, Math.Min(200, result.Length))}");
                }
                // A null result becomes an empty string, so the caller always gets a string.
                return Task.FromResult<object>(result ?? string.Empty);
            }
            else
            {
                // Chunked upload: GUID mode, no file content
                var result = Syncfusion.EJ2.Spreadsheet.Workbook.Open(openRequest);
                Console.WriteLine($"SpreadSheetOpen (chunk): result length={result?.Length ?? 0}");
                return Task.FromResult<object>(result ?? string.Empty);
            }
        }

        /// <summary>
        /// Turns EJ2 Spreadsheet JSON from filesobj into a file through Workbook.Save. It returns
        /// the file as Base64 inside an anonymous object with filename, content, filetype and
        /// attachType. Any exception yields the bare message string instead, so callers must check
        /// which of the two they received.
        /// </summary>
        public static Task<object> SpreadSheetToExcel(string outfilePath, dynamic filesobj)
        {
            Console.WriteLine("Starting SpreadSheetToExcel method");
            Console.WriteLine($"filesobj type: {filesobj?.GetType()?.FullName ?? "null"}");

            // 稳健转换 filesobj 为 JObject
            JObject payload = filesobj as JObject ?? JObject.FromObject(filesobj);
            Console.WriteLine($"Payload keys: {string.Join(", ", payload.Properties().Select(p => p.Name))}");

            // 尝试多种属性名写法（兼容 FileName / fileName、JSONData / jsonData、SaveType / saveType）
            string fileName = (payload["FileName"] ?? payload["fileName"])?.ToString();
            string jsonData = payload["JSONData"]?.ToString();
            if (string.IsNullOrEmpty(jsonData))
                jsonData = payload["jsonData"]?.ToString();
            string saveTypeParam = (payload["saveType"] ?? payload["SaveType"])?.ToString();
            string pdfLayoutSettingsParam = (payload["PdfLayoutSettings"] ?? payload["pdfLayoutSettings"])?.ToString();

            Console.WriteLine($"Processing file: {fileName}, Save type: {saveTypeParam}, JSONData length: {jsonData?.Length ?? 0}");

            // SaveType is parsed case-insensitively, so "xlsx" and "XLSX" both work. An empty or
            // unrecognised value falls back to Xlsx with a logged warning.
            Syncfusion.EJ2.Spreadsheet.SaveSettings saveSettings = new Syncfusion.EJ2.Spreadsheet.SaveSettings();

            // 安全转换保存类型
            if (!string.IsNullOrEmpty(saveTypeParam) && Enum.TryParse(saveTypeParam, true, out Syncfusion.EJ2.Spreadsheet.SaveType saveType))
            {
                saveSettings.SaveType = saveType;
            }
            else
            {
                Console.WriteLine($"Warning: Invalid or null save type '{saveTypeParam}'. Using default.");
                saveSettings.SaveType = Syncfusion.EJ2.Spreadsheet.SaveType.Xlsx;
            }

            saveSettings.JSONData = jsonData;
            saveSettings.FileName = fileName;
            saveSettings.PdfLayoutSettings = pdfLayoutSettingsParam;

            Console.WriteLine("Save settings configured");

            Console.WriteLine("Syncfusion XlsIO:SpreadsheetJson to Excel ing... |Ok");
            // This engine's Excel application is used only to reopen and save again the output of
            // an Xlsx save below.
            var excelEngine = new ExcelEngine();
            IApplication app = excelEngine.Excel;

            try
            {
                // Convert the SpreadsheetJson to Excel using Syncfusion's built-in functionality
                Console.WriteLine($"Creating Excel file from JSON data");

                // Use the Workbook.Save method directly - this handles all the conversion logic internally
                System.IO.Stream workbookStream = Syncfusion.EJ2.Spreadsheet.Workbook.Save<System.IO.Stream>(saveSettings);
                Console.WriteLine("Workbook saved to stream successfully");

                // Open the saved workbook in XlsIO（仅 xlsx；csv 等其他类型直接用 Save 的输出）
                IWorkbook workbook = saveSettings.SaveType == Syncfusion.EJ2.Spreadsheet.SaveType.Xlsx ? app.Workbooks.Open(workbookStream) : null;
                Console.WriteLine("Workbook opened in memory");

                // Save to memory stream instead of file
                MemoryStream memoryStream = new MemoryStream();
                // Xlsx output is reopened in XlsIO and saved again into memoryStream. Any other
                // save type is copied from the stream that Workbook.Save returned.
                if (workbook != null) workbook.SaveAs(memoryStream); else workbookStream.CopyTo(memoryStream);
                memoryStream.Position = 0;
                Console.WriteLine("Workbook saved to memory stream");

                // Convert to Base64 string
                string base64String = Convert.ToBase64String(memoryStream.ToArray());
                Console.WriteLine($"Converted to Base64 string, length: {base64String.Length}");

                // filetype is the save type's enum name in lower case, so Xlsx becomes "xlsx".
                // filename repeats the request's FileName and can be null.
                var result = new
                {
                    filename = saveSettings.FileName,
                    content = base64String,
                    filetype = saveSettings.SaveType.ToString().ToLowerInvariant(),
                    attachType = "base64"
                };

                // Clean up
                workbook?.Close();
                workbookStream.Dispose();
                excelEngine.Dispose();
                memoryStream.Dispose();
                Console.WriteLine("Resources cleaned up");

                Console.WriteLine($"SpreadSheetToExcel completed successfully");
                return Task.FromResult<object>(result);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in SpreadSheetToExcel: " + ex.Message);
                Console.WriteLine($"Exception details: {ex}");
                // The full exception is logged, and only its message is returned, as a string
                // rather than in the result object's shape.
                return Task.FromResult<object>(ex.Message);
            }
        }
    }
}
