using System;
using System.Reflection;
using System.Threading.Tasks;
using BrideRo.Net.Models;

namespace BrideRo.Net;

/// <summary>
/// API方法基类，所有统一格式的API方法都应继承此类
/// </summary>
public abstract class ApiMethodBase : IDisposable
{
    /// <summary>
    /// API执行方法，由具体API实现
    /// </summary>
    /// <param name="workroot">工作目录</param>
    /// <param name="parameters">API参数</param>
    /// <returns>API执行结果</returns>
    public abstract object Execute(string workroot, object? parameters);

    /// <summary>
    /// 包装API执行结果为标准UnifiedResponse格式
    /// </summary>
    /// <param name="resultObj">原始执行结果</param>
    /// <returns>包装后的UnifiedResponse对象</returns>
    protected Task<object> WrapResult(object? resultObj)
    {
        // A Task result is unwrapped in a continuation, so async Execute implementations get the
        // same envelope as synchronous ones.
        if (resultObj is Task task)
        {
            return task.ContinueWith(t =>
            {
                // A faulted or cancelled task becomes a failure response instead of rethrowing.
                // GetBaseException removes the AggregateException wrapper so the inner message is
                // reported. A cancelled task carries no exception, so a TaskCanceledException is
                // built only to supply a message.
                if (t.IsFaulted || t.IsCanceled)
                {
                    return (object)new GreetClass.DotNetApiResponse
                    {
                        success = false,
                        message = (t.Exception?.GetBaseException() ?? new TaskCanceledException(t)).Message
                    };
                }
                object? value = null;
                // Reflection reads Result because the task's generic argument is unknown here. If
                // the runtime type has no Result property, value stays null and the message
                // becomes an empty string.
                var resultProp = t.GetType().GetProperty("Result");
                if (resultProp != null)
                {
                    value = resultProp.GetValue(t);
                }
                // A UnifiedResponse is passed through as is, so results from SuccessResult or
                // FailResult are not wrapped a second time.
                if (value is UnifiedResponse)
                {
                    return value;
                }
                return (object)new GreetClass.DotNetApiResponse
                {
                    success = true,
                    message = value ?? string.Empty
                };
            });
        }

        if (resultObj is UnifiedResponse)
        {
            return Task.FromResult(resultObj);
        }

        // Any other value, null included, becomes a success whose message is the raw value; null
        // becomes an empty string.
        return Task.FromResult((object)new GreetClass.DotNetApiResponse
        {
            success = true,
            message = resultObj ?? string.Empty
        });
    }

    /// <summary>
    /// API调用入口，不建议由外部直接调用本类Eexcute方法
    /// </summary>
    /// <param name="workroot">工作目录</param>
    /// <param name="parameters">API参数</param>
    /// <returns>统一格式的API执行结果</returns>
    public Task<object> Call(string workroot, object? parameters)
    {
        // Only exceptions thrown synchronously by Execute reach this catch. Failures inside a
        // returned Task are handled by WrapResult's continuation.
        try
        {
            dynamic result = Execute(workroot, parameters); // 执行函数，并将结果传给中间链来包装warp
            return WrapResult(result);
        }
        catch (Exception ex)
        {
            return Task.FromResult((object)new GreetClass.DotNetApiResponse
            {
                success = false,
                message = ex.Message
            });
        }
    }

    #region 统一格式工具方法

    /// <summary>
    /// 构建成功响应
    /// </summary>
    /// <param name="data">响应数据</param>
    /// <param name="traceId">ÈìæË∑ØËøΩË∏™ID</param>
    /// <returns>统一格式成功响应</returns>
    protected UnifiedResponse SuccessResult(object? data = null, string? traceId = null)
    {
        return UnifiedResponse.Ok(data, traceId);
    }

    /// <summary>
    /// 构建业务失败响应
    /// </summary>
    /// <param name="code">错误码</param>
    /// <param name="message">错误信息</param>
    /// <param name="details">错误详情</param>
    /// <param name="traceId">ÈìæË∑ØËøΩË∏™ID</param>
    /// <returns>统一格式业务失败响应</returns>
    protected UnifiedResponse FailResult(string code, string message, string? details = null, string? traceId = null)
    {
        return UnifiedResponse.Fail(code, message, details, traceId);
    }

    /// <summary>
    /// 构建系统错误响应
    /// </summary>
    /// <param name="message">错误信息</param>
    /// <param name="details">错误详情</param>
    /// <param name="traceId">ÈìæË∑ØËøΩË∏™ID</param>
    /// <returns>统一格式系统错误响应</returns>
    protected UnifiedResponse SystemErrorResult(string message, string? details = null, string? traceId = null)
    {
        return UnifiedResponse.SystemError(message, details, traceId);
    }

    /// <summary>
    /// 从参数中安全获取字符串值
    /// </summary>
    /// <param name="parameters">参数对象</param>
    /// <param name="key">参数键</param>
    /// <param name="defaultValue">默认值</param>
    /// <returns>参数值</returns>
    protected string GetStringParameter(object? parameters, string key, string defaultValue = "")
    {
        try
        {
            if (parameters == null)
                return defaultValue;

            // Exact key first, then a case-insensitive scan, so "SqliteRelPath" still matches
            // "sqliteRelPath". A key holding null gives defaultValue.
            if (parameters is System.Collections.Generic.IDictionary<string, object?> dict)
            {
                if (dict.TryGetValue(key, out var val) && val != null)
                {
                    return val.ToString() ?? defaultValue;
                }

                // If several keys differ only in case, the first one enumerated wins.
                var hit = System.Linq.Enumerable.FirstOrDefault(dict.Keys, k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                if (hit != null && dict[hit] != null)
                {
                    return dict[hit]?.ToString() ?? defaultValue;
                }

                return defaultValue;
            }

            // For other objects, an indexer is tried through dynamic binding. If binding throws, a
            // public instance property matched case-insensitively is used, which covers anonymous
            // objects.
            try
            {
                dynamic dyn = parameters;
                var value = dyn[key];
                if (value != null)
                {
                    return value.ToString() ?? defaultValue;
                }
            }
            catch
            {
                var type = parameters.GetType();
                var prop = type.GetProperty(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (prop != null)
                {
                    var value = prop.GetValue(parameters, null);
                    if (value != null)
                    {
                        return value.ToString() ?? defaultValue;
                    }
                }
            }

            // Also reached when the indexer binds but returns null; the property fallback is not
            // tried then.
            return defaultValue;
        }
        catch
        {
            // 参数解析失败，使用默认值
            return defaultValue;
        }
    }

    #endregion

    /// <summary>
    /// Empty by default. Subclasses override it to release per-call resources.
    /// </summary>
    public virtual void Dispose()
    {
    }
}
