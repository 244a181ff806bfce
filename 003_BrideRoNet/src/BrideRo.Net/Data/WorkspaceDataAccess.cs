/*
 * Stores two kinds of records in one SQLite database through Dapper: spreadsheet storage items,
 * which are upserted by type and user id, and AI issue records, which are scoped by workspace and
 * carry a read/unread status. Every public method calls GetConnection, which keeps one shared
 * connection in _connection and reopens it whenever it is not open, so all calls on an instance
 * use that connection until Dispose. EnsureDatabaseAsync creates both tables and their indexes, so
 * on a fresh database it must run before the other methods, or their queries hit missing tables.
 * Storage items map straight to ExcelStorageItem, while issue rows are read as dynamic
 * dictionaries and turned into records by MapAiIssueRow and the Read and Json helpers, with
 * evidence, actions and metadata kept as JSON text.
 */
using System.Data;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using BrideRo.Net.Models;

namespace BrideRo.Net.Data;

/// <summary>
/// Data access layer for Excel storage items and AI issues
/// </summary>
public class WorkspaceDataAccess : IDisposable
{
    private readonly string _connectionString;
    private readonly ILogger<WorkspaceDataAccess> _logger;
    /// <summary>
    /// Lazily created and reused by every call; it is replaced only when it is missing or not open.
    /// </summary>
    private SqliteConnection? _connection;

    public WorkspaceDataAccess(string databasePath, ILogger<WorkspaceDataAccess>? logger = null)
    {
        // The path goes into the connection string unchanged, so the database file is whatever
        // SQLite resolves it to at the time of the first open.
        _connectionString = $"Data Source={databasePath}";
        _logger = logger!;
        // Dapper type handlers are registered process-wide, so each new instance registers the
        // handler again for the whole process.
        SqlMapper.AddTypeHandler(new SqliteBooleanTypeHandler());
        SqliteInitializer.Initialize(_logger!, false);

        // 执行数据库迁移，确保列名与 Excel API 一致
        if (!string.IsNullOrEmpty(databasePath))
        {
            DatabaseMigrator.MigrateColumnNames(databasePath);
        }
    }

    /// <summary>
    /// Get or create database connection
    /// </summary>
    private SqliteConnection GetConnection()
    {
        // A connection that exists but is closed or broken is disposed and replaced with a freshly
        // opened one.
        if (_connection == null || _connection.State != ConnectionState.Open)
        {
            _connection?.Dispose();
            _connection = new SqliteConnection(_connectionString);
            _connection.Open();
        }
        return _connection;
    }

