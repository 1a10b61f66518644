/*
 * Builds and runs SQL for schema management and simple row operations over any ADO.NET
 * DbConnection, and picks a provider-specific subclass from a configured provider name. Schema
 * methods such as CreateOrUpdateTable, CreateTable and UpdateTable read the connection's GetSchema
 * collections (Tables, Columns, Indexes) to see what already exists. They then run DDL built by
 * the Generate* methods, whose quoting, type mapping and column layout come from virtual members
 * that subclasses can replace. Insert, update and delete build parameterized text whose parameter
 * names are "@" plus the column name, with an "org" suffix for WHERE values. Nearly every method
 * that talks to the database opens the connection only when it is not already open and closes it
 * in finally only if it opened it, so a caller that keeps a connection open across calls keeps it
 * open. The generic DbTool layer adds overloads typed by connection, command and transaction that
 * all end in the same RunSqlCommand.
 */
namespace X.CommLib.DbTools {
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data;
    using System.Data.Common;
    using System.IO;
    using X.CommLib.Miscellaneous;
    using X.CommLib.Office;

    /// <summary>
    /// 数据库工具集
    /// 
    /// 参考链接：
    /// http://www.sqlite.org/lang_createtable.html
    /// http://www.sqlite.org/datatype3.html
    /// http://www.sqlite.org/autoinc.html
    /// http://www.sqlite.org/lang_insert.html
    /// http://www.sqlite.org/lang_update.html
    /// http://www.sqlite.org/lang_droptable.html
    /// http://www.sqlite.org/lang_createindex.html
    /// </summary>
    public class DbHelper
    {
        /// <summary>
        /// Callback that RunSqlCommand hands a newly created command, already tied to the
        /// connection and to any transaction; whatever the callback returns becomes RunSqlCommand's
        /// result.
        /// </summary>
        public delegate T RunSqlCommandHandle<out T>(DbCommand command);

        #region static_method
        /// <summary>
        /// 从配置中创建相应数据库操作工具
        /// </summary>
        /// <param name="connName">数据连接名称，DbConn或相应的名称</param>
        /// <param name="configPath">配置文件位置，没有特别指定则使用缺省路径</param>
        /// <returns></returns>
        public static DbHelper CreateDbHelperFromConfig(string connName, string configPath = null)
        {
            // Only the provider name of the named connection string is used; the connection string
            // itself is not kept, so a connection must still be created separately, for example
            // with CreateConnectionFromConfig.
            var connectionString = GetConnectionString(connName, configPath);
            var providerName = connectionString.ProviderName;
            return CreateDbHelperFromProviderName(providerName);
        }

        /// <summary>
        /// 从提供者名称创建数据库工具
        /// </summary>
        /// <param name="providerName"></param>
        /// <returns></returns>
        public static DbHelper CreateDbHelperFromProviderName(string providerName)
        {
            // Only the last dot-separated segment picks the tool, compared in lower case:
            // "System.Data.OleDb" gives "oledb", and any name ending in ".MySqlClient" gives
            // "mysqlclient"; a name with no dot is used whole.
            var nameParts = providerName.Split('.');
            var lastPart = nameParts[nameParts.Length - 1];
            switch (lastPart.ToLower())
            {
                case "mysqlclient":
                    {
                        return new MysqlDbTool();
                    }
                case "oledb":
                    {
                        return new OleDbTool();
                    }
            }
            // Any other last segment, for example the one in "System.Data.SqlClient", ends here
            // with NotSupportedException naming the full provider.
            throw new NotSupportedException(string.Format("不支持在数据库类型：{0}", providerName));
        }

        /// <summary>
        /// Debug dump that writes the title, then a tab-separated header of name[type] for each
        /// column, then one tab-separated line per row built from each value's ToString, so DBNull
        /// values print as empty text.
        /// </summary>
        public static void ShowUserTableInfo(string title, DataTable dataTable)
        {

            Console.WriteLine(title);
            var columnTexts = new List<string>();
            foreach (DataColumn dataColumn in dataTable.Columns)
            {
                columnTexts.Add(string.Format("{0}[{1}]", dataColumn.ColumnName, dataColumn.DataType));
            }
            Console.WriteLine(string.Join("\t", columnTexts));

            foreach (DataRow r in dataTable.Rows)
            {
                var values = new List<string>();
                foreach (DataColumn c in dataTable.Columns)
                {
                    values.Add(r[c].ToString());
                }
                Console.WriteLine(string.Join("\t", values));
            }
        }
        #endregion static_method

        #region public
        /// <summary>
        /// 清空用户表所有数据
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="tableName"></param>
        public void CleanTable(DbConnection connection, string tableName)
        {
            // A missing table raises FileNotFoundException with the table name as its FileName,
            // and no SQL is sent.
            var tableIsExist = UserTableIsExist(connection, tableName);
            if (!tableIsExist)
            {
                throw new FileNotFoundException(string.Format("用户表'{0}'不存在", tableName), tableName);
            }

            // A DELETE with no WHERE removes every row but keeps the table and its columns; no
            // transaction is passed, so it runs on its own.
            var commandSql = string.Format("DELETE From {0};", FormatColumnName(tableName));
            ExecuteNonQuery(connection, commandSql);
        }

        /// <summary>
        /// Its long type maps to INTEGER in GetSqlDataTypeString, which is the only mapped type
        /// that GenerateCreateAutoIncrementColumnSql accepts, so this column passes that check.
        /// </summary>
        public DataColumn CreateAutoincrementDataColumn(string columnName)
        {
            var column = new DataColumn(columnName)
            {
                DataType = typeof(long),
                AutoIncrement = true,
                Unique = true,
                AllowDBNull = false
            };
            return column;
        }

