/*
 * Opens a SQL Anywhere database file through the native SacApi bindings and turns query results
 * into managed values. A process-wide context is created once under a lock, and each reader then
 * owns one connection from construction until Dispose. Every query path goes through the nested
 * Statement, which runs SQL directly, loads column metadata and lazily fetches rows, converting
 * each native value by its type code. The helper methods free their own statement, while the
 * out-column Query hands the statement to the caller to dispose.
 */
using System.Data;
using System.Runtime.InteropServices;
using System.Text;
using RenreZa.AccountDb;

namespace RenreZa.Tallanex;

/// <summary>
/// 基于 sacapi dbcapi_r 的 SQL Anywhere 直接读取器。
/// 生命周期：ctor（建立连接）→ Query/QueryTable/Scalar/ExecuteNoQuery；Dispose 断开并释放连接。
/// </summary>
public sealed class SqlAnywhereReader : IDisposable
{
    /// <summary>
    /// Guards the one-time creation of _context, which every reader shares.
    /// </summary>
    private static readonly object InitLock = new object();
    /// <summary>
    /// Zero means not yet initialized; once set it is never reset.
    /// </summary>
    private static nint _context;
    /// <summary>
    /// Zero after a failed connect or after Dispose; Statement reads it through Connection.
    /// </summary>
    private nint _connection;
    private readonly string _connectionString;

    public SqlAnywhereReader(string dbPath, string dbaPassword)
    {
        if (!File.Exists(dbPath))
            throw new FileNotFoundException("未找到 SQL Anywhere 数据库文件", dbPath);

        // The context must exist before a connection can be created from it.
        EnsureContext();

        _connection = SacApi.NewConnectionEx(_context);
        if (_connection == 0)
            throw new InvalidOperationException("sqlany_new_connection_ex 返回 NULL");

        // DBF 路径统一替换为正斜杠。
        var dbfPath = dbPath.Replace('\\', '/');
        // Backslashes are swapped first, so C:\data\a.db is passed as DBF=C:/data/a.db.
        _connectionString =
          $"UID=DBA;PWD={dbaPassword};DBF={dbfPath};AutoStop=YES;";

        if (!SacApi.Connect(_connection, _connectionString))
        {
            // The error text is read before the handle is freed because it comes from that
            // connection; zeroing the handle leaves nothing for Dispose.
            var err = SacApi.GetError(_connection);
            SacApi.FreeConnection(_connection);
            _connection = 0;
            throw new InvalidOperationException("连接 SQL Anywhere 数据库失败: " + err);
        }
    }

    /// <summary>
    /// 初始化全局 DBCAPI 上下文。已初始化则跳过。
    /// 上下文在进程内只初始化一次，不调用 sqlany_finalize。
    /// </summary>
    private static void EnsureContext()
    {
        lock (InitLock)
        {
            // Later callers return here; after a failed InitEx _context stays zero, so the next
            // reader tries again.
            if (_context != 0) return;

            (nint context, uint reportedVer) = SacApi.InitEx("BrideRo");

            // reportedVer is used only in the message.
            if (context == 0)
                throw new InvalidOperationException(
                    $"dbcapi 初始化失败（需要 sacapi 版本 >= 2，当前支持到 {reportedVer}）。" +
                    "请确认已安装 SQL Anywhere 17 客户端且 libdbcapi_r 可加载。"
                );
            _context = context;
        }
    }

    /// <summary>查询客户端版本。</summary>
    public static string? ClientVersion
    {
        get
        {
            // Null until some reader has initialized the context.
            if (_context == 0) return null;

            return SacApi.ClientVersionEx(_context);
        }
    }

#pragma warning disable CA1822 // 标记为 static, 本类操作完全由资源成员决定

    // ==========================================
    //  公开 API
    // ==========================================

