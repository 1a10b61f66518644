/*
 * Builds OLE DB connections to Excel workbooks on top of the Access-oriented OleDbTool. It reuses
 * OleDbTool's provider probing, but adds an Extended Properties clause carrying the Excel version,
 * header flag and IMEX mode. The single-path overloads all funnel into the five-argument
 * GetConnectionString, which falls back to DefaultProvider when no provider is given. Column SQL
 * is reduced to plain nullable, non-unique columns with auto-increment switched off.
 * GetLastInsertRowId answers -1 without querying.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;
using ADOX;
using X.CommLib.Miscellaneous;

namespace X.CommLib.DbTools
{
    public class ExcelDbTool: OleDbTool
    {
        private static void Test()
        {
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string dbPath = Path.Combine(desktopPath, "测试.xls");
            var dbTool = new ExcelDbTool();
            using (var connection = dbTool.CreateConnection(dbPath,null))
            {
                OleDbTool.TestDbTool(dbTool, connection);
            }
        }
        /// <summary>
        /// Returns the constant -1 rather than running a query, so callers get no identity value
        /// back after inserts made through this tool.
        /// </summary>
        public override long GetLastInsertRowId(DbConnection connection, DbTransaction transaction = null) {
            return -1;
        }
        protected override string GenerateCreateAutoIncrementColumnSql(DataColumn column)
        {
            // Clears AutoIncrement on the caller's own DataColumn object, not a copy, before
            // emitting an ordinary column definition for it.
            column.AutoIncrement = false;
            return GenerateCreateColumnSql(column);

        }
        /// <summary>
        /// Only the name and type are forwarded. allowNull is forced to true and unique to false,
        /// while maxLen and defValue are dropped, so every column built here is nullable with no
        /// length, uniqueness or default.
        /// </summary>
        protected override string GenerateCreateColumnSql(string propertyName, string dataType, bool allowNull, bool unique = false, Int32? maxLen = null, object defValue = null)
        {

            return base.GenerateCreateColumnSql(propertyName, dataType,true, false);
        }
        public override string GetConnectionString(string dbPath)
        {
            return GetConnectionString(dbPath, null);
        }
        /// <summary>
        /// 创建Excel类型的数据库链接
        /// </summary>
        /// <param name="dbPath"></param>
        /// <param name="provider"></param>
        /// <returns></returns>
        public OleDbConnection CreateConnection(string dbPath, string provider)
        {
            if (string.IsNullOrEmpty(dbPath))
            {
                throw new ArgumentException("没有定义数据文件路径", "dbPath");
            }
            // Passes no Excel version, so GetExcelVersion supplies it, and writes HDR=No and
            // IMEX=0.
            string connString = GetConnectionString( dbPath, null, provider,false,false);
            return CreateConnection(connString);
        }
        public override string GetConnectionString(string dbPath, string provider)
        {
            return GetConnectionString(dbPath,null, provider, false, false);
        }
        public string GetConnectionString(string filePath,string excelVer, string provider, bool header = false,bool readasTxt = false)
        {
            // A null or empty provider falls back to DefaultProvider, which is null when no ACE or
            // Jet provider is registered; that case raises NotSupportedException.
            provider = string.IsNullOrEmpty(provider) ? DefaultProvider : provider;
            if (string.IsNullOrEmpty(provider))
            {
                throw new NotSupportedException("未能找到与程序对应的数据库操作引擎");
            }
            // GetExcelVersion returns "Excel 8.0" whatever provider it is given, so an empty
            // excelVer always becomes that value.
            excelVer = string.IsNullOrEmpty(excelVer) ? GetExcelVersion(provider):excelVer;
            if (string.IsNullOrEmpty(excelVer))
            {
                throw new NotSupportedException($"无法确定与数据库操作引擎{provider}相对应的excel版本");
            }
            // Example: excelVer "Excel 8.0", header true and readasTxt false join to "Excel
            // 8.0;HDR=Yes;IMEX=0".
            string[] strExtended=new string[] {
                excelVer,
                $"HDR={(header? "Yes":"No")}",
                $"IMEX={(readasTxt? "1" : "0")}"
            };            
            OleDbConnectionStringBuilder builder = new OleDbConnectionStringBuilder()
            {
                DataSource = filePath,
                Provider = provider
            };
            // The three settings go in as one Extended Properties key, so the semicolon-joined
            // list stays a single value instead of separate connection-string keys.
            builder.Add("Extended Properties", string.Join(";", strExtended));
            return builder.ToString();
        }
        private static string GetExcelVersion(string provider) {
            return "Excel 8.0";
        }
    }
}