        /// <summary>
        /// 从配置中创建相应数据连接
        /// </summary>
        /// <param name="connName">数据连接名称，DbConn或相应的名称</param>
        /// <param name="configPath">配置文件位置，没有特别指定则使用缺省路径</param>
        /// <returns></returns>
        public virtual DbConnection CreateConnectionFromConfig(string connName, string configPath = null)
        {
            // Unlike CreateDbHelperFromConfig, this resolves a factory through
            // DbProviderFactories, so the provider must be registered there; the connection comes
            // back closed, leaving the opening to the caller or to the open-if-needed helpers.
            var connectionString = GetConnectionString(connName, configPath);
            var providerName = connectionString.ProviderName;
            var factory = DbProviderFactories.GetFactory(providerName);
            var connection = factory.CreateConnection();
            // A factory's CreateConnection may return null; that case becomes
            // NotSupportedException naming the provider.
            if (connection == null)
            {
                throw new NotSupportedException(string.Format("无法从{0}创建数据连接", providerName));
            }
            connection.ConnectionString = connectionString.ConnectionString;
            return connection;
        }

        public virtual DataColumn CreateDataColumn(string columnName, Type columnType, object defaultValue = null,
                                                   bool? allowDbNull = null, int? maxLenght = null, bool unique = false, bool autoIncrement = false)
        {
            // A Nullable type is replaced by its underlying type, for example typeof(int?) becomes
            // typeof(int), and whether nulls are allowed is then set only through allowDbNull.
            if (columnType.IsGenericType && columnType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                columnType = columnType.GetGenericArguments()[0];
            }

            var column = new DataColumn(columnName)
            {
                DataType = columnType,
                AutoIncrement = autoIncrement,
                Unique = unique
            };
            // Null arguments leave the DataColumn defaults in place (DBNull default, AllowDBNull
            // true, MaxLength -1), which later make GenerateCreateColumnSql leave out DEFAULT, NOT
            // NULL and the length.
            if (defaultValue != null)
            {
                column.DefaultValue = defaultValue;
            }
            if (allowDbNull != null)
            {
                column.AllowDBNull = allowDbNull.GetValueOrDefault();
            }
            if (maxLenght != null)
            {
                column.MaxLength = maxLenght.GetValueOrDefault();
            }
            return column;
        }

        /// <summary>
        /// 创建非唯一索引
        /// </summary>
        /// <remarks>若索引已存在则返回否则返回true</remarks>
        /// <param name="connection"></param>
        /// <param name="indexName"></param>
        /// <param name="tableName"></param>
        /// <param name="columnNames"></param>
        /// <param name="transaction"></param>
        /// <returns>如果指定索引已存在则返回真否则返回假</returns>
        public bool CreateIndex(DbConnection connection, string indexName, string tableName, string[] columnNames, DbTransaction transaction = null)
        {
            // Passes unique = false explicitly, because GenerateCreateIndexSql produces a UNIQUE
            // index when that argument is omitted.
            return CreateIndex(connection, indexName, tableName, columnNames, false, transaction);
        }

        /// <summary>
        /// 创建索引
        /// </summary>
        /// <remarks>若索引已存在则返回否则返回true</remarks>
        /// <param name="connection"></param>
        /// <param name="indexName"></param>
        /// <param name="tableName"></param>
        /// <param name="columnNames"></param>
        /// <param name="unique">指定列值必须唯一</param>
        /// <param name="transaction"></param>
        /// <returns>如果指定索引已存在则返回真否则返回假</returns>
        public bool CreateIndex(DbConnection connection, string indexName, string tableName, string[] columnNames, bool unique, DbTransaction transaction = null)
        {
            // An index name found anywhere in the Indexes collection, on any table, returns false
            // and runs nothing; true means the CREATE INDEX statement was run.
            if (UserIndexIsExist(connection, indexName))
            {
                return false;
            }

            var commandSql = GenerateCreateIndexSql(indexName, tableName, columnNames, unique);
            ExecuteNonQuery(connection, commandSql, transaction);
            return true;
        }