    /// <summary>
    /// Ensure database and tables exist
    /// </summary>
    public async Task<bool> EnsureDatabaseAsync()
    {
        // Unlike most methods here, a failure is logged and reported as false rather than
        // rethrown.
        try
        {
            var conn = GetConnection();
            
            // Create ExcelStorageItem table
            var createExcelTableSql = @"
                    CREATE TABLE IF NOT EXISTS ExcelStorageItem (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        workspaceId TEXT NOT NULL,
                        name TEXT NOT NULL,
                        type TEXT NOT NULL,
                        data TEXT,
                        timestamp TEXT,
                        hash TEXT,
                        userid TEXT,
                        protected INTEGER DEFAULT 0
                    )";
            
            // CREATE TABLE IF NOT EXISTS leaves an existing table and its rows untouched, so
            // running this method again is harmless.
            await conn.ExecuteAsync(createExcelTableSql);
            
            // Create indexes for better performance
            var createIndexSql = @"
                    CREATE INDEX IF NOT EXISTS IX_ExcelStorageItem_Type_UserId 
                    ON ExcelStorageItem(type, userid)";
            
            var createIndexSql2 = @"
                    CREATE INDEX IF NOT EXISTS IX_ExcelStorageItem_WorkspaceId 
                    ON ExcelStorageItem(workspaceId)";
            
            // The (type, userid) index serves the lookup that AddOrUpdateExcelStorageItemAsync
            // makes before each write.
            await conn.ExecuteAsync(createIndexSql);
            await conn.ExecuteAsync(createIndexSql2);

            // Id is TEXT and has no autoincrement, so each issue's Id must come from the caller,
            // as it does in AddAiIssueAsync.
            var createAiIssuesTableSql = @"
                    CREATE TABLE IF NOT EXISTS AiIssues (
                        Id TEXT PRIMARY KEY,
                        WorkspaceId TEXT NOT NULL,
                        Source TEXT NOT NULL,
                        SessionId TEXT,
                        RunId TEXT,
                        WorkflowId TEXT,
                        Category TEXT,
                        Severity TEXT NOT NULL,
                        Status TEXT NOT NULL DEFAULT 'unread',
                        Title TEXT NOT NULL,
                        Summary TEXT NOT NULL,
                        EvidenceJson TEXT NOT NULL DEFAULT '[]',
                        ActionsJson TEXT NOT NULL DEFAULT '[]',
                        MetadataJson TEXT,
                        ReadAt TEXT,
                        CreatedAt TEXT NOT NULL,
                        UpdatedAt TEXT NOT NULL
                    )";

            // This index matches the WorkspaceId filter and the CreatedAt DESC order that
            // ListAiIssuesAsync uses.
            var createAiIssuesIndexSql1 = @"
                    CREATE INDEX IF NOT EXISTS IX_AiIssues_WorkspaceId_CreatedAt
                    ON AiIssues(WorkspaceId, CreatedAt DESC)";

            var createAiIssuesIndexSql2 = @"
                    CREATE INDEX IF NOT EXISTS IX_AiIssues_WorkspaceId_Status
                    ON AiIssues(WorkspaceId, Status)";

            await conn.ExecuteAsync(createAiIssuesTableSql);
            await conn.ExecuteAsync(createAiIssuesIndexSql1);
            await conn.ExecuteAsync(createAiIssuesIndexSql2);

            _logger?.LogInformation("Database and tables ensured successfully");
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to ensure database");
            return false;
        }
    }

    /// <summary>
    /// Test database connection
    /// </summary>
    public async Task<bool> CanConnectAsync()
    {
        try
        {
            var conn = GetConnection();
            // Runs a trivial query so that a file that opens but cannot be read still reports
            // false.
            await conn.ExecuteScalarAsync("SELECT 1");
            return true;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Database connection test failed");
            return false;
        }
    }

    /// <summary>
    /// Get all Excel storage items
    /// </summary>
    public async Task<IEnumerable<ExcelStorageItem>> GetAllExcelStorageItemsAsync()
    {
        try
        {
            var conn = GetConnection();
            var sql = "SELECT * FROM ExcelStorageItem";
            var result = await conn.QueryAsync<ExcelStorageItem>(sql);
            
            _logger?.LogInformation("Retrieved {Count} ExcelStorageItems", result.Count());
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get all ExcelStorageItems");
            throw;
        }
    }

    /// <summary>
    /// Get Excel storage items by type
    /// </summary>
    public async Task<IEnumerable<ExcelStorageItem>> GetExcelStorageItemsByTypeAsync(string type)
    {
        try
        {
            var conn = GetConnection();
            var sql = "SELECT * FROM ExcelStorageItem WHERE type = @Type";
            // The type match uses SQLite's default comparison, so it is case-sensitive.
            var result = await conn.QueryAsync<ExcelStorageItem>(sql, new { Type = type });
            
            _logger?.LogInformation("Retrieved {Count} ExcelStorageItems of type {Type}", result.Count(), type);
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get ExcelStorageItems by type: {Type}", type);
            throw;
        }
    }

