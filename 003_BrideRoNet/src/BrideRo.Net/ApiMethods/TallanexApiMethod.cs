/*
 * Imports an audit archive file named by a work-root-relative path and returns the account name,
 * year, software type and path of the generated database. Execute resolves and bounds-checks the
 * path, then serializes calls per file through a semaphore keyed by the lower-cased absolute path
 * before ExecuteInternal runs. ExecuteInternal decides once per process, under a lock, whether the
 * SQL Anywhere client library loads in-process; if so it calls TallanexImportPipeline directly,
 * otherwise RunViaWorker starts an x86_64 child through /usr/bin/arch and exchanges one JSON line
 * over stdin and stdout. Both paths map the TallanexImportResult onto the same success or
 * DATABASE_ERROR shape, and a missing-runtime hint from the in-process path switches the cached
 * mode to the worker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenreZa.Tallanex;
using BrideRo.Net.Utils;
using Microsoft.Extensions.Logging;

namespace BrideRo.Net.ApiMethods;

/// <summary>
/// 鼎信诺审计归档包导入（.sjc/.sjd）。
/// 能在进程内加载 SQL Anywhere dbcapi 时直接走 TallanexImportPipeline；
/// 否则（osx-arm64）经 Rosetta 拉起 x86_64 的 TallanexWorker 子进程完成导入。
/// 响应中的 AccountFilePath 为生成的 .db 文件。
/// </summary>
[ApiMethod("Tallanex", Description = "DingXinNuo audit archive import (.sjc/.sjd)", Module = "Database")]
public class TallanexApiMethod : ApiMethodBase
{
    /// <summary>
    /// Entries are added per distinct lower-cased path and never removed, so each path keeps one
    /// SemaphoreSlim for the life of the process; paths differing only in case share a lock.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> _fileLocks = new(); // key 小写绝对路径 → 文件语义锁

    // 进程内 dbcapi 探针结果 (0=未探, 1=in-process 可行, 2=改走 worker 子进程;
    // osx-arm64 永远是 2: dotnet 自身 arm64、SQL Anywhere 17 dbcapi 是 x86_64，
    // 须经 x86_64 子进程隔离)。
    private static int _execMode;
    private static readonly object _ModeProbeLock = new object();

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, so the request goes out as
    /// archive and tempdbRoot, and the worker's reply binds to TallanexImportResult regardless of
    /// property casing.
    /// </summary>
    private static readonly JsonSerializerOptions WorkerJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Shape of the single JSON line written to the worker's stdin.
    /// </summary>
    private sealed class TallanexWorkerRequest
    {
        public string Archive { get; set; }
        public string TempdbRoot { get; set; }
    }

    public override object Execute(string workroot, dynamic parameters)
    {
        string filePath = ParameterHelper.GetStringValue(parameters, "filePath");
        if (string.IsNullOrEmpty(filePath))
        {
            return FailResult("MISSING_PARAMETER", "filePath is required");
        }

        // Path.Join keeps workroot even when filePath starts with a separator, and GetFullPath
        // collapses any '..' segments so IsWithinRoot judges the final location. Example: workroot
        // /w and filePath a/../../x resolve to /x, which is rejected.
        var absoluteFilePath = Path.GetFullPath(Path.Join(workroot, filePath));
        if (!IsWithinRoot(workroot, absoluteFilePath))
        {
            return FailResult("INVALID_PARAMETER", "filePath must stay within the work root");
        }
        var fileKey = absoluteFilePath.ToLowerInvariant();
        var fileLock = _fileLocks.GetOrAdd(fileKey, _ => new SemaphoreSlim(1, 1));
        // Waits with no timeout on the calling thread; a second request for the same file blocks
        // here until the first import finishes.
        fileLock.Wait();
        try
        {
            return ExecuteInternal(absoluteFilePath, workroot, parameters);
        }
        finally
        {
            // Released in finally so an exception from the import does not leave the file locked
            // for later calls.
            fileLock.Release();
        }
    }

    private object ExecuteInternal(string absoluteFilePath, string workroot, dynamic parameters)
    {
        if (!File.Exists(absoluteFilePath))
        {
            return FailResult("FILE_NOT_FOUND", "file not found: " + absoluteFilePath);
        }

        string tempdbParam = ParameterHelper.GetStringValue(parameters, "tempdb");
        // Without a tempdb parameter the system temp directory is used and no root check applies;
        // a supplied value is resolved against workroot the same way as filePath.
        var tempdbRoot = string.IsNullOrEmpty(tempdbParam)
            ? Path.GetTempPath()
            : Path.GetFullPath(Path.Join(workroot, tempdbParam));
        if (!string.IsNullOrEmpty(tempdbParam) && !IsWithinRoot(workroot, tempdbRoot))
        {
            return FailResult("INVALID_PARAMETER", "tempdb must stay within the work root");
        }

        // 本机首次请求探一次：能否在进程内安全加载 dbcapi。
        var mode = Volatile.Read(ref _execMode);
        // Double-checked: the outer read skips the lock once a mode is cached, and the inner read
        // stops two first callers from both probing.
        if (mode == 0)
        {
            lock (_ModeProbeLock)
            {
                if (Volatile.Read(ref _execMode) == 0)
                {
                    Volatile.Write(ref _execMode, ProbeInProcessFeasible() ? 1 : 2);
                }
            }
            // Re-read after the lock because another thread may have stored the mode first.
            mode = Volatile.Read(ref _execMode);
        }

        if (mode == 1)
        {
            // Runs synchronously on this thread; ToResponse may switch later calls to the worker.
            var inProcess = TallanexImportPipeline.Run(absoluteFilePath, tempdbRoot);
            return ToResponse(inProcess);
        }

        // mode 2：进程内不可行，经 Rosetta 跑 x86_64 worker 子进程。
        var workerResult = RunViaWorker(absoluteFilePath, tempdbRoot);
        // The worker reply is mapped like ToResponse with an extra API field, but a failure on
        // this path never changes _execMode.
        if (workerResult.Success)
        {
            return SuccessResult(new
            {
                Message = "File decoding completed",
                AccountName = workerResult.AccountName,
                Year = workerResult.Year,
                SoftType = "鼎信诺-" + workerResult.SoftType,
                AccountFilePath = workerResult.SqliteFileName,
                API = "Rosetta worker"
            });
        }
        // A null Error falls back to a generic failure message; ErrorHint is passed through as the
        // third FailResult argument.
        var msg = workerResult.Error ?? "鼎信诺导入失败";
        return FailResult("DATABASE_ERROR", msg, workerResult.ErrorHint);
    }

    private object ToResponse(TallanexImportResult result)
    {
        if (result.Success)
        {
            return SuccessResult(new
            {
                Message = "File decoding completed",
                AccountName = result.AccountName,
                Year = result.Year,
                SoftType = "鼎信诺-" + result.SoftType,
                AccountFilePath = result.SqliteFileName
            });
        }

        // Matched by exact text, so this fires only when the pipeline's ErrorHint equals the same
        // string WorkerUnavailable uses.
        if (result.ErrorHint == "SQL Anywhere 17 运行时缺失")
        {
            // 进程内运行时缺失：后续请求改走 worker 子进程
            Volatile.Write(ref _execMode, 2);
        }

        var msg = result.Error ?? "鼎信诺导入失败";
        return FailResult("DATABASE_ERROR", msg, result.ErrorHint);
    }

    /// <summary>
    /// 探测当前平台能否在进程内加载 dbcapi。
    /// osx-arm64 直接判否；其余平台尝试加载，DllNotFound 时判否。
    /// </summary>
    private static bool ProbeInProcessFeasible()
    {
        // Arm64 processes on macOS are ruled out without attempting a load, because the x86_64
        // library cannot load into an arm64 process.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) &&
            RuntimeInformation.ProcessArchitecture == Architecture.Arm64)
        {
            return false;
        }
        // Only DllNotFoundException counts as infeasible; any other exception leaves
        // ExecuteInternal with the mode still 0, so the next request probes again.
        try
        {
            SacApiProbe.ProbeLoadable();
            return true;
        }
        catch (DllNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// 以 x86_64 (Rosetta) 子进程跑 <c>RenreZa.TallanexWorker</c> 完成导入：
    /// 定位 worker 与随包的 SQL Anywhere 17 运行时，校验 dbcapi 与 worker 产物，
    /// 再经 stdin/stdout 与 worker 交换 JSON。任何缺失或启动失败都以
    /// “运行时缺失”结果返回。
    /// </summary>
    private static TallanexImportResult RunViaWorker(string archivePath, string tempdbRoot)
    {
        // Both locations are resolved before either check, so a missing worker directory is
        // reported first when both are absent.
        var workerDir = ResolveWorkerDirectory();
        var saRoot = ResolveSqlAnywhereRoot();
        if (workerDir == null)
        {
            return WorkerUnavailable(
                "未找到 TallanexWorker 辅助进程（预期位于 sidecar 运行时目录或其下 _TallanexWorker）。" +
                "请重新构建并同步 _runtime。");
        }

        if (saRoot == null)
        {
            return WorkerUnavailable(
                "未找到随包分发的 SQL Anywhere 17 运行时（预期位于 sidecar 运行时目录/_SqlAnywhere）。鼎信诺导入需要该运行时读取内层数据库。");
        }

        var workerDll = Path.Combine(workerDir, "RenreZa.TallanexWorker.dll");
        var workerExe = Path.Combine(workerDir, "RenreZa.TallanexWorker");
        var bin64 = Path.Combine(saRoot, "bin64");
        var lib64 = Path.Combine(saRoot, "lib64");
        // Only the macOS .dylib name is checked, in line with launching through /usr/bin/arch
        // below.
        var dbcapi = Path.Combine(lib64, "libdbcapi_r.dylib");
        if (!File.Exists(dbcapi))
        {
            return WorkerUnavailable(
                "SQL Anywhere 运行时不完整：缺少 " + dbcapi);
        }

        // 需托管 dll 或自包含可执行文件之一。
        if (!File.Exists(workerDll) && !File.Exists(workerExe))
        {
            return WorkerUnavailable(
                "TallanexWorker 产物缺失：" + workerDir + " 下既无 RenreZa.TallanexWorker.dll 也无自包含可执行文件。");
        }

        // Any exception while building or running the worker, including the FileNotFoundException
        // from BuildWorkerStartInfo, becomes a result carrying the same missing-runtime hint as
        // the checks above.
        try
        {
            var psi = BuildWorkerStartInfo(workerDll, workerExe, archivePath, tempdbRoot, saRoot, bin64, lib64, dbcapi);
            return InvokeWorker(psi, archivePath, tempdbRoot);
        }
        catch (Exception ex)
        {
            return WorkerUnavailable(
                $"拉起 TallanexWorker 失败: {ex.Message}（若 Rosetta 不可用，终端执行 `arch -x86_64 true` 自查）");
        }
    }

    private static ProcessStartInfo BuildWorkerStartInfo(
        string workerDll,
        string workerExe,
        string archivePath,
        string tempdbRoot,
        string saRoot,
        string bin64,
        string lib64,
        string dbcapi)
    {
        string fileName;
        string arguments;
        var x64Dotnet = FindX64Dotnet();
        // The managed dll is preferred only when an x64 dotnet host exists; otherwise the
        // self-contained executable is used even if the dll is present.
        if (x64Dotnet != null && File.Exists(workerDll))
        {
            // 托管 dll：用 x64 dotnet 主机启动
            fileName = "/usr/bin/arch";
            arguments = "-x86_64 " + Quote(x64Dotnet) + " " + Quote(workerDll);
        }
        else if (File.Exists(workerExe))
        {
            // 自包含运行时：直接启动 x64 可执行文件
            fileName = "/usr/bin/arch";
            arguments = "-x86_64 " + Quote(workerExe);
        }
        else
        {
            throw new FileNotFoundException(
                $"TallanexWorker 无法启动：既无 x64 dotnet（用于 {workerDll}），也无自包含可执行 {workerExe}。");
        }

        // The working directory falls back to the temp path only when the archive path has no
        // directory part.
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(archivePath) ?? Path.GetTempPath(),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // Gives the worker the SQL Anywhere root under two names, the explicit dbcapi path, lib64
        // for the dynamic loader, and bin64 ahead of the inherited PATH so the bundled tools are
        // found before any installed copies.
        psi.EnvironmentVariables["SQLANY17"] = saRoot;
        psi.EnvironmentVariables["SQLANY17_DIR"] = saRoot;
        psi.EnvironmentVariables["SQLANY_API_DLL"] = dbcapi;
        psi.EnvironmentVariables["DYLD_LIBRARY_PATH"] = lib64;
        psi.EnvironmentVariables["PATH"] = bin64 + Path.PathSeparator + (psi.EnvironmentVariables["PATH"] ?? string.Empty);

        return psi;
    }

    // 依次查找 x64 dotnet 主机：先找运行时目录内随包的 _DotNetX64/dotnet，再找常见安装位置。
    private static string FindX64Dotnet()
    {
        // The first existing path wins; errors from File.Exists are swallowed so an unreadable
        // candidate is simply skipped.
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "_DotNetX64", "dotnet"),
            "/usr/local/share/dotnet-x64/dotnet",
            "/usr/local/share/dotnet/dotnet-x64/dotnet",
            "/opt/homebrew/opt/dotnet-x64/dotnet"
        };
        foreach (var candidate in candidates)
        {
            try { if (File.Exists(candidate)) return candidate; } catch { }
        }
        return null;
    }

    /// <summary>
    /// 运行时目录（AppContext.BaseDirectory）下直接有 RenreZa.TallanexWorker.dll 或
    /// RenreZa.TallanexWorker 时返回该目录；否则返回存在的 <c>_TallanexWorker</c> 子目录，都没有则为 null。
    /// </summary>
    private static string ResolveWorkerDirectory()
    {
        var baseDir = AppContext.BaseDirectory;
        if (File.Exists(Path.Combine(baseDir, "RenreZa.TallanexWorker.dll"))
            || File.Exists(Path.Combine(baseDir, "RenreZa.TallanexWorker")))
        {
            return baseDir;
        }
        // The subdirectory is returned when it merely exists; RunViaWorker then checks that it
        // really contains a worker build.
        var next = Path.Combine(baseDir, "_TallanexWorker");
        if (!Directory.Exists(next))
        {
            return null;
        }
        return next;
    }

    /// <summary>
    /// 运行时目录内随包的 SQL Anywhere 17 运行时 <c>_SqlAnywhere</c>；
    /// 其下无 lib64 时返回 null。
    /// </summary>
    private static string ResolveSqlAnywhereRoot()
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "_SqlAnywhere");
        // The presence of lib64 is the only test here; the dbcapi file itself is checked in
        // RunViaWorker.
        if (!Directory.Exists(Path.Combine(dir, "lib64")))
        {
            return null;
        }
        return dir;
    }

    /// <summary>
    /// 启动子进程、向 stdin 写一行 JSON 请求、读取 stdout 全部输出并带硬限超时，
    /// 取最后一行可解析的 JSON 作为结果。子进程的 stderr 仅转出到控制台。
    /// </summary>
    private static TallanexImportResult InvokeWorker(
        ProcessStartInfo psi,
        string archivePath,
        string tempdbRoot)
    {
        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException("Process.Start 返回 null");

        // stderr 异步读，避免缓冲写满阻塞 worker
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data != null) Console.WriteLine("[TallanexWorker] " + e.Data);
        };
        // Draining stderr starts before the request is written, so stderr is read in parallel with
        // the stdout read below.
        process.BeginErrorReadLine();

        var request = new TallanexWorkerRequest
        {
            Archive = archivePath,
            TempdbRoot = tempdbRoot
        };
        // stdin: 一行 JSON 请求
        var requestLine = JsonSerializer.Serialize(request, WorkerJsonOptions);
        process.StandardInput.WriteLine(requestLine);
        process.StandardInput.Flush();
        process.StandardInput.Close(); // EOF —— worker 仅处理单行

        var readTask = ReadAllLinesAsync(process);
        // The ten-minute limit covers the whole stdout read, which ends only when the worker
        // closes its stdout; on timeout the process tree is killed and a failure without ErrorHint
        // is returned.
        if (!readTask.Wait(TimeSpan.FromMinutes(10)))
        {
            TryKill(process);
            return new TallanexImportResult { Success = false, Error = "TallanexWorker 执行超时（10 分钟）或无输出" };
        }
        // After stdout closes the process gets 30 seconds to exit; killing it here does not
        // discard the output already read.
        if (!process.WaitForExit(30000))
        {
            TryKill(process);
        }

        TallanexImportResult parsed = null;
        string lastLine = null;
        // Every non-blank line is tried, so the last line that deserializes to a non-null result
        // wins. Example: a log line, a JSON result, then another log line still yields that
        // result; the last non-JSON line is used only in the error text.
        foreach (var line in readTask.Result)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                var parsedResult = JsonSerializer.Deserialize<TallanexImportResult>(line, WorkerJsonOptions);
                if (parsedResult != null) parsed = parsedResult;
            }
            catch (JsonException)
            {
                lastLine = line; // 非 JSON 可能是日志前缀，继续找
            }
        }

        if (parsed != null)
        {
            return parsed;
        }
        return new TallanexImportResult
        {
            Success = false,
            Error = "TallanexWorker 无有效响应" + (lastLine != null ? "（末行输出: " + lastLine + "）" : string.Empty)
        };
    }

    /// <summary>
    /// Collects lines until ReadLineAsync returns null, which happens only once the worker closes
    /// its stdout, normally by exiting.
    /// </summary>
    private static async Task<List<string>> ReadAllLinesAsync(Process process)
    {
        var lines = new List<string>();
        while (true)
        {
            var line = await process.StandardOutput.ReadLineAsync();
            if (line == null) break;
            lines.Add(line);
        }
        return lines;
    }

    private static void TryKill(Process process)
    {
        // Exceptions are ignored, for example when the process has already exited between the
        // timeout and the kill.
        try { process.Kill(entireProcessTree: true); } catch { }
    }

    private static bool IsWithinRoot(string root, string fullPath)
    {
        var baseDir = Path.GetFullPath(string.IsNullOrEmpty(root) ? "." : root);
        var relative = Path.GetRelativePath(baseDir, fullPath);
        // Fails for exactly '..', anything starting with '..' plus a separator, and a rooted
        // result, which GetRelativePath returns when the paths share no root. Example: root /w
        // with /w/a/b gives a/b and passes; /x gives ../x and fails. An empty root means the
        // current directory.
        return relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(relative);
    }

    private static string Quote(string value)
    {
        // Wraps the value in double quotes and backslash-escapes embedded quotes, so a path with
        // spaces stays one argument in the Arguments string.
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Every worker precondition failure carries this exact hint, the same text ToResponse compares
    /// against.
    /// </summary>
    private static TallanexImportResult WorkerUnavailable(string message)
    {
        return new TallanexImportResult
        {
            Success = false,
            Error = message,
            ErrorHint = "SQL Anywhere 17 运行时缺失"
        };
    }
}
