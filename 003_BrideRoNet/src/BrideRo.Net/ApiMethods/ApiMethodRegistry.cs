/*
 * Finds every concrete ApiMethodBase subclass in one assembly by reflection and maps several
 * case-insensitive names for each one to its type; Resolve then builds a fresh instance on every
 * call. Each public member first runs EnsureInitialized, which scans this registry's own assembly,
 * so Initialize with another assembly only takes effect if it is called before any other member.
 * TryAdd keeps the first type stored under a name and silently drops later duplicates.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace BrideRo.Net.ApiMethods;

/// <summary>
/// API方法注册表 - 单例管理所有方法类
/// 使用反射自动发现和注册所有标记了 [ApiMethod] 的类
/// </summary>
public static class ApiMethodRegistry
{
    private static readonly ConcurrentDictionary<string, Type> _methods = new(StringComparer.OrdinalIgnoreCase);
    private static bool _initialized = false;
    private static readonly object _lock = new();

    /// <summary>
    /// 初始化注册表，扫描所有 API 方法类并注册
    /// </summary>
    public static void Initialize(Assembly? assembly = null)
    {
        if (_initialized) return;
        
        lock (_lock)
        {
            if (_initialized) return;
            
            assembly ??= typeof(ApiMethodRegistry).Assembly;
            
            var methodTypes = assembly.GetTypes()
                .Where(t => t.IsClass && !t.IsAbstract && typeof(ApiMethodBase).IsAssignableFrom(t));

            // Example: FileUploadApiMethod marked [ApiMethod("upload", Module = "file")] gets the
            // keys FileUploadApiMethod, FileUpload, upload and file.upload. The attribute alone
            // registers nothing unless the class also derives from ApiMethodBase.
            foreach (var type in methodTypes)
            {
                // 注册类名作为默认方法名
                var className = type.Name;
                _methods.TryAdd(className, type);
                
                // 如果类名以 ApiMethod 结尾，也注册去掉后缀的名称
                if (className.EndsWith("ApiMethod", StringComparison.OrdinalIgnoreCase))
                {
                    var shortName = className[..^"ApiMethod".Length];
                    _methods.TryAdd(shortName, type);
                }
                
                // 检查特性定义
                var attr = type.GetCustomAttribute<ApiMethodAttribute>();
                if (attr != null)
                {
                    if (!string.IsNullOrEmpty(attr.Name))
                    {
                        _methods.TryAdd(attr.Name, type);
                    }
                    if (!string.IsNullOrEmpty(attr.Module) && !string.IsNullOrEmpty(attr.Name))
                    {
                        _methods.TryAdd($"{attr.Module}.{attr.Name}", type);
                    }
                }
            }
            
            // Set only after the loop, so if GetTypes throws, the flag stays false and the next
            // call scans again.
            _initialized = true;
        }
    }

    /// <summary>
    /// 注册方法类型
    /// </summary>
    public static void RegisterAlias(string alias, Type type)
    {
        EnsureInitialized();
        _methods.TryAdd(alias, type);
    }

    /// <summary>
    /// 解析方法名，返回方法实例
    /// </summary>
    public static ApiMethodBase? Resolve(string methodName)
    {
        EnsureInitialized();
        if (_methods.TryGetValue(methodName, out var type))
        {
            // 构造函数可能只有可选参数（如 ILogger<T>? logger = null）
            var ctor = type.GetConstructors().OrderBy(c => c.GetParameters().Length).First();
            // Parameters without a default get null. Types added through RegisterAlias need not
            // derive from ApiMethodBase, and for those the cast yields null.
            return ctor.Invoke(ctor.GetParameters().Select(p => p.HasDefaultValue ? p.DefaultValue : null).ToArray()) as ApiMethodBase;
        }
        return null;
    }

    /// <summary>
    /// 获取所有已注册的方法
    /// </summary>
    public static IReadOnlyDictionary<string, Type> GetAll()
    {
        EnsureInitialized();
        return _methods;
    }

    /// <summary>
    /// 检查方法是否存在
    /// </summary>
    public static bool Contains(string methodName)
    {
        EnsureInitialized();
        return _methods.ContainsKey(methodName);
    }

    private static void EnsureInitialized()
    {
        if (!_initialized) Initialize();
    }
}
