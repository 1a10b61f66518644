/*
 * Works with Access database files through OLE DB. It detects which ACE and Jet providers are
 * registered, builds connection strings from a file path and provider, creates empty files through
 * ADOX, and maps .NET column types to Access SQL types for table creation. When no provider is
 * named, the first provider detected is used, tried in the order ACE 14.0, 13.0, 12.0, then Jet
 * 4.0. CreateConnection may call CreateDbFile, which in turn calls GetConnectionString. Identity
 * values come from @@IDENTITY. Schema rows are turned into AccessTableColumnInfo objects with a
 * parsed AccessDataType. ExcelDbTool derives from this class and replaces its connection string.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using ADOX;
using X.CommLib.Miscellaneous;
using X.CommLib.Office;

namespace X.CommLib.DbTools
{
    public class OleDbTool : DbTool<OleDbConnection,OleDbCommand,OleDbTransaction>
    {

        
     
        #region 单元测试

        /// <summary>
        /// Opens the connection itself, then builds a table with one column of each kind. It
        /// inserts one row keyed by column name, reads the identity and drops the table. Disposing
        /// the connection is left to the caller.
        /// </summary>
        protected static void TestDbTool(DbHelper dbTool, DbConnection connection,string tableName="测试") {
            connection.Open();
            DataColumn[] cols = {
                dbTool.CreateAutoincrementDataColumn("DataId"),
                dbTool.CreateDataColumn("CompanyName", typeof(string),"332244",false, 128),
                dbTool.CreateDataColumn("RunModel", typeof(string),string.Empty,false, 64),
                dbTool.CreateDataColumn("MainBusiness", typeof(string), null),
                dbTool.CreateDataColumn("RegistData", typeof(DateTime), DateTime.MinValue),
                dbTool.CreateDataColumn("TrustNumber", typeof(int)),
                dbTool.CreateDataColumn("IsP4p", typeof(bool), true),
                dbTool.CreateDataColumn("numTester", typeof(int), 32)
            };

            dbTool.CreateTable(connection, tableName, cols);

            Dictionary<string, object> items = new Dictionary<string, object>() {
                {"CompanyName","332244" },
                {"RunModel","" },
                {"MainBusiness","这是测试字符串" },
                {"RegistData",DateTime.Now },
                {"TrustNumber",128 },
                {"IsP4p",0 },
                {"numTester",88 }
            };

            dbTool.InsertTableData(connection, tableName, items);
            dbTool.GetLastInsertRowId(connection);
            dbTool.DeleteTalbe(connection,tableName);
        }
        protected static void Test()
        {
            string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string dbPath = Path.Combine(desktopPath, "测试.mdb");
            OleDbTool dbTool = new OleDbTool();
            // autoCreate true lets the test make the desktop file when it is missing.
            using (var connection = dbTool.CreateConnection(dbPath, null, true))
            {
                TestDbTool(dbTool, connection);
            }
        }
        private static void TestAccessDataType() {
            string dbPath = @"C:\Users\demo\Desktop\阿里发发数据\UserData.mdb";
            OleDbTool dbTool = new OleDbTool();
           
            // autoCreate false, so a missing file ends in FileNotFoundException instead of being
            // created.
            using (var connection = dbTool.CreateConnection(dbPath, null, false))
            {
                connection.Open();
                var data = dbTool.GetOleDbSchema(connection, OleDbSchemaGuid.Foreign_Keys);

                DbHelper.ShowUserTableInfo("Foreign_Keys", data);
            }
        }

        #endregion
        #region 实现重写方法
        /// <summary>
        /// Every read reruns the full GetSupportedProviders probe, which creates COM instances. The
        /// result is null when no provider was found.
        /// </summary>
        public string DefaultProvider
        {
            get
            {

                string[] lstProviders = GetSupportedProviders();
                if (lstProviders.Length> 0)
                {
                    return lstProviders[0];
                }
                else
                {
                    return null;
                }
      
            }
        }
        /// <summary>
        /// DateTime values get an explicit Date type, which keeps the time of day. Every other
        /// value goes through the base parameter factory. The name argument is not set on this
        /// parameter, so it binds by position.
        /// </summary>
        protected override DbParameter CreateCommandParameter(DbCommand command, string name, object value)
        {
            if (value is DateTime)
            {
                var pars = new OleDbParameter()
                {
                    OleDbType = OleDbType.Date,
                    Value = value

                };
                return pars;
            }
            else
            {
                return base.CreateCommandParameter(command, name, value);
            }
        }
        public override bool CreateTable(DbConnection connection, string tableName, DataColumn[] columns, string[] primaryKeyNames = null, string attachContent = "", DbTransaction transaction = null)
        {
            return base.CreateTable(connection, tableName, columns, primaryKeyNames, attachContent, transaction);
        }
        public override void CreateDbFile(string dbPath, bool overWrite = false)
        {
            // A null provider lets GetConnectionString pick the first detected provider.
            CreateDbFile(dbPath, overWrite, null);

        }

        /// <summary>
        /// 创建一个空白Access数据库
        /// </summary>
        /// <param name="dbPath">数据库存储路径，全路径，包含文件名和扩展名</param>
        /// <param name="overWrite">是否覆盖已存在文件</param>
        /// <param name="provider">所需要使用的jdbc数据库引擎，null表示自动选择兼容当前系统的精度最高的数据库引擎</param>
        public void CreateDbFile(string dbPath,
                                bool overWrite,
                                string provider)
        {

            try
            {

                // Create the Catalog object and create the data file
                if (File.Exists(dbPath))
                {
                    // An existing file is deleted only when overWrite is set; otherwise
                    // FileLoadException is thrown. The catch below wraps that exception, like
                    // every other failure here, in ApplicationException, keeping the original as
                    // the inner exception.
                    if (overWrite)
                    {
                        File.Delete(dbPath);
                    }
                    else
                    {
                        throw new FileLoadException("数据库文件已经存在", dbPath);
                    }

                }
                // A bare file name gives an empty directory, which skips directory creation, so
                // the file lands relative to the working directory.
                var dbDirectory = Path.GetDirectoryName(dbPath);
                if (!string.IsNullOrEmpty(dbDirectory) && !Directory.Exists(dbDirectory))
                {
                    Directory.CreateDirectory(dbDirectory);
                }

                ADOX.CatalogClass cat = new ADOX.CatalogClass();
             
                string connectionString = GetConnectionString(dbPath,provider);
                // Catalog.Create makes the new database file from the connection string and leaves
                // an ADO connection open on it.
                cat.Create(connectionString);

                // That leftover connection is closed when present, and only afterwards is the
                // catalog released through DisposeObject.
                ADODB.Connection con = cat.ActiveConnection as ADODB.Connection;
                if (con != null)
                    con.Close();
                cat.DisposeObject();

            }
            catch (Exception ex)
            {
                throw new ApplicationException("创建access数据库文件失败", ex);
            }


        }
        #endregion
        #region 专有方法       
        /// <summary>
        /// 创建当前应用程序适合的OleDbConnection
        /// </summary>
        /// <param name="dbPath">数据库文件存储的路径</param>
        /// <param name="provider">所需要使用的jdbc数据库引擎，null表示自动选择兼容当前系统的精度最高的数据库引擎</param>
        /// <param name="autoCreate">如果数据库文件不存在是否自动创建数据库文件</param>
        /// <returns></returns>
        public OleDbConnection CreateConnection(string dbPath, string provider, bool autoCreate = true)
        {
            // An empty path is rejected outright. A missing file is created only when autoCreate
            // is set, and the second existence check throws FileNotFoundException when autoCreate
            // was false.
            if (string.IsNullOrEmpty(dbPath))
            {
                throw new ArgumentException("没有定义数据文件路径", "dbPath");
            }
            if (!File.Exists(dbPath))
            {
                if (autoCreate)
                {
                    // overWrite is true here, but the file was just found missing, so nothing gets
                    // deleted.
                    CreateDbFile(dbPath, true, provider);
                }
            }
            if (!File.Exists(dbPath))
            {
                throw new FileNotFoundException("数据文件不存在", dbPath);
            }
            string connString = GetConnectionString(dbPath, provider);
            return CreateConnection(connString);
        }
        public override string GetSqlDataTypeString(DataColumn column)
        {
            Type dbType = column.DataType;
            int maxLen = column.MaxLength;

            // Both int and Int64 become Long, and TimeSpan is stored as DATE. Strings are always
            // Memo whatever their MaxLength. decimal and Guid have no entry and raise
            // NotSupportedException.
            var typeMaps = new Dictionary<Type, string>() {
                    { typeof(int),"Long"},
                    { typeof(Int64),"Long"},
                    { typeof(short),"Short"},
                    { typeof(byte),"Byte"},
                    { typeof(bool),"BIT"},
                    { typeof(float),"float"},
                    { typeof(double),"double"},
                    { typeof(DateTime),"DATE"},
                    { typeof(TimeSpan),"DATE"},
                    { typeof(string),"Memo" },
                    { typeof(byte[]),"OLEOBJECT" }
                 };
            string dataType;
            if (!typeMaps.TryGetValue(dbType, out dataType))
            {
                throw new NotSupportedException(string.Format("不支持的数据类型：{0}", dbType));
            }
            return dataType;
        }
        /// <summary>
        /// 根据access数据库版本获取连接字符串
        /// </summary>
        /// <param name="dbPath">数据库文件路径</param>
        /// <param name="provider">所需要使用的jdbc数据库引擎，null表示自动选择兼容当前系统的精度最高的数据库引擎</param>
        /// <returns></returns>
        public virtual string GetConnectionString(string dbPath, string provider)
        {
            string[] lstProviders;
            // Example: when only Microsoft.ACE.OLEDB.12.0 is registered, a null provider resolves
            // to it. When nothing is registered, NotSupportedException is thrown before any
            // builder is made.
            if (string.IsNullOrEmpty(provider))
            {

                lstProviders = GetSupportedProviders();
                if (lstProviders.Length == 0)
                {
                    throw new NotSupportedException("无法获取当前数据库引擎");
                }
                else
                {
                    provider = lstProviders[0];
                }

            }
            var builder = new OleDbConnectionStringBuilder()
            {
                Provider = provider,
                DataSource = dbPath
            };
           return builder.ToString();
        }
        public override long GetLastInsertRowId(DbConnection connection, DbTransaction transaction = null)
        {
            // @@IDENTITY is read on the given connection and transaction, so it reflects the last
            // insert made on that connection.
            var val=ExecuteScalar(connection, "select  @@IDENTITY; ",transaction);
            return Convert.ToInt64(val);
        }
        public override string GetConnectionString(string dbPath)
        {
            return GetConnectionString(dbPath, null);
        }
        protected override string GenerateCreateAutoIncrementColumnSql(DataColumn column)
        {
            // Emits only the formatted column name followed by AUTOINCREMENT, with no separate
            // type, nullability or default clause.
            return string.Format("{0} AUTOINCREMENT", FormatColumnName(column.ColumnName));
        }
        /// <summary>
        /// 获取当前电脑支持的access数据库引擎类型
        /// </summary>
        /// <returns></returns>
        public string[] GetSupportedProviders()
        {
            // Listed newest first, so index 0 of the result is the preferred provider used by
            // DefaultProvider and GetConnectionString.
            string[] providersByPreference = {
                                            "Microsoft.ACE.OLEDB.14.0",
                                            "Microsoft.ACE.OLEDB.13.0",
                                            "Microsoft.ACE.OLEDB.12.0",
                                            "Microsoft.Jet.OLEDB.4.0"
                                        };
            List<string> supportedProviders = new List<string>();

            foreach (var provider in providersByPreference)
            {
                //检测注册表字典
                Type type = Type.GetTypeFromProgID(provider);
                // A ProgID absent from the registry yields null and is skipped without any attempt
                // to instantiate it.
                if (type == null)
                {
                    continue;
                }
                try
                {
                    // Instantiating the COM object confirms the provider loads in this process.
                    // Any exception is swallowed and that provider is simply left out of the
                    // result.
                    var instance = Activator.CreateInstance(type);
                    supportedProviders.Add(provider);
                    instance.DisposeObject();
                    instance = null;

                }
                catch (Exception)
                {

                }

                // Runs after each candidate, whether it was skipped by the catch or added.
                System.GC.Collect();

            }
            return supportedProviders.ToArray();

        }

        protected override string GenerateCreateColumnSql(string propertyName, string dataType, bool allowNull, bool unique = false, int? maxLen = null, object defValue = null)
        {

            // Passes null for the default, so the defValue argument is not carried into Access
            // column definitions.
            return base.GenerateCreateColumnSql(propertyName, dataType, allowNull, unique, maxLen,null);
        }

        /// <summary>
        /// 获取ole对应的数据库内部模式，详细资料可以参考https://msdn.microsoft.com/en-us/library/microsoft.data.oledb.oledbschemaguid(v=vs.110).aspx
        /// </summary>
        /// <param name="connection"></param>
        /// <param name="schema"></param>
        /// <returns></returns>
        public DataTable GetOleDbSchema(OleDbConnection connection, Guid schema)
        {
            // The connection is opened here only if NeedOpenConnection reports that it needs
            // opening, and only in that case closed again in finally. A connection the caller
            // opened is therefore left as it was found.
            var bNeedOpen = NeedOpenConnection(connection);
            if (bNeedOpen)
            {
                connection.Open();
            }
            try
            {
                // An empty restriction array asks for every row of the chosen schema.
                return connection.GetOleDbSchemaTable(schema, new object[] { });

            }
            finally
            {
                if (bNeedOpen)
                {
                    connection.Close();
                }
            }

        }

        protected override TableColumnInfo CovertToTableColumnInfo(DataRow columnInfoRow)
        {
            // A null cell gives an empty name or type string. The raw DATA_TYPE value is also
            // parsed into AccessDataType.
            var pColumnName=columnInfoRow["COLUMN_NAME"];
            var pDataType=columnInfoRow["DATA_TYPE"];
            AccessDataType dataType = TryGetAccessDataType(pDataType);
            
            return new AccessTableColumnInfo( pColumnName!=null? pColumnName.ToString():  string.Empty,pDataType!=null?  pDataType.ToString():string.Empty){
               DataType=dataType
            };
        }

        private AccessDataType TryGetAccessDataType(object columnType) {
            // Only boxed int values are parsed. Anything else, DBNull included, maps to
            // AccessDataType.Unknow, which is also passed to TryParse as its fallback.
            if (!(columnType is int)) {
                return AccessDataType.Unknow;
            }
            return EnumExtensions<AccessDataType>.TryParse(columnType, AccessDataType.Unknow);
        }
        /// <summary>
        /// True only for provider names that parse and whose engine part is ACE, ignoring case.
        /// </summary>
        public bool IsAccessAceEnagineProvider(string provider) {
            string driverName;
            Version engineVer;
            if (!ParseProviderName(provider, out driverName, out engineVer)) {
                return false;
            }
            return string.Compare(driverName, "ACE", StringComparison.OrdinalIgnoreCase) == 0;
            
        }
        /// <summary>
        /// Expects exactly five dot-separated parts of the form Microsoft.engine.OLEDB.major.minor.
        /// For example, Microsoft.ACE.OLEDB.12.0 gives name ACE and version 12.0, while a four-part
        /// name returns false. Non-numeric version parts make new Version throw FormatException.
        /// </summary>
        private static bool ParseProviderName(string provider,out string name,out Version version) {

            name = string.Empty;
            version = null;
            var strPart = provider.Split('.');
            if (strPart.Length != 5) {
                return false;
            }
            if (string.Compare(strPart[0], "Microsoft", StringComparison.OrdinalIgnoreCase) != 0) {
                return false;
            }
            if (string.Compare(strPart[2], "OLEDB", StringComparison.OrdinalIgnoreCase) != 0) {
                return false;
            }
            name = strPart[1];
            var ver = $"{strPart[3]}.{strPart[4]}";
            version = new Version(ver);
            return true;
        }
        /// <summary>
        /// True only for names that parse and whose engine part is Jet, ignoring case.
        /// </summary>
        public bool IsAccessJetEnagineProvider(string provider) {
            string driverName;
            Version engineVer;
            if (!ParseProviderName(provider, out driverName, out engineVer)) {
                return false;
            }
            return string.Compare(driverName, "jet", StringComparison.OrdinalIgnoreCase) == 0;
        }
        #endregion
    }
}