    /// <summary>列出用户表名（排除系统表及 pbcat 开头的表）。
    /// 依次尝试 systable（排除 SYS 创建者）、systable 全部基表、sysobjects 用户表，
    /// 返回第一个得到非空结果的查询。
    /// </summary>
    public List<string> ListTableNames()
    {
        var result = new List<string>();

        string[] tryQueries =
          [
                    "SELECT table_name FROM systable WHERE table_type = 'BASE' AND USER_NAME(creator) <> " +
                    "'SYS' ORDER BY table_name",
                    "SELECT table_name FROM systable WHERE table_type = 'BASE' ORDER BY table_name",
                    "SELECT name FROM sysobjects WHERE type = 'U' ORDER BY name",
          ];

        Exception? firstError = null;
        // Queries run in order; one that throws or yields no names moves on to the next.
        foreach (var q in tryQueries)
        {
            // Clearing keeps names from a partly read, failed attempt out of the next one.
            result.Clear();
            try
            {
                using var stmt = new Statement(this, q);
                foreach (var values in stmt.ReadRows())
                {
                    // Empty rows and non-string values are skipped, and names starting with pbcat
                    // are dropped in any letter case.
                    if (values.Length == 0) continue;

                    // col 0 是 VARCHAR/CHAR
                    if (values[0] is string s && !s.StartsWith("pbcat", StringComparison.OrdinalIgnoreCase))
                        result.Add(s);
                }

                if (result.Count > 0) return result;
            }
            catch (Exception ex)
            {
                // Only the latest exception is kept; it is reported if any query threw and none
                // gave names.
                firstError = ex;
            }
        }

        if (firstError != null && result.Count == 0)
            throw new InvalidOperationException("列取表清单失败（SA10 兼容模式均已尝试）: " +
                                firstError.Message);

        // Reached with an empty list when every query ran without error but found no names.
        return result;
    }

    /// <summary>
    /// 带 out 列元数据的 SQL 查询：返回 IDisposableQuery（实现 IDisposable，可逐行读取），
    /// 隐藏了 sacapi 的 Statement 类型，调用方不需要了解 sacapi 类型。
    /// columns 通过 out 参数返回，使用在 dbf 查询中获取列头。
    ///
    /// 用法：
    ///   using var q = reader.Query("SELECT ...", out var cols);
    ///   foreach (var row in q.ReadRows()) { ... }
    /// 
    /// 与 <see cref="Query(string)"/>（只返回行值）互为补充。
    /// </summary>
    public IDisposableQuery Query(string sql, out SqlAnywhereColumn[] columns)
    {
        // Columns are known as soon as the statement executes, before any row is fetched.
        var stmt = new Statement(this, sql);
        columns = stmt.Columns;
        return stmt;
    }

    /// <summary>执行查询，返回每行每列的 object 值。</summary>
    public IEnumerable<object[]> Query(string sql)
    {
        // Iterator method: nothing runs until enumeration starts, and the statement is freed when
        // enumeration ends or the enumerator is disposed.
        using var stmt = new Statement(this, sql);
        foreach (var values in stmt.ReadRows())
            yield return values;
    }

    /// <summary>返回第一行第一列的值。</summary>
    public object? Scalar(string sql)
    {
        foreach (object[] values in Query(sql))
        {
            // Returning inside foreach disposes the enumerator, which frees the statement without
            // further fetches. Null covers no rows, zero columns and a SQL NULL alike.
            return values.Length > 0 ? values[0] : null;
        }
        return null;
    }

    /// <summary>执行 DML / DDL 语句。</summary>
    public bool ExecuteNoQuery(string sql)
    {
        try
        {
            // Success means ExecuteDirect returned a handle; the statement is freed right away.
            using var stmt = new Statement(this, sql, expectResultSet: false);
            return true;
        }
        catch (Exception ex)
        {
            // Failures are written to the console and reported as false rather than thrown.
            Console.WriteLine("[TallanexExecute] " + sql);
            Console.WriteLine("[TallanexExecute] " + ex.Message);
            return false;
        }
    }

    public DataTable QueryTable(string sql)
    {
        var table = new DataTable();
        bool columnsCreated = false;

        using var stmt = new Statement(this, sql);
        foreach (object[] values in stmt.ReadRows())
        {
            // Columns come from the metadata loaded at execution and are added on the first row.
            if (!columnsCreated)
            {
                // A repeated name is added with a null name, so DataTable gives that column a
                // generated default name.
                foreach (SqlAnywhereColumn col in stmt.Columns)
                    table.Columns.Add(table.Columns.Contains(col.Name) ? null : col.Name, typeof(object)); // 重名列（如 c.fname,c.fname）取默认列名
                columnsCreated = true;
            }
            // Each values array has one entry per column, so the row is filled by position.
            table.Rows.Add(values);
        }

        // An empty result still yields a table with its columns.
        if (!columnsCreated)
            foreach (var col in stmt.Columns)
                table.Columns.Add(table.Columns.Contains(col.Name) ? null : col.Name, typeof(object)); // 重名列（如 c.fname,c.fname）取默认列名
        return table;
    }

