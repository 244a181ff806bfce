using System;
using System.Data;
using Dapper;

namespace BrideRo.Net.Data
{
    /// <summary>
    /// 处理 SQLite 中 INTEGER 布尔值与 C# bool 类型之间的映射
    /// SQLite 不支持原生 BOOLEAN 类型，使用 INTEGER (0/1) 存储
    /// </summary>
    public class SqliteBooleanTypeHandler : SqlMapper.TypeHandler<bool?>
    {
        /// <summary>
        /// 设置参数值（C# bool -> SQLite INTEGER）
        /// </summary>
        public override void SetValue(IDbDataParameter parameter, bool? value)
        {
            // Null is written as DBNull so the column stores SQL NULL, not 0.
            parameter.Value = value.HasValue ? (value.Value ? 1 : 0) : DBNull.Value;
        }

        /// <summary>
        /// 读取结果值（SQLite INTEGER -> C# bool）
        /// 支持 SQLite 返回的 Int64、Int32、DBNull 等多种类型
        /// </summary>
        public override bool? Parse(object value)
        {
            // 处理 NULL 值
            if (value == null || value == DBNull.Value)
                return null;

            // 优先检查数值类型
            switch (value)
            {
                // SQLite INTEGER values usually arrive as Int64. Any non-zero value, such as 2 or
                // -1, reads as true.
                case long l:
                    return l != 0;
                case int i:
                    return i != 0;
                case bool b:
                    return b;
                default:
                    // 对于字符串等其他类型，回退到解析逻辑
                    if (bool.TryParse(value.ToString(), out var boolResult))
                        return boolResult;
                    // Convert.ToInt64 rounds to even, so 0.5 reads false and 1.5 true. Text such
                    // as "yes" throws FormatException.
                    return Convert.ToInt64(value) != 0;
            }
        }
    }
}
