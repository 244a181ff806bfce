using System;
using System.Reflection;
using System.Threading.Tasks;
using BrideRo.Net.Models;

namespace BrideRo.Net;

/// <summary>
/// APIÊñπÊ≥ïÂü∫Á±ªÔºåÊâÄÊúâÁªü‰∏ÄÊ†ºÂºèÁöÑAPIÊñπÊ≥ïÈÉΩÂ∫îÁªßÊâøÊ≠§Á±ª
/// </summary>
public abstract class ApiMethodBase : IDisposable
{
    /// <summary>
    /// APIÊâßË°åÊñπÊ≥ïÔºåÁî±ÂÖ∑‰ΩìAPIÂÆûÁé∞
    /// </summary>
    /// <param name="workroot">Â∑•‰ΩúÁõÆÂΩï</param>
    /// <param name="parameters">APIÂèÇÊï∞</param>
    /// <returns>APIÊâßË°åÁªìÊûú</returns>
    public abstract object Execute(string workroot, object? parameters);

    /// <summary>
    /// ÂåÖË£ÖAPIÊâßË°åÁªìÊûú‰∏∫Ê†áÂáÜUnifiedResponseÊ†ºÂºè
    /// </summary>
    /// <param name="resultObj">ÂéüÂßãÊâßË°åÁªìÊûú</param>
    /// <returns>ÂåÖË£ÖÂêéÁöÑUnifiedResponseÂØπË±°</returns>
    protected Task<object> WrapResult(object? resultObj)
    {
        if (resultObj is Task task)
        {
            return task.ContinueWith(t =>
            {
                if (t.IsFaulted || t.IsCanceled)
                {
                    return (object)new GreetClass.DotNetApiResponse
                    {
                        success = false,
                        message = (t.Exception?.GetBaseException() ?? new TaskCanceledException(t)).Message
                    };
                }
                object? value = null;
                var resultProp = t.GetType().GetProperty("Result");
                if (resultProp != null)
                {
                    value = resultProp.GetValue(t);
                }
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

        return Task.FromResult((object)new GreetClass.DotNetApiResponse
        {
            success = true,
            message = resultObj ?? string.Empty
        });
    }

    /// <summary>
    /// APIË∞ÉÁî®ÂÖ•Âè£Ôºå‰∏çÂª∫ËÆÆÁî±Â§ñÈÉ®Áõ¥Êé•Ë∞ÉÁî®Êú¨Á±ªEexcuteÊñπÊ≥ï
    /// </summary>
    /// <param name="workroot">Â∑•‰ΩúÁõÆÂΩï</param>
    /// <param name="parameters">APIÂèÇÊï∞</param>
    /// <returns>Áªü‰∏ÄÊ†ºÂºèÁöÑAPIÊâßË°åÁªìÊûú</returns>
    public Task<object> Call(string workroot, object? parameters)
    {
        try
        {
            dynamic result = Execute(workroot, parameters); // ÊâßË°åÂáΩÊï∞ÔºåÂπ∂Â∞ÜÁªìÊûú‰º†Áªô‰∏≠Èó¥ÈìæÊù•ÂåÖË£Öwarp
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

    #region Áªü‰∏ÄÊ†ºÂºèÂ∑•ÂÖ∑ÊñπÊ≥ï

    /// <summary>
    /// ÊûÑÂª∫ÊàêÂäüÂìçÂ∫î
    /// </summary>
    /// <param name="data">ÂìçÂ∫îÊï∞ÊçÆ</param>
    /// <param name="traceId">ÈìæË∑ØËøΩË∏™ID</param>
    /// <returns>Áªü‰∏ÄÊ†ºÂºèÊàêÂäüÂìçÂ∫î</returns>
    protected UnifiedResponse SuccessResult(object? data = null, string? traceId = null)
    {
        return UnifiedResponse.Ok(data, traceId);
    }

    /// <summary>
    /// ÊûÑÂª∫‰∏öÂä°Â§±Ë¥•ÂìçÂ∫î
    /// </summary>
    /// <param name="code">ÈîôËØØÁ†Å</param>
    /// <param name="message">ÈîôËØØ‰ø°ÊÅØ</param>
    /// <param name="details">ÈîôËØØËØ¶ÊÉÖ</param>
    /// <param name="traceId">ÈìæË∑ØËøΩË∏™ID</param>
    /// <returns>Áªü‰∏ÄÊ†ºÂºè‰∏öÂä°Â§±Ë¥•ÂìçÂ∫î</returns>
    protected UnifiedResponse FailResult(string code, string message, string? details = null, string? traceId = null)
    {
        return UnifiedResponse.Fail(code, message, details, traceId);
    }

    /// <summary>
    /// ÊûÑÂª∫Á≥ªÁªüÈîôËØØÂìçÂ∫î
    /// </summary>
    /// <param name="message">ÈîôËØØ‰ø°ÊÅØ</param>
    /// <param name="details">ÈîôËØØËØ¶ÊÉÖ</param>
    /// <param name="traceId">ÈìæË∑ØËøΩË∏™ID</param>
    /// <returns>Áªü‰∏ÄÊ†ºÂºèÁ≥ªÁªüÈîôËØØÂìçÂ∫î</returns>
    protected UnifiedResponse SystemErrorResult(string message, string? details = null, string? traceId = null)
    {
        return UnifiedResponse.SystemError(message, details, traceId);
    }

    /// <summary>
    /// ‰ªéÂèÇÊï∞‰∏≠ÂÆâÂÖ®Ëé∑ÂèñÂ≠óÁ¨¶‰∏≤ÂÄº
    /// </summary>
    /// <param name="parameters">ÂèÇÊï∞ÂØπË±°</param>
    /// <param name="key">ÂèÇÊï∞ÈîÆ</param>
    /// <param name="defaultValue">ÈªòËÆ§ÂÄº</param>
    /// <returns>ÂèÇÊï∞ÂÄº</returns>
    protected string GetStringParameter(object? parameters, string key, string defaultValue = "")
    {
        try
        {
            if (parameters == null)
                return defaultValue;

            if (parameters is System.Collections.Generic.IDictionary<string, object?> dict)
            {
                if (dict.TryGetValue(key, out var val) && val != null)
                {
                    return val.ToString() ?? defaultValue;
                }

                var hit = System.Linq.Enumerable.FirstOrDefault(dict.Keys, k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
                if (hit != null && dict[hit] != null)
                {
                    return dict[hit]?.ToString() ?? defaultValue;
                }

                return defaultValue;
            }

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

            return defaultValue;
        }
        catch
        {
            // ÂèÇÊï∞Ëß£ÊûêÂ§±Ë¥•Ôºå‰ΩøÁî®ÈªòËÆ§ÂÄº
            return defaultValue;
        }
    }

    #endregion

    public virtual void Dispose()
    {
    }
}