        /// <summary>
        /// 创建或者更新表
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="tableName"></param>
        /// <param name="columns"></param>
        /// <param name="primaryKeyNames"></param>
        /// <param name="transaction"></param>
        public void CreateOrUpdateTable(DbConnection connection, string tableName,
            DataColumn[] columns, string[] primaryKeyNames, DbTransaction transaction = null)
        {
            // Opening once here lets the existence check and every DDL statement after it share
            // one open connection, since each nested helper sees it open and leaves it alone.
            var needOpenConnection = this.NeedOpenConnection(connection);
            if (needOpenConnection)
            {
                connection.Open();
            }

            try
            {
                // A missing table is created with every column and the primary key; an existing
                // one only gains the columns it lacks, and the type, nullability or key of a
                // column that already exists is not changed.
                if (!UserTableIsExist(connection, tableName))
                {
                    // attachContent is empty, so no text is appended after the column list.
                    CreateTable(connection, tableName, columns, primaryKeyNames, string.Empty, transaction);
                }
                else
                {
                    UpdateTable(connection, tableName, columns, transaction);
                }
            }
            finally
            {
                if (needOpenConnection)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// 创建表
        /// </summary>
        /// <remarks>若表已存在则返回否则返回true</remarks>
        /// <param name="connection"></param>
        /// <param name="tableName"></param>
        /// <param name="columns"></param>
        /// <param name="primaryKeyNames"></param>
        /// <param name="attachContent"></param>
        /// <param name="transaction"></param>
        /// <returns>如果指定表已存在则返回真否则返回假</returns>
        public virtual bool CreateTable(DbConnection connection, string tableName, DataColumn[] columns, string[] primaryKeyNames = null, string attachContent = "", DbTransaction transaction = null)
        {
            // An existing table returns false and is left untouched, even when its columns differ
            // from the ones given.
            if (UserTableIsExist(connection, tableName))
            {
                return false;
            }

            var columnSqls = GenerateCreateColumnsSql(columns, primaryKeyNames);
            // Column clauses are joined with a comma and a newline; for an autoincrement Id and a
            // non-null string Name of length 64 the text is roughly "Create TABLE [T] ( [Id]
            // INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL,\n[Name] TEXT(64)  NOT NULL ) ;" with
            // attachContent placed just before the semicolon.
            var commandSql = string.Format("Create TABLE {0} ( {1} ) {2};", FormatColumnName(tableName), string.Join(string.Format(",{0}", Environment.NewLine), columnSqls), attachContent);
            ExecuteNonQuery(connection, commandSql, transaction);
            return true;
        }

        /// <summary>
        /// 删除指定数据
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="tableName"></param>
        /// <param name="where"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public int DeleteTableData(DbConnection connection, string tableName, IDictionary<string, object> where, DbTransaction transaction = null)
        {
            // WHERE parameters are named "@<column>org"; for example where {Id: 5} gives "Delete
            // From [T]  Where [Id] = @Idorg ;" with @Idorg bound to 5, and a null or empty where
            // leaves out the WHERE clause, so every row is deleted.
            return RunSqlCommand(connection, command =>
                {
                    var commandTexts = new List<string> { string.Format("Delete From {0} ", FormatColumnName(tableName)) };
                    if (where != null && where.Count > 0)
                    {
                        var cond = BuilderUpdateColumnNames(where, "org");
                        commandTexts.Add(string.Format("Where {0}", string.Join(" And ", cond)));
                    }
                    command.CommandText = string.Format("{0} ;", string.Join(" ", commandTexts.ToArray()));
                    command.Transaction = transaction;
                    // Condition parameters are bound only when there are conditions.
                    if (where != null)
                    {
                        SetCommandParameters(command, where, "org");
                    }
                    return command.ExecuteNonQuery();
                });
        }

        /// <summary>
        /// 删除表
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="tableName"></param>
        public void DeleteTalbe(DbConnection connection, string tableName)
        {
            // There is no existence check, so a missing table fails with the provider's own error,
            // unlike CleanTable.
            var commandSql = string.Format("DROP TABLE  {0};", this.FormatColumnName(tableName));
            ExecuteNonQuery(connection, commandSql);
        }

        /// <summary>
        /// 执行非查询命令
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="commandSql"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public int ExecuteNonQuery(DbConnection connection, string commandSql, DbTransaction transaction = null)
        {
            // Only the command text is set here; RunSqlCommand has already attached the
            // transaction before this lambda runs.
            return RunSqlCommand(connection, command =>
                {
                    command.CommandText = commandSql;
                    return command.ExecuteNonQuery();
                }, transaction);
        }

        /// <summary>
        /// 执行标量命令
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="commandSql"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public object ExecuteScalar(DbConnection connection, string commandSql, DbTransaction transaction = null)
        {
            // Returns the first column of the first row as the provider gives it, so the result
            // may be null for an empty result set, or DBNull.
            return RunSqlCommand(connection, command =>
                {
                    command.CommandText = commandSql;
                    return command.ExecuteScalar();
                }, transaction);
        }

        /// <summary>
        /// 执行标量命令
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="commandSql"></param>
        /// <param name="connection"></param>
        /// <param name="transaction"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public T ExecuteScalar<T>(string commandSql, DbConnection connection, DbTransaction transaction = null, T defaultValue = default(T))
        {
            // The argument order differs from the non-generic overload, with the SQL first and the
            // connection second; the raw scalar and defaultValue are handed to the Convert
            // extension.
            return this.ExecuteScalar(connection, commandSql, transaction).Convert(defaultValue);
        }

        /// <summary>
        /// 格式化字段名
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public virtual string FormatColumnName(string columnName)
        {
            // The same square-bracket quoting is used for table, index and column names throughout
            // this class, for example "Order" becomes "[Order]"; subclasses override this for
            // other quoting styles.
            return String.Format("[{0}]", columnName);
        }

        /// <summary>
        /// 生成添加列脚本
        /// </summary>
        /// <param name="columns"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string[] GenerateAddColumnsSql(DataColumn[] columns, string tableName)
        {
            // Each column definition, built as for CREATE TABLE, goes into its own "ALTER TABLE
            // ... ADD COLUMN" statement with no trailing semicolon, so the statements are run one
            // at a time, as UpdateTable does.
            var columnSqls = Array.ConvertAll(columns, GenerateCreateColumnSql);
            return Array.ConvertAll(columnSqls, sql => string.Format("ALTER TABLE {0} ADD COLUMN  {1}", FormatColumnName(tableName), sql));
        }

        /// <summary>
        /// 生成创建列修改脚本
        /// </summary>
        /// <param name="columns"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public string[] GenerateAlterColumnsSql(DataColumn[] columns, string tableName)
        {
            // Same shape as GenerateAddColumnsSql, using ALTER COLUMN with the full column
            // definition.
            var columnSqls = Array.ConvertAll(columns, GenerateCreateColumnSql);
            return Array.ConvertAll(columnSqls, sql => string.Format("ALTER TABLE {0} ALTER COLUMN  {1}", FormatColumnName(tableName), sql));
        }

        /// <summary>
        /// 生成创建列脚本
        /// </summary>
        /// <param name="column"></param>
        /// <returns></returns>
        public string GenerateCreateColumnSql(DataColumn column)
        {
            // The type is mapped before the branch, so an unsupported type throws even for an
            // autoincrement column.
            var dataType = GetSqlDataTypeString(column);
            if (column.AutoIncrement)
            {
                // An autoincrement column ignores AllowDBNull, Unique, MaxLength and DefaultValue
                // and gets its definition from the virtual GenerateCreateAutoIncrementColumnSql.
                return GenerateCreateAutoIncrementColumnSql(column);
            }
            // A MaxLength of -1, the DataColumn default, adds no length suffix; see the protected
            // overload.
            return GenerateCreateColumnSql(column.ColumnName, dataType, column.AllowDBNull, column.Unique, column.MaxLength,
                                           column.DefaultValue);
        }

        /// <summary>
        /// 生成创建列脚本
        /// </summary>
        /// <param name="columns"></param>
        /// <param name="primaryKeyNames"></param>
        /// <returns></returns>
        public virtual string[] GenerateCreateColumnsSql(DataColumn[] columns, string[] primaryKeyNames = null)
        {
            // The primary key clause is added as the last element, so it follows every column
            // definition in the CREATE TABLE list; a null or empty key list adds nothing.
            var columnSqls = new List<string>(Array.ConvertAll(columns, GenerateCreateColumnSql));
            if (primaryKeyNames != null && primaryKeyNames.Length > 0)
            {
                columnSqls.Add(GenerateCreatePrimaryKeySql(primaryKeyNames));
            }
            return columnSqls.ToArray();
        }

        /// <summary>
        /// 生成创建索引脚本
        /// </summary>
        /// <param name="indexName"></param>
        /// <param name="tableName"></param>
        /// <param name="columnNames"></param>
        /// <param name="unique">指定列值必须唯一</param>
        /// <returns></returns>
        public string GenerateCreateIndexSql(string indexName, string tableName, string[] columnNames, bool unique = true)
        {
            var formattedColumnNames = Array.ConvertAll(columnNames, FormatColumnName);
            var columnNamesText = string.Join(", ", formattedColumnNames);
            // For index IX on table T with columns {A, B} and unique true this gives "CREATE
            // UNIQUE INDEX [IX] On [T] ( [A], [B] ) ;"; with unique false the keyword slot is
            // empty, which leaves a double space.
            return string.Format("CREATE {3} INDEX {0} On {1} ( {2} ) ;", FormatColumnName(indexName), FormatColumnName(tableName), columnNamesText,
                unique ? "UNIQUE" : String.Empty);
        }

        public string GenerateCreatePrimaryKeySql(string[] primaryKeyNames)
        {
            // An empty array gives an empty string instead of "Primary Key()"; a null array throws
            // NullReferenceException on Length.
            if (primaryKeyNames.Length == 0)
            {
                return string.Empty;
            }
            // Keys go through FormatPrimaryKeyName, which subclasses can override apart from
            // column quoting; {A, B} gives "Primary Key([A], [B])".
            var keys = Array.ConvertAll(primaryKeyNames, FormatPrimaryKeyName);
            return string.Format("Primary Key({0})", string.Join(", ", keys));
        }

        /// <summary>
        /// 生成列删除脚本
        /// </summary>
        /// <returns></returns>
        public string[] GenerateDropColumnsSql(DataColumn[] columns, string tableName)
        {
            // Only each column's ColumnName is used; its type and constraints play no part.
            return Array.ConvertAll(columns, column => string.Format("ALTER TABLE {0} DROP COLUMN  {1}", FormatColumnName(tableName), FormatColumnName(column.ColumnName)));
        }

        /// <summary>
        /// 生成表重命名脚本
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="newTableName"></param>
        /// <returns></returns>
        public string GenerateRenameTableSql(string tableName, string newTableName)
        {
            // For example ("Old", "New") gives "ALTER TABLE [Old] RENAME TO [New];".
            return string.Format("ALTER TABLE {0} RENAME TO {1};", FormatColumnName(tableName), FormatColumnName(newTableName));
        }

        /// <summary>
        /// The base version returns -1 without querying the connection; it is virtual so that a
        /// subclass can supply its provider's query.
        /// </summary>
        public virtual long GetLastInsertRowId(DbConnection connection, DbTransaction transaction = null)
        {
            return -1L;
        }

        public DataColumn[] GetNotExistDataColumns(DbConnection connection, string table, DataColumn[] columns)
        {
            // The Columns schema is fetched once and then filtered in memory for each column, so
            // the connection is opened at most once for the whole check.
            var columnSchemaTable = GetColumnSchemaDataTable(connection);

            return Array.FindAll(columns, column =>
                {
                    // A column counts as missing when no schema row has both this table name and
                    // its column name; the columns that are missing come back in input order.
                    var findRows = columnSchemaTable.Select(string.Format("TABLE_NAME = '{0}' and COLUMN_NAME = '{1}'", table, column.ColumnName));
                    return findRows.Length == 0;
                });
        }

        /// <summary>
        /// Lets callers read any schema collection without handling the connection state
        /// themselves; the connection is left in the state it had before the call.
        /// </summary>
        public DataTable GetSchema(DbConnection connection, string collectionName)
        {
            var needOpenConnection = this.NeedOpenConnection(connection);
            if (needOpenConnection)
            {
                connection.Open();
            }

            try
            {
                return connection.GetSchema(collectionName);
            }
            finally
            {
                if (needOpenConnection)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Maps CLR types to SQL type names by checking the arrays in order, and the first match
        /// wins: bool and long both give INTEGER, byte gives TINYINT, and TimeSpan gives TIMESTAMP,
        /// while decimal or Guid reach the final NotSupportedException.
        /// </summary>
        public virtual string GetSqlDataTypeString(DataColumn column)
        {
            var type = column.DataType;
            Type[] timeSpanTypes = { typeof(TimeSpan) };
            Type[] dateTimeTypes = { typeof(DateTime) };
            Type[] stringTypes = { typeof(string) };
            Type[] intTypes = { typeof(int) };
            Type[] smallIntTypes = { typeof(byte) };
            Type[] bigIntTypes = { typeof(bool), typeof(long) };
            Type[] floatTypes = { typeof(float), typeof(double) };
            Type[] binaryTypes = { typeof(byte[]) };
            if (Array.IndexOf(timeSpanTypes, type) != -1)
            {
                return "TIMESTAMP";
            }
            if (Array.IndexOf(dateTimeTypes, type) != -1)
            {
                return "DATETIME";
            }
            if (Array.IndexOf(stringTypes, type) != -1)
            {
                return "TEXT";
            }
            if (Array.IndexOf(smallIntTypes, type) != -1)
            {
                return "TINYINT";
            }
            if (Array.IndexOf(intTypes, type) != -1)
            {
                return "INT";
            }
            if (Array.IndexOf(bigIntTypes, type) != -1)
            {
                return "INTEGER";
            }
            if (Array.IndexOf(floatTypes, type) != -1)
            {
                return "REAL";
            }
            if (Array.IndexOf(binaryTypes, type) != -1)
            {
                return "BINARY";
            }
            // Enums come last and map to INTEGER, like long; no earlier array holds an enum type,
            // so the earlier checks never match one.
            if (type.IsEnum)
            {
                return "INTEGER";
            }

            throw new NotSupportedException(string.Format("不支持的数据格式:{0}", type));
        }

        /// <summary>
        /// ColumnName,DataType
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public TableColumnInfo[] GetTableColumnInfos(DbConnection dbConnection, string tableName)
        {
            // Scans every row of the Columns schema, keeps the rows whose TABLE_NAME matches
            // through the Same extension with its flag set to true, and converts each match with
            // the virtual CovertToTableColumnInfo.
            var needOpenConnection = this.NeedOpenConnection(dbConnection);
            if (needOpenConnection)
            {
                dbConnection.Open();
            }

            try
            {
                var allColumns = new List<TableColumnInfo>();
                var columnSchemaTable = dbConnection.GetSchema("Columns");
                foreach (DataRow row in columnSchemaTable.Rows)
                {
                    // string.Format turns a null or DBNull TABLE_NAME into empty text before the
                    // comparison.
                    var name = string.Format("{0}", row["TABLE_NAME"]);
                    var isSame = name.Same(tableName, true);
                    if (isSame)
                    {
                        var columnInfo = CovertToTableColumnInfo(row);
                        allColumns.Add(columnInfo);
                    }
                }
                return allColumns.ToArray();
            }
            finally
            {
                if (needOpenConnection)
                {
                    dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// 获取数据库中所有用户表的名称
        /// </summary>
        /// <param name="conn"></param>
        /// <returns></returns>
        public string[] GetUserTableNames(DbConnection conn)
        {
            var needOpenConnection = NeedOpenConnection(conn);
            if (needOpenConnection)
            {
                conn.Open();
            }

            try
            {
                var tables = conn.GetSchema("Tables");
                // Only rows whose TABLE_TYPE is "TABLE" or "BASE TABLE" count; rows of any other
                // type, such as views, are left out.
                var allUserTables = tables.Select("TABLE_TYPE = 'TABLE' OR TABLE_TYPE = 'BASE TABLE'");
                var tableNames = new List<string>();
                foreach (var tableRow in allUserTables)
                {
                    tableNames.Add(tableRow["TABLE_NAME"].ToString());
                }
                return tableNames.ToArray();
            }
            finally
            {
                if (needOpenConnection)
                {
                    conn.Close();
                }
            }
        }

        public void InitInsertCommand(DbCommand command, string tableName, IDictionary<string, object> values)
        {
            // Unlike InsertTableData, a null or empty dictionary throws ArgumentException here.
            if (values == null || values.Count == 0)
            {
                throw new ArgumentException("没有指定需要插入的数值", "values");
            }

            var columnNames = new string[values.Count];
            values.Keys.CopyTo(columnNames, 0);
            var columns = Array.ConvertAll(columnNames, FormatColumnName);
            var parameters = Array.ConvertAll(columnNames, (name) => string.Format("@{0}", name));
            var commandText = string.Format("INSERT INTO {0} ( {1} ) VALUES ( {2} ) ;", FormatColumnName(tableName),
                string.Join(", ", columns), string.Join(", ", parameters));

            command.CommandText = commandText;
            this.SetCommandParameters(command, values);
        }

        /// <summary>
        /// 插入表数据
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="tableName"></param>
        /// <param name="values"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public int InsertTableData(DbConnection connection, string tableName, IDictionary<string, object> values, DbTransaction transaction = null)
        {
            // An empty dictionary returns 0 without opening the connection; a null one throws
            // NullReferenceException on Count.
            if (values.Count == 0)
            {
                return 0;
            }

            return RunSqlCommand(connection, command =>
                {
                    this.InitInsertCommand(command, tableName, values);
                    return command.ExecuteNonQuery();
                }, transaction);
        }

        /// <summary>
        /// Any state without the Open flag needs opening, for example Closed, Connecting or Broken;
        /// Open combined with Executing or Fetching does not.
        /// </summary>
        public bool NeedOpenConnection(ConnectionState connectionState)
        {
            return (connectionState & ConnectionState.Open) != ConnectionState.Open;
        }

        public bool NeedOpenConnection(IDbConnection connection)
        {
            return NeedOpenConnection(connection.State);
        }

        /// <summary>
        /// Reads text by column name; a DBNull value gives defVal, which defaults to null.
        /// </summary>
        public string ReadDataString(DbDataReader reader, string key, string defVal = null)
        {
            return ReadDataValue(reader, key, defVal);
        }

        /// <summary>
        /// GetOrdinal turns the name into a column position and throws when there is no such
        /// column; the position overload then reads and converts the value.
        /// </summary>
        public T ReadDataValue<T>(DbDataReader reader, string key, T defVal = default(T))
        {
            var ordinal = reader.GetOrdinal(key);
            return ReadDataValue(reader, ordinal, defVal);
        }

        /// <summary>
        /// Untyped read; a null database value comes back as DBNull.Value and is not turned into
        /// null.
        /// </summary>
        public object ReadDataValue(DbDataReader reader, string key)
        {
            var ordinal = reader.GetOrdinal(key);
            return reader.GetValue(ordinal);
        }

        /// <summary>
        /// DBNull gives defVal; otherwise Convert.ChangeType converts the raw value, so an Int64
        /// value of 7 read as int gives 7, while a value that cannot be converted throws.
        /// </summary>
        public T ReadDataValue<T>(DbDataReader reader, int ordinal, T defVal = default(T))
        {
            if (reader.IsDBNull(ordinal))
            {
                return defVal;
            }
            return (T)Convert.ChangeType(reader.GetValue(ordinal), typeof(T));
        }

        /// <summary>
        /// 执行命令
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="connection"></param>
        /// <param name="handle"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public T RunSqlCommand<T>(DbConnection connection, RunSqlCommandHandle<T> handle, DbTransaction transaction = null)
        {
            if (handle == null)
            {
                throw new ArgumentNullException("handle");
            }

            // The open state is read once before the handler runs, so a connection the caller had
            // open stays open, and one opened here is closed in finally even when the handler
            // throws.
            var needOpenConnection = NeedOpenConnection(connection);

            if (needOpenConnection)
            {
                System.Diagnostics.Trace.Assert(needOpenConnection);
                connection.Open();
            }

            try
            {
                // The command is disposed when the handler returns, so the handler must be done
                // with it, including any data reader it opened, before it returns.
                using (var command = connection.CreateCommand())
                {
                    // The transaction is attached before the handler runs; a null transaction
                    // leaves the command without one.
                    command.Transaction = transaction;
                    var result = handle(command);
                    return result;
                }
            }
            finally
            {
                if (needOpenConnection)
                {
                    connection.Close();
                }
            }
        }

        public void SetCommandParameters(DbCommand command, IEnumerable<KeyValuePair<string, object>> values, string attachFlag = "")
        {
            foreach (var item in values)
            {
                var name = string.Format("@{0}{1}", item.Key, attachFlag);
                var p = CreateCommandParameter(command, name, item.Value);
                command.Parameters.Add(p);
            }
        }

        public void ShowDbSchemanInfo(DbConnection dbConnection)
        {
            // Open sits inside the try here, so if opening fails the finally still runs Close.
            // GetSchema() with no name returns the list of schema collections, and each collection
            // it names is then dumped in turn.
            var needOpenConnection = this.NeedOpenConnection(dbConnection);

            try
            {
                if (needOpenConnection)
                {
                    dbConnection.Open();
                }
                var allRows = dbConnection.GetSchema();
                ShowUserTableInfo("总表", allRows);

                foreach (DataRow row in allRows.Rows)
                {
                    var collectionName = row["CollectionName"];
                    ShowUserTableInfo(collectionName.ToString(), dbConnection.GetSchema(collectionName.ToString()));
                }
            }
            finally
            {
                if (needOpenConnection)
                {
                    dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// 更新数据表
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="tableName"></param>
        /// <param name="columns"></param>
        /// <param name="transaction"></param>
        public void UpdateTable(DbConnection connection, string tableName,
            DataColumn[] columns, DbTransaction transaction = null)
        {
            // Only the columns missing from the Columns schema are added, one ALTER TABLE
            // statement each in input order; if one statement fails, the loop stops after the
            // earlier ones have already run.
            var notExitcolumns = GetNotExistDataColumns(connection, tableName, columns);
            var columnSql = GenerateAddColumnsSql(notExitcolumns, tableName);

            foreach (var sql in columnSql)
            {
                ExecuteNonQuery(connection, sql, transaction);
            }
        }

        /// <summary>
        /// 更新表数据
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="tableName"></param>
        /// <param name="values"></param>
        /// <param name="where"></param>
        /// <param name="transaction"></param>
        /// <returns></returns>
        public int UpdateTableData(DbConnection connection, string tableName, IDictionary<string, object> values, IDictionary<string, object> where, DbTransaction transaction = null)
        {
            // Same handling as InsertTableData: an empty values dictionary returns 0 without
            // touching the database, and a null one throws NullReferenceException.
            if (values.Count == 0)
            {
                return 0;
            }

            return RunSqlCommand(connection, command =>
                {
                    // SET parameters have no suffix while WHERE parameters end in "org": values
                    // {Name: "b"} and where {Id: 5} give "Update [T] Set [Name] = @Name Where [Id]
                    // = @Idorg ;", so one column can appear in both dictionaries.
                    var sets = BuilderUpdateColumnNames(values);

                    var commandTexts = new List<string>
                {
                    string.Format("Update {0} Set {1}", FormatColumnName(tableName), string.Join(", ", sets))
                };

                    if (where != null && where.Count > 0)
                    {
                        var cond = BuilderUpdateColumnNames(where, "org");
                        commandTexts.Add(string.Format("Where {0}", string.Join(" And ", cond)));
                    }

                    command.CommandText = string.Format("{0} ;", string.Join(" ", commandTexts.ToArray()));
                    command.Transaction = transaction;
                    SetCommandParameters(command, values);
                    // Condition parameters are bound only when there are conditions, so a null
                    // where updates every row.
                    if (where != null)
                    {
                        SetCommandParameters(command, where, "org");
                    }

                    return command.ExecuteNonQuery();
                });
        }

        public bool UserColumnIsExist(DbConnection connection, string tableName, string columnName)
        {
            // Same lookup as GetNotExistDataColumns but for one column; true when at least one
            // Columns row matches both the table name and the column name.
            var columnSchemaTable = GetColumnSchemaDataTable(connection);
            var findRows = columnSchemaTable.Select(string.Format("TABLE_NAME = '{0}' and COLUMN_NAME = '{1}'", tableName, columnName));
            return (findRows.Length > 0);
        }

        /// <summary>
        /// 指定索引是否已存在
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="indexName"></param>
        /// <returns></returns>
        public bool UserIndexIsExist(DbConnection dbConnection, string indexName)
        {
            var needOpenConnection = this.NeedOpenConnection(dbConnection);
            if (needOpenConnection)
            {
                dbConnection.Open();
            }

            try
            {
                var indexes = dbConnection.GetSchema("Indexes");
                // Any row with that INDEX_NAME counts, so an index is found by its name alone,
                // whatever table it belongs to.
                var foundRows = indexes.Select(string.Format("INDEX_NAME = '{0}'", indexName));
                return foundRows.Length > 0;
            }
            finally
            {
                if (needOpenConnection)
                {
                    dbConnection.Close();
                }
            }
        }

        /// <summary>
        /// 指定用户表是否存在
        /// </summary>
        /// <param name="dbConnection"></param>
        /// <param name="tableName"></param>
        /// <returns></returns>
        public bool UserTableIsExist(DbConnection dbConnection, string tableName)
        {
            var needOpenConnection = this.NeedOpenConnection(dbConnection);

            if (needOpenConnection)
            {
                dbConnection.Open();
            }

            try
            {
                var tables = dbConnection.GetSchema("Tables");
                // The name must match TABLE_NAME and the row must be a user table, so a view with
                // that name does not count.
                var foundRows = tables.Select(string.Format("TABLE_NAME = '{0}' AND ( TABLE_TYPE = 'TABLE' OR TABLE_TYPE = 'BASE TABLE' ) ", tableName));
                return foundRows.Length > 0;
            }
            finally
            {
                if (needOpenConnection)
                {
                    dbConnection.Close();
                }
            }
        }
        #endregion public

        #region protected
        /// <summary>
        /// Test routine that opens the connection itself and leaves it open, so every helper call
        /// after that reuses the same open connection. It creates the table, inserts one row, reads
        /// the last row id and discards it, then drops the table.
        /// </summary>
        protected static void Testdbtools(DbHelper dbTool, DbConnection connection, string tableName = "testTable")
        {
            connection.Open();

            // The column set covers several paths: DataId through the autoincrement helper, text
            // columns with defaults and lengths, a DateTime default, an int with no options, and a
            // bool that maps to INTEGER.
            var dataColumns = new[]
            {
                dbTool.CreateAutoincrementDataColumn("DataId"),
                dbTool.CreateDataColumn("CompanyName", typeof(string), "332244", false, 128, autoIncrement: false),
                dbTool.CreateDataColumn("RunModel", typeof(string), string.Empty, false, 64),
                dbTool.CreateDataColumn("MainBusiness", typeof(string), null, null),
                dbTool.CreateDataColumn("RegistData", typeof(DateTime), DateTime.MinValue, null, null, unique: false, autoIncrement: false),
                dbTool.CreateDataColumn("TrustNumber", typeof(int)),
                dbTool.CreateDataColumn("IsP4p", typeof(bool), true),
                dbTool.CreateDataColumn("numTester", typeof(int), 32)
            };

            dbTool.CreateTable(connection, tableName, dataColumns);
            // Only three columns get values; the others take their defaults or stay empty, and
            // DataId is filled by the database.
            var columnValues = new Dictionary<string, object>
                {  
                    {"MainBusiness",  "这是测试字符串"},
                    {"TrustNumber" ,128} ,
                    {"IsP4p", false},
                };
            dbTool.InsertTableData(connection, tableName, columnValues);
            dbTool.GetLastInsertRowId(connection);
            dbTool.DeleteTalbe(connection, tableName);
        }

        protected virtual string BuildCreateColumnSql(string propertyName, string dataType, string dataLen, string isUnique, string isNull, string defValue)
        {
            // Each part is separated by one space whether it is empty or not, so empty parts leave
            // extra spaces; dataLen has no space before it, so "(64)" sticks to the type, for
            // example "[Name] TEXT(64) UNIQUE NOT NULL  DEFAULT x  ".
            return string.Format("{0} {1}{2} {3} {4} {5} ", FormatColumnName(propertyName), dataType, dataLen, isUnique, isNull, defValue);
        }

        protected virtual TableColumnInfo CovertToTableColumnInfo(DataRow columnInfoRow)
        {
            // The row indexer throws when COLUMN_NAME or DATA_TYPE is missing from the schema row;
            // a null value becomes empty text, and DBNull also prints as empty through ToString.
            var columnName = columnInfoRow["COLUMN_NAME"];
            var datatypeName = columnInfoRow["DATA_TYPE"];

            return new TableColumnInfo(columnName != null ? columnName.ToString() : string.Empty, datatypeName != null ? datatypeName.ToString() : string.Empty);
        }

        /// <summary>
        /// 创建命令参数
        /// </summary>
        /// <param name="command"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        protected virtual DbParameter CreateCommandParameter(DbCommand command, string name, object value)
        {
            // The base sets only the name and the value; it is virtual so a subclass can set
            // provider-specific parameter details.
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value;
            return parameter;
        }

        protected virtual string FormatPrimaryKeyName(string keyName)
        {
            // Uses the same quoting as columns unless a subclass overrides it.
            return FormatColumnName(keyName);
        }

        protected virtual string GenerateCreateAutoIncrementColumnSql(DataColumn column)
        {
            var dataType = GetSqlDataTypeString(column);
            // Only columns whose mapped type is INTEGER (long, bool or an enum) may autoincrement;
            // int maps to INT and is rejected here with ApplicationException.
            if (String.Compare(dataType, "INTEGER", StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new ApplicationException(string.Format("类型{0}不能用作自增列", dataType));
            }
            // The clause makes the column its own primary key, for example "[DataId] INTEGER
            // PRIMARY KEY AUTOINCREMENT NOT NULL".
            return string.Format("{0} INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL", FormatColumnName(column.ColumnName));
        }

        /// <summary>
        /// 生成创建列脚本
        /// </summary>
        /// <param name="propertyName">列名</param>
        /// <param name="dataType">类型</param>
        /// <param name="allowNull">为空</param>
        /// <param name="unique">列中必须有唯一值</param>
        /// <param name="maxLen">-1表示”最大长度“</param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        protected virtual string GenerateCreateColumnSql(string propertyName, string dataType, bool allowNull, bool unique = false, int? maxLen = null, object defValue = null)
        {
            string defValueString = null;
            // DEFAULT uses the value's ToString with no quoting; DBNull, the DataColumn default,
            // is treated like null and adds nothing, while 32 gives " DEFAULT 32 ".
            if (defValue != null && !(defValue is DBNull))
            {
                defValueString = string.Format(" DEFAULT {0} ", defValue);
            }
            string dataLen = null;
            // A negative maxLen, including the DataColumn default of -1, adds no length; 0 or more
            // adds "(n)", so 128 gives "(128)".
            if (maxLen != null && maxLen.Value >= 0)
            {
                dataLen = string.Format("({0})", maxLen.Value);
            }

            string nullText = allowNull ? string.Empty : "NOT NULL";
            string isUnique = unique ? "UNIQUE" : string.Empty;
            return BuildCreateColumnSql(propertyName, dataType, dataLen, isUnique, nullText, defValueString);
        }
        #endregion protected

        #region private
        private static ConnectionStringSettings GetConnectionString(string connName, string configPath = null)
        {
            // Looks up the named entry among the connection strings of the configuration that was
            // loaded; a missing name raises FileNotFoundException carrying that name.
            var config = AppConfigReader.LoadConfiguration(configPath);
            var connectionString = config.ConnectionStrings.ConnectionStrings[connName];
            if (connectionString == null)
            {
                throw new FileNotFoundException("数据连接配置不存在", connName);
            }
            return connectionString;
        }

        private string[] BuilderUpdateColumnNames(IDictionary<string, object> values, string attachFlag = "")
        {
            var columnNames = new string[values.Count];
            values.Keys.CopyTo(columnNames, 0);
            // Produces "column = @name" pairs with an optional suffix: key "Id" with flag "org"
            // gives "[Id] = @Idorg". Only the column name is quoted; the parameter keeps the raw
            // key.
            return Array.ConvertAll(columnNames, (name) => string.Format("{0} = @{1}{2}", FormatColumnName(name), name, attachFlag));
        }

        private DataTable GetColumnSchemaDataTable(DbConnection connection)
        {
            // Returns the whole Columns collection for every table and leaves the filtering to the
            // caller; GetNotExistDataColumns and UserColumnIsExist both rely on it.
            var needOpenConnection = this.NeedOpenConnection(connection);
            if (needOpenConnection)
            {
                connection.Open();
            }

            try
            {
                return connection.GetSchema("Columns");
            }
            finally
            {
                if (needOpenConnection)
                {
                    connection.Close();
                }
            }
        }
        #endregion private
    }

    /// <summary>
    /// Generic layer over DbHelper for one provider's connection, command and transaction types;
    /// subclasses supply creation of the database file and the building of a connection string from
    /// a path.
    /// </summary>
    public abstract class DbTool<TConnection, TCommand, TTransaction> : DbHelper, IDbTool
        where TConnection : DbConnection
        where TCommand : DbCommand
        where TTransaction : DbTransaction
    {
        /// <summary>
        /// Hides the base delegate so that handlers receive TCommand directly; RunSqlCommand below
        /// turns it into the base delegate with a cast.
        /// </summary>
        public new delegate T RunSqlCommandHandle<out T>(TCommand command);

        public abstract void CreateDbFile(string dbPath, bool overWrite = false);
        public abstract string GetConnectionString(string dbPath);

        /// <summary>
        /// Hides the base version: the configured provider name is not used, and a TConnection is
        /// built from the connection string alone.
        /// </summary>
        public new TConnection CreateConnectionFromConfig(string connName, string configPath = null)
        {
            // This reads configPath, or the application's own configuration when null. An unknown
            // name throws the same exception as in the base method.
            var connectionString = AppConfigReader.LoadConfiguration(configPath).ConnectionStrings.ConnectionStrings[connName];
            if (connectionString == null)
            {
                throw new FileNotFoundException("数据连接配置不存在", connName);
            }
            return CreateConnection(connectionString.ConnectionString);
        }

        public virtual TConnection CreateConnection(string connectionString)
        {
            // Activator needs a public parameterless constructor on TConnection and throws without
            // one; the connection comes back unopened.
            var connection = Activator.CreateInstance<TConnection>();
            connection.ConnectionString = connectionString;
            return connection;
        }

        /// <summary>
        /// 执行标量命令
        /// </summary>
        public object ExecuteScalar(TConnection connection, string commandSql, TTransaction transaction = null)
        {
            // The delegate is built explicitly as the typed kind, so the call goes to the
            // TConnection overload of RunSqlCommand and not to the base one.
            return RunSqlCommand(connection, new RunSqlCommandHandle<object>(command =>
            {
                command.CommandText = commandSql;
                return command.ExecuteScalar();
            }), transaction);
        }

        public T RunSqlCommand<T>(TConnection connection, RunSqlCommandHandle<T> handle, TTransaction transaction = null)
        {
            if (handle == null)
            {
                throw new ArgumentNullException("handle");
            }

            // Casts back to DbConnection to reach the base executor, and wraps the handler so the
            // command the base creates is cast to TCommand; a command of any other type would
            // throw InvalidCastException there.
            return RunSqlCommand((DbConnection)connection, new DbHelper.RunSqlCommandHandle<T>(command => handle((TCommand)command)), transaction);
        }
    }
}