    internal nint Connection
    {
        get { return _connection; }
    }


#pragma warning restore CA1822 // 标记为 static

    // ==========================================
    //  IDisposable
    // ==========================================

    public void Dispose()
    {
        // The zero check makes a repeated Dispose a no-op.
        if (_connection != 0)
        {
            try
            {
                // Disconnect errors are ignored so the handle is still freed.
                SacApi.Disconnect(_connection);
            }
            catch { /* 关闭时忽略 */ }
            SacApi.FreeConnection(_connection);
            _connection = 0;
        }
    }

    /// <summary>
    /// Owns one native statement handle; _owner supplies the connection, from which error text is
    /// read.
    /// </summary>
    private sealed class Statement : IDisposableQuery
    {
        private nint _stmt;
        private readonly SqlAnywhereReader _owner;
        /// <summary>
        /// Stays empty when no columns are loaded, so such a statement reads rows with no values.
        /// </summary>
        public SqlAnywhereColumn[] Columns = [];

        internal Statement(SqlAnywhereReader owner, string sql, bool expectResultSet = true)
        {
            _owner = owner;
            _stmt = SacApi.ExecuteDirect(owner.Connection, sql);
            if (_stmt == 0)
            {
                throw new InvalidOperationException("SQL 执行失败: " + sql + "\n" +
                                    SacApi.GetError(owner.Connection));
            }
            // For commands, metadata is loaded only when the statement reports columns.
            if (expectResultSet)
                LoadColumns();
            else if (SacApi.NumCols(_stmt) > 0)
                LoadColumns();
        }

        private void LoadColumns()
        {
            int colCount = SacApi.NumCols(_stmt);
            Columns = new SqlAnywhereColumn[colCount];
            // Every column gets an entry even when its info can't be read, so indexes line up with
            // GetColumn.
            for (uint c = 0; c < colCount; c++)
            {
                if (SacApi.GetColumnInfo(_stmt, c, out var info))
                {
                    // A null name falls back to the index, e.g. column 2 becomes col2.
                    string name = Marshal.PtrToStringAnsi(info.name) ?? $"col{c}";
                    Columns[c] = new SqlAnywhereColumn(name, info.type, info.native_type,
                        info.precision, info.scale, info.max_size, info.nullable != 0);
                }
                else
                {
                    Columns[c] = new SqlAnywhereColumn($"col{c}", 0, 0, 0, 0,
                        UIntPtr.Zero, false);
                }
            }
        }

        public IEnumerable<object[]> ReadRows()
        {
            // Checked only when enumeration starts, because the iterator body is deferred.
            if (_stmt == 0) throw new ObjectDisposedException(nameof(Statement));
            int colCount = Columns.Length;

            while (SacApi.FetchNext(_stmt))
            {
                // A new array per row, so rows the caller keeps are not overwritten by later
                // fetches.
                var values = new object[colCount];
                for (uint c = 0; c < colCount; c++)
                {
                    var value = new SacApi.ASqlanyDataValue();
                    if (!SacApi.GetColumn(_stmt, c, ref value))
                    {
                        throw new InvalidOperationException(
                            $"读取第 {c} 列失败: " +
                            $"{SacApi.GetError(_owner.Connection)}");
                    }

                    // is_null 0 = 非空, not NULL
                    int isNull = value.is_null != 0 ? Marshal.ReadInt32(value.is_null) : 0;
                    // is_null points to an int flag, and a null pointer counts as not null; a set
                    // flag or a missing buffer gives null.
                    if (isNull != 0 || value.buffer == 0)
                    {
                        values[c] = null!;
                        continue;
                    }

                    // Fixed-size types use their size; variable ones read a size_t through the
                    // length pointer, e.g. a 5-byte string gives 5 and an Int32 gives 4. The cast
                    // to int is checked and throws on overflow.
                    int size = SizeOfForType(value.type);
                    int effective = size < 0
                        ? (value.length != 0 ? checked((int)Marshal.PtrToStructure<UIntPtr>(value.length).ToUInt64()) : 0)
                        : size;

                    // Unsigned types are returned as long, and any code outside the enum is read
                    // as a string.
                    values[c] = ((DBType)value.type) switch
                    {
                        DBType.String =>ReadString(value.buffer, effective),
                        DBType.Binary => ReadBytes(value.buffer, effective),
                        DBType.Double => ReadDouble(value.buffer),
                        DBType.Int64 => Marshal.ReadInt64(value.buffer),
                        DBType.UInt64=> Marshal.ReadInt64(value.buffer),
                        DBType.Int32 => Marshal.ReadInt32(value.buffer),
                        DBType.UInt32 => (long)Marshal.ReadInt32(value.buffer),
                        DBType.Int16=> Marshal.ReadInt16(value.buffer),
                        DBType.UInt16=> (long)Marshal.ReadInt16(value.buffer),
                        DBType.Int8=> (sbyte)Marshal.ReadByte(value.buffer),
                        DBType.UInt8=> (long)Marshal.ReadByte(value.buffer),
                       _ =>ReadString(value.buffer, effective),
                    };
                }
                yield return values;
            }
        }