    /// <summary>
    /// Add or update Excel storage item
    /// </summary>
    public async Task<ExcelStorageItem> AddOrUpdateExcelStorageItemAsync(ExcelStorageItem item)
    {
        try
        {
            var conn = GetConnection();

            // Check if item exists by type and UserId
            var checkSql = "SELECT * FROM ExcelStorageItem WHERE type = @Type AND userid = @UserId";
            // The upsert key is (type, userid), not item.Id. If several rows match, only the first
            // returned is updated. A null UserId never equals anything in SQL, so an item without
            // a user id always takes the insert path.
            var existingItem = await conn.QueryFirstOrDefaultAsync<ExcelStorageItem>(checkSql, new { Type = item.Type, UserId = item.UserId });

            if (existingItem != null)
            {
                // Update existing item
                var updateSql = @"
                        UPDATE ExcelStorageItem 
                        SET data = @Data, timestamp = @Timestamp, hash = @Hash, 
                            protected = @Protected, name = @Name, workspaceId = @WorkspaceId
                        WHERE id = @Id";
                
                // Type and userid are left out of the SET clause because they already match the
                // lookup key.
                await conn.ExecuteAsync(updateSql, new
                {
                    Data = item.Data,
                    Timestamp = item.Timestamp,
                    Hash = item.Hash,
                    Protected = item.Protected == true ? 1 : 0,
                    Name = item.Name,
                    WorkspaceId = item.WorkspaceId,
                    Id = existingItem.Id
                });

                // Update existing item with new data
                existingItem.Data = item.Data;
                // The returned object keeps the stored row's Id, Type and UserId and takes the
                // caller's other fields, so it reflects the row as it now stands.
                existingItem.Timestamp = item.Timestamp;
                existingItem.Hash = item.Hash;
                existingItem.Protected = item.Protected;
                existingItem.Name = item.Name;
                existingItem.WorkspaceId = item.WorkspaceId;

                _logger?.LogInformation("Successfully updated ExcelStorageItem: Id={Id}", existingItem.Id);
                return existingItem;
            }
            else
            {
                // Add new item
                var insertSql = @"
                        INSERT INTO ExcelStorageItem (workspaceId, name, type, data, timestamp, hash, userid, protected)
                        VALUES (@WorkspaceId, @Name, @Type, @Data, @Timestamp, @Hash, @UserId, @Protected);
                        SELECT last_insert_rowid()";
                
                // last_insert_rowid() is per connection, so it returns this insert's id because
                // both statements run on the same shared connection.
                var id = await conn.QuerySingleAsync<int>(insertSql, new
                {
                    WorkspaceId = item.WorkspaceId,
                    Name = item.Name,
                    Type = item.Type,
                    Data = item.Data,
                    Timestamp = item.Timestamp,
                    Hash = item.Hash,
                    UserId = item.UserId,
                    Protected = item.Protected == true ? 1 : 0
                });

                // The caller's object is changed in place and returned, so the caller sees the new
                // Id on its own instance.
                item.Id = id;
                _logger?.LogInformation("Successfully added new ExcelStorageItem: Id={Id}", item.Id);
                return item;
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to add or update ExcelStorageItem");
            throw;
        }
    }

    /// <summary>
    /// Delete Excel storage item
    /// </summary>
    public async Task<bool> DeleteExcelStorageItemAsync(int id)
    {
        try
        {
            var conn = GetConnection();
            var sql = "DELETE FROM ExcelStorageItem WHERE id = @Id";
            
            var result = await conn.ExecuteAsync(sql, new { Id = id });
            // An id with no matching row gives false rather than an error.
            var success = result > 0;
            
            _logger?.LogInformation("Delete ExcelStorageItem {Id}: {Success}", id, success);
            return success;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to delete ExcelStorageItem: Id={Id}", id);
            throw;
        }
    }

    /// <summary>
    /// Get Excel storage items count
    /// </summary>
    public async Task<int> GetExcelStorageItemsCountAsync()
    {
        try
        {
            var conn = GetConnection();
            var sql = "SELECT COUNT(*) FROM ExcelStorageItem";
            
            var result = await conn.QuerySingleAsync<int>(sql);
            return result;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get ExcelStorageItems count");
            throw;
        }
    }

    public async Task<AiIssueRecord> AddAiIssueAsync(AiIssueRecord issue)
    {
        try
        {
            var conn = GetConnection();
            var sql = @"
                    INSERT INTO AiIssues (
                        Id, WorkspaceId, Source, SessionId, RunId, WorkflowId, Category,
                        Severity, Status, Title, Summary, EvidenceJson, ActionsJson, MetadataJson, ReadAt, CreatedAt, UpdatedAt
                    ) VALUES (
                        @Id, @WorkspaceId, @Source, @SessionId, @RunId, @WorkflowId, @Category,
                        @Severity, @Status, @Title, @Summary, @EvidenceJson, @ActionsJson, @MetadataJson, @ReadAt, @CreatedAt, @UpdatedAt
                    )";

            // Issue fields are stored as given. For example, a null Evidence list is written as
            // "[]", which matches the column default, while a null Metadata stays NULL in the
            // table.
            await conn.ExecuteAsync(sql, new
            {
                issue.Id,
                issue.WorkspaceId,
                issue.Source,
                issue.SessionId,
                issue.RunId,
                issue.WorkflowId,
                issue.Category,
                issue.Severity,
                issue.Status,
                issue.Title,
                issue.Summary,
                EvidenceJson = ToJson(issue.Evidence, new List<AiIssueEvidence>()),
                ActionsJson = ToJson(issue.Actions, new List<AiIssueAction>()),
                MetadataJson = issue.Metadata == null ? null : ToJson(issue.Metadata, new Dictionary<string, object?>()),
                issue.ReadAt,
                issue.CreatedAt,
                issue.UpdatedAt
            });

            return issue;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to add AiIssue: Id={Id}", issue.Id);
            // A duplicate Id breaks the primary key, and that error is logged and rethrown here.
            throw;
        }
    }

    public async Task<IEnumerable<AiIssueRecord>> ListAiIssuesAsync(string workspaceId, string? status, int limit)
    {
        try
        {
            var conn = GetConnection();
            var conditions = new List<string> { "WorkspaceId = @WorkspaceId" };
            var parameters = new DynamicParameters();
            parameters.Add("WorkspaceId", workspaceId);

            // A status that is null, blank or "all" in any letter case means no status filter. Any
            // other value must match the stored Status exactly.
            if (!string.IsNullOrWhiteSpace(status) &&
                !string.Equals(status, "all", StringComparison.OrdinalIgnoreCase))
            {
                conditions.Add("Status = @Status");
                parameters.Add("Status", status);
            }

            parameters.Add("Limit", limit);

            // Only the fixed condition strings are joined into the SQL text; the workspace id,
            // status and limit all go in as parameters.
            var sql = string.Join("\n", new[]
            {
                "SELECT * FROM AiIssues",
                $"WHERE {string.Join(" AND ", conditions)}",
                "ORDER BY CreatedAt DESC",
                "LIMIT @Limit"
            });

            var rows = await conn.QueryAsync(sql, parameters);
            // ToList materializes the mapped records before the method returns.
            return rows.Select(MapAiIssueRow).ToList();
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to list AiIssues for workspace {WorkspaceId}", workspaceId);
            throw;
        }
    }

    public async Task<AiIssueStats> GetAiIssueStatsAsync(string workspaceId)
    {
        try
        {
            var conn = GetConnection();
            var sql = string.Join("\n", new[]
            {
                "SELECT",
                "  COUNT(*) AS TotalCount,",
                "  SUM(CASE WHEN Status = 'unread' THEN 1 ELSE 0 END) AS UnreadCount",
                "FROM AiIssues",
                "WHERE WorkspaceId = @WorkspaceId"
            });

            // With no issues in the workspace, COUNT(*) is 0 and SUM yields NULL. ReadInt turns
            // that NULL into 0, so an empty workspace gives 0 and 0. For example, 5 issues with 2
            // unread give TotalCount 5 and UnreadCount 2.
            var row = await conn.QueryFirstOrDefaultAsync(sql, new { WorkspaceId = workspaceId }) as IDictionary<string, object?>;
            return new AiIssueStats
            {
                TotalCount = ReadInt(row, "TotalCount"),
                UnreadCount = ReadInt(row, "UnreadCount")
            };
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get AiIssue stats for workspace {WorkspaceId}", workspaceId);
            throw;
        }
    }

    public async Task<AiIssueRecord?> GetAiIssueByIdAsync(string workspaceId, string issueId)
    {
        try
        {
            var conn = GetConnection();
            // The workspace condition means an issue that exists under another workspace is
            // reported as null, the same as a missing one.
            var sql = "SELECT * FROM AiIssues WHERE Id = @IssueId AND WorkspaceId = @WorkspaceId";
            var row = await conn.QueryFirstOrDefaultAsync(sql, new { IssueId = issueId, WorkspaceId = workspaceId });
            return row == null ? null : MapAiIssueRow(row);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to get AiIssue {IssueId}", issueId);
            throw;
        }
    }

    public async Task<AiIssueRecord> UpdateAiIssueStatusAsync(
        string workspaceId,
        string issueId,
        string status,
        string? readAt,
        string updatedAt)
    {
        try
        {
            var conn = GetConnection();
            var sql = string.Join("\n", new[]
            {
                "UPDATE AiIssues",
                "SET Status = @Status, ReadAt = @ReadAt, UpdatedAt = @UpdatedAt",
                "WHERE Id = @IssueId AND WorkspaceId = @WorkspaceId"
            });

            // The status value is not checked against any list, and a null readAt clears ReadAt.
            var affected = await conn.ExecuteAsync(sql, new
            {
                Status = status,
                ReadAt = readAt,
                UpdatedAt = updatedAt,
                IssueId = issueId,
                WorkspaceId = workspaceId
            });

            // No matched row means the id is missing or belongs to another workspace. The
            // exception is caught below, logged and rethrown.
            if (affected == 0)
            {
                throw new InvalidOperationException($"AiIssue not found: {issueId}");
            }

            // The row is read back so the caller gets the stored state, including fields this
            // update did not set.
            var updated = await GetAiIssueByIdAsync(workspaceId, issueId);
            if (updated == null)
            {
                throw new InvalidOperationException($"AiIssue reload failed: {issueId}");
            }

            return updated;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to update AiIssue status: IssueId={IssueId}", issueId);
            throw;
        }
    }

    public async Task<int> MarkAllAiIssuesReadAsync(string workspaceId, string readAt, string updatedAt)
    {
        try
        {
            var conn = GetConnection();
            // Only unread rows change, so issues already read keep their original ReadAt, and
            // issues in any other status are left alone.
            var sql = string.Join("\n", new[]
            {
                "UPDATE AiIssues",
                "SET Status = 'read', ReadAt = @ReadAt, UpdatedAt = @UpdatedAt",
                "WHERE WorkspaceId = @WorkspaceId AND Status = 'unread'"
            });

            // Returns the number of issues switched to read; 0 when none were unread.
            return await conn.ExecuteAsync(sql, new
            {
                ReadAt = readAt,
                UpdatedAt = updatedAt,
                WorkspaceId = workspaceId
            });
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to mark all AiIssues read for workspace {WorkspaceId}", workspaceId);
            throw;
        }
    }

    public async Task<int> DeleteAiIssueAsync(string workspaceId, string issueId)
    {
        try
        {
            var conn = GetConnection();
            var sql = "DELETE FROM AiIssues WHERE Id = @IssueId AND WorkspaceId = @WorkspaceId";
            // Id is the primary key, so the result is 1 when a row was removed and 0 when none
            // matched.
            return await conn.ExecuteAsync(sql, new { IssueId = issueId, WorkspaceId = workspaceId });
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to delete AiIssue: IssueId={IssueId}", issueId);
            throw;
        }
    }

    /// <summary>
    /// ToJson and DeserializeJson share these options. Writing uses camelCase names and reading
    /// matches names by case, so changing the policy would stop existing JSON from reading back
    /// into the same properties.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };

    private static AiIssueRecord MapAiIssueRow(dynamic row)
    {
        // Dapper's non-generic queries return rows that implement IDictionary<string, object>. Any
        // other shape is rejected here.
        var record = row as IDictionary<string, object?> ?? throw new InvalidOperationException("AiIssue row is not a dictionary");
        return new AiIssueRecord
        {
            Id = ReadString(record, "Id"),
            WorkspaceId = ReadString(record, "WorkspaceId"),
            Source = ReadString(record, "Source"),
            SessionId = ReadNullableString(record, "SessionId"),
            RunId = ReadNullableString(record, "RunId"),
            WorkflowId = ReadNullableString(record, "WorkflowId"),
            Category = ReadNullableString(record, "Category"),
            Severity = ReadString(record, "Severity", "warning"),
            Status = ReadString(record, "Status", "unread"),
            Title = ReadString(record, "Title"),
            Summary = ReadString(record, "Summary"),
            Evidence = DeserializeJson(ReadNullableString(record, "EvidenceJson"), new List<AiIssueEvidence>()),
            Actions = DeserializeJson(ReadNullableString(record, "ActionsJson"), new List<AiIssueAction>()),
            Metadata = DeserializeJson<Dictionary<string, object?>?>(ReadNullableString(record, "MetadataJson"), null),
            ReadAt = ReadNullableString(record, "ReadAt"),
            CreatedAt = ReadString(record, "CreatedAt"),
            UpdatedAt = ReadString(record, "UpdatedAt")
        };
    }

    private static string ToJson<T>(T value, T fallback)
    {
        try
        {
            // A null value is replaced by the fallback, so a null list becomes "[]" and a null
            // dictionary becomes "{}".
            return System.Text.Json.JsonSerializer.Serialize(value ?? fallback, JsonOptions);
        }
        catch
        {
            // If serializing the real value throws, the fallback is stored instead, so the insert
            // never fails because of the JSON columns.
            return System.Text.Json.JsonSerializer.Serialize(fallback, JsonOptions);
        }
    }

    private static T DeserializeJson<T>(string? json, T fallback)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return fallback;
        }

