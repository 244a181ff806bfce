/*
 * Loads the bytes of the asset declaration .xlsm template once and caches them. It first looks for
 * an embedded resource, then checks files on disk, and returns null if neither is found.
 * DeclarationSheetMapping is a plain settable holder that describes how one detail sheet tab is
 * filled: its account codes, first data row and column positions.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ClosedXML.Excel;

namespace BrideRo.Net.AssetDeclaration;

/// <summary>
/// 内置财务资产申报表.xlsm 模板的原始字节（程序集内嵌）。
/// </summary>
public static class AssetDeclarationResources
{
    /// <summary>
    /// Matched with an ordinal EndsWith, so any namespace or folder prefix on the manifest name is
    /// accepted, and the first name that matches is used.
    /// </summary>
    private const string ResourceSuffix = "Templates.AssetDeclarationTemplate.xlsm";

    /// <summary>
    /// The default Lazy mode runs ReadTemplate only once across threads and caches whatever it
    /// returns, including null, so a missing template is not searched for again.
    /// </summary>
    private static readonly Lazy<byte[]?> _template = new(ReadTemplate);

    /// <summary>
    /// 模板字节。丢失时返回 null。
    /// </summary>
    public static byte[]? LoadTemplate() => _template.Value;

    private static byte[]? ReadTemplate()
    {
        var assembly = typeof(AssetDeclarationResources).Assembly;
        var resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(ResourceSuffix, StringComparison.Ordinal));

        if (resourceName is not null)
        {
            using var stream = assembly.GetManifestResourceStream(resourceName);
            // A null stream falls through to the disk search instead of returning.
            if (stream is not null)
            {
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        // Fallback: 在常见位置查找 .xlsm 文件
        foreach (var path in new[]
        {
            Path.Combine(AppContext.BaseDirectory, "Templates", "AssetDeclarationTemplate.xlsm"),
            Path.Combine(AppContext.BaseDirectory, "AssetDeclarationTemplate.xlsm"),
            Path.Combine(Directory.GetCurrentDirectory(), "Templates", "AssetDeclarationTemplate.xlsm"),
        })
        {
            // Paths are tried in array order, so the Templates folder under the base directory
            // wins over the others.
            try
            {
                if (File.Exists(path))
                {
                    return File.ReadAllBytes(path);
                }
            }
            catch
            {
                // 忽略 IO 错误，尝试下一个路径
            }
        }

        // Reached only when neither an embedded resource nor any candidate file yielded bytes.
        return null;
    }
}

/// <summary>
/// 每个明细表选项卡的填充规则。
/// </summary>
public sealed class DeclarationSheetMapping
{
    public string SheetName { get; set; } = "";

    /// <summary>
    /// 人类可读的表格名称（例如「固定资产统计表」、「会计明细表-固定资产」）。
    /// </summary>
    public string TopicName { get; set; } = "";

    public string[]? SelectedAccCodes { get; set; }

    public string[]? SelectedProvisionAccCodes { get; set; }

    public string[]? SelectedDepreciationAccCodes { get; set; }

    public string[] AccountPrefixes { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Row and column numbers are 1-based, as the existing comments map column B to 2 and column F
    /// to 6.
    /// </summary>
    public int DataStartRow { get; set; } = 7;

    /// <summary>
    /// 账户-描述列（模板中为 B 列）。
    /// </summary>
    public int SubjectNameCol { get; set; } = 2;

    /// <summary>
    /// 模板中表示账面价值的列（F 列）。
    /// </summary>
    public int BookValueCol { get; set; } = 6;

    public int? BookValueSubCol { get; set; }

    public int? OriginalValueCol { get; set; }

    /// <summary>
    /// 样本中是否存在专门的辅助明细行。
    /// </summary>
    public bool HasAuxDetail { get; set; }

    public int? VoucherDateCol { get; set; }
    public int? VoucherContentCol { get; set; }

    public bool HasProvisionRow { get; set; }
    public bool HasDepreciationArea { get; set; }
    public string DepreciationRowLabel { get; set; } = "扣减累计折旧余额";
}
