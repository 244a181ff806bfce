/*
 * Maintains a per-workspace SQLite file, workspace.db in a .workdata folder under the workspace
 * root, with tables for monitored files, document tasks, their parsed chunks and document
 * summaries. InitializeDatabase opens one connection and runs table creation, then column upgrades
 * for databases made with an older schema, then indexes; each step leaves objects that already
 * exist unchanged. The class keeps no state: every method takes a database path and opens its own
 * connection, and GetConnection returns an unopened one. OptimizeDatabase purges week-old rows and
 * vacuums; it and the schema upgrade log errors instead of throwing.
 */
using BrideRo.Net.Utils;
using Dapper;
using Microsoft.Data.Sqlite;
using System.IO;
using Microsoft.Extensions.Logging;

namespace BrideRo.Net.Services;

/// <summary>
/// Workspace database manager for handling SQLite database operations
/// </summary>
public static class WorkspaceDatabaseManager
{

    /// <summary>
    /// Gets the database file path from workroot
    /// </summary>
    /// <param name="workroot">Workspace root path</param>
    /// <returns>Database file path</returns>
    public static string GetDatabasePath(string workroot)
    {
        // The database folder is derived from the workroot and passed to EnsureDirectoryExists
        // before the path is returned, so asking for the path also prepares its folder.
        var dbDir = PathUtils.GetSafePath(workroot, ".workdata");
        PathUtils.EnsureDirectoryExists(dbDir);
        // The file name is fixed, so every caller passing the same workroot reaches the same
        // database file.
        return Path.Combine(dbDir, "workspace.db");
    }

