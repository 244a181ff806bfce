/*
 * Helpers that turn caller-supplied relative paths into absolute paths under a work root and back,
 * plus small checks on directories, file extensions and file names. GetSafePath and
 * GetRelativePath are the pair that tie paths to the root. Both resolve paths with
 * Path.GetFullPath and accept a result only if it, with a trailing separator added, starts
 * case-insensitively with the root plus a separator. NormalizePath switches separators to forward
 * slashes for both of them. The class is static and keeps no state.
 */
namespace BrideRo.Net.Utils;

/// <summary>
/// 路径工具类
/// 提供路径规范化、验证和安全处理功能，确保所有路径操作都基于 workroot
/// </summary>
public static class PathUtils
{
    /// <summary>
    /// 将路径中的反斜杠（\）替换为正斜杠（/）
    /// </summary>
    /// <param name="path">原始路径字符串</param>
    /// <returns>规范化后使用正斜杠的路径</returns>
    public static string NormalizePath(string path)
    {
        // Null and empty both map to an empty string, so callers never get null back.
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        // 将所有反斜杠替换为正斜杠
        return path.Replace('\\', '/');
    }

    /// <summary>
    /// 安全地组合路径，防止路径遍历攻击
    /// 验证结果路径是否在 workroot 范围内
    /// </summary>
    /// <param name="workroot">工作根目录（绝对路径）</param>
    /// <param name="relativePath">相对路径（可以为 null 或空字符串）</param>
    /// <returns>安全的绝对路径</returns>
    /// <exception cref="ArgumentException">当 workroot 为空时抛出异常</exception>
    /// <exception cref="UnauthorizedAccessException">当结果路径超出 workroot 范围时抛出异常</exception>
    public static string GetSafePath(string workroot, string relativePath)
    {
        if (string.IsNullOrEmpty(workroot))
        {
            throw new ArgumentException("Workroot cannot be null or empty", nameof(workroot));
        }

        // 如果相对路径为空，返回 workroot 本身
        if (string.IsNullOrEmpty(relativePath))
        {
            return Path.GetFullPath(workroot);
        }

        // 规范化相对路径
        relativePath = NormalizePath(relativePath);

        // 移除开头的斜杠（如果存在）
        relativePath = relativePath.TrimStart('/');

        // 组合路径并获取完整路径
        string combinedPath = Path.GetFullPath(Path.Combine(workroot, relativePath));

        // 确保结果路径在 workroot 范围内
        string normalizedWorkroot = Path.GetFullPath(workroot);
        // The prefix ends in a separator so that a sibling such as C:\work2 does not pass for
        // C:\work. Adding a separator to the combined path in turn lets the root itself pass.
        // Example: with root C:\work, the input ../work2/a resolves to C:\work2\a, and C:\work2\a\
        // does not start with C:\work\, so the call throws.
        string workrootPrefix = Path.EndsInDirectorySeparator(normalizedWorkroot)
            ? normalizedWorkroot
            : normalizedWorkroot + Path.DirectorySeparatorChar;

        // 验证组合后的路径是否在 workroot 内
        if (!(combinedPath + Path.DirectorySeparatorChar).StartsWith(workrootPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // The message shows the relative input after normalizing and trimming, not the
            // resolved absolute path.
            throw new UnauthorizedAccessException(
                $"Access to path outside workroot directory is not allowed: {relativePath}");
        }

        // The result uses the platform separators from GetFullPath, not the forward slashes of the
        // input. Leading slashes were stripped earlier because Path.Combine drops the root when
        // its second part is rooted; this way /a/b lands under the root.
        return combinedPath;
    }

    /// <summary>
    /// 验证 workroot 是否有效
    /// </summary>
    /// <param name="workroot">工作根目录路径</param>
    /// <returns>如果目录存在且有效返回 true，否则返回 false</returns>
    public static bool IsValidWorkroot(string workroot)
    {
        if (string.IsNullOrEmpty(workroot))
        {
            return false;
        }

        // Any exception from the existence check is caught and reported as false, so this method
        // does not throw.
        try
        {
            return Directory.Exists(workroot);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 获取相对于 workroot 的路径
    /// </summary>
    /// <param name="workroot">工作根目录（绝对路径）</param>
    /// <param name="absolutePath">绝对路径</param>
    /// <returns>相对于 workroot 的路径</returns>
    public static string GetRelativePath(string workroot, string absolutePath)
    {
        if (string.IsNullOrEmpty(workroot) || string.IsNullOrEmpty(absolutePath))
        {
            return string.Empty;
        }

        try
        {
            string normalizedWorkroot = Path.GetFullPath(workroot);
            string normalizedAbsolutePath = Path.GetFullPath(absolutePath);
            string workrootPrefix = Path.EndsInDirectorySeparator(normalizedWorkroot)
                ? normalizedWorkroot
                : normalizedWorkroot + Path.DirectorySeparatorChar;

            // 确保绝对路径在 workroot 内
            if (!(normalizedAbsolutePath + Path.DirectorySeparatorChar).StartsWith(workrootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // This throw sits inside the try, so the catch below turns it into an empty
                // string. Callers therefore get an empty result both for bad input and for a path
                // outside the root.
                throw new ArgumentException(
                    $"Absolute path is not within workroot: {absolutePath}");
            }

            // Example: root C:\work and path C:\work\out\a.xlsx give out/a.xlsx, while the root
            // itself gives a single dot.
            return NormalizePath(Path.GetRelativePath(normalizedWorkroot, normalizedAbsolutePath));
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// 确保目录存在，如果不存在则创建
    /// </summary>
    /// <param name="directoryPath">目录路径（绝对路径）</param>
    public static void EnsureDirectoryExists(string directoryPath)
    {
        if (string.IsNullOrEmpty(directoryPath))
        {
            return;
        }

        if (!Directory.Exists(directoryPath))
        {
            // CreateDirectory also creates any missing parent directories along the way.
            Directory.CreateDirectory(directoryPath);
        }
    }

    /// <summary>
    /// 检查文件扩展名是否在允许的列表中
    /// </summary>
    /// <param name="filePath">文件路径</param>
    /// <param name="allowedExtensions">允许的扩展名数组</param>
    /// <returns>如果扩展名被允许返回 true</returns>
    public static bool IsAllowedFileExtension(string filePath, string[] allowedExtensions)
    {
        if (string.IsNullOrEmpty(filePath) || allowedExtensions == null || allowedExtensions.Length == 0)
        {
            return false;
        }

        // Path.GetExtension keeps the leading dot, so each allowed entry must include it. For
        // example, report.XLSX matches .xlsx but not xlsx.
        string extension = Path.GetExtension(filePath).ToLowerInvariant();
        return allowedExtensions.Any(ext => extension.Equals(ext.ToLowerInvariant(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 清理文件名，移除非法字符
    /// </summary>
    /// <param name="fileName">原始文件名</param>
    /// <returns>清理后的文件名</returns>
    public static string GetSafeFileName(string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            // Null or empty names get a fixed placeholder instead of an empty result.
            return "untitled";
        }

        // 移除非法字符
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            // The invalid set comes from the running platform, so the same name can be cleaned
            // differently on Windows and Linux. Each bad character becomes one underscore, so the
            // length is unchanged.
            fileName = fileName.Replace(c, '_');
        }

        return fileName;
    }
}
