/*
 * Copies template files embedded in the executing assembly to uniquely named files in the system
 * temp folder and returns their paths. Resource names are formed by prefixing the given filename
 * with the templates namespace. Separate helpers check whether a resource exists and list all
 * embedded names.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace BrideRo.Net;

public class LocalFileClass
{
    private readonly Assembly _assembly;

    public LocalFileClass()
    {
        // Resources are looked up in the assembly that contains this class.
        _assembly = Assembly.GetExecutingAssembly();
    }

    public async Task<string> GetFileFormLocalAsync(string filename)
    {
        try
        {
            string tempDir = Path.GetTempPath();
            // The name is the last GUID segment plus whatever follows the last dot of filename. A
            // name without a dot uses the whole filename as its extension.
            string tempFilename = $"{Guid.NewGuid().ToString().Split('-').LastOrDefault()}.{filename.Split('.').LastOrDefault()}";
            string tempFilePath = Path.Combine(tempDir, tempFilename);

            // 尝试从嵌入资源获取
            string resourceName = $"BrideRo.Net.Templates.{filename}";
            // A null stream means no resource has that exact name; the lookup is case-sensitive
            // and needs the full prefixed name.
            using (Stream stream = _assembly.GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    // 从嵌入资源复制文件
                    await using (var fileStream = new FileStream(tempFilePath, FileMode.Create))
                    {
                        await stream.CopyToAsync(fileStream);
                        Console.WriteLine($"文件已从资源复制到临时位置: {tempFilePath}");
                        // Returning inside both using blocks still disposes the resource and file
                        // streams. The temp file is left on disk for the caller to remove.
                        return tempFilePath;
                    }
                }
                else
                {
                    string resources = string.Join(", ", _assembly.GetManifestResourceNames());
                    // The message lists every embedded resource name to show which names are
                    // valid.
                    throw new FileNotFoundException($"嵌入资源未找到: {resourceName}. 可用资源: {resources}");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"从嵌入资源获取文件时出错: {ex.Message}");
            // Errors are logged and then rethrown unchanged, including the not-found case above.
            throw;
        }
    }

    /// <summary>
    /// 检查文件是否存在于嵌入资源中
    /// </summary>
    public bool FileExists(string filename)
    {
        string resourceName = $"BrideRo.Net.Templates.{filename}";
        // The stream is opened only to test for existence and is disposed at once.
        using (Stream stream = _assembly.GetManifestResourceStream(resourceName))
        {
            return stream != null;
        }
    }

    /// <summary>
    /// 获取所有可用的嵌入资源名称
    /// </summary>
    public string[] GetAvailableResources()
    {
        return _assembly.GetManifestResourceNames();
    }
}
