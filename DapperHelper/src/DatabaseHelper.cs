/*
 * Extends IDbConnection with Dapper-based helpers for querying, paging, inserting, updating and
 * executing raw SQL, plus a string check that rejects text containing listed SQL keywords. The
 * insert and update helpers reflect over an entity's public properties to build the column list
 * and matching @-parameter names. The same entity, or list of entities, is then handed to Dapper,
 * which binds each parameter from the property of the same name. GetListData fills a ListData<T>
 * from a two-result-set query. Every method catches any failure and rethrows a new Exception with
 * a fixed message; all but CheckSqlInject keep the original as InnerException.
 */
using System.Collections;
using System.Data;
using System.Reflection;
using Dapper;
using System.Text;

namespace DapperHelper
{
    /// <summary>
    /// All members are extension methods, so callers write connection.GetData&lt;T&gt;(...) or
    /// text.CheckSqlInject() once the DapperHelper namespace is imported.
    /// </summary>
    public static class DatabaseHelper
    {
        /// <summary>
        /// 读取数据
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="ic">IDbConnection</param>
        /// <param name="sql">执行Sql</param>
        /// <param name="param">参数</param>
        /// <param name="transaction">事务对象</param>
        /// <param name="buffered">是否缓存查询结果</param>
        /// <param name="commandTimeout">超时时间（单位：秒）</param>
        /// <param name="commandType">CommandType</param>
        /// <returns>返回数据</returns>
        public static IEnumerable<T> GetData<T>(this IDbConnection ic, string sql, object? param = null, IDbTransaction? transaction = null, bool buffered = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                // With buffered false, Dapper reads rows only as the caller enumerates them.
                // Errors raised at that point surface after this method has returned, so this
                // catch does not wrap them.
                return ic.Query<T>(sql, param, transaction, buffered, commandTimeout, commandType);
            }
            catch (Exception ex)
            {
                // The wrapper has the general Exception type, so callers cannot tell failures
                // apart by exception type; they must inspect InnerException.
                throw new Exception("读取数据失败！", ex);
            }
        }