        try
        {
            // The JSON literal null deserializes to null and is also replaced by the fallback. For
            // example, "null", "" and malformed text all return the fallback, while "[]" returns
            // an empty list.
            return System.Text.Json.JsonSerializer.Deserialize<T>(json, JsonOptions) ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    private static string ReadString(IDictionary<string, object?>? record, string key, string fallback = "")
    {
        var raw = ReadNullableString(record, key);
        // An empty string is treated like a missing value and replaced by the fallback.
        return string.IsNullOrEmpty(raw) ? fallback : raw;
    }

    private static string? ReadNullableString(IDictionary<string, object?>? record, string key)
    {
        // DBNull is checked as well as null. Other values are converted with ToString, so an
        // integer 3 becomes "3".
        return record != null && record.TryGetValue(key, out var value) && value is not null and not DBNull
            ? value.ToString()
            : null;
    }

    private static int ReadInt(IDictionary<string, object?>? record, string key)
    {
        // SQLite integers arrive as 64-bit values, so Convert.ToInt32 narrows them. A value
        // outside the int range throws OverflowException, and a missing key or NULL gives 0.
        return record != null && record.TryGetValue(key, out var value) && value is not null and not DBNull
            ? Convert.ToInt32(value)
            : 0;
    }

    public void Dispose()
    {
        // Only the cached connection is disposed here; the instance holds nothing else that needs
        // disposing.
        _connection?.Dispose();
    }
}
