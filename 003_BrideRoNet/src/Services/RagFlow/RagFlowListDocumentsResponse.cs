using RagFlowSdk.Net.Models;
using System.Collections.Generic;

namespace BrideRo.Net.Services.RagFlow;

/// <summary>
/// RagFlow文档列表响应
/// </summary>
public class RagFlowListDocumentsResponse
{
    /// <summary>响应码</summary>
    public int Code { get; set; }

    /// <summary>文档列表数据</summary>
    public List<RagFlowDocument> Data { get; set; } = new();

    /// <summary>提示信息</summary>
    public string Message { get; set; } = string.Empty;

}