    /// <summary>
    /// Initializes the database with required tables
    /// </summary>
    /// <param name="databasePath">Database file path</param>
    /// <param name="logger">Optional logger</param>
    public static void InitializeDatabase(string databasePath, ILogger? logger = null)
    {
        // The parent folder is created here as well because SQLite creates a missing database file
        // when it is opened, but it does not create missing folders.
        var directory = Path.GetDirectoryName(databasePath);
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory!);
        }

        // The default open mode creates the file if it is absent. The using declaration keeps this
        // one connection open through every schema step below and disposes it when the method
        // returns. Columns are upgraded before indexes are built, so existing tables have their
        // full set of columns by the time the indexes are created.
        using var connection = new SqliteConnection($"Data Source={databasePath}");
        connection.Open();

        // Create FileMonitorItems table
        CreateFileMonitorTables(connection);

        // Create tables for RagFlowSdk integration
        CreateRagFlowTables(connection);

        // Create document index tables (summary + vector)
        CreateDocumentIndexTables(connection);

        // Ensure latest schema is applied to existing tables
        EnsureLatestSchema(connection, logger);

        // Create indexes
        CreateIndexes(connection);

        // Reached only if no step threw. EnsureLatestSchema catches its own errors, so a failed
        // column upgrade still ends with this message, while a failure in table or index creation
        // propagates to the caller.
        logger?.LogInformation($"Workspace database initialized at: {databasePath}");
    }

    /// <summary>
    /// RelativePath is UNIQUE, so each relative path has at most one row. Status starts as
    /// 'Active', and OptimizeDatabase later removes rows whose Status is 'Deleted'. That purge
    /// compares UpdatedAt as text against datetime('now', '-7 days'), which produces 'YYYY-MM-DD
    /// HH:MM:SS'. Stored timestamps therefore need to sort in the same textual form for the age
    /// test to hold.
    /// </summary>
    private static void CreateFileMonitorTables(SqliteConnection connection)
    {
        var createFileMonitorItemsSql = @"
            CREATE TABLE IF NOT EXISTS FileMonitorItems (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                RelativePath TEXT NOT NULL UNIQUE,
                AbsolutePath TEXT NOT NULL,
                Md5Hash TEXT NOT NULL,
                FileSize INTEGER NOT NULL,
                LastModified TEXT NOT NULL,
                Status TEXT NOT NULL DEFAULT 'Active',
                CreatedAt TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL
            )";

        // CREATE TABLE IF NOT EXISTS does nothing when the table already exists. Columns added to
        // this statement later never reach older databases; that gap is what EnsureLatestSchema
        // covers.
        connection.Execute(createFileMonitorItemsSql);
    }

    /// <summary>
    /// Md5Hash is UNIQUE, so there is one task per content hash. Status starts as 'uploading', and
    /// OptimizeDatabase deletes tasks whose Status is exactly 'failed'. IsDeleted (0 or 1) and
    /// DeletedAt mark a soft delete, which keeps the row in place.
    /// </summary>
    private static void CreateRagFlowTables(SqliteConnection connection)
    {
        // DocumentTask table - for RagFlowSdk document processing
        var createDocumentTaskSql = @"
            CREATE TABLE IF NOT EXISTS DocumentTasks (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Md5Hash TEXT NOT NULL UNIQUE,
                DocumentPath TEXT NOT NULL,
                DatasetId TEXT NOT NULL,
                RagFlowDocumentId TEXT,
                DocumentName TEXT,
                DocumentType TEXT,
                DocumentSize INTEGER,
                ChunkMethod TEXT,
                ProcessingRun TEXT,
                Status TEXT NOT NULL DEFAULT 'uploading',
                IsDeleted INTEGER NOT NULL DEFAULT 0,
                DeletedAt TEXT,
                UploadResponse TEXT,
                ErrorMessage TEXT,
                CreatedAt TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL,
                NextPollTime TEXT
            )";

        connection.Execute(createDocumentTaskSql);

        // RagFlowChunk table - for storing parsed chunks from RagFlow
        var createRagFlowChunkSql = @"
            CREATE TABLE IF NOT EXISTS RagFlowChunks (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ChunkId TEXT NOT NULL UNIQUE,
                DocumentMd5Hash TEXT NOT NULL,
                DocumentId TEXT NOT NULL,
                DatasetId TEXT,
                Content TEXT NOT NULL,
                Position INTEGER DEFAULT 0,
                ImportanceScore REAL DEFAULT 0.0,
                Available INTEGER NOT NULL DEFAULT 1,
                ImportantKeywords TEXT,
                DocnmKwd TEXT,
                ImageId TEXT,
                Positions TEXT,
                Questions TEXT,
                IsDeleted INTEGER NOT NULL DEFAULT 0,
                DeletedAt TEXT,
                CreatedAt TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL
            )";

        // ChunkId is UNIQUE, so each chunk is stored once. Chunks point to their task only through
        // matching DocumentMd5Hash text. No foreign key is declared, so removing a task, as the
        // failed-task purge does, leaves its chunks in this table.
        connection.Execute(createRagFlowChunkSql);
    }

    /// <summary>
    /// Md5Hash carries no UNIQUE constraint here, but CreateIndexes adds a unique index on it,
    /// which limits the table to one summary per hash. The Embedding blob is stored beside
    /// VectorDim, which defaults to 0.
    /// </summary>
    private static void CreateDocumentIndexTables(SqliteConnection connection)
    {
        var createDocumentSummaryTableSql = @"
            CREATE TABLE IF NOT EXISTS DocumentSummaries (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Md5Hash TEXT NOT NULL,
                RelativePath TEXT NOT NULL,
                SummaryText TEXT NOT NULL,
                SummaryModel TEXT,
                MdText TEXT,
                ImageSummaries TEXT,
                ImageCount INTEGER NOT NULL DEFAULT 0,
                Placement TEXT,
                Embedding BLOB,
                VectorDim INTEGER NOT NULL DEFAULT 0,
                IsDeleted INTEGER NOT NULL DEFAULT 0,
                DeletedAt TEXT,
                CreatedAt TEXT NOT NULL,
                UpdatedAt TEXT NOT NULL
            )";

        connection.Execute(createDocumentSummaryTableSql);
    }
    /// <summary>
    /// Every statement uses IF NOT EXISTS, so repeat runs change nothing. No exception is caught
    /// here. For example, if DocumentSummaries already holds two rows with the same Md5Hash, the
    /// unique index cannot be built and InitializeDatabase throws.
    /// </summary>
    private static void CreateIndexes(SqliteConnection connection)
    {
        // FileMonitorItems indexes
        connection.Execute("CREATE INDEX IF NOT EXISTS idx_filemonitor_path ON FileMonitorItems(RelativePath)");
        connection.Execute("CREATE INDEX IF NOT EXISTS idx_filemonitor_md5 ON FileMonitorItems(Md5Hash)");
        connection.Execute("CREATE INDEX IF NOT EXISTS idx_filemonitor_status ON FileMonitorItems(Status)");

        // DocumentTask indexes
        connection.Execute("CREATE INDEX IF NOT EXISTS idx_documenttasks_md5 ON DocumentTasks(Md5Hash)");
        // The Status indexes serve lookups by status, such as the purge filters in
        // OptimizeDatabase.
        connection.Execute("CREATE INDEX IF NOT EXISTS idx_documenttasks_status ON DocumentTasks(Status)");

        // RagFlowChunk indexes
        connection.Execute("CREATE INDEX IF NOT EXISTS idx_ragflow_chunks_md5 ON RagFlowChunks(DocumentMd5Hash)");
        connection.Execute("CREATE INDEX IF NOT EXISTS idx_ragflow_chunks_docid ON RagFlowChunks(DocumentId)");
        connection.Execute("CREATE INDEX IF NOT EXISTS idx_ragflow_chunks_chunkid ON RagFlowChunks(ChunkId)");

        // Cross-table indexes for performance
        connection.Execute("CREATE INDEX IF NOT EXISTS idx_cross_md5 ON DocumentTasks(Md5Hash)");

        // DocumentSummaries indexes
        connection.Execute("CREATE UNIQUE INDEX IF NOT EXISTS idx_documentsummaries_md5 ON DocumentSummaries(Md5Hash)");
    }

    /// <summary>
    /// Gets a database connection from path
    /// </summary>
    /// <param name="databasePath">Database file path</param>
    /// <returns>SQLite connection</returns>
    public static SqliteConnection GetConnection(string databasePath)
    {
        // The returned connection is not opened. The caller must call Open and dispose it. The
        // tables only exist once InitializeDatabase has run against the same path.
        return new SqliteConnection($"Data Source={databasePath}");
    }

    /// <summary>
    /// Checks if database file exists
    /// </summary>
    /// <param name="databasePath">Database file path</param>
    /// <returns>True if database exists</returns>
    public static bool DatabaseExists(string databasePath)
    {
        // Only checks that the file is present. Opening a connection creates the file, so this can
        // return true for a file with no tables.
        return File.Exists(databasePath);
    }

    /// <summary>
    /// Gets database file size
    /// </summary>
    /// <param name="databasePath">Database file path</param>
    /// <returns>Database file size in bytes</returns>
    public static long GetDatabaseSize(string databasePath)
    {
        // A missing file reports a size of 0 instead of throwing.
        if (!File.Exists(databasePath))
            return 0;

        var fileInfo = new FileInfo(databasePath);
        return fileInfo.Length;
    }

    /// <summary>
    /// Optimizes database by cleaning up old records and vacuuming
    /// </summary>
    /// <param name="databasePath">Database file path</param>
    /// <param name="logger">Optional logger</param>
    public static void OptimizeDatabase(string databasePath, ILogger? logger = null)
    {
        // Both deletes and VACUUM run on one connection without a transaction. VACUUM cannot run
        // inside a transaction, and rows deleted before a failing VACUUM stay deleted. Any
        // exception is caught and, with a null logger, the failure passes silently.
        try
        {
            using var connection = GetConnection(databasePath);
            connection.Open();

            // Clean up old deleted file records (older than 7 days)
            var deletedFilesCount = connection.Execute(@"
                DELETE FROM FileMonitorItems 
                WHERE Status = 'Deleted' 
                AND UpdatedAt < datetime('now', '-7 days')");

            // Clean up old failed tasks (older than 7 days)
            var failedTasksCount = connection.Execute(@"
                DELETE FROM DocumentTasks 
                WHERE Status = 'failed' 
                AND CreatedAt < datetime('now', '-7 days')");

            // Vacuum database to reclaim space
            connection.Execute("VACUUM");

            // Execute returns the number of affected rows, so these counts are the rows actually
            // purged. Matching is exact and case-sensitive, so a task with Status 'Failed' is
            // kept. Tasks are aged by CreatedAt, not UpdatedAt. For example, a task created 10
            // days ago that failed yesterday is removed, while a file row marked 'Deleted' 6 days
            // ago is kept.
            if (logger != null)
                logger.LogInformation($"Database optimized: removed {deletedFilesCount} old file records and {failedTasksCount} failed tasks");
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown, so callers cannot tell a failed optimization
            // from a successful one.
            if (logger != null)
                logger.LogError(ex, "Failed to optimize database");
        }
    }

    /// <summary>
    /// Ensures the database has the latest schema with all required columns
    /// </summary>
    /// <param name="connection">Database connection</param>
    /// <param name="logger">Optional logger</param>
    private static void EnsureLatestSchema(SqliteConnection connection, ILogger? logger = null)
    {
        try
        {
            // Check and add missing columns for soft delete functionality
            
            // Check if IsDeleted column exists in DocumentTasks
            var isDeletedExists = connection.QueryFirstOrDefault<int>(
                "SELECT COUNT(*) FROM pragma_table_info('DocumentTasks') WHERE name='IsDeleted'");

            // For example, a DocumentTasks table created before soft delete returns 0 here. The
            // column is added, and every existing row reads IsDeleted = 0, which means not
            // deleted.
            if (isDeletedExists == 0)
            {
                // SQLite only accepts ADD COLUMN with NOT NULL when a non-null default is given.
                // DEFAULT 0 is required here, not optional.
                connection.Execute("ALTER TABLE DocumentTasks ADD COLUMN IsDeleted INTEGER NOT NULL DEFAULT 0");
                if (logger != null)
                    logger.LogInformation("Added IsDeleted column to DocumentTasks table");
            }

            // Check if DeletedAt column exists in DocumentTasks
            var deletedAtExists = connection.QueryFirstOrDefault<int>(
                "SELECT COUNT(*) FROM pragma_table_info('DocumentTasks') WHERE name='DeletedAt'");

            if (deletedAtExists == 0)
            {
                connection.Execute("ALTER TABLE DocumentTasks ADD COLUMN DeletedAt TEXT");
                if (logger != null)
                    logger.LogInformation("Added DeletedAt column to DocumentTasks table");
            }

            // Check if IsDeleted column exists in RagFlowChunks
            var chunkIsDeletedExists = connection.QueryFirstOrDefault<int>(
                "SELECT COUNT(*) FROM pragma_table_info('RagFlowChunks') WHERE name='IsDeleted'");

            if (chunkIsDeletedExists == 0)
            {
                connection.Execute("ALTER TABLE RagFlowChunks ADD COLUMN IsDeleted INTEGER NOT NULL DEFAULT 0");
                if (logger != null)
                    logger.LogInformation("Added IsDeleted column to RagFlowChunks table");
            }

            // Check if DeletedAt column exists in RagFlowChunks
            var chunkDeletedAtExists = connection.QueryFirstOrDefault<int>(
                "SELECT COUNT(*) FROM pragma_table_info('RagFlowChunks') WHERE name='DeletedAt'");

            if (chunkDeletedAtExists == 0)
            {
                connection.Execute("ALTER TABLE RagFlowChunks ADD COLUMN DeletedAt TEXT");
                if (logger != null)
                    logger.LogInformation("Added DeletedAt column to RagFlowChunks table");
            }

            // Check if Position column exists in RagFlowChunks
            var positionExists = connection.QueryFirstOrDefault<int>(
                "SELECT COUNT(*) FROM pragma_table_info('RagFlowChunks') WHERE name='Position'");

            // Added without NOT NULL, so existing rows read the default 0, while a later insert
            // can still store NULL explicitly.
            if (positionExists == 0)
            {
                connection.Execute("ALTER TABLE RagFlowChunks ADD COLUMN Position INTEGER DEFAULT 0");
                if (logger != null)
                    logger.LogInformation("Added Position column to RagFlowChunks table");
            }

            // Check if ImportanceScore column exists in RagFlowChunks
            var importanceScoreExists = connection.QueryFirstOrDefault<int>(
                "SELECT COUNT(*) FROM pragma_table_info('RagFlowChunks') WHERE name='ImportanceScore'");

            // Existing chunks read 0.0 until a new score is written.
            if (importanceScoreExists == 0)
            {
                connection.Execute("ALTER TABLE RagFlowChunks ADD COLUMN ImportanceScore REAL DEFAULT 0.0");
                if (logger != null)
                    logger.LogInformation("Added ImportanceScore column to RagFlowChunks table");
            }

            // Check if DatasetId column exists in RagFlowChunks
            var datasetIdExists = connection.QueryFirstOrDefault<int>(
                "SELECT COUNT(*) FROM pragma_table_info('RagFlowChunks') WHERE name='DatasetId'");

            if (datasetIdExists == 0)
            {
                connection.Execute("ALTER TABLE RagFlowChunks ADD COLUMN DatasetId TEXT");
                if (logger != null)
                    logger.LogInformation("Added DatasetId column to RagFlowChunks table");
            }

            // Check if Questions column exists in RagFlowChunks
            var questionsExists = connection.QueryFirstOrDefault<int>(
                "SELECT COUNT(*) FROM pragma_table_info('RagFlowChunks') WHERE name='Questions'");

            if (questionsExists == 0)
            {
                connection.Execute("ALTER TABLE RagFlowChunks ADD COLUMN Questions TEXT");
                if (logger != null)
                    logger.LogInformation("Added Questions column to RagFlowChunks table");
            }

            // Check if MdText column exists in DocumentSummaries
            var mdTextExists = connection.QueryFirstOrDefault<int>(
                "SELECT COUNT(*) FROM pragma_table_info('DocumentSummaries') WHERE name='MdText'");

            // The same pattern applies to DocumentSummaries. The nullable text columns need no
            // default, and existing summaries read them as NULL.
            if (mdTextExists == 0)
            {
                connection.Execute("ALTER TABLE DocumentSummaries ADD COLUMN MdText TEXT");
                if (logger != null)
                    logger.LogInformation("Added MdText column to DocumentSummaries table");
            }

            // Check if ImageSummaries column exists in DocumentSummaries
            var imageSummariesExists = connection.QueryFirstOrDefault<int>(
                "SELECT COUNT(*) FROM pragma_table_info('DocumentSummaries') WHERE name='ImageSummaries'");

            if (imageSummariesExists == 0)
            {
                connection.Execute("ALTER TABLE DocumentSummaries ADD COLUMN ImageSummaries TEXT");
                if (logger != null)
                    logger.LogInformation("Added ImageSummaries column to DocumentSummaries table");
            }

            // Check if ImageCount column exists in DocumentSummaries
            var imageCountExists = connection.QueryFirstOrDefault<int>(
                "SELECT COUNT(*) FROM pragma_table_info('DocumentSummaries') WHERE name='ImageCount'");

            if (imageCountExists == 0)
            {
                // As with IsDeleted, NOT NULL requires the DEFAULT 0, and existing summaries
                // report an image count of 0.
                connection.Execute("ALTER TABLE DocumentSummaries ADD COLUMN ImageCount INTEGER NOT NULL DEFAULT 0");
                if (logger != null)
                    logger.LogInformation("Added ImageCount column to DocumentSummaries table");
            }

            // Check if Placement column exists in DocumentSummaries
            var placementExists = connection.QueryFirstOrDefault<int>(
                "SELECT COUNT(*) FROM pragma_table_info('DocumentSummaries') WHERE name='Placement'");

            if (placementExists == 0)
            {
                connection.Execute("ALTER TABLE DocumentSummaries ADD COLUMN Placement TEXT");
                if (logger != null)
                    logger.LogInformation("Added Placement column to DocumentSummaries table");
            }
        }
        catch (Exception ex)
        {
            // The error is only logged. InitializeDatabase continues to CreateIndexes with
            // whatever columns were added before the failure.
            if (logger != null)
                logger.LogError(ex, "Error ensuring latest database schema");
        }
    }
}
