namespace BrideRo.Net.AssetDeclaration;

/// <summary>
/// 申报映射统一入口：优先 JSON schema（嵌入资源），
/// 解析失败回退到 DetailSheets.cs 硬编码。
///
/// 调用方改用本静态类而不是直接 <see cref="DeclarationSheetMappings.DetailSheets"/>，
/// 这样 schema.json 中的修改能生效。
/// </summary>
public static class DeclarationMappings
{
    /// <summary>
    /// 当前生效的明细表映射列表。
    /// 内部由 <see cref="DeclarationSchemaLoader"/> 决定来源；
    /// 默认从 JSON 读取（JSON 缺失则走 DetailSheets 集合）。
    /// </summary>
    public static IReadOnlyList<DeclarationSheetMapping> Active =>
        DeclarationSchemaLoader.Instance ?? DeclarationSheetMappings.DetailSheets;
}
