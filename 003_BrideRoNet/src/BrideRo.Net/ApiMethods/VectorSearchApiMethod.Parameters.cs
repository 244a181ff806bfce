/*
 * Reads single named values out of a loosely typed parameters object for the vector search method
 * and returns a caller-supplied default instead of throwing. Both helpers work on a JObject,
 * either the input itself or one produced by JObject.FromObject. When that conversion fails, the
 * string reader looks for a case-insensitive public property by reflection, and the boolean reader
 * hands off to the string reader and parses its result. Failures are logged as warnings through
 * _logger.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace BrideRo.Net.ApiMethods
{
    /// <summary>
    /// 向量搜索API方法 - 提供向量化和语义搜索功能
    /// </summary>
    public partial class VectorSearchApiMethod : ApiMethodBase
    {
        /// <summary>
        /// 安全地获取参数值
        /// </summary>
        private string GetParameterValue(object parameters, string key, string defaultValue = "")
        {
            // The outer catch turns any unexpected exception into the default value, so callers
            // never see a failure.
            try
            {
                if (parameters == null) return defaultValue;

                // 将参数转换为JObject
                JObject paramObj;
                if (parameters is JObject jObject)
                {
                    paramObj = jObject;
                }
                else
                {
                    // 尝试从字符串或其他格式转换
                    try
                    {
                        // FromObject throws for inputs that don't serialize to a JSON object, such
                        // as a plain string or number, which sends control to the reflection
                        // fallback.
                        paramObj = JObject.FromObject(parameters);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "无法将参数转换为JObject，尝试其他方法解析参数 {Key}", key);
                        
                        // 尝试通过反射读取与参数名同名的属性
                        try
                        {
                            var paramsType = parameters.GetType();
                            // Unlike the JObject indexer below, this lookup ignores case, so key
                            // "query" also matches a property named Query.
                            var property = paramsType.GetProperty(key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                            
                            if (property != null)
                            {
                                var value = property.GetValue(parameters);
                                // A property that exists but holds null yields the default.
                                return value?.ToString() ?? defaultValue;
                            }
                        }
                        catch (Exception rawEx)
                        {
                            _logger.LogWarning(rawEx, "反射方式获取参数 {Key} 也失败", key);
                        }
                        
                        return defaultValue;
                    }
                }

                // 使用索引器访问
                var token = paramObj[key];
                // The lookup is case-sensitive; a missing key falls through to the default.
                if (token != null)
                {
                    // A string token comes back without quotes, a nested object or array comes
                    // back as its JSON text, and an explicit JSON null comes back as an empty
                    // string rather than the default.
                    return token.ToString() ?? defaultValue;
                }

                return defaultValue;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "获取参数 {Key} 时发生错误，使用默认值: {DefaultValue}", key, defaultValue);
                return defaultValue;
            }
        }

        /// <summary>
        /// 安全地获取布尔参数值
        /// </summary>
        private bool GetBoolParameterValue(object parameters, string key, bool defaultValue = false)
        {
            try
            {
                if (parameters == null) return defaultValue;

                JObject paramObj;
                if (parameters is JObject jObject)
                {
                    paramObj = jObject;
                }
                else
                {
                    try
                    {
                        paramObj = JObject.FromObject(parameters);
                    }
                    catch (Exception)
                    {
                        // 如果转换失败，尝试通过通用参数读取获取
                        var value = GetParameterValue(parameters, key, defaultValue.ToString());
                        // The default travels as "True" or "False" and parses back unchanged; any
                        // unparseable value, such as "yes", also gives the default.
                        return bool.TryParse(value, out var result) ? result : defaultValue;
                    }
                }

                var token = paramObj[key];
                if (token != null)
                {
                    // Native JSON booleans are read directly, and strings are parsed
                    // case-insensitively, so "TRUE" works; a numeric 1 fails to parse and gives
                    // the default.
                    if (token.Type == JTokenType.Boolean)
                    {
                        return token.Value<bool>();
                    }
                    else if (bool.TryParse(token.ToString(), out var result))
                    {
                        return result;
                    }
                }

                return defaultValue;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "获取布尔参数 {Key} 时发生错误，使用默认值: {DefaultValue}", key, defaultValue);
                return defaultValue;
            }
        }
    }
}