        private static string ReadString(nint buffer, int len)
        {
            // A length of zero or less gives an empty string.
            if (len <= 0 || buffer == 0) return string.Empty;
            var raw = new byte[len];
            Marshal.Copy(buffer, raw, 0, len);
            try
            {
                // Strict UTF-8 throws on invalid bytes, which triggers the GBK fallback instead of
                // producing replacement characters.
                return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(raw);
            }
            catch (DecoderFallbackException)
            {
                // 非 UTF-8 数据回退 GBK（CodePage 936）
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                // Registering the code-page provider makes GBK available to Encoding.GetEncoding.
                return Encoding.GetEncoding("GBK").GetString(raw);
            }
        }

        private static byte[] ReadBytes(nint buffer, int len)
        {
            // A length of zero or less gives an empty array.
            if (len <= 0 || buffer == 0) return [];
            var raw = new byte[len];
            Marshal.Copy(buffer, raw, 0, len);
            return raw;
        }

        private static double ReadDouble(nint buffer)
        {
            // The 8 bytes are reinterpreted as a double's bit pattern, not converted numerically.
            long raw = Marshal.ReadInt64(buffer);
            return BitConverter.Int64BitsToDouble(raw);
        }

        public void Dispose()
        {
            // Zeroing the handle makes a repeated Dispose a no-op and makes a later ReadRows throw
            // ObjectDisposedException.
            if (_stmt != 0)
            {
                SacApi.FreeStmt(_stmt);
                _stmt = 0;
            }
        }

        // ===== 值读取辅助 =====

        private enum DBType
        {
            /// <summary>
            /// These numbers are matched against the native type code in value.type.
            /// </summary>
            Binary = 1,
            String = 2,
            Double = 3,
            Int64 = 4,
            UInt64 = 5,
            Int32 = 6,
            UInt32 = 7,
            Int16 = 8,
            UInt16 = 9,
            Int8 = 10,
            UInt8 = 11,
        }

        /// <summary>定长类型的字节数（-1 表示变长，长度取自 length）</summary>
        internal static int SizeOfForType(int type)
        {
            // Example: type 6 (Int32) gives 4; Binary, String and unknown codes give -1, so their
            // length is read from the value.
            return ((DBType)type) switch
            {
                DBType.Double or DBType.Int64 or DBType.UInt64 => 8,
                DBType.Int32 or DBType.UInt32 => 4,
                DBType.Int16 or DBType.UInt16 => 2,
                DBType.Int8 or DBType.UInt8 => 1,
                _ => -1
            };
        }
    }
}

/// <summary>列元数据：名称、数据类型、精度、可空。</summary>
public readonly record struct SqlAnywhereColumn(string Name, int Type, int NativeType,
    short Precision, short Scale, nuint MaxSize, bool Nullable);

/// <summary> 可释放、可逐行读取的查询结果。 </summary>
public interface IDisposableQuery: IDisposable
{
    /// <summary>
    /// Rows are fetched lazily from the open statement, so enumerate them before disposing.
    /// </summary>
    public  IEnumerable<object[]> ReadRows();
}
