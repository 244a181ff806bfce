/*
 * Provides file operations that stay inside one root directory. Root-relative path arguments go
 * through GetSafePath, which resolves them under the root and rejects anything outside it, and
 * results report paths relative to the root with forward slashes. Deleting an item moves it into a
 * per-user trash folder next to a JSON .metadata file that records its original absolute path.
 * RestoreFromTrash reads that path back, while PermanentlyDeleteFromTrash and EmptyTrash remove
 * entries for good. The batch copy and move methods call the single-item versions once per source
 * and gather every failure into one exception at the end. Search, size, count and pre-check
 * methods only read the tree.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using BrideRo.Net.Extensions;
using Microsoft.Extensions.Logging;

namespace BrideRo.Net.McpServer.Services;

/// <summary>
/// File system service implementation
/// </summary>
public class FileSystemService
{
    /// <summary>
    /// Absolute root fixed at construction. Relative arguments are resolved against it, and
    /// returned paths are expressed relative to it.
    /// </summary>
    private readonly string _rootPath;
    private readonly ILogger<FileSystemService> _logger;

    /// <summary>
    /// The root does not need to exist yet; nothing here checks for it or creates it.
    /// </summary>
    public FileSystemService(string rootPath, ILogger<FileSystemService> logger)
    {
        // A relative root is resolved against the process's current directory once, here, so later
        // changes to the current directory do not move the root.
        _rootPath = Path.GetFullPath(rootPath);
        _logger = logger;

        _logger.LogInformation("FileSystemService initialized with root path: {RootPath}", _rootPath);
    }

    /// <summary>
    /// Normalize path separators to use forward slashes
    /// </summary>
    private string NormalizePath(string path)
    {
        // Null and empty values pass through unchanged. Only backslashes are rewritten, so
        // Windows-style input is accepted everywhere, and output paths use '/' on every platform.
        if (string.IsNullOrEmpty(path))
            return path;
        return path.Replace('\\', '/');
    }

    /// <summary>
    /// Get safe path, ensure it is within allowed root directory
    /// </summary>
    private string GetSafePath(string relativePath)
    {
        // Normalize and clean path
        relativePath = NormalizePath(relativePath).TrimStart('/');

        // Combine full path
        var fullPath = Path.GetFullPath(Path.Combine(_rootPath, relativePath));

        // Check if path is within root directory
        var rootFull = Path.GetFullPath(_rootPath);
        // Leading slashes are stripped first so that "/docs/a.txt" stays under the root instead of
        // being treated by Path.Combine as rooted. GetFullPath then collapses "." and ".."
        // segments. With root /srv/data, "docs/../a.txt" resolves to /srv/data/a.txt and passes,
        // while "../etc/x" resolves to /srv/etc/x and fails. A trailing separator is added so that
        // a sibling such as /srv/data2 cannot pass the prefix test. A null argument throws
        // NullReferenceException at TrimStart.
        var rootWithSeparator = rootFull.EndsWith(Path.DirectorySeparatorChar) ? rootFull : rootFull + Path.DirectorySeparatorChar;
        // The equality branch admits the root itself, which is what an empty string, "/" or "."
        // resolves to. Both tests ignore case on every platform.
        if (!fullPath.Equals(rootFull, StringComparison.OrdinalIgnoreCase)
            && !fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            // The message shows the argument after slash normalisation and trimming, not the
            // resolved full path.
            throw new UnauthorizedAccessException($"Access to path outside root directory is not allowed: {relativePath}");
        }

        return fullPath;
    }

    /// <summary>
    /// Check if file extension is allowed (now returns true for all files)
    /// </summary>
    private bool IsAllowedFile(string filePath)
    {
        // Allow all file types now
        return true;
    }

    /// <summary>
    /// Read file content
    /// </summary>
    public async Task<string> ReadFileAsync(string path)
    {
        // File.Exists is false for a directory, so naming a directory also produces
        // FileNotFoundException. The whole file is read as text, with File.ReadAllTextAsync
        // detecting a byte-order mark and otherwise assuming UTF-8.
        var fullPath = GetSafePath(path);

        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException($"File not found: {path}");
        }

        _logger.LogInformation("Reading file: {Path}", fullPath);

        return await File.ReadAllTextAsync(fullPath);
    }

    /// <summary>
    /// Write file content
    /// </summary>
    public async Task WriteFileAsync(string path, string content)
    {
        // Missing parent directories are created at any depth, and an existing file is replaced
        // entirely rather than appended to.
        var fullPath = GetSafePath(path);

        // Ensure directory exists
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        _logger.LogInformation("Writing file: {Path}", fullPath);

        await File.WriteAllTextAsync(fullPath, content);
    }

    /// <summary>
    /// List directory contents
    /// </summary>
    public IEnumerable<string> ListDirectory(string path, bool recursive = false)
    {
        // Each returned path is relative to the service root, not to the listed directory. Listing
        // "docs" yields entries such as "docs/a.txt". An empty path lists the root.
        var fullPath = GetSafePath(path);

        if (!Directory.Exists(fullPath))
        {
            throw new DirectoryNotFoundException($"Directory not found: {path}");
        }

        _logger.LogInformation("Listing directory: {Path}", fullPath);

        // With recursion, every level below the listed directory is enumerated eagerly by
        // Directory.GetDirectories and GetFiles before filtering.
        var searchOption = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        // Return all directories and all files, not filtering by extensions
        var dirs = Directory.GetDirectories(fullPath, "*", searchOption)
            .Where(d => !Path.GetFileName(d).StartsWith('.')) // Exclude hidden directories
            .Select(d => NormalizePath(Path.GetRelativePath(_rootPath, d)));

        // The dot test looks only at the entry's own name. In a recursive listing, a child of a
        // dot-named directory whose own name has no leading dot is still returned.
        var files = Directory.GetFiles(fullPath, "*", searchOption)
            .Where(f => !Path.GetFileName(f).StartsWith('.')) // Exclude hidden files
            .Select(f => NormalizePath(Path.GetRelativePath(_rootPath, f)));

        // Directories are added before files, but the sort below interleaves them.
        var items = new List<string>();
        items.AddRange(dirs);
        items.AddRange(files);
        
        // Sorting uses the default string comparer on the relative paths. For example, "docs",
        // "docs/a.txt" and "readme.md" come out in that order, with each directory directly
        // followed by its contents.
        return items.OrderBy(x => x);
    }

    /// <summary>
    /// Create directory
    /// </summary>
    public void CreateDirectory(string path)
    {
        // Directory.CreateDirectory creates every missing level and succeeds quietly if the
        // directory already exists. If a file already occupies the path, it throws IOException.
        var fullPath = GetSafePath(path);

        _logger.LogInformation("Creating directory: {Path}", fullPath);
        Directory.CreateDirectory(fullPath);
    }

    /// <summary>
    /// Delete file or directory
    /// </summary>
    public void DeleteItem(string path)
    {
        // GetSafePath accepts the root itself, so the explicit root check below is what keeps the
        // root out of the trash.
        var fullPath = GetSafePath(path);

        // Trailing separators are trimmed on both sides so that a root configured as "/srv/data/"
        // still matches the resolved "/srv/data".
        if (Path.TrimEndingDirectorySeparator(fullPath).Equals(Path.TrimEndingDirectorySeparator(_rootPath), StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException($"Deleting the root directory is not allowed: {path}");
        }

        // The file test runs first, then the directory test, so the isDirectory flag passed to
        // MoveToTrash matches what is actually on disk.
        if (File.Exists(fullPath))
        {
            var trashPath = MoveToTrash(fullPath, isDirectory: false);
            _logger.LogInformation("File moved to trash: {OriginalPath} -> {TrashPath}", fullPath, trashPath);
        }
        else if (Directory.Exists(fullPath))
        {
            var trashPath = MoveToTrash(fullPath, isDirectory: true);
            _logger.LogInformation("Directory moved to trash: {OriginalPath} -> {TrashPath}", fullPath, trashPath);
        }
        else
        {
            // This is reached for a path that is inside the root but does not exist.
            throw new FileNotFoundException($"File or directory not found: {path}");
        }
    }

    /// <summary>
    /// Get trash directory path
    /// </summary>
    private string GetTrashDirectoryPath()
    {
        // The trash lives in the current user's profile, not under the service root. Every
        // instance of this service run by the same user therefore shares it, whatever root each
        // instance uses. The folder is created on demand by each caller of this method.
        var trashPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".FileSystemService_Trash");
            
        if (!Directory.Exists(trashPath))
        {
            Directory.CreateDirectory(trashPath);
        }
        
        return trashPath;
    }

    /// <summary>
    /// Resolve a trash item path, ensure it is within the trash directory
    /// </summary>
    private string GetTrashItemFullPath(string trashItemPath)
    {
        // The trash directory is resolved fresh on every call, so this check follows the current
        // user profile.
        var trashDir = Path.GetFullPath(GetTrashDirectoryPath());
        var trashDirWithSeparator = trashDir.EndsWith(Path.DirectorySeparatorChar) ? trashDir : trashDir + Path.DirectorySeparatorChar;
        // A relative argument resolves against the process's current directory, so callers are
        // expected to pass the absolute TrashPath reported by ListTrashItems or returned by
        // MoveToTrash.
        var fullPath = Path.GetFullPath(trashItemPath);
        // Requiring the trailing separator rejects the trash directory itself and siblings that
        // only share its name prefix. Only entries inside the trash pass.
        if (!fullPath.StartsWith(trashDirWithSeparator, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException($"Access to path outside trash directory is not allowed: {trashItemPath}");
        }

        return fullPath;
    }

    /// <summary>
    /// Move item to trash directory, supports recovery
    /// </summary>
    private string MoveToTrash(string itemPath, bool isDirectory)
    {
        // itemPath is already an absolute, validated path, and the same string is stored as
        // OriginalPath in the metadata below.
        var trashDir = GetTrashDirectoryPath();
        var itemName = System.IO.Path.GetFileName(itemPath);
        // The timestamp has one-second resolution, so two deletions of the same name within one
        // second collide. The loop below resolves that collision.
        var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        var trashItemName = $"{timestamp}_{itemName}";
        var trashPath = System.IO.Path.Combine(trashDir, trashItemName);
        
        // If item with same name already exists, add number suffix
        var counter = 1;
        // Suffixes are tried in order until a free name is found. For example, "<stamp>_notes.txt"
        // is taken, then "<stamp>_1_notes.txt", then "<stamp>_2_notes.txt". A file and a directory
        // with the same name are both treated as taken.
        while (File.Exists(trashPath) || Directory.Exists(trashPath))
        {
            trashItemName = $"{timestamp}_{counter}_{itemName}";
            trashPath = System.IO.Path.Combine(trashDir, trashItemName);
            counter++;
        }

        // Move item to trash
        if (isDirectory)
        {
            // The move happens before the metadata is written. If the move throws, no .metadata
            // file is created and the item stays in place.
            Directory.Move(itemPath, trashPath);
        }
        else
        {
            File.Move(itemPath, trashPath);
        }

        // Create metadata file to record original path and deletion time
        var metadataPath = trashPath + ".metadata";
        // DeletedTime is local time. RestoreFromTrash reads OriginalPath from this JSON by that
        // exact property name.
        var metadata = new
        {
            OriginalPath = itemPath,
            DeletedTime = DateTime.Now,
            IsDirectory = isDirectory
        };
        var metadataJson = JsonSerializer.Serialize(metadata, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(metadataPath, metadataJson);

        // The returned trash path uses forward slashes, matching the TrashPath format reported by
        // ListTrashItems.
        return NormalizePath(trashPath);
    }

    /// <summary>
    /// Get all items in trash
    /// </summary>
    public object[] ListTrashItems()
    {
        // GetTrashDirectoryPath creates the folder, so an empty trash returns an empty array
        // through the loop below.
        var trashDir = GetTrashDirectoryPath();
        
        if (!Directory.Exists(trashDir))
        {
            return Array.Empty<object>();
        }

        var items = new List<object>();
        // Files whose names end in ".metadata" are hidden here because they are companions of the
        // real trash entries.
        var dirs = Directory.GetFileSystemEntries(trashDir)
            .Where(item => !item.EndsWith(".metadata")) // Exclude metadata files
            .ToArray();

        foreach (var item in dirs)
        {
            var itemName = System.IO.Path.GetFileName(item);
            var metadataPath = item + ".metadata";
            
            object? metadata = null;
            // A missing or unreadable metadata file leaves Metadata null. The entry is still
            // listed and can still be restored if a restore path is given.
            if (File.Exists(metadataPath))
            {
                try
                {
                    var metadataJson = File.ReadAllText(metadataPath);
                    // Deserializing to object with System.Text.Json produces a JsonElement, so
                    // callers receive the raw OriginalPath, DeletedTime and IsDirectory fields.
                    metadata = JsonSerializer.Deserialize<object>(metadataJson);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Unable to read trash item metadata: {Path}, Error: {Error}", metadataPath, ex.Message);
                }
            }

            // IsDirectory is re-read from disk rather than taken from the metadata, so it is
            // correct even when the metadata is missing.
            items.Add(new
            {
                TrashPath = NormalizePath(item),
                Name = itemName,
                IsDirectory = Directory.Exists(item),
                Metadata = metadata
            });
        }

        // The spread copies the collected anonymous objects into a new object array in enumeration
        // order.
        return [.. items];
    }

    /// <summary>
    /// Restore item from trash to original location
    /// </summary>
    public void RestoreFromTrash(string trashItemPath, string? restorePath = null)
    {
        // The argument is replaced by its resolved absolute form, so later messages and the
        // metadata lookup use the full path.
        trashItemPath = GetTrashItemFullPath(trashItemPath);
        if (!File.Exists(trashItemPath) && !Directory.Exists(trashItemPath))
        {
            throw new FileNotFoundException($"Item not found in trash: {trashItemPath}");
        }

        // The companion metadata path is derived exactly as MoveToTrash built it: the trash path
        // plus ".metadata".
        var metadataPath = trashItemPath + ".metadata";
        string targetPath;
        
        // An explicit restore path takes precedence and must resolve inside the root. Without one,
        // the OriginalPath recorded at deletion is used as stored.
        if (!string.IsNullOrEmpty(restorePath))
        {
            // Use specified restore path
            targetPath = GetSafePath(restorePath);
        }
        else if (File.Exists(metadataPath))
        {
            // Read original path from metadata
            try
            {
                var metadataJson = File.ReadAllText(metadataPath);
                var metadata = JsonSerializer.Deserialize<JsonElement>(metadataJson);
                // A missing OriginalPath property makes GetProperty throw, and a JSON null hits
                // the throw expression. Both, along with malformed JSON, end up in the catch
                // below.
                targetPath = metadata.GetProperty("OriginalPath").GetString() 
                    ?? throw new InvalidOperationException("Unable to get original path");
            }
            catch (Exception ex)
            {
                // Every metadata problem is reported as InvalidOperationException with the inner
                // message folded into the text, so callers can retry with an explicit restore
                // path.
                throw new InvalidOperationException($"Unable to read metadata file, please specify restore path: {ex.Message}");
            }
        }
        else
        {
            throw new ArgumentException("Metadata file not found, please specify restore path");
        }

        // Check if target path already exists
        if (File.Exists(targetPath) || Directory.Exists(targetPath))
        {
            // A restore never overwrites anything. An existing file or directory at the target
            // stops the restore before anything moves.
            throw new InvalidOperationException($"Restore target path already exists: {targetPath}");
        }

        // Ensure target directory exists
        var targetDir = System.IO.Path.GetDirectoryName(targetPath);
        // Parent directories of the target are recreated if they were removed after the item was
        // trashed.
        if (!string.IsNullOrEmpty(targetDir) && !Directory.Exists(targetDir))
        {
            Directory.CreateDirectory(targetDir);
        }

        // Move item from trash to original location
        if (Directory.Exists(trashItemPath))
        {
            // The item type is taken from disk here, not from the metadata's IsDirectory field.
            Directory.Move(trashItemPath, targetPath);
        }
        else
        {
            File.Move(trashItemPath, targetPath);
        }

        // Delete metadata file
        if (File.Exists(metadataPath))
        {
            // The metadata is deleted only after the move succeeds. A failed move leaves both the
            // item and its metadata in the trash.
            File.Delete(metadataPath);
        }

        _logger.LogInformation("Item restored from trash: {TrashPath} -> {RestorePath}", trashItemPath, targetPath);
    }

    /// <summary>
    /// Permanently delete item from trash
    /// </summary>
    public void PermanentlyDeleteFromTrash(string trashItemPath)
    {
        // The same containment check as restore applies: only entries inside the trash directory
        // can be deleted.
        trashItemPath = GetTrashItemFullPath(trashItemPath);
        if (!File.Exists(trashItemPath) && !Directory.Exists(trashItemPath))
        {
            throw new FileNotFoundException($"Item not found in trash: {trashItemPath}");
        }

        // The metadata is removed after the item. If deleting the item throws, the metadata stays
        // and the entry remains listed.
        var metadataPath = trashItemPath + ".metadata";

        // Permanently delete item
        if (Directory.Exists(trashItemPath))
        {
            // The recursive flag removes a trashed directory together with all of its contents.
            Directory.Delete(trashItemPath, true);
        }
        else
        {
            File.Delete(trashItemPath);
        }

        // Delete metadata file
        if (File.Exists(metadataPath))
        {
            File.Delete(metadataPath);
        }

        _logger.LogInformation("Permanently deleted trash item: {TrashPath}", trashItemPath);
    }

    /// <summary>
    /// Clear all items in trash
    /// </summary>
    public void EmptyTrash()
    {
        // This removes every entry in the trash folder, including .metadata files and any entries
        // whose metadata is missing.
        var trashDir = GetTrashDirectoryPath();
        
        if (!Directory.Exists(trashDir))
        {
            return;
        }

        // Entries are counted as raw file system entries, so the count includes metadata files.
        // One trashed file plus its metadata gives deletedCount 2.
        var items = Directory.GetFileSystemEntries(trashDir);
        var deletedCount = 0;

        foreach (var item in items)
        {
            try
            {
                if (Directory.Exists(item))
                {
                    Directory.Delete(item, true);
                }
                else
                {
                    File.Delete(item);
                }
                // The counter increases only after a successful delete. A failing entry is logged
                // and skipped, and the loop continues with the rest.
                deletedCount++;
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Unable to delete trash item: {Path}, Error: {Error}", item, ex.Message);
            }
        }

        // No exception is thrown for partial failures; the only signal is the warnings logged
        // above.
        _logger.LogInformation("Trash emptied, deleted {Count} items", deletedCount);
    }

    /// <summary>
    /// Copy file or directory
    /// </summary>
    public void CopyItem(string sourcePath, string destinationPath, bool overwrite = false)
    {
        // Both ends are validated against the root before anything is touched. Either one failing
        // throws before any copy starts.
        var fullSourcePath = GetSafePath(sourcePath);
        var fullDestinationPath = GetSafePath(destinationPath);

        // For a file source, the destination is the full target file path, not a folder to copy
        // into.
        if (File.Exists(fullSourcePath))
        {
            // Copy file
            var directory = Path.GetDirectoryName(fullDestinationPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            _logger.LogInformation("Copying file: {Source} -> {Destination}", fullSourcePath, fullDestinationPath);
            // Without overwrite, File.Copy throws IOException when the destination file already
            // exists.
            File.Copy(fullSourcePath, fullDestinationPath, overwrite);
        }
        else if (Directory.Exists(fullSourcePath))
        {
            // Copy directory recursively
            _logger.LogInformation("Copying directory: {Source} -> {Destination}", fullSourcePath, fullDestinationPath);
            // A directory copy merges into an existing destination. Without overwrite, the first
            // clashing file throws and leaves the files copied before it in place.
            CopyDirectory(fullSourcePath, fullDestinationPath, overwrite);
        }
        else
        {
            throw new FileNotFoundException($"Source file or directory not found: {sourcePath}");
        }
    }

    /// <summary>
    /// Move/rename file or directory
    /// </summary>
    public void MoveItem(string sourcePath, string destinationPath, bool overwrite = false)
    {
        // Both paths are validated first, so a move can never leave the root in either direction.
        var fullSourcePath = GetSafePath(sourcePath);
        var fullDestinationPath = GetSafePath(destinationPath);

        if (File.Exists(fullSourcePath))
        {
            var directory = Path.GetDirectoryName(fullDestinationPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Handle file conflicts
            if (overwrite && File.Exists(fullDestinationPath))
            {
                // With overwrite, an existing destination file is deleted before the move. Without
                // it, File.Move throws if the destination exists.
                File.Delete(fullDestinationPath);
            }

            _logger.LogInformation("Moving file: {Source} -> {Destination}", fullSourcePath, fullDestinationPath);
            // Moving to the same directory with a different name renames the file.
            File.Move(fullSourcePath, fullDestinationPath);
        }
        else if (Directory.Exists(fullSourcePath))
        {
            // Unlike the file branch, this branch does not create the destination's parent, so the
            // parent must already exist for Directory.Move to succeed.
            if (overwrite && Directory.Exists(fullDestinationPath))
            {
                Directory.Delete(fullDestinationPath, true);
            }

            _logger.LogInformation("Moving directory: {Source} -> {Destination}", fullSourcePath, fullDestinationPath);
            // Directory.Move requires that the destination does not exist, which the overwrite
            // deletion above ensures when requested.
            Directory.Move(fullSourcePath, fullDestinationPath);
        }
        else
        {
            throw new FileNotFoundException($"Source file or directory not found: {sourcePath}");
        }
    }

    /// <summary>
    /// Batch copy files or directories
    /// </summary>
    public void BatchCopyItems(string[] sourcePaths, string destinationFolder, bool overwrite = false)
    {
        // The destination folder is validated and created before any item is processed. It stays
        // in place even if every item then fails.
        var fullDestinationFolder = GetSafePath(destinationFolder);
        
        // Ensure target folder exists
        if (!Directory.Exists(fullDestinationFolder))
        {
            Directory.CreateDirectory(fullDestinationFolder);
            _logger.LogInformation("Created target folder: {DestinationFolder}", fullDestinationFolder);
        }

        _logger.LogInformation("Starting batch copy of {Count} items to {Destination}", sourcePaths.Length, fullDestinationFolder);
        
        // Each source gets exactly one result entry, so the success and failure counts below add
        // up to sourcePaths.Length.
        var results = new List<(string source, bool success, string error)>();
        
        foreach (var sourcePath in sourcePaths)
        {
            try
            {
                // A source outside the root throws here. The throw is caught below and recorded as
                // a failure for that item only.
                var fullSourcePath = this.GetSafePath(sourcePath);
                string destinationPath;
                
                if (File.Exists(fullSourcePath))
                {
                    // Copy file
                    var fileName = System.IO.Path.GetFileName(fullSourcePath);
                    destinationPath = System.IO.Path.Combine(fullDestinationFolder, fileName);
                }
                else if (Directory.Exists(fullSourcePath))
                {
                    // Copy directory
                    var dirName = System.IO.Path.GetFileName(fullSourcePath);
                    destinationPath = System.IO.Path.Combine(fullDestinationFolder, dirName);
                }
                else
                {
                    results.Add(new(sourcePath, false, $"Source file or directory not found: {sourcePath}"));
                    continue;
                }
                
                // CopyItem takes root-relative paths, so the absolute target is converted back.
                // With root /srv/data, folder "out" and source "docs/a.txt", the target
                // /srv/data/out/a.txt becomes "out/a.txt".
                var relativeDestPath = NormalizePath(System.IO.Path.GetRelativePath(_rootPath, destinationPath));
                // The original source string is passed through, so CopyItem runs its own
                // validation and existence checks again.
                this.CopyItem(sourcePath, relativeDestPath, overwrite);
                
                results.Add((sourcePath, true, string.Empty));
                _logger.LogInformation("Successfully copied: {Source} -> {Destination}", sourcePath, destinationPath);
            }
            catch (Exception ex)
            {
                // The exception's message is kept for the summary, and the full exception is
                // logged.
                results.Add((sourcePath, false, ex.Message));
                _logger.LogError(ex, "Copy failed: {Source}", sourcePath);
            }
        }
        
        var successCount = results.Count(r => r.success);
        var failCount = results.Count(r => !r.success);
        
        _logger.LogInformation("Batch copy completed: {Success} successful, {Fail} failed", successCount, failCount);
        
        // Successful copies are not undone. The single exception lists every failed source with
        // its reason, joined by "; ".
        if (failCount > 0)
        {
            var errorMessages = string.Join("; ",
                results.Where(r => !r.success).Select(r => $"{r.source}: {r.error}"));
            throw new InvalidOperationException($"Some copy operations failed: {errorMessages}");
        }
    }

    /// <summary>
    /// Batch move files or directories
    /// </summary>
    public void BatchMoveItems(string[] sourcePaths, string destinationFolder, bool overwrite = false)
    {
        // This follows the same per-item flow and error collection as BatchCopyItems, but
        // delegates each item to MoveItem.
        var fullDestinationFolder = GetSafePath(destinationFolder);
        
        // Ensure target folder exists
        if (!Directory.Exists(fullDestinationFolder))
        {
            Directory.CreateDirectory(fullDestinationFolder);
            _logger.LogInformation("Created target folder: {DestinationFolder}", fullDestinationFolder);
        }

        _logger.LogInformation("Starting batch move of {Count} items to {Destination}", sourcePaths.Length, fullDestinationFolder);
        
        var results = new List<(string source, bool success, string error)>();
        
        foreach (var sourcePath in sourcePaths)
        {
            try
            {
                var fullSourcePath = this.GetSafePath(sourcePath);
                string destinationPath;
                
                if (File.Exists(fullSourcePath))
                {
                    // Move file
                    var fileName = System.IO.Path.GetFileName(fullSourcePath);
                    destinationPath = System.IO.Path.Combine(fullDestinationFolder, fileName);
                }
                else if (Directory.Exists(fullSourcePath))
                {
                    // Move directory
                    var dirName = System.IO.Path.GetFileName(fullSourcePath);
                    destinationPath = System.IO.Path.Combine(fullDestinationFolder, dirName);
                }
                else
                {
                    results.Add(new(sourcePath, false, $"Source file or directory not found: {sourcePath}"));
                    continue;
                }
                
                var relativeDestPath = NormalizePath(System.IO.Path.GetRelativePath(_rootPath, destinationPath));
                // Items already moved stay moved even if a later item fails; the summary exception
                // follows the same rules as the batch copy.
                this.MoveItem(sourcePath, relativeDestPath, overwrite);
                
                results.Add((sourcePath, true, string.Empty));
                _logger.LogInformation("Successfully moved: {Source} -> {Destination}", sourcePath, destinationPath);
            }
            catch (Exception ex)
            {
                results.Add((sourcePath, false, ex.Message));
                _logger.LogError(ex, "Move failed: {Source}", sourcePath);
            }
        }
        
        var successCount = results.Count(r => r.success);
        var failCount = results.Count(r => !r.success);
        
        _logger.LogInformation("Batch move completed: {Success} successful, {Fail} failed", successCount, failCount);
        
        if (failCount > 0)
        {
            var errorMessages = string.Join("; ",
                results.Where(r => !r.success).Select(r => $"{r.source}: {r.error}"));
            throw new InvalidOperationException($"Some move operations failed: {errorMessages}");
        }
    }

    /// <summary>
    /// Get single file or directory information
    /// </summary>
    public object GetFileInfo(string path)
    {
        // Reading information does not change anything. The returned shape differs between files
        // and directories, and the Type field tells them apart.
        var fullPath = GetSafePath(path);
        
        if (File.Exists(fullPath))
        {
            var fileInfo = new FileInfo(fullPath);
            _logger.LogInformation("Getting file info: {Path}", fullPath);
            
            // The times come from FileInfo and are local times. Size is in bytes.
            return new
            {
                Type = "file",
                Name = fileInfo.Name,
                Path = NormalizePath(Path.GetRelativePath(_rootPath, fullPath)),
                Size = fileInfo.Length,
                Extension = fileInfo.Extension,
                CreatedTime = fileInfo.CreationTime,
                ModifiedTime = fileInfo.LastWriteTime,
                IsReadOnly = fileInfo.IsReadOnly
            };
        }
        else if (Directory.Exists(fullPath))
        {
            var dirInfo = new DirectoryInfo(fullPath);
            _logger.LogInformation("Getting directory info: {Path}", fullPath);
            
            // ItemCount counts only immediate children, including dot-named ones.
            return new
            {
                Type = "directory",
                Name = dirInfo.Name,
                Path = NormalizePath(Path.GetRelativePath(_rootPath, fullPath)),
                CreatedTime = dirInfo.CreationTime,
                ModifiedTime = dirInfo.LastWriteTime,
                ItemCount = dirInfo.GetFileSystemInfos().Length
            };
        }
        else
        {
            throw new FileNotFoundException($"File or directory not found: {path}");
        }
    }

    /// <summary>
    /// Advanced search files
    /// </summary>
    public IEnumerable<object> SearchFilesAdvanced(
        string query,
        bool caseSensitive = false,
        string[]? fileExtensions = null,
        long? minSize = null,
        long? maxSize = null,
        DateTime? modifiedAfter = null,
        DateTime? modifiedBefore = null,
        int maxResults = 100)
    {
        // The search always covers the whole root recursively, and the query is matched as a
        // substring of the file name only. An empty query matches every file.
        _logger.LogInformation("Advanced file search: {Query}", query);
        
        var searchOption = SearchOption.AllDirectories;
        var searchResults = new List<object>();
        // The full file list is materialised before filtering, so the maxResults limit does not
        // shorten enumeration of the tree.
        var allFiles = Directory.GetFiles(_rootPath, "*", searchOption)
            .Where(file => file.StartsWith(_rootPath, StringComparison.OrdinalIgnoreCase));
        
        // Only the name match depends on caseSensitive. Extension filtering has its own case
        // handling.
        var comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        
        foreach (var file in allFiles)
        {
            // The limit is checked before each file, so results are the first maxResults matches
            // in enumeration order, and only these are sorted by name. A maxResults of 0 or less
            // returns nothing.
            if (searchResults.Count >= maxResults)
                break;
                
            var fileName = Path.GetFileName(file);
            var fileInfo = new FileInfo(file);
            
            // File name matching
            if (!fileName.Contains(query, comparison))
                continue;
            
            // Extension filtering
            if (fileExtensions != null && fileExtensions.Length > 0)
            {
                // The file's extension is lower-cased and keeps its leading dot, so filter entries
                // must look like ".txt". An entry written as "txt" or ".TXT" never matches.
                var extension = Path.GetExtension(file).ToLowerInvariant();
                // Array.Contains uses exact string equality here, with no further case folding.
                if (!fileExtensions.Contains(extension))
                    continue;
            }
            
            // Size filtering
            if (minSize.HasValue && fileInfo.Length < minSize.Value)
                continue;
            // Both size bounds are inclusive. With minSize 10 and maxSize 10, only files of
            // exactly 10 bytes remain.
            if (maxSize.HasValue && fileInfo.Length > maxSize.Value)
                continue;
                
            // Time filtering
            if (modifiedAfter.HasValue && fileInfo.LastWriteTime < modifiedAfter.Value)
                continue;
            // The time bounds are also inclusive. They are compared against local LastWriteTime
            // values, and DateTime comparison ignores the Kind of either value.
            if (modifiedBefore.HasValue && fileInfo.LastWriteTime > modifiedBefore.Value)
                continue;
            
            var relativePath = NormalizePath(Path.GetRelativePath(_rootPath, file));
            searchResults.Add(new
            {
                Type = "file",
                Name = fileName,
                Path = relativePath,
                Size = fileInfo.Length,
                Extension = fileInfo.Extension,
                ModifiedTime = fileInfo.LastWriteTime
            });
        }
        
        // The dynamic cast reads Name at run time from the anonymous type, and the names are
        // sorted with the default string comparer.
        return searchResults.OrderBy(x => ((dynamic)x).Name);
    }

    /// <summary>
    /// Copy directory recursively
    /// </summary>
    private void CopyDirectory(string sourceDir, string destDir, bool overwrite)
    {
        // An existing destination is reused, so the copy merges into it.
        if (!Directory.Exists(destDir))
        {
            Directory.CreateDirectory(destDir);
        }

        // Copy all files
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            var fileName = Path.GetFileName(file);
            var destFile = Path.Combine(destDir, fileName);
            // With overwrite false, an existing destination file throws IOException and stops the
            // whole recursive copy at that point.
            File.Copy(file, destFile, overwrite);
        }

        // Recursively copy all subdirectories
        foreach (var subDir in Directory.GetDirectories(sourceDir))
        {
            var dirName = Path.GetFileName(subDir);
            var destSubDir = Path.Combine(destDir, dirName);
            // Recursion goes one level per subdirectory, so the call depth equals the depth of the
            // source tree.
            CopyDirectory(subDir, destSubDir, overwrite);
        }
    }

    #region Utility Methods

    /// <summary>
    /// Get total file size of all files in the specified directory
    /// </summary>
    public long GetTotalSize()
    {
        // Any exception anywhere in the walk, such as one unreadable subdirectory, discards the
        // whole sum and returns 0, which cannot be told apart from an empty root.
        try
        {
            var files = Directory.GetFiles(_rootPath, "*", SearchOption.AllDirectories);
            return files.Sum(file => new FileInfo(file).Length);
        }
        catch
        {
            // This same swallow-and-return-zero pattern applies to both counting methods below.
            return 0;
        }
    }

    /// <summary>
    /// Get total count of all files in the specified directory
    /// </summary>
    public int GetFileCount()
    {
        try
        {
            // Dot-named files are counted too, unlike in ListDirectory output.
            var files = Directory.GetFiles(_rootPath, "*", SearchOption.AllDirectories);
            return files.Length;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Get total count of all directories in the specified directory
    /// </summary>
    public int GetDirectoryCount()
    {
        try
        {
            // The root itself is not counted, only directories below it at every depth.
            var directories = Directory.GetDirectories(_rootPath, "*", SearchOption.AllDirectories);
            return directories.Length;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Check if path is within the allowed root directory
    /// </summary>
    public bool IsPathSafe(string path)
    {
        try
        {
            // This checks only where the path resolves; the path does not have to exist.
            GetSafePath(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Get batch operation information (let LLM know the scope of operation)
    /// </summary>
    public object GetBatchOperationInfo(string[] paths)
    {
        // Each path is classified independently, so one bad entry does not affect the totals for
        // the others.
        var totalSize = 0L;
        var fileCount = 0;
        var directoryCount = 0;
        var validPaths = new List<string>();
        var invalidPaths = new List<string>();

        // Duplicate paths are counted and sized once per occurrence. TotalItems is simply the
        // input length.
        foreach (var path in paths)
        {
            try
            {
                var safePath = GetSafePath(path);
                
                if (File.Exists(safePath))
                {
                    var fileInfo = new FileInfo(safePath);
                    totalSize += fileInfo.Length;
                    fileCount++;
                    validPaths.Add(path);
                }
                else if (Directory.Exists(safePath))
                {
                    var dirInfo = new DirectoryInfo(safePath);
                    // A directory's size is its recursive file total. Unreadable parts contribute
                    // only what was summed before the error.
                    var dirSize = GetDirectorySize(dirInfo);
                    totalSize += dirSize;
                    directoryCount++;
                    validPaths.Add(path);
                }
                else
                {
                    invalidPaths.Add(path);
                }
            }
            catch
            {
                // A path that resolves outside the root lands here alongside paths that do not
                // exist.
                invalidPaths.Add(path);
            }
        }

        // ValidItems plus InvalidItems always equals TotalItems, because every path is added to
        // exactly one of the two lists.
        return new
        {
            TotalItems = paths.Length,
            ValidItems = validPaths.Count,
            InvalidItems = invalidPaths.Count,
            FileCount = fileCount,
            DirectoryCount = directoryCount,
            TotalSizeBytes = totalSize,
            ValidPaths = validPaths.ToArray(),
            InvalidPaths = invalidPaths.ToArray()
        };
    }

    /// <summary>
    /// Calculate directory size
    /// </summary>
    private long GetDirectorySize(DirectoryInfo dirInfo)
    {
        // The size is accumulated as a long, so large trees do not overflow an int.
        var size = 0L;
        
        // One try covers this whole level. An error partway returns the sum gathered so far; for
        // example, 300 bytes of files plus a failing second subdirectory returns 300 plus the
        // first subdirectory's size. Nested calls catch their own errors.
        try
        {
            // Calculate file size
            foreach (var file in dirInfo.GetFiles())
            {
                size += file.Length;
            }
            
            // Recursively calculate subdirectory size
            foreach (var subDir in dirInfo.GetDirectories())
            {
                size += GetDirectorySize(subDir);
            }
        }
        catch
        {
            // Ignore permission or access errors
        }
        
        return size;
    }

    /// <summary>
    /// Pre-check batch operation conflicts
    /// </summary>
    public object CheckBatchConflicts(string[] sourcePaths, string destinationFolder)
    {
        // Only the destination check can throw out of this method. Per-item problems become
        // entries in the result instead.
        var fullDestinationFolder = GetSafePath(destinationFolder);
        var conflicts = new List<object>();
        var safeOperations = new List<string>();

        // Nothing is created or moved; the method only predicts name clashes for BatchCopyItems or
        // BatchMoveItems. A destination folder that does not exist simply produces no "exists"
        // conflicts.
        foreach (var sourcePath in sourcePaths)
        {
            try
            {
                var fullSourcePath = GetSafePath(sourcePath);
                string fullDestinationPath;
                string itemName;

                if (File.Exists(fullSourcePath))
                {
                    itemName = Path.GetFileName(fullSourcePath);
                    fullDestinationPath = Path.Combine(fullDestinationFolder, itemName);
                }
                else if (Directory.Exists(fullSourcePath))
                {
                    itemName = Path.GetFileName(fullSourcePath);
                    fullDestinationPath = Path.Combine(fullDestinationFolder, itemName);
                }
                else
                {
                    // A missing source is reported as a conflict with Type "not_found", so it also
                    // sets HasConflicts.
                    conflicts.Add(new
                    {
                        Source = sourcePath,
                        Type = "not_found",
                        Error = "Source file or directory not found"
                    });
                    continue;
                }

                // Check target conflicts
                if (File.Exists(fullDestinationPath) || Directory.Exists(fullDestinationPath))
                {
                    // A clash is reported whether the existing entry is a file or a directory,
                    // regardless of the source's type.
                    conflicts.Add(new
                    {
                        Source = sourcePath,
                        Destination = NormalizePath(Path.GetRelativePath(_rootPath, fullDestinationPath)),
                        Type = "exists",
                        Suggestion = "File or directory with same name already exists at destination"
                    });
                }
                else
                {
                    safeOperations.Add(sourcePath);
                }
            }
            catch (Exception ex)
            {
                // Sources that resolve outside the root, or that fail in any other way, are
                // reported with Type "error" and the exception message.
                conflicts.Add(new
                {
                    Source = sourcePath,
                    Type = "error",
                    Error = ex.Message
                });
            }
        }

        // Every source ends up in exactly one of SafeOperations or Conflicts.
        return new
        {
            TotalItems = sourcePaths.Length,
            SafeOperations = safeOperations.ToArray(),
            Conflicts = conflicts.ToArray(),
            HasConflicts = conflicts.Count > 0
        };
    }

    #endregion
}
