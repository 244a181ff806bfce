/*
 * Loads the DCF base template workbook as bytes, first from an embedded resource and then from a
 * few files on disk. The outcome is cached through a Lazy, so the lookup runs at most once.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BrideRo.Net.DcfBase;

/// <summary>加载内嵌 DCF 基础数据表模板。</summary>
public static class DcfBaseTemplateResources
{
    private const string ResourceSuffix = "Templates.DcfBaseTemplate.xlsx";

    /// <summary>
    /// A null result is cached too, so a template that appears later is not picked up.
    /// </summary>
    private static readonly Lazy<byte[]?> _template = new(ReadTemplate);

    public static byte[]? LoadTemplate() => _template.Value;

    private static byte[]? ReadTemplate()
    {
        var asm = typeof(DcfBaseTemplateResources).Assembly;
        // Matches by ordinal suffix, so any resource namespace prefix is accepted, and the first
        // match wins.
        var name = asm.GetManifestResourceNames()
            .FirstOrDefault(n => n.EndsWith(ResourceSuffix, StringComparison.Ordinal));
        if (name != null)
        {
            using var stream = asm.GetManifestResourceStream(name);
            if (stream != null)
            {
                using var ms = new MemoryStream();
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        foreach (var path in new[]
                 {
                     Path.Combine(AppContext.BaseDirectory, "Templates", "DcfBaseTemplate.xlsx"),
                     Path.Combine(AppContext.BaseDirectory, "DcfBaseTemplate.xlsx"),
                     Path.Combine(Directory.GetCurrentDirectory(), "Templates", "DcfBaseTemplate.xlsx"),
                 })
        {
            // Read errors are swallowed and the next candidate path is tried.
            try
            {
                if (File.Exists(path)) return File.ReadAllBytes(path);
            }
            catch
            {
            }
        }

        return null;
    }
}
