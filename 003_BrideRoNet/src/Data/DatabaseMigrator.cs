/*
 * Rebuilds the SQLite ExcelStorageItem table with new column names when any of the listed
 * capitalised column names is found in it. MigrateColumnNames opens the database file and asks
 * NeedsMigration whether any listed name exists. Only in that case does it call PerformMigration,
 * which copies the rows into a fresh table inside one transaction. A missing database file is left
 * alone. Any failure is written to the console and then rethrown to the caller.
 */
using Microsoft.Data.Sqlite;
using System;
using System.IO;

namespace BrideRo.Net.Data
{
    /// <summary>
    /// 数据库迁移服务 - 处理列名变更的平滑过渡
    /// </summary>
    public static class DatabaseMigrator
    {
        /// <summary>
        /// 检查并迁移数据库结构
        /// </summary>
        public static void MigrateColumnNames(string databasePath)
        {
            // Returning here avoids opening a connection on a missing path, because
            // Microsoft.Data.Sqlite's default open mode would create a new, empty database file
            // there.
            if (!File.Exists(databasePath))
            {
                return; // 数据库不存在，无需迁移
            }

            try
            {
                // The connection stays open across the check and the migration. It is disposed
                // when the try block ends, after the transaction has either committed or rolled
                // back.
                using var connection = new SqliteConnection($"Data Source={databasePath}");
                connection.Open();

                // 检查是否需要迁移（检查旧列名是否存在）
                var needsMigration = NeedsMigration(connection);
                
                if (needsMigration)
                {
                    PerformMigration(connection);
                }
            }
            catch (Exception ex)
            {
                // The failure is only echoed to the console and is not swallowed, so a failed
                // migration still stops whatever called this method.
                Console.WriteLine($"Database migration failed: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// 检查是否需要迁移
        /// </summary>
        private static bool NeedsMigration(SqliteConnection connection)
        {
            using var command = connection.CreateCommand();
            command.CommandText = @"
                SELECT COUNT(*) 
                FROM pragma_table_info('ExcelStorageItem') 
                WHERE name IN ('WorkspaceId', 'Name', 'Type', 'Data', 'Timestamp', 'Hash', 'UserId', 'Protected')";
            
            var count = Convert.ToInt32(command.ExecuteScalar());
            return count > 0;
        }

        /// <summary>
        /// 执行迁移
        /// </summary>
        private static void PerformMigration(SqliteConnection connection)
        {
            // Every step below shares this transaction. If any command throws, the rollback
            // restores the original table and its data and leaves no half-built
            // ExcelStorageItem_new behind.
            using var transaction = connection.BeginTransaction();
            
            try
            {
                // 1. 创建新表
                using var createCommand = connection.CreateCommand();
                createCommand.CommandText = @"
                    CREATE TABLE ExcelStorageItem_new (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        workspaceId TEXT(255) NOT NULL,
                        name TEXT(255) NOT NULL,
                        type TEXT(255) NOT NULL,
                        data TEXT,
                        timestamp TEXT(255),
                        hash TEXT(255),
                        userid TEXT(255),
                        protected INTEGER DEFAULT 0
                    )";
                createCommand.ExecuteNonQuery();

                // 2. 复制数据（保持旧列名兼容性）
                using var copyCommand = connection.CreateCommand();
                // Ids are copied along with the rows, so records keep their identity after the
                // rebuild. Each COALESCE takes the first non-null value among its expressions, and
                // protected falls back to 0 when both of its columns are null.
                copyCommand.CommandText = @"
                    INSERT INTO ExcelStorageItem_new (id, workspaceId, name, type, data, timestamp, hash, userid, protected)
                    SELECT 
                        COALESCE(id, Id) as id,
                        COALESCE(workspaceId, WorkspaceId) as workspaceId,
                        COALESCE(name, Name) as name,
                        COALESCE(type, Type) as type,
                        COALESCE(data, Data) as data,
                        COALESCE(timestamp, Timestamp) as timestamp,
                        COALESCE(hash, Hash) as hash,
                        COALESCE(userid, UserId) as userid,
                        COALESCE(protected, Protected, 0) as protected
                    FROM ExcelStorageItem";
                copyCommand.ExecuteNonQuery();

                // 3. 删除旧表
                using var dropCommand = connection.CreateCommand();
                // The old table is dropped only after the copy has succeeded. Its name must also
                // be free before the rename below can claim it.
                dropCommand.CommandText = "DROP TABLE ExcelStorageItem";
                dropCommand.ExecuteNonQuery();

                // 4. 重命名新表
                using var renameCommand = connection.CreateCommand();
                renameCommand.CommandText = "ALTER TABLE ExcelStorageItem_new RENAME TO ExcelStorageItem";
                renameCommand.ExecuteNonQuery();

                // 5. 重建索引
                using var indexCommand = connection.CreateCommand();
                // Dropping the old table also removed its indexes, so both lookups are created
                // again on the renamed table.
                indexCommand.CommandText = "CREATE INDEX IX_ExcelStorageItem_Type_UserId ON ExcelStorageItem(type, userid)";
                indexCommand.ExecuteNonQuery();

                using var indexCommand2 = connection.CreateCommand();
                indexCommand2.CommandText = "CREATE INDEX IX_ExcelStorageItem_WorkspaceId ON ExcelStorageItem(workspaceId)";
                indexCommand2.ExecuteNonQuery();

                transaction.Commit();
                Console.WriteLine("Database migration completed successfully.");
            }
            catch
            {
                transaction.Rollback();
                throw;
            }
        }
    }
}
