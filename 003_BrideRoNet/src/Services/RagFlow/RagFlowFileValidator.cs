/*
 * Looks up files recorded in the SQLite table FileMonitorItems by MD5 hash, among Active rows
 * only, and optionally confirms that the file exists under a work root. Each call opens its own
 * connection from the stored database path, and paths are built with PathUtils.GetSafePath. Every
 * method catches all exceptions, logs them and returns false or null, so a caller cannot tell a
 * missing file from a failed query.
 */
using BrideRo.Net.Models;
using BrideRo.Net.Utils;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace BrideRo.Net.Services.RagFlow
{
    public class RagFlowFileValidator
    {
        /// <summary>
        /// This path only feeds each connection string; no connection outlives a single call.
        /// </summary>
        private readonly string _databasePath;
        private readonly ILogger _logger;

        public RagFlowFileValidator(string databasePath, ILogger logger)
        {
            _databasePath = databasePath;
            _logger = logger;
        }

        /// <summary>
        /// Checks the database alone: true if any Active row has this hash, whether or not the file
        /// is still on disk.
        /// </summary>
        public async Task<bool> IsFileStillExistsAsync(string md5Hash)
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");
                // Both sides are uppercased, so "ab12…" matches a stored "AB12…". With duplicate
                // Active rows, only the first row returned is used.
                var fileInfo = await connection.QueryFirstOrDefaultAsync<FileMonitorItem>(
                    "SELECT * FROM FileMonitorItems WHERE UPPER(Md5Hash) = @md5Hash AND Status = 'Active'",
                    new { md5Hash = md5Hash.ToUpper() });
                return fileInfo != null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to check file existence for MD5: {md5Hash}");
                // A null hash throws at ToUpper inside the try, so it also ends up here as false.
                return false;
            }
        }

        /// <summary>
        /// This overload is stricter: the row must exist, and the file must also exist at the work
        /// root joined with the stored relative path.
        /// </summary>
        public async Task<bool> IsFileStillExistsAsync(string md5Hash, string workroot)
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");
                var fileInfo = await connection.QueryFirstOrDefaultAsync<FileMonitorItem>(
                    "SELECT * FROM FileMonitorItems WHERE UPPER(Md5Hash) = @md5Hash AND Status = 'Active'",
                    new { md5Hash = md5Hash.ToUpper() });

                if (fileInfo == null)
                    return false;

                // Any exception from building the path is caught below and reported as false.
                var filePath = PathUtils.GetSafePath(workroot, fileInfo.RelativePath);
                return File.Exists(filePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to check file existence for MD5: {md5Hash}");
                return false;
            }
        }

        /// <summary>
        /// Runs the same query as the existence checks but returns the row itself.
        /// </summary>
        public async Task<FileMonitorItem?> GetFileInfoByMd5Async(string md5Hash)
        {
            try
            {
                using var connection = new SqliteConnection($"Data Source={_databasePath}");
                return await connection.QueryFirstOrDefaultAsync<FileMonitorItem>(
                    "SELECT * FROM FileMonitorItems WHERE UPPER(Md5Hash) = @md5Hash AND Status = 'Active'",
                    new { md5Hash = md5Hash.ToUpper() });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to get file info for MD5: {md5Hash}");
                return null;
            }
        }

        /// <summary>
        /// Checks the disk only, with no database, and logs a warning rather than an error.
        /// </summary>
        public bool ValidateFilePath(string workroot, string relativePath)
        {
            try
            {
                var filePath = PathUtils.GetSafePath(workroot, relativePath);
                return File.Exists(filePath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, $"File path validation failed for: {relativePath}");
                return false;
            }
        }

        public async Task<string?> GetSafeFilePathAsync(string md5Hash, string workroot)
        {
            try
            {
                // GetFileInfoByMd5Async already turns query failures into null, so this catch
                // mainly sees errors from building the path.
                var fileInfo = await GetFileInfoByMd5Async(md5Hash);
                if (fileInfo == null)
                    return null;

                // The path is returned without checking that the file exists.
                return PathUtils.GetSafePath(workroot, fileInfo.RelativePath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Failed to get safe file path for MD5: {md5Hash}");
                return null;
            }
        }
    }
}