        /// <summary>
        /// 读取数据
        /// </summary>
        /// <typeparam name="T">数据类型</typeparam>
        /// <param name="ic">IDbConnection</param>
        /// <param name="sql">执行Sql</param>
        /// <param name="param">参数</param>
        /// <param name="transaction">事务对象</param>
        /// <param name="commandTimeout">超时时间（单位：秒）</param>
        /// <param name="commandType">CommandType</param>
        /// <returns>返回数据</returns>
        public static ListData<T> GetListData<T>(this IDbConnection ic, string sql, object? param = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                var result = new ListData<T>();
                // The SQL must yield two result sets in this order: first a single integer count,
                // then the rows, for example a COUNT query followed by a page query. The reader is
                // disposed when the method exits.
                using var data = ic.QueryMultiple(sql, param, transaction, commandTimeout, commandType);
                // The count set must be read first because the grid reader only moves forward.
                // Single throws when that set has zero rows or more than one, and the error is
                // wrapped below.
                result.TotalCount = data.Read<int>().Single();
                // Read buffers by default, so the rows are already materialized when the using
                // declaration disposes the reader at return.
                result.Data = data.Read<T>();
                return result;
            }
            catch (Exception ex)
            {
                throw new Exception("读取数据失败！", ex);
            }
        }

        /// <summary>
        /// 插入数据
        /// </summary>
        /// <param name="ic">IDbConnection</param>
        /// <param name="data">实体</param>
        /// <param name="notUpdateKey">排除列</param>
        /// <param name="transaction">事务对象</param>
        /// <param name="commandTimeout">超时时间（单位：秒）</param>
        /// <param name="commandType">CommandType</param>
        /// <returns>受影响的行数</returns>
        public static int InsertData(this IDbConnection ic, object data, List<string>? notUpdateKey = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                // A null entity returns 0 without sending anything to the connection.
                if (data == null)
                {
                    return 0;
                }
                else
                {
                    // GetProperties returns every public property of the runtime type, inherited
                    // ones included. Column names and parameter names are taken from the same
                    // loop, so they stay paired whatever order the properties come in.
                    var props = data.GetType().GetProperties();
                    var InsertKey = "";
                    var InsertValue = "";
                    foreach (PropertyInfo prop in props)
                    {
                        // A null or empty exclusion list keeps every property. Names are matched
                        // with List.Contains, so "id" does not exclude a property named Id.
                        if (notUpdateKey == null || notUpdateKey.Count <= 0 || !notUpdateKey.Contains(prop.Name))
                        {
                            InsertKey += prop.Name + ",";
                            InsertValue += "@" + prop.Name + ",";
                        }
                    }
                    InsertKey = InsertKey.TrimEnd(',') ?? "";
                    InsertValue = InsertValue.TrimEnd(',') ?? "";
                    // The table name is the runtime class name. For a class User with Id and Name
                    // and an exclusion list of ["Id"], this produces INSERT INTO User (Name)
                    // VALUES(@Name). If every property is excluded, both lists are empty and the
                    // statement reads ().
                    var sql = $"INSERT INTO {data.GetType().Name} ({InsertKey}) VALUES({InsertValue})";
                    // Dapper takes the values for @Name and the other parameters from the matching
                    // properties of data.
                    return ic.Execute(sql, data, transaction, commandTimeout, commandType);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("插入数据失败！", ex);
            }
        }

        /// <summary>
        /// 插入数据
        /// </summary>
        /// <param name="ic">IDbConnection</param>
        /// <param name="data">实体</param>
        /// <param name="table">表名</param>
        /// <param name="notUpdateKey">排除列</param>
        /// <param name="transaction">事务对象</param>
        /// <param name="commandTimeout">超时时间（单位：秒）</param>
        /// <param name="commandType">CommandType</param>
        /// <returns>受影响的行数</returns>
        public static int InsertData(this IDbConnection ic, object data, string table, List<string>? notUpdateKey = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                if (data == null)
                {
                    return 0;
                }
                else
                {
                    var props = data.GetType().GetProperties();
                    var InsertKey = "";
                    var InsertValue = "";
                    foreach (PropertyInfo prop in props)
                    {
                        if (notUpdateKey == null || notUpdateKey.Count <= 0 || !notUpdateKey.Contains(prop.Name))
                        {
                            InsertKey += prop.Name + ",";
                            InsertValue += "@" + prop.Name + ",";
                        }
                    }
                    InsertKey = InsertKey.TrimEnd(',') ?? "";
                    InsertValue = InsertValue.TrimEnd(',') ?? "";
                    // Identical to the overload above, except that the caller's table string is
                    // inserted into the statement as given, in place of the class name.
                    var sql = $"INSERT INTO {table} ({InsertKey}) VALUES({InsertValue})";
                    return ic.Execute(sql, data, transaction, commandTimeout, commandType);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("插入数据失败！", ex);
            }
        }

        /// <summary>
        /// 插入数据
        /// </summary>
        /// <param name="ic">IDbConnection</param>
        /// <param name="data">实体</param>
        /// <param name="notUpdateKey">排除列</param>
        /// <param name="transaction">事务对象</param>
        /// <param name="commandTimeout">超时时间（单位：秒）</param>
        /// <param name="commandType">CommandType</param>
        /// <param name="ignore">是否忽略重复</param>
        /// <returns>受影响的行数</returns>
        public static int InsertData(this IDbConnection ic, IList data, List<string>? notUpdateKey = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, bool ignore = false)
        {
            try
            {
                // A null or empty list returns 0. The check must come first because data[0] is
                // read below.
                if (data == null || data.Count == 0)
                {
                    return 0;
                }
                else
                {
                    // The column list and the table name come only from the first element. A null
                    // first element throws here and is wrapped, and every later element is bound
                    // against these same parameter names.
                    var props = data[0].GetType().GetProperties();
                    var InsertKey = "";
                    var InsertValue = "";
                    foreach (PropertyInfo prop in props)
                    {
                        if (notUpdateKey == null || notUpdateKey.Count <= 0 || !notUpdateKey.Contains(prop.Name))
                        {
                            InsertKey += prop.Name + ",";
                            InsertValue += "@" + prop.Name + ",";
                        }
                    }
                    InsertKey = InsertKey.TrimEnd(',') ?? "";
                    InsertValue = InsertValue.TrimEnd(',') ?? "";
                    // When ignore is false, the null interpolates as nothing, giving "INSERT
                    // INTO"; when it is true, the statement starts INSERT IGNORE INTO.
                    var sql = $"INSERT {(ignore ? "IGNORE" : null)} INTO {data[0].GetType().Name} ({InsertKey}) VALUES({InsertValue})";
                    // Because the list is passed as the parameter object, Dapper runs the
                    // statement once per element and returns the sum of the affected rows.
                    return ic.Execute(sql, data, transaction, commandTimeout, commandType);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("插入数据失败！", ex);
            }
        }

        /// <summary>
        /// 批量插入数据
        /// </summary>
        /// <param name="ic">IDbConnection</param>
        /// <param name="data">实体</param>
        /// <param name="table">表名</param>
        /// <param name="notUpdateKey">排除列</param>
        /// <param name="transaction">事务对象</param>
        /// <param name="commandTimeout">超时时间（单位：秒）</param>
        /// <param name="commandType">CommandType</param>
        /// <param name="ignore">是否忽略重复</param>
        /// <returns>受影响的行数</returns>
        public static int InsertData(this IDbConnection ic, IList data, string table, List<string>? notUpdateKey = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, bool ignore = false)
        {
            try
            {
                if (data == null || data.Count == 0)
                {
                    return 0;
                }
                else
                {
                    var props = data[0].GetType().GetProperties();
                    var InsertKey = "";
                    var InsertValue = "";
                    foreach (PropertyInfo prop in props)
                    {
                        if (notUpdateKey == null || notUpdateKey.Count <= 0 || !notUpdateKey.Contains(prop.Name))
                        {
                            InsertKey += prop.Name + ",";
                            InsertValue += "@" + prop.Name + ",";
                        }
                    }
                    InsertKey = InsertKey.TrimEnd(',') ?? "";
                    InsertValue = InsertValue.TrimEnd(',') ?? "";
                    // Same per-element execution as the overload above, but the table name is the
                    // caller's string instead of the first element's class name.
                    var sql = $"INSERT {(ignore ? "IGNORE" : null)} INTO {table} ({InsertKey}) VALUES({InsertValue})";
                    return ic.Execute(sql, data, transaction, commandTimeout, commandType);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("插入数据失败！", ex);
            }
        }

        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="ic">IDbConnection</param>
        /// <param name="data">实体</param>
        /// <param name="dataType">数据类型</param>
        /// <param name="where">Where</param>
        /// <param name="notUpdateKey">排除列</param>
        /// <param name="transaction">事务对象</param>
        /// <param name="commandTimeout">超时时间（单位：秒）</param>
        /// <param name="commandType">CommandType</param>
        /// <returns>影响行数</returns>
        public static int UpdateData(this IDbConnection ic, object data, Type dataType, string @where, List<string>? notUpdateKey = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                // Columns come from dataType rather than from data's runtime type, and the table
                // name is dataType.Name. Each property of dataType that is not excluded needs a
                // same-named member on data for Dapper to bind.
                var props = dataType.GetProperties();
                var updateSql = new StringBuilder();
                updateSql.AppendLine($"UPDATE {dataType.Name} SET");
                var setList = new List<string>();
                foreach (var prop in props)
                {
                    if (notUpdateKey == null || notUpdateKey.Count <= 0 || !notUpdateKey.Contains(prop.Name))
                    {
                        // Each entry has the form Column=@Column. For example, User with Id and
                        // Name, excluding Id, gives Name=@Name.
                        setList.Add($"{prop.Name}=@{prop.Name}");
                    }
                }
                updateSql.AppendLine(string.Join(",", setList));
                // The where text is appended after the SET list with no WHERE keyword added, so
                // the caller supplies it, for example "WHERE Id=@Id". An empty string leaves the
                // statement with no filter, so every row is set.
                updateSql.AppendLine($" {where}");
                // Parameters used in the where clause also bind from data. An excluded key such as
                // Id can therefore still be referenced as @Id to select the row.
                return ic.Execute(updateSql.ToString(), data, transaction, commandTimeout, commandType);
            }
            catch (Exception ex)
            {
                throw new Exception("更新数据失败！", ex);
            }
        }

        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="ic">IDbConnection</param>
        /// <param name="data">实体</param>
        /// <param name="tableName">表名</param>
        /// <param name="where">Where</param>
        /// <param name="notUpdateKey">排除列</param>
        /// <param name="transaction">事务对象</param>
        /// <param name="commandTimeout">超时时间（单位：秒）</param>
        /// <param name="commandType">CommandType</param>
        /// <returns>影响行数</returns>
        public static int UpdateData(this IDbConnection ic, object data, string tableName, string @where, List<string>? notUpdateKey = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                // Columns here come from data's runtime type, unlike the overload that takes a
                // Type.
                var props = data.GetType().GetProperties();
                var updateSql = new StringBuilder();
                updateSql.AppendLine($"UPDATE {tableName} SET");
                var setList = new List<string>();
                foreach (var prop in props)
                {
                    if (notUpdateKey == null || notUpdateKey.Count <= 0 || !notUpdateKey.Contains(prop.Name))
                    {
                        setList.Add($"{prop.Name}=@{prop.Name}");
                    }
                }
                updateSql.AppendLine(string.Join(",", setList));
                updateSql.AppendLine($" {where}");
                return ic.Execute(updateSql.ToString(), data, transaction, commandTimeout, commandType);
            }
            catch (Exception ex)
            {
                throw new Exception("更新数据失败！", ex);
            }
        }

        /// <summary>
        /// 更新数据
        /// </summary>
        /// <param name="ic">IDbConnection</param>
        /// <param name="data">实体</param>
        /// <param name="tableName">表名</param>
        /// <param name="where">Where</param>
        /// <param name="notUpdateKey">排除列</param>
        /// <param name="transaction">事务对象</param>
        /// <param name="commandTimeout">超时时间（单位：秒）</param>
        /// <param name="commandType">CommandType</param>
        /// <param name="ignore">是否忽略重复</param>
        /// <returns>影响行数</returns>
        public static int UpdateData(this IDbConnection ic, IList data, string tableName, string @where, List<string>? notUpdateKey = null, IDbTransaction? transaction = null, int? commandTimeout = null, CommandType? commandType = null, bool ignore = false)
        {
            try
            {
                // A null or empty list returns 0 before data[0] is read.
                if (data == null || data.Count == 0)
                {
                    return 0;
                }
                else
                {
                    var props = data[0].GetType().GetProperties();
                    var updateSql = new StringBuilder();
                    // When ignore is true, the statement becomes UPDATE IGNORE tableName SET;
                    // otherwise the null adds nothing.
                    updateSql.AppendLine($"UPDATE {(ignore ? "IGNORE" : null)} {tableName} SET");
                    var setList = new List<string>();
                    foreach (var prop in props)
                    {
                        if (notUpdateKey == null || notUpdateKey.Count <= 0 || !notUpdateKey.Contains(prop.Name))
                        {
                            setList.Add($"{prop.Name}=@{prop.Name}");
                        }
                    }
                    updateSql.AppendLine(string.Join(",", setList));
                    updateSql.AppendLine($" {where}");
                    // Dapper executes the UPDATE once for each element, binding both the SET
                    // values and any where parameters from that element, and sums the affected
                    // rows.
                    return ic.Execute(updateSql.ToString(), data, transaction, commandTimeout, commandType);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("更新数据失败！", ex);
            }
        }

        /// <summary>
        /// 执行
        /// </summary>
        /// <param name="ic">IDbConnection</param>
        /// <param name="sql">执行Sql</param>
        /// <param name="param">参数</param>
        /// <param name="transaction">事务对象</param>
        /// <param name="buffered">是否缓存查询结果</param>
        /// <param name="commandTimeout">超时时间（单位：秒）</param>
        /// <param name="commandType">CommandType</param>
        /// <returns>返回结果</returns>
        public static int Execute(this IDbConnection ic, string sql, object? param = null, IDbTransaction? transaction = null, bool buffered = true, int? commandTimeout = null, CommandType? commandType = null)
        {
            try
            {
                // The call names Dapper's SqlMapper explicitly. An extension-style ic.Execute with
                // fewer arguments could resolve to this method itself. The buffered argument is
                // not passed on.
                return SqlMapper.Execute(ic, sql, param, transaction, commandTimeout, commandType);
            }
            catch (Exception ex)
            {
                throw new Exception("操作数据失败！", ex);
            }
        }

        /// <summary>
        /// 检测SQL注入
        /// </summary>
        /// <param name="sql">Sql语句</param>
        /// <returns>Sql</returns>
        public static string CheckSqlInject(this string sql)
        {
            try
            {
                // Null, empty or whitespace-only input returns an empty string instead of
                // throwing.
                if (string.IsNullOrWhiteSpace(sql))
                {
                    return "";
                }
                // The text is upper-cased and split on spaces, =, parentheses, !, dot, quote, tab,
                // line breaks, semicolon, /, *, - and #. Keywords are then matched as whole
                // tokens, so ORDER does not match OR.
                string[] words = sql.ToUpper().Split(new char[] { ' ', '=', '(', ')', '!', '.', '\'', '\t', '\r', '\n', ';', '/', '*', '-', '#' });
                // Text without any separator splits into a single token and is returned unchanged,
                // even if that token is a keyword such as SELECT.
                if (words.Length > 1)
                {
                    // For example, "id=5" splits into ID and 5 and is returned, while "a OR b"
                    // contains the token OR and is rejected. Any semicolon is rejected outright.
                    if (sql.Contains(';') || words.Contains("AND") || words.Contains("OR") || words.Contains("NOT") || words.Contains("SELECT") || words.Contains("WHERE") || words.Contains("AS") || words.Contains("IS") || words.Contains("EXCEPT") || words.Contains("UNION") || words.Contains("BETWEEN") || words.Contains("CAST") || words.Contains("FROM"))
                    {
                        // This bare exception only serves to reach the catch below, which replaces
                        // it.
                        throw new Exception();
                    }
                }
                return sql;
            }
            catch (Exception)
            {
                // Every failure in this method is reported with the same message and with no inner
                // exception, so the caller cannot see which token caused the rejection.
                throw new Exception("当前参数无法识别，已停止执行！");
            }
        }
    }
}
