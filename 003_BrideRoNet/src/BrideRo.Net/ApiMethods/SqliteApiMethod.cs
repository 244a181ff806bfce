/*
 * Exposes an API call that either runs an SQL query against a SQLite database file or lists
 * database files in a directory, with both paths taken relative to the work root. Execute reads
 * string parameters through GetParameterValue, which accepts several parameter shapes. It checks
 * each resolved path with IsUnderRoot before passing it to AccountDatabase. A non-empty sql takes
 * precedence over dirPath, and missing inputs yield a failure result rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using RenreZa.AccountDb;

namespace BrideRo.Net.ApiMethods;

/// <summary>
/// SQLiteNET API 方法
/// </summary>
[ApiMethod("Sqlite", Description = "Sqlite query and db file operations", Module = "Database")]
public class SqliteApiMethod : ApiMethodBase
{
    public SqliteApiMethod()
    {
    }

    /// <summary>
    /// Returns a failure when sql is given without dbPath, or when neither sql nor dirPath is
    /// given; dirPath is ignored whenever sql is non-empty.
    /// </summary>
    public override object Execute(string workroot, dynamic parameters)
    {
        Console.WriteLine($"[SqliteApiMethod] parameters type: {parameters?.GetType()?.FullName ?? "null"}");
        Console.WriteLine($"[SqliteApiMethod] parameters value: {parameters?.ToString() ?? "null"}");

        // 安全提取参数
        string sql = GetParameterValue(parameters, "sql");
        string dbPath = GetParameterValue(parameters, "dbPath");
        string dirPath = GetParameterValue(parameters, "dirPath");
        Console.WriteLine($"[SqliteApiMethod] Extracted - sql: '{sql}', dbPath: '{dbPath}', dirPath: '{dirPath}'");

        // 优先处理 sql/dbPath 模式
        if (!string.IsNullOrEmpty(sql))
        {
            if (string.IsNullOrEmpty(dbPath))
            {
                return FailResult("MISSING_PARAMETER", "dbPath is required when executing sql query");
            }
            // GetFullPath collapses ".." segments after joining, so workroot "/data" with dbPath
            // "../x.db" becomes "/x.db", which the check below rejects; Path.Join appends even a
            // rooted dbPath instead of replacing workroot.
            var fullDbPath = Path.GetFullPath(Path.Join(workroot,dbPath));
            if (!IsUnderRoot(workroot, fullDbPath))
            {
                return FailResult("INVALID_PARAMETERS", "dbPath must be inside the work root");
            }
            var queryResult = AccountDatabase.SqliteExecuteQuery(fullDbPath, sql);
            return SuccessResult(queryResult);
        }

        // 处理仅 dirPath 模式
        if (!string.IsNullOrEmpty(dirPath))
        {
            var fullDirPath = Path.GetFullPath(Path.Join(workroot,dirPath));
            if (!IsUnderRoot(workroot, fullDirPath))
            {
                return FailResult("INVALID_PARAMETERS", "dirPath must be inside the work root");
            }
            var scanResult = AccountDatabase.ListDbFiles(fullDirPath);
            return SuccessResult(scanResult);
        }
        return FailResult("INVALID_PARAMETERS", "Either (dbPath, sql) or dirPath must be provided");
    }

    /// <summary>
    /// 判断完整路径是否位于工作根目录之内
    /// </summary>
    private static bool IsUnderRoot(string workroot, string fullPath)
    {
        // A path outside the normalized root comes back starting with "..", or rooted when it lies
        // on another drive.
        var rel = Path.GetRelativePath(Path.GetFullPath(workroot), fullPath);
        // Testing ".." and the "..<separator>" prefix rather than any ".." prefix keeps names like
        // "..data" allowed; root "/data" with "/data/a/b.db" gives "a/b.db" (true), with "/etc/x"
        // gives "../etc/x" (false).
        return rel != ".." && !rel.StartsWith(".." + Path.DirectorySeparatorChar) && !Path.IsPathRooted(rel);
    }

    /// <summary>
    /// 从参数中提取指定键的字符串值（完全动态处理）
    /// </summary>
    private string GetParameterValue(dynamic parameters, string key)
    {
        if (parameters == null)
            return string.Empty;

        // 处理字典类型
        if (parameters is Newtonsoft.Json.Linq.JObject jObj)
        {
            return jObj[key]?.ToString() ?? string.Empty;
        }
        if (parameters is Dictionary<string, object> dict)
        {
            return dict.TryGetValue(key, out var value) ? value?.ToString() ?? string.Empty : string.Empty;
        }
        if (parameters is ExpandoObject expando)
        {
            return ((IDictionary<string, object>)expando).TryGetValue(key, out var value) ? value?.ToString() ?? string.Empty : string.Empty;
        }
        if (parameters is IDictionary<string, object> idict)
        {
            return idict.TryGetValue(key, out var value) ? value?.ToString() ?? string.Empty : string.Empty;
        }
        if (parameters is System.Collections.IDictionary dictNonGeneric)
        {
            return dictNonGeneric.Contains(key) ? dictNonGeneric[key]?.ToString() ?? string.Empty : string.Empty;
        }

        // 尝试动态索引器访问
        try
        {
            // Falls through to reflection when the indexer is missing, throws, or yields null.
            var val = parameters[key];
            if (val != null)
                return val.ToString();
        }
        catch
        {
            // ignore
        }

        // 尝试反射属性访问
        try
        {
            var type = parameters.GetType();
            // IgnoreCase lets a public instance property named "Sql" match the key "sql".
            var prop = type.GetProperty(key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
            if (prop != null)
            {
                var val = prop.GetValue(parameters);
                return val?.ToString() ?? string.Empty;
            }
        }
        catch
        {
            // ignore
        }

        // Absent keys and every failed lookup read as empty, which Execute treats the same as a
        // missing parameter.
        return string.Empty;
    }
}
