/*
 * Routes a patent request to one of two flows, either fetching patent info or producing document
 * output, and forwards the request to TELTAVEXPatentLifeCycleGRpcClass. Execute checks the request
 * in a fixed order: an explicit action field first, then a raw string, then data-style fields,
 * then patentsNums or modelName. Whichever test matches first wins. Both flows block on the async
 * gRPC call and wrap the returned string in a success result.
 */
using BrideRo.Net.Models;
using BrideRo.Net.Utils;
using Newtonsoft.Json.Linq;
using System;

namespace BrideRo.Net.ApiMethods
{
    /// <summary>
    /// Patent API Method - Handles patent lifecycle operations.
    /// </summary>
    [ApiMethod("Patent", Description = "Patent lifecycle operations", Module = "Patent")]
    public class PatentApiMethod : ApiMethodBase
    {
        public override object Execute(string workroot, dynamic parameters)
        {
            // 兼容前端请求 ({ action: "getPatentsInfo", json: ... })
            string action = string.Empty;
            // Reading a missing member on a dynamic object throws, and that is swallowed here. A
            // null value is turned into an empty string by the null check. In both cases the
            // action is left empty and routing falls through to the shape checks below.
            try { action = parameters.action ?? string.Empty; } catch { }

            if (!string.IsNullOrEmpty(action))
            {
                // action=getPatentsInfo → 转发到 GetPatentsInfo 逻辑
                switch (action.ToLowerInvariant())
                {
                    case "getpatentsinfo":
                        return ExecuteGetPatentsInfo(workroot, parameters);
                    case "documentoutpt_button_click":
                        return ExecuteDocumentOutput(workroot, parameters);
                    default:
                        return FailResult("INVALID_PARAMETERS", "Unknown action: " + action);
                }
            }

            // 兜底：如果直接传了字符串，视为 json 参数
            if (parameters is string)
            {
                // A bare string is taken to be the json payload itself.
                return ExecuteDocumentOutput(workroot, parameters);
            }

            // 如果 JSON 已有 data/json/jsonString 字段，按 documentOutpt 处理
            try
            {
                var hasData = false;
                var jo = parameters as JObject;
                if (jo != null)
                {
                    // The JObject indexer is case-sensitive, so both spellings of data are listed.
                    hasData = jo["data"] != null || jo["Data"] != null || jo["json"] != null || jo["jsonString"] != null;
                }
                else
                {
                    var pType = parameters.GetType();
                    // With IgnoreCase, "data" also matches "Data". Only the property's presence is
                    // tested, not its value, so a null data property still routes here and then
                    // fails with MISSING_PARAMETER.
                    hasData = pType.GetProperty("data", System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance) != null
                              || pType.GetProperty("json", System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance) != null
                              || pType.GetProperty("jsonString", System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance) != null;
                }
                if (hasData)
                {
                    // Because this call sits inside the try, an exception thrown during document
                    // output is swallowed too. Control then moves on to the patentsNums and
                    // modelName check.
                    return ExecuteDocumentOutput(workroot, parameters);
                }
            }
            catch { }

            // 如果带有 patentsNums 或 modelName 字段，则走 GetPatentsInfo 流程
            try
            {
                var hasNums = false;
                var hasModel = false;
                var jo = parameters as JObject;
                if (jo != null)
                {
                    hasNums = jo["patentsNums"] != null || jo["PatentsNums"] != null;
                    hasModel = jo["modelName"] != null || jo["ModelName"] != null;
                }
                else
                {
                    var pType = parameters.GetType();
                    var patentsProp = pType.GetProperty("patentsNums", System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    var modelProp = pType.GetProperty("modelName", System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    hasNums = patentsProp != null;
                    hasModel = modelProp != null;
                }
                // Either field alone is enough.
                if (hasNums || hasModel)
                {
                    return ExecuteGetPatentsInfo(workroot, parameters);
                }
            }
            catch { }

            // Null parameters end up here: every GetType call throws, and each catch moves on to
            // the next check.
            return FailResult("INVALID_PARAMETERS", "Unknown patent operation parameters");
        }

        // GetPatentsInfo 流程：参数原样转交
        private UnifiedResponse ExecuteGetPatentsInfo(string workroot, dynamic parameters)
        {
            // The parameters are passed on unchanged, and the call blocks until the task
            // completes.
            string response = TELTAVEXPatentLifeCycleGRpcClass.GetPatentsInfo(workroot, parameters).GetAwaiter().GetResult();
            return SuccessResult(response);
        }

        // DocumentOutput 流程
        private UnifiedResponse ExecuteDocumentOutput(string workroot, dynamic parameters)
        {
            string json;
            if (parameters is string) json = (string)parameters;
            else
            {
                var jo = parameters as JObject;
                // The first non-null token wins. For example, {json:"", data:"x"} picks json's
                // empty string and fails below.
                if (jo != null) json = (jo["json"] ?? jo["data"] ?? jo["Data"] ?? jo["jsonString"])?.ToString() ?? string.Empty;
                else
                {
                    // Uses the same precedence as the JObject branch, but without the capitalised
                    // Data key.
                    json = ParameterHelper.GetStringValue(parameters, "json", null) ?? ParameterHelper.GetStringValue(parameters, "data", null)
                        ?? ParameterHelper.GetStringValue(parameters, "jsonString", null) ?? string.Empty;
                }
            }

            if (string.IsNullOrEmpty(json))
                return FailResult("MISSING_PARAMETER", "json is required");

            // Only the extracted string is sent, not the whole parameters object.
            var response = TELTAVEXPatentLifeCycleGRpcClass.DocumentOutpt_button_Click(workroot, json).GetAwaiter().GetResult();
            return SuccessResult(response);
        }
    }
}
