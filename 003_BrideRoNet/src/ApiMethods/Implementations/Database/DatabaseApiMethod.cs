/*
 * Handles the Database API call by choosing an action from the parameters; delete is the only
 * action. Delete resolves dbPath under the work root, forces an .ini extension, checks that the
 * result stays inside the root, then removes the file if it exists.
 */
using BrideRo.Net.Models;
using BrideRo.Net.Utils;
using Microsoft.Extensions.Logging;

namespace BrideRo.Net.ApiMethods;

[ApiMethod("Database", Description = "Database file operations", Module = "Database")]
public class DatabaseApiMethod : ApiMethodBase
{
    public override object Execute(string workroot, dynamic? parameters)
    {
        string action = ParameterHelper.GetStringValue(parameters, "action", "delete");

        // The match ignores case, so "Delete" or "DELETE" also reach the delete path.
        return action.ToLowerInvariant() switch
        {
            "delete" => ExecuteDelete(workroot, parameters),
            _ => FailResult("INVALID_PARAMETERS", $"Unknown action: {action}")
        };
    }

    /// <summary>
    /// Delete .ini file
    /// </summary>
    private UnifiedResponse ExecuteDelete(string workroot, dynamic? parameters)
    {
        string dbPath = ParameterHelper.GetStringValue(parameters, "dbPath");

        if (string.IsNullOrEmpty(dbPath))
            return FailResult("MISSING_PARAMETER", "dbPath is required");

        var rootPath = Path.GetFullPath(string.IsNullOrEmpty(workroot) ? Directory.GetCurrentDirectory() : workroot);
        var finalDbPath = Path.GetFullPath(Path.Join(workroot, dbPath));

        // Any extension is replaced, so "data/users.db" targets "data/users.ini".
        finalDbPath = Path.ChangeExtension(finalDbPath, ".ini");

        // A path outside the root gets the same reply as a missing file.
        if (!IsWithinRoot(rootPath, finalDbPath))
            return FailResult("FILE_NOT_FOUND", "File not found");

        if (File.Exists(finalDbPath))
        {
            File.Delete(finalDbPath);
            return SuccessResult("File deleted successfully");
        }
		return FailResult("FILE_NOT_FOUND", "File not found");
    }

    private static bool IsWithinRoot(string rootPath, string fullPath)
    {
        var relative = Path.GetRelativePath(rootPath, fullPath);
        // For root /w, the path /w/../x resolves to /x, giving "../x", which is rejected.
        return !Path.IsPathRooted(relative)
            && relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }
}
