/*
 * Prepares the process to load SQLite through SQLitePCLRaw and to find the sqlite-vec extension
 * (vec0), then opens connections with that extension loaded. Initialize runs once under a lock: it
 * can first call ConfigureLibraryPath, which works out the runtime-specific native folder next to
 * the assembly. It puts existing candidate folders at the front of the loader environment
 * variables and checks those folders for vec0 files. On macOS, any vec0 library it finds is also
 * exposed as vec0.dylib in the process, Frameworks and base directories. The connection helpers
 * use GetVectorExtensionPath to locate the library on each call and then load it into an open
 * connection.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using SQLitePCL;
using BrideRo.Net.Utils;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using UnifiedLogger = BrideRo.Net.Utils.UnifiedLogger;

namespace BrideRo.Net.Data
{
    /// <summary>
    /// SQLite初始化工具类
    /// </summary>
    public static class SqliteInitializer
    {
        /// <summary>
        /// Set only inside Initialize after Batteries_V2.Init returns, and cleared only by
        /// ForceReinitialize, in both cases under _lockObject; IsInitialized and the vector helpers
        /// read it without the lock.
        /// </summary>
        private static bool _isInitialized = false;
        /// <summary>
        /// Guards _isInitialized and _logger in Initialize and ForceReinitialize; Monitor locks are
        /// re-entrant, so ForceReinitialize can call Initialize while holding it.
        /// </summary>
        private static readonly object _lockObject = new object();
        private static readonly ILoggerFactory _loggerFactory = global::BrideRo.Net.Utils.Logging.Factory;
        /// <summary>
        /// Separate from _lockObject so alias creation, which can run during Initialize or later
        /// from any connection helper, is serialised without tying it to the init lock.
        /// </summary>
        private static readonly object _vectorAliasLock = new object();
        private static readonly ILogger _defaultLogger = _loggerFactory.CreateLogger(typeof(SqliteInitializer));
        /// <summary>
        /// Replaced by each successful pass through Initialize with the caller's logger or a fresh
        /// one, and used as the fallback logger by every helper that is not handed one.
        /// </summary>
        private static ILogger _logger = _defaultLogger;

        /// <summary>
        /// 初始化SQLite环境
        /// </summary>
        public static void Initialize(ILogger? logger = null, bool configureLibraryPath = true)
        {
            // Whole check-and-initialize sequence runs under the lock, so concurrent callers run
            // Batteries_V2.Init at most once.
            lock (_lockObject)
            {
                // An already-initialized call returns early and leaves _logger as it was, so a
                // logger passed here is only used for this debug line.
                if (_isInitialized)
                {
                    (logger ?? _loggerFactory.CreateLogger(typeof(SqliteInitializer))).LogDebug("SQLite already initialized, skipping");
                    return;
                }

                try
                {
                    // Assigned before path configuration so ConfigureLibraryPath and its helpers
                    // log through the same logger.
                    _logger = logger ?? _loggerFactory.CreateLogger(typeof(SqliteInitializer));
                    _logger.LogInformation("Starting SQLite initialization...");

                    // 根据需要configure library path
                    if (configureLibraryPath)
                    {
                        // Must run before Batteries_V2.Init, because the search paths it sets are
                        // meant for the native SQLite library that Init loads.
                        ConfigureLibraryPath(_logger);
                    }
                    else
                    {
                        _logger.LogDebug("Skipping library path configuration (assumed to be configured during host initialization)");
                    }
                    
                    // 初始化SQLite Batteries V2（这会加载本地库）
                    Batteries_V2.Init();

                    // Reached only if path setup and Init both succeed; on failure the flag stays
                    // false, so a later call tries the whole sequence again.
                    _isInitialized = true;
                    _logger.LogInformation("SQLite initialization completed successfully");
                }
                catch (Exception ex)
                {
                    (logger ?? _loggerFactory.CreateLogger(typeof(SqliteInitializer))).LogError(ex, "SQLite initialization failed");
                    // Every failure, including PlatformNotSupportedException from
                    // ConfigureLibraryPath, reaches the caller as InvalidOperationException with
                    // the original as InnerException.
                    throw new InvalidOperationException("Failed to initialize SQLite environment", ex);
                }
            }
        }

        /// <summary>
        /// 检查SQLite是否已初始化
        /// </summary>
        public static bool IsInitialized => _isInitialized;

        /// <summary>
        /// 强制重新初始化SQLite（主要用于测试）
        /// </summary>
        public static void ForceReinitialize(ILogger? logger = null)
        {
            // Holding the lock across the reset and the call keeps another thread from starting or
            // skipping an initialization between the two steps.
            lock (_lockObject)
            {
                _isInitialized = false;
                // Goes through the normal path with configureLibraryPath left at true, so the
                // search paths are prepended again.
                Initialize(logger ?? _loggerFactory.CreateLogger(typeof(SqliteInitializer)));
            }
        }

        /// <summary>
        /// 配置SQLite库路径
        /// </summary>
        public static void ConfigureLibraryPath(ILogger? logger = null)
        {
            // When the assembly location is empty, dllDirectory becomes an empty string and every
            // combined path below is relative, so the existence checks resolve it against the
            // current directory.
            var dllDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            string nativeLibraryPath;
            // Falls back to the logger from the last Initialize call, then to a new one from the
            // shared factory.
            var logger2 = logger ?? _logger ?? _loggerFactory.CreateLogger(typeof(SqliteInitializer));

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Chosen from the operating system architecture, not the process architecture.
                if (RuntimeInformation.OSArchitecture == Architecture.Arm64)
                {
                    nativeLibraryPath = Path.Combine(dllDirectory, "runtimes", "osx-arm64", "native");
                    UnifiedLogger.LogDebug(logger2, "macOS ARM64 SQLite library path set to: {LibraryPath}", nativeLibraryPath);
                }
                else
                {
                    nativeLibraryPath = Path.Combine(dllDirectory, "runtimes", "osx-x64", "native");
                    UnifiedLogger.LogDebug(logger2, "macOS X64 SQLite library path set to: {LibraryPath}", nativeLibraryPath);
                }

                // Candidate order fixes precedence: the assembly folder first, then the
                // runtime-specific folder, then a plain native subfolder; folders that do not
                // exist are dropped in ApplyNativeSearchPaths.
                ApplyNativeSearchPaths(
                    new[] { dllDirectory, nativeLibraryPath, Path.Combine(dllDirectory, "native") },
                    logger2,
                    isMacOS: true);
                // Both the assembly folder and the runtime folder are checked for vec0; a miss in
                // one only logs a warning and never stops initialization.
                ConfigureVectorExtensionPath(dllDirectory, logger2);
                ConfigureVectorExtensionPath(nativeLibraryPath, logger2);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {                
                nativeLibraryPath = Path.Combine(dllDirectory, "runtimes", "win-x64", "native");
                ApplyNativeSearchPaths(
                    new[] { dllDirectory, nativeLibraryPath, Path.Combine(dllDirectory, "native") },
                    logger2,
                    isMacOS: false);
                UnifiedLogger.LogDebug(logger2, "Windows SQLite library path set to: {LibraryPath}", nativeLibraryPath);
                ConfigureVectorExtensionPath(dllDirectory, logger2);
                ConfigureVectorExtensionPath(nativeLibraryPath, logger2);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                nativeLibraryPath = Path.Combine(dllDirectory, "runtimes", "linux-x64", "native");
                ApplyNativeSearchPaths(
                    new[] { dllDirectory, nativeLibraryPath, Path.Combine(dllDirectory, "native") },
                    logger2,
                    isMacOS: false);
                UnifiedLogger.LogDebug(logger2, "Linux SQLite library path set to: {LibraryPath}", nativeLibraryPath);
                ConfigureVectorExtensionPath(dllDirectory, logger2);
                ConfigureVectorExtensionPath(nativeLibraryPath, logger2);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
            {
                nativeLibraryPath = Path.Combine(dllDirectory, "runtimes", "freebsd-x64", "native");
                ApplyNativeSearchPaths(
                    new[] { dllDirectory, nativeLibraryPath, Path.Combine(dllDirectory, "native") },
                    logger2,
                    isMacOS: false);
                UnifiedLogger.LogDebug(logger2, "FreeBSD SQLite library path set to: {LibraryPath}", nativeLibraryPath);
                ConfigureVectorExtensionPath(dllDirectory, logger2);
                ConfigureVectorExtensionPath(nativeLibraryPath, logger2);
            }
            else
            {
                // Reached on any OS other than macOS, Windows, Linux and FreeBSD; Initialize wraps
                // it and InitializeVectorStore turns it into false.
                throw new PlatformNotSupportedException("Unsupported OS for SQLite initialization");
            }

            logger2.LogInformation("SQLite native library path configured: {LibraryPath}", nativeLibraryPath);
        }

        /// <summary>
        /// 统一设置 sqlite_vec 等原生扩展依赖的搜索路径。
        /// Windows 以 PATH 为主，macOS/Linux 同时设置 LD_LIBRARY_PATH / DYLD_LIBRARY_PATH。
        /// </summary>
        private static void ApplyNativeSearchPaths(IEnumerable<string> candidatePaths, ILogger logger, bool isMacOS)
        {
            // Keeps only non-blank folders that exist now and removes case-insensitive duplicates,
            // keeping the first occurrence and so the caller's order.
            var validPaths = candidatePaths
                .Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // With no existing folder nothing is changed; the warning is the only sign, and
            // loading then depends on the system's own search rules.
            if (!validPaths.Any())
            {
                logger.LogWarning("没有可用的 SQLite 原生库搜索路径可配置");
                return;
            }

            // Decided by the runtime OS, not by isMacOS; the flag only adds the two DYLD variables
            // on top of LD_LIBRARY_PATH.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                PrependEnvironmentPaths("PATH", validPaths, ';');
            }
            else
            {
                PrependEnvironmentPaths("LD_LIBRARY_PATH", validPaths, ':');
                if (isMacOS)
                {
                    PrependEnvironmentPaths("DYLD_LIBRARY_PATH", validPaths, ':');
                    PrependEnvironmentPaths("DYLD_FALLBACK_LIBRARY_PATH", validPaths, ':');
                }
            }

            logger.LogInformation("已配置 SQLite 原生库搜索路径: {Paths}", string.Join("; ", validPaths));
        }

        private static void PrependEnvironmentPaths(string key, IEnumerable<string> newPaths, char separator)
        {
            // Splits the current value, trims entries and drops empty ones, so a missing variable
            // or stray separators add no blank entries.
            var existingPaths = (Environment.GetEnvironmentVariable(key) ?? string.Empty)
                .Split(separator, StringSplitOptions.RemoveEmptyEntries)
                .Select(path => path.Trim())
                .Where(path => !string.IsNullOrWhiteSpace(path));

            // New paths come first and Distinct keeps the first copy, so repeated calls do not
            // grow the variable and an existing entry moves to the front. Example: PATH
            // "C:\a;C:\b" with new [C:\b, C:\c] becomes "C:\b;C:\c;C:\a".
            var mergedPaths = newPaths.Concat(existingPaths).Distinct(StringComparer.OrdinalIgnoreCase);
            // Changes the variable for the current process only, through the .NET process
            // environment.
            Environment.SetEnvironmentVariable(key, string.Join(separator, mergedPaths));
        }
        
        /// <summary>
        /// 配置向量扩展库路径
        /// </summary>
        private static void ConfigureVectorExtensionPath(string nativeLibraryPath, ILogger logger)
        {
            // Every error is logged and swallowed, so a problem with the vector extension never
            // fails ConfigureLibraryPath or Initialize.
            try
            {
                // Called once for the assembly folder and once for the runtime folder, either of
                // which may be missing; blank or missing folders are skipped quietly at debug
                // level.
                if (string.IsNullOrWhiteSpace(nativeLibraryPath) || !Directory.Exists(nativeLibraryPath))
                {
                    UnifiedLogger.LogDebug(logger, "跳过不存在的向量扩展搜索目录: {LibraryPath}", nativeLibraryPath);
                    return;
                }

                // Names are checked in array order, so the name without the lib prefix wins when
                // both files exist.
                string[] vectorExtensionLibraries;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    vectorExtensionLibraries = ["vec0.dylib", "libvec0.dylib"];
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    vectorExtensionLibraries = ["vec0.dll", "libvec0.dll"];
                }
                else
                {
                    vectorExtensionLibraries = ["vec0.so", "libvec0.so"];
                }

                bool vectorExtensionFound = false;
                foreach (var libFile in vectorExtensionLibraries)
                {
                    var libPath = Path.Combine(nativeLibraryPath, libFile);
                    if (File.Exists(libPath))
                    {
                        logger.LogInformation("Found vector extension library: {LibraryPath}", libPath);
                        vectorExtensionFound = true;
                        // Returns at once on other platforms, so only macOS gets the vec0.dylib
                        // alias.
                        EnsureMacOsVectorExtensionAlias(libPath, logger);
                        // Off macOS the first match ends the search; on macOS the folder is first
                        // moved to the front of the search variables.
                        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                        {
                            break;
                        }

                        // sqlite_vec 的递归依赖也可能以相同搜索路径交给 dyld 解析；
                        // 发现一个可用原生目录后，确保该目录位于 macOS 原生搜索路径最前面。
                        ApplyNativeSearchPaths(new[] { nativeLibraryPath }, logger, isMacOS: true);
                        break;
                    }
                }
                
                // A warning is logged for each searched folder without a match, so one missing
                // folder can warn even when the other has the library.
                if (!vectorExtensionFound)
                {
                    logger.LogWarning("Vector extension libraries not found in {LibraryPath}. Vector search functionality may not work.", nativeLibraryPath);
                    UnifiedLogger.LogDebug(logger, "Searched for: {Libraries}", string.Join(", ", vectorExtensionLibraries));
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to configure vector extension path for {LibraryPath}", nativeLibraryPath);
            }
        }

        /// <summary>
        /// 确保 macOS 上 sqlite 可直接加载 vec0 扩展名。
        /// 优先使用符号链接，失败时回退为文件拷贝。
        /// </summary>
        private static void EnsureMacOsVectorExtensionAlias(string vectorExtensionPath, ILogger logger)
        {
            // Both public routes call this on every platform, so the OS check has to be made here.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(vectorExtensionPath) || !File.Exists(vectorExtensionPath))
            {
                return;
            }

            // Each step checks for the file and then creates it, so the lock keeps two threads
            // from both finding the alias missing and racing to create it.
            lock (_vectorAliasLock)
            {
                try
                {
                    const string aliasName = "vec0.dylib";
                    var aliasTargetDirectories = new List<string>();

                    // ProcessPath can be null, for example when the host executable is unknown;
                    // then only AppContext.BaseDirectory is tried.
                    var processPath = Environment.ProcessPath;
                    if (!string.IsNullOrWhiteSpace(processPath))
                    {
                        var processDirectory = Path.GetDirectoryName(processPath);
                        if (!string.IsNullOrWhiteSpace(processDirectory))
                        {
                            aliasTargetDirectories.Add(processDirectory);
                            // Resolves the sibling Frameworks folder of the executable's folder,
                            // which matches the macOS app-bundle layout where Contents/MacOS sits
                            // next to Contents/Frameworks.
                            var frameworksDirectory = Path.GetFullPath(Path.Combine(processDirectory, "..", "Frameworks"));
                            aliasTargetDirectories.Add(frameworksDirectory);
                        }
                    }

                    // Added even when it equals the process directory; the case-insensitive
                    // Distinct below removes the duplicate.
                    aliasTargetDirectories.Add(AppContext.BaseDirectory);

                    foreach (var directory in aliasTargetDirectories
                        .Where(path => !string.IsNullOrWhiteSpace(path) && Directory.Exists(path))
                        .Distinct(StringComparer.OrdinalIgnoreCase))
                    {
                        var aliasPath = Path.Combine(directory, aliasName);
                        // Skips the folder where the source is already named vec0.dylib, so the
                        // file is never linked or copied onto itself.
                        if (string.Equals(Path.GetFullPath(aliasPath), Path.GetFullPath(vectorExtensionPath), StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Any existing file is kept as it is and is never checked against the
                        // source, so an older copy stays in place.
                        if (File.Exists(aliasPath))
                        {
                            UnifiedLogger.LogDebug(logger, "vec0 兼容别名已存在: {AliasPath}", aliasPath);
                            continue;
                        }

                        // A false result has already been logged as a warning inside
                        // TryCreateVectorAlias, and the loop goes on to the next folder.
                        if (TryCreateVectorAlias(vectorExtensionPath, aliasPath, logger))
                        {
                            logger.LogInformation("已准备 vec0 兼容别名: {AliasPath}", aliasPath);
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "准备 macOS vec0 兼容别名时发生错误");
                }
            }
        }
        
        /// <summary>
        /// 尝试创建向量扩展的兼容别名
        /// </summary>
        private static bool TryCreateVectorAlias(string sourcePath, string aliasPath, ILogger logger)
        {
            try
            {
                // Creates aliasPath as a link pointing to sourcePath, so the alias follows later
                // changes to the source file.
                File.CreateSymbolicLink(aliasPath, sourcePath);
                return true;
            }
            catch (Exception symlinkEx)
            {
                logger.LogDebug(symlinkEx, "创建 vec0 符号链接失败，将尝试复制文件: {AliasPath}", aliasPath);
            }

            try
            {
                // Fallback when linking fails, for example where symbolic links are not allowed;
                // overwrite is false so an alias that appeared meanwhile makes this throw and
                // return false.
                File.Copy(sourcePath, aliasPath, overwrite: false);
                return true;
            }
            catch (Exception copyEx)
            {
                logger.LogWarning(copyEx, "创建 vec0 兼容副本失败: {AliasPath}", aliasPath);
                return false;
            }
        }
        
        /// <summary>
        /// 初始化向量数据库环境
        /// </summary>
        public static bool InitializeVectorStore(ILogger? logger = null)
        {
            // Never throws: any failure, including an unsupported OS, is logged and reported as
            // false.
            var logger2 = logger ?? _logger ?? _loggerFactory.CreateLogger(typeof(SqliteInitializer));
            
            try
            {
                logger2.LogInformation("Starting vector store initialization...");
                
                // 确保基础SQLite已初始化
                if (!_isInitialized)
                {
                    // Initialize re-checks the flag under its lock, so a race here ends in at most
                    // one real initialization.
                    Initialize(logger2, configureLibraryPath: true);
                }
                
                // 重新配置库路径以确保向量扩展库可用
                ConfigureLibraryPath(logger2);
                
                // Reached after ConfigureLibraryPath has run again even when SQLite was already
                // initialized; the deduplicating prepend moves these folders to the front instead
                // of adding duplicates.
                logger2.LogInformation("Vector store initialization completed successfully");
                return true;
            }
            catch (Exception ex)
            {
                logger2.LogError(ex, "Vector store initialization failed");
                return false;
            }
        }

        /// <summary>
        /// 获取默认日志记录器
        /// </summary>
        public static ILogger? GetDefaultLogger()
        {
            // Always the logger made when the type was first used, not the one stored by
            // Initialize.
            return _defaultLogger;
        }

        /// <summary>
        /// 获取SQLite版本信息
        /// </summary>
        public static string GetSqliteVersion()
        {
            // Only checks that Initialize has completed; no connection is opened here.
            if (!_isInitialized)
                throw new InvalidOperationException("SQLite not initialized. Call Initialize() first.");

            try
            {
                // 在实际使用时需要连接数据库才能获取版本
                // 这里返回一个占位符，实际版本应在数据库连接后获取
                return "SQLite version check requires database connection";
            }
            catch (Exception ex)
            {
                (_logger ?? _loggerFactory.CreateLogger(typeof(SqliteInitializer))).LogError(ex, "Failed to get SQLite version");
                return "Unknown";
            }
        }
        
        /// <summary>
        /// 获取向量扩展库路径
        /// </summary>
        public static string? GetVectorExtensionPath(ILogger? logger = null)
        {
            var logger2 = logger ?? _logger ?? _loggerFactory.CreateLogger(typeof(SqliteInitializer));
            
            try
            {
                // Uses the same base folder as ConfigureLibraryPath, but searches on its own and
                // does not depend on the environment variables set there.
                var dllDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
                UnifiedLogger.LogDebug(logger2, "DLL 目录: {DllDirectory}", dllDirectory);
                
                // 获取平台特定的vec0库名称（同时考虑带不带lib前缀）
                string[] vectorExtensionLibraries;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // macOS: 可能是 vec0.dylib 或 libvec0.dylib
                    vectorExtensionLibraries = ["vec0.dylib", "libvec0.dylib"];
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // Windows: 可能是 vec0.dll 或 libvec0.dll
                    vectorExtensionLibraries = ["vec0.dll", "libvec0.dll"];
                }
                else
                {
                    // Linux/Unix/其他: 可能是 vec0.so 或 libvec0.so
                    vectorExtensionLibraries = ["vec0.so", "libvec0.so"];
                }
                
                // 构建搜索路径列表
                var searchPaths = new List<string>();
                
                // 1. 优先在DLL目录根目录搜索 (部分文件可能直接位于根目录)
                searchPaths.Add(dllDirectory);
                
                // 2. 在native子目录搜索 (常规结构)
                searchPaths.Add(Path.Combine(dllDirectory, "native"));
                
                // 3. 根据平台添加特定runtime目录
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    // Unlike ConfigureLibraryPath, an unsupported OS only leaves out the runtime
                    // folder instead of throwing.
                    if (RuntimeInformation.OSArchitecture == Architecture.Arm64)
                    {
                        searchPaths.Add(Path.Combine(dllDirectory, "runtimes", "osx-arm64", "native"));
                    }
                    else
                    {
                        searchPaths.Add(Path.Combine(dllDirectory, "runtimes", "osx-x64", "native"));
                    }
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    searchPaths.Add(Path.Combine(dllDirectory, "runtimes", "win-x64", "native"));
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    searchPaths.Add(Path.Combine(dllDirectory, "runtimes", "linux-x64", "native"));
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
                {
                    searchPaths.Add(Path.Combine(dllDirectory, "runtimes", "freebsd-x64", "native"));
                }
                
                // 4. 在其他可能的位置搜索
                searchPaths.Add(Path.Combine(dllDirectory, "bin"));
                searchPaths.Add(Path.Combine(dllDirectory, "lib"));
                
                // 5. 按顺序在各搜索路径中查找已知的库名
                foreach (var searchPath in searchPaths)
                {
                    // Folders are tried in the order added: assembly folder, native, runtime
                    // folder, bin, lib. For each folder both names are tried before moving to the
                    // next folder.
                    UnifiedLogger.LogDebug(logger2, "搜索路径: {SearchPath}", searchPath);
                    
                    if (!Directory.Exists(searchPath))
                    {
                        UnifiedLogger.LogDebug(logger2, "路径不存在: {SearchPath}", searchPath);
                        continue;
                    }

                    // Example on Linux x64: with only runtimes/linux-x64/native/libvec0.so
                    // present, the first two folders have no match or do not exist, and the third
                    // returns that file.
                    foreach (var libFile in vectorExtensionLibraries)
                    {
                        var vectorExtensionPath = Path.Combine(searchPath, libFile);
                        if (File.Exists(vectorExtensionPath))
                        {
                            logger2.LogInformation("找到向量扩展库: {LibraryPath}", vectorExtensionPath);
                            // The path is resolved again on every call, so the macOS alias check
                            // also runs on every connection that loads the extension.
                            EnsureMacOsVectorExtensionAlias(vectorExtensionPath, logger2);
                            return vectorExtensionPath;
                        }
                    }
                }

                logger2.LogWarning("在所有搜索路径中未找到向量扩展库");
                UnifiedLogger.LogDebug(logger2, "搜索的路径: {SearchPaths}", string.Join("; ", searchPaths));
                UnifiedLogger.LogDebug(logger2, "搜索的文件: {Libraries}", string.Join(", ", vectorExtensionLibraries));
                
                // Null covers both "not found" and "failed with an exception", so callers cannot
                // tell the two apart.
                return null;
            }
            catch (Exception ex)
            {
                logger2.LogError(ex, "获取向量扩展库路径时发生错误");
                return null;
            }
        }
        
        /// <summary>
        /// 为SQLite连接加载向量扩展库
        /// </summary>
        public static bool ConfigureVectorExtension(SqliteConnection connection, ILogger? logger = null)
        {
            var logger2 = logger ?? _logger ?? _loggerFactory.CreateLogger(typeof(SqliteInitializer));
            
            try
            {
                // 确保连接已打开
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    // An already-open connection is used as it is and left open afterwards.
                    connection.Open();
                }
                
                // 启用扩展加载
                connection.EnableExtensions(true);
                // Extension loading is turned on before the path lookup, so it stays on even when
                // no library is found and false is returned.
                logger2.LogDebug("已启用 SQLite 扩展");
                
                // 获取向量扩展库路径
                var extensionPath = GetVectorExtensionPath(logger2);
                // Checks the lookup result from GetVectorExtensionPath, which also builds any
                // macOS alias before this point.
                if (string.IsNullOrEmpty(extensionPath))
                {
                    logger2.LogWarning("未找到向量扩展库，无法加载");
                    return false;
                }
                
                // 加载扩展
                logger2.LogInformation("正在加载向量扩展: {ExtensionPath}", extensionPath);
                // Any load error is caught below and returned as false; the connection stays open
                // and usable without the extension.
                connection.LoadExtension(extensionPath);
                
                logger2.LogInformation("向量扩展加载成功");
                return true;
            }
            catch (Exception ex)
            {
                logger2.LogError(ex, "加载向量扩展时发生错误");
                return false;
            }
        }
        
        /// <summary>
        /// 为SQLite连接加载指定路径的向量扩展库
        /// </summary>
        public static bool ConfigureVectorExtension(SqliteConnection connection, string extensionPath, ILogger? logger = null)
        {
            var logger2 = logger ?? _logger ?? _loggerFactory.CreateLogger(typeof(SqliteInitializer));
            
            try
            {
                // 验证文件存在
                if (string.IsNullOrEmpty(extensionPath))
                {
                    // The path is checked before the connection is touched, so an invalid path
                    // leaves the connection's state unchanged.
                    logger2.LogError("扩展路径不能为空");
                    return false;
                }
                
                // Only the file's existence is checked here; a file that cannot be loaded still
                // fails at LoadExtension and returns false.
                if (!File.Exists(extensionPath))
                {
                    UnifiedLogger.LogError(logger2, "扩展文件不存在: {ExtensionPath}", extensionPath);
                    return false;
                }
                
                // 确保连接已打开
                if (connection.State != System.Data.ConnectionState.Open)
                {
                    // Opened only when needed, so callers may pass an open or closed connection.
                    connection.Open();
                }
                
                // 启用扩展加载
                connection.EnableExtensions(true);
                logger2.LogDebug("已启用 SQLite 扩展");
                
                // 加载扩展
                logger2.LogInformation("正在加载向量扩展: {ExtensionPath}", extensionPath);
                // The given path is used as is, with no search and no macOS alias step.
                connection.LoadExtension(extensionPath);
                
                logger2.LogInformation("向量扩展加载成功");
                return true;
            }
            catch (Exception ex)
            {
                logger2.LogError(ex, "加载向量扩展时发生错误: {ExtensionPath}", extensionPath);
                return false;
            }
        }
        
        /// <summary>
        /// 创建支持向量扩展的SQLite连接
        /// </summary>
        public static SqliteConnection CreateVectorConnection(string connectionString, ILogger? logger = null)
        {
            var logger2 = logger ?? _logger ?? _loggerFactory.CreateLogger(typeof(SqliteInitializer));
            
            try
            {
                // 创建连接
                var connection = new SqliteConnection(connectionString);
                // Opened before extension setup, though ConfigureVectorExtension would also open a
                // closed connection.
                connection.Open();
                
                // 加载向量扩展
                if (ConfigureVectorExtension(connection, logger2))
                {
                    // The caller owns the returned connection and must dispose it, whether or not
                    // the extension loaded.
                    logger2.LogInformation("向量数据库连接创建成功");
                    return connection;
                }
                else
                {
                    // Because the extension overload catches all its errors, failed loading ends
                    // here with a usable connection instead of an exception.
                    logger2.LogWarning("向量扩展加载失败，但连接仍可用于普通操作");
                    return connection;
                }
            }
            catch (Exception ex)
            {
                logger2.LogError(ex, "创建向量数据库连接时发生错误");
                // Only construction or Open failures reach this point; a bare throw rethrows them
                // with the original stack trace.
                throw;
            }
        }
    }
}
