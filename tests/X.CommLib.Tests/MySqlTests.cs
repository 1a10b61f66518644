/*
 * Integration tests for the MySQL helpers MysqlDbTool and MySqlTools, run against a live server
 * whose address and credentials come from environment variables or the fallbacks shown. Most tests
 * go through WithTable, which hands a job a tool, one connection and a random table name, then
 * drops that table in a finally block, so tests can share one database without colliding. Every
 * connection string is built by ConnectionString, which adds the configured port. The config-file
 * tests write prog.exe.config into a per-instance temporary folder that Dispose removes. They then
 * run code in a separate AppDomain whose configuration file is that config, so the library reads
 * it as a program's own configuration.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security;
using MySql.Data.MySqlClient;
using X.CommLib.DataBase;
using X.CommLib.DbTools;
using Xunit;

namespace X.CommLib.Tests
{
    /// <summary>
    /// Runs against the MariaDB server that .ci/mariadb.sh starts. Its settings come from the
    /// XCOMMLIB_MYSQL_* variables, with the script's defaults.
    /// </summary>
    public class MySqlTests : IDisposable
    {
        /// <summary>
        /// Each setting reads XCOMMLIB_MYSQL_ plus its name; only an unset variable falls back to
        /// the literal, while an empty variable is used as it is.
        /// </summary>
        private static readonly string Host = Setting("HOST", "127.0.0.1");
        /// <summary>
        /// uint.Parse runs in the type initializer, so a port variable that is not a non-negative
        /// integer fails every test in the class.
        /// </summary>
        private static readonly uint Port = uint.Parse(Setting("PORT", "13306"));
        private static readonly string User = Setting("USER", "xcommlib");
        private static readonly string Password = Setting("PASSWORD", "xcommlib-pw");
        private static readonly string Database = Setting("DATABASE", "xcommlib_test");
        /// <summary>
        /// The name under which WriteConfig registers the MySQL connection string, and which the
        /// config tests look up.
        /// </summary>
        private const string ConnName = "XCommLibMySql";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder; only
        /// WriteConfig creates it.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "xcommlib-mysql-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The folder exists only if WriteConfig ran; the recursive delete removes prog.exe and
            // its config together.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        private static string Setting(string name, string defaultValue)
        {
            return Environment.GetEnvironmentVariable("XCOMMLIB_MYSQL_" + name) ?? defaultValue;
        }

        private static string ConnectionString()
        {
            // The builder method takes no port, so Port is set on the returned builder before the
            // string is produced.
            var builder = new MysqlDbTool().CreateConnectionStringBuilde(Host, Database, User, Password);
            builder.Port = Port;
            return builder.GetConnectionString(true);
        }

        /// <summary>Gives job a fresh table name and drops that table afterwards.</summary>
        private static void WithTable(Action<MysqlDbTool, MySqlConnection, string> job)
        {
            var tool = new MysqlDbTool();
            // A "t" prefix plus the first 12 hex digits of a GUID gives a name that starts with a
            // letter, such as t3f2a9c0b1d4e, and differs from test to test.
            var table = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
            // The connection is handed to the job unopened and is disposed only after both the job
            // and the DROP have run.
            using (var conn = tool.CreateConnection(ConnectionString()))
            {
                // The DROP sits in finally so a failed assertion still removes the table; IF
                // EXISTS covers jobs that fail before creating it.
                try { job(tool, conn, table); }
                finally { tool.ExecuteNonQuery(conn, "DROP TABLE IF EXISTS `" + table + "`"); }
            }
        }

        private static string ShowCreateTable(MySqlConnection conn, string table)
        {
            // The method opens and closes the connection itself, so callers pass it closed and get
            // it back closed.
            conn.Open();
            try
            {
                using (var cmd = new MySqlCommand("SHOW CREATE TABLE `" + table + "`", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    reader.Read();
                    // Column 1 of the single SHOW CREATE TABLE row holds the full CREATE TABLE
                    // statement; column 0 holds the table name.
                    return reader.GetString(1);
                }
            }
            finally { conn.Close(); }
        }

        private static Dictionary<string, object> Row(string column, object value)
        {
            // A one-entry map, used both for values and for conditions in the insert, update and
            // delete calls.
            return new Dictionary<string, object> { { column, value } };
        }

        /// <summary>Writes prog.exe.config (with the prog.exe it belongs to) as a program using the library has it.</summary>
        private string WriteConfig()
        {
            Directory.CreateDirectory(dir);
            // An empty prog.exe sits next to its config because .NET names an application's config
            // after its executable, hence prog.exe.config.
            File.WriteAllText(Path.Combine(dir, "prog.exe"), string.Empty);
            var path = Path.Combine(dir, "prog.exe.config");
            // The connection string is XML-escaped because it sits in an attribute. The
            // SqlServerDb entry lets ConfigFaultsAreReported hit an unsupported provider, and the
            // DbProviderFactories entry registers the MySQL factory for the new domain.
            File.WriteAllText(path, string.Format(@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <connectionStrings>
    <add name=""{0}"" connectionString=""{1}"" providerName=""MySql.Data.MySqlClient"" />
    <add name=""SqlServerDb"" connectionString=""Data Source=.;Integrated Security=True"" providerName=""System.Data.SqlClient"" />
  </connectionStrings>
  <system.data>
    <DbProviderFactories>
      <add name=""MySQL Data Provider"" invariant=""MySql.Data.MySqlClient"" description=""MySQL"" type=""MySql.Data.MySqlClient.MySqlClientFactory, MySql.Data"" />
    </DbProviderFactories>
  </system.data>
</configuration>", ConnName, SecurityElement.Escape(ConnectionString())));
            return path;
        }

        /// <summary>
        /// Runs job in an application domain whose own configuration is configFile, as a program
        /// started with that file would; job gets the file as "config" and answers in "result".
        /// </summary>
        private static object RunAsProgram(string configFile, CrossAppDomainDelegate job)
        {
            // ApplicationBase stays the test folder so the new domain can load the test and
            // library assemblies; only the configuration file changes.
            var setup = new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = configFile };
            var domain = AppDomain.CreateDomain("program", null, setup);
            try
            {
                // The callback runs in the other domain, so its input and output travel through
                // domain data rather than captured variables, and the result must be serializable.
                domain.SetData("config", configFile);
                domain.DoCallBack(job);
                // The result is read before the finally block unloads the domain and discards
                // everything the job left there.
                return domain.GetData("result");
            }
            finally { AppDomain.Unload(domain); }
        }

        [Fact]
        public void ConnectionsFromSettingsReachTheServer()
        {
            var tool = new MysqlDbTool();
            // The "utf8" character set passed here is checked back through the parsed connection
            // string below.
            var fromTool = tool.CreateConnection(Host, Database, User, Password, "utf8");
            var fromTools = new MySqlTools().CreateSqlConnection(Host, Database, User, Password);
            foreach (var conn in new[] { fromTool, fromTools })
            {
                using (conn)
                {
                    // Parsing the string back checks that both factories put each setting under
                    // the right key.
                    var builder = new MySqlConnectionStringBuilder(conn.ConnectionString);
                    Assert.Equal(new object[] { Host, Database, User, Password, "utf8" },
                        new object[] { builder.Server, builder.Database, builder.UserID, builder.Password, builder.CharacterSet });
                    // Neither factory takes a port, so it is appended while the connection is
                    // still closed, before Open.
                    conn.ConnectionString += ";Port=" + Port;
                    conn.Open();
                    // SELECT DATABASE() shows that the server selected the configured database for
                    // this login.
                    Assert.Equal(Database, tool.ExecuteScalar<string>("SELECT DATABASE()", conn));
                }
            }
        }

        [Fact]
        public void CreateTableWritesKeysDefaultsEngineAndCharset()
        {
            WithTable((tool, conn, table) =>
            {
                var columns = new[]
                {
                    tool.CreateAutoincrementDataColumn("Id"),
                    tool.CreateDataColumn("Name", typeof(string), "x", false, 64, unique: true),
                    tool.CreateDataColumn("Body", typeof(string)),
                    tool.CreateDataColumn("Flag", typeof(bool), true),
                    tool.CreateDataColumn("When", typeof(DateTime), DateTime.MinValue),
                    tool.CreateDataColumn("Order", typeof(int), 32),
                    tool.CreateDataColumn("Span", typeof(TimeSpan))
                };
                // The second identical call returns false because the table already exists.
                Assert.True(tool.CreateTable(conn, table, columns, null));
                Assert.False(tool.CreateTable(conn, table, columns, null));

                var ddl = ShowCreateTable(conn, table);
                // MyISAM and utf8 appear although no engine or charset is passed, and the bool
                // column comes out as tinyint(4) DEFAULT 1 and the autoincrement column as
                // bigint(20).
                foreach (var part in new[] { "ENGINE=MyISAM", "CHARSET=utf8", "PRIMARY KEY (`Id`)", "UNIQUE KEY `Name` (`Name`)",
                    "`Name` varchar(64) NOT NULL DEFAULT 'x'", "`Body` text", "`Flag` tinyint(4) DEFAULT 1", "`Id` bigint(20) NOT NULL AUTO_INCREMENT" })
                {
                    Assert.Contains(part, ddl);
                }

                // Only Body and Span are given; every other column comes from its default, and Id
                // from AUTO_INCREMENT.
                tool.InsertTableData(conn, table, new Dictionary<string, object> { { "Body", "中文" }, { "Span", new TimeSpan(1, 2, 3, 4) } });
                // Worked row: the Name default x, Body as stored, Flag 1, Order 32, and 1 for a
                // When default of DateTime.MinValue stored as a recent time. The TimeSpan of 1 day
                // 2:03:04 reads back as the TIME 26:03:04.
                Assert.Equal("x|中文|1|32|1|26:03:04", tool.ExecuteScalar<string>(
                    "SELECT CONCAT_WS('|', Name, Body, Flag, `Order`, `When` > NOW() - INTERVAL 1 DAY, Span) FROM `" + table + "`", conn));
                // A second row relying on Name's default 'x' breaks the UNIQUE key, so the server
                // raises MySqlException.
                Assert.Throws<MySqlException>(() => tool.InsertTableData(conn, table, Row("Body", "again")));
            });
        }

        [Fact]
        public void RowsAreInsertedUpdatedAndDeleted()
        {
            WithTable((tool, conn, table) =>
            {
                // Name is a nullable varchar(32), and no key list is passed.
                tool.CreateTable(conn, table, new[] { tool.CreateAutoincrementDataColumn("Id"), tool.CreateDataColumn("Name", typeof(string), null, true, 32) }, null);
                // The last insert id belongs to one server session, so both inserts and both reads
                // share this open connection; the second id must be the first plus 1.
                conn.Open();
                Assert.Equal(1, tool.InsertTableData(conn, table, Row("Name", "a")));
                var first = tool.GetLastInsertRowId(conn);
                tool.InsertTableData(conn, table, Row("Name", "b"));
                Assert.Equal(first + 1, tool.GetLastInsertRowId(conn));
                // Closed again before the update, delete and scalar helpers receive the
                // connection.
                conn.Close();

                // Row a, found by its id, is renamed c; then row b is deleted, leaving only c for
                // GROUP_CONCAT.
                Assert.Equal(1, tool.UpdateTableData(conn, table, Row("Name", "c"), Row("Id", first)));
                Assert.Equal(1, tool.DeleteTableData(conn, table, Row("Name", "b")));
                Assert.Equal("c", tool.ExecuteScalar<string>("SELECT GROUP_CONCAT(Name) FROM `" + table + "`", conn));
            });
        }

        [Fact]
        public void TableAndColumnChecksSeeTheServer()
        {
            WithTable((tool, conn, table) =>
            {
                // Checked before creation, because the random name must not exist yet.
                Assert.False(tool.UserTableIsExist(conn, table));
                tool.CreateTable(conn, table, new[] { tool.CreateDataColumn("A", typeof(int)) }, null);
                Assert.True(tool.UserTableIsExist(conn, table));
                Assert.True(tool.UserColumnIsExist(conn, table, "A"));
                Assert.False(tool.UserColumnIsExist(conn, table, "B"));
            });
        }

        [Fact]
        public void IndexesOnTwoTablesAreCreatedAndTheTablesListed()
        {
            // The nested WithTable only supplies a second name; its own tool and connection go
            // unused, but its finally block still drops the second table.
            WithTable((tool, conn, first) => WithTable((_, __, second) =>
            {
                foreach (var table in new[] { first, second })
                {
                    tool.CreateTable(conn, table, new[] { tool.CreateDataColumn("Age", typeof(int)) }, null);
                }
                // Index names are built from the table names so that they stay unique; the second
                // index goes through the older MySqlTools call with a single column.
                Assert.True(tool.CreateIndex(conn, "ix_" + first, first, new[] { "Age" }));
                new MySqlTools().CreateCreateIndex(conn, "ix_" + second, second, "Age");

                // UserIndexIsExist is given only an index name, with no table.
                Assert.True(tool.UserIndexIsExist(conn, "ix_" + first));
                Assert.True(tool.UserIndexIsExist(conn, "ix_" + second));
                Assert.Contains(first, tool.GetUserTableNames(conn));
                Assert.Contains(second, tool.GetUserTableNames(conn));
            }));
        }

        [Fact]
        public void MySqlToolsInsertsAndUpdatesWithTheServersQuoting()
        {
            WithTable((tool, conn, table) =>
            {
                var tools = new MySqlTools();
                // Flag is a bool defaulting to true; the check below shows it stored as 1.
                tools.CreateDataTable(conn, table, new[] { tools.CreateDataColumn("Name", typeof(string), null, true, 16),
                    tools.CreateDataColumn("Qty", typeof(int), null, true), tools.CreateDataColumn("Flag", typeof(bool), true) }, null);
                Assert.Equal(1, tools.InsertData(conn, table, new Dictionary<string, object> { { "Name", "a" }, { "Qty", 1 } }));
                Assert.Equal(1, tools.UpdateData(conn, table, Row("Qty", 2), Row("Name", "a")));
                // a|2|1 shows that the update changed Qty from 1 to 2 and that Flag took its
                // default.
                Assert.Equal("a|2|1", tool.ExecuteScalar<string>("SELECT CONCAT_WS('|', Name, Qty, Flag) FROM `" + table + "`", conn));
            });
        }

        [Fact]
        public void AutoCreateDataTableCreatesThenAddsOnlyNewColumns()
        {
            WithTable((tool, conn, table) =>
            {
                var tools = new MySqlTools();
                var id = tools.CreateAutoIncrementDataColumn("Id");
                var name = tools.CreateDataColumn("Name", typeof(string), null, true, 16);
                Assert.False(tools.DataTableIsExist(conn, table));
                // The first call creates the table with the InnoDB engine and the latin1 charset.
                tools.AutoCreateDataTable(conn, table, new[] { id, name }, null, "InnoDB", "latin1");
                Assert.True(tools.DataTableIsExist(conn, table));

                // The last argument makes Count unique, as the UNIQUE KEY check at the end
                // confirms.
                var count = tools.CreateDataColumn("Count", typeof(int), null, true, null, true);
                // Called again without engine or charset on an existing table; only Count is
                // added, and the table keeps InnoDB and latin1.
                tools.AutoCreateDataTable(conn, table, new[] { id, name, count }, null);

                // The order Id, Name, Count shows that Count was appended and the first two
                // columns were not recreated.
                Assert.Equal(new[] { "Id", "Name", "Count" }, tool.GetTableColumnInfos(conn, table).Select(c => c.Name));
                var ddl = ShowCreateTable(conn, table);
                Assert.Contains("ENGINE=InnoDB", ddl);
                Assert.Contains("CHARSET=latin1", ddl);
                Assert.Contains("UNIQUE KEY `Count` (`Count`)", ddl);
            });
        }

        /// <summary>
        /// Key names match the autoincrement column ignoring case, and the key is written with the
        /// case given, Primary Key(`id`); a key list that leaves out the autoincrement column
        /// throws ApplicationException.
        /// </summary>
        [Theory]
        [InlineData("id", true)]
        [InlineData("Name", false)]
        public void AutoIncrementColumnMustBeAmongTheKeys(string key, bool accepted)
        {
            var tool = new MysqlDbTool();
            var columns = new[] { tool.CreateAutoincrementDataColumn("Id"), tool.CreateDataColumn("Name", typeof(string), null, false, 8) };
            if (accepted)
            {
                Assert.Contains("Primary Key(`id`)", tool.GenerateCreateColumnsSql(columns, new[] { key }));
            }
            else
            {
                Assert.Throws<ApplicationException>(() => tool.GenerateCreateColumnsSql(columns, new[] { key }));
            }
        }

        /// <summary>
        /// Strings of length 19999 or less map to varchar, while 20000 or the unset length -1 maps
        /// to text; decimal has no mapping and throws NotSupportedException.
        /// </summary>
        [Theory]
        [InlineData(typeof(string), 19999, "varchar")]
        [InlineData(typeof(string), 20000, "text")]
        [InlineData(typeof(string), -1, "text")]
        [InlineData(typeof(decimal), -1, null)]
        public void SqlDataTypes(Type type, int maxLength, string expected)
        {
            var tool = new MysqlDbTool();
            var column = tool.CreateDataColumn("C", type, null, null, maxLength);
            if (expected == null)
            {
                Assert.Throws<NotSupportedException>(() => tool.GetSqlDataTypeString(column));
            }
            else
            {
                Assert.Equal(expected, tool.GetSqlDataTypeString(column));
            }
        }

        /// <summary>
        /// Bool columns become byte columns, and a default of false or true is converted to byte 0
        /// or 1.
        /// </summary>
        [Theory]
        [InlineData(false, (byte)0)]
        [InlineData(true, (byte)1)]
        public void BoolColumnsAreBytesWithNumericDefault(bool defaultValue, byte stored)
        {
            var column = new MysqlDbTool().CreateDataColumn("F", typeof(bool), defaultValue);
            Assert.Equal(typeof(byte), column.DataType);
            Assert.Equal(stored, column.DefaultValue);
        }

        /// <summary>
        /// Members tied to a database file have no MySQL form and throw NotImplementedException.
        /// </summary>
        [Fact]
        public void FileMembersAreNotSupported()
        {
            var tool = new MysqlDbTool();
            Assert.Throws<NotImplementedException>(() => tool.CreateDbFile("x.db"));
            Assert.Throws<NotImplementedException>(() => tool.GetConnectionString("x.db"));
        }

        [Fact]
        public void ConnectionsFromAConfigFileReachTheServer()
        {
            var config = WriteConfig();
            var seen = (string[])RunAsProgram(config, () =>
            {
                // The config path arrives through domain data set by RunAsProgram.
                var file = (string)AppDomain.CurrentDomain.GetData("config");
                // The helper type is chosen from the config entry; the assertion below expects
                // MysqlDbTool for the MySQL provider.
                var helper = DbHelper.CreateDbHelperFromConfig(ConnName, file);
                using (var fromFile = helper.CreateConnectionFromConfig(ConnName, file))
                using (var fromOwnConfig = new MySqlTools().CreateSqlConnectionFromConfig(ConnName))
                {
                    fromFile.Open();
                    fromOwnConfig.Open();
                    // Only strings go back, so the array can cross the domain boundary.
                    AppDomain.CurrentDomain.SetData("result", new[] { helper.GetType().Name, fromFile.GetType().Name, fromFile.Database, fromOwnConfig.Database });
                }
            });
            Assert.Equal(new[] { "MysqlDbTool", "MySqlConnection", Database, Database }, seen);

            // Outside the new domain, a tool reads the same file when it is given the path
            // explicitly.
            using (var conn = new MysqlDbTool().CreateConnectionFromConfig(ConnName, config))
            {
                conn.Open();
                Assert.Equal(Database, conn.Database);
            }
        }

        /// <summary>
        /// An unknown name throws FileNotFoundException carrying that name as FileName, while the
        /// entry with the SQL Server provider throws NotSupportedException.
        /// </summary>
        [Theory]
        [InlineData("NoSuchConnection", typeof(FileNotFoundException))]
        [InlineData("SqlServerDb", typeof(NotSupportedException))]
        public void ConfigFaultsAreReported(string connName, Type expected)
        {
            var config = WriteConfig();
            var error = Assert.Throws(expected, () => DbHelper.CreateDbHelperFromConfig(connName, config));
            if (error is FileNotFoundException)
            {
                Assert.Equal(connName, ((FileNotFoundException)error).FileName);
                // MysqlDbTool reports a missing name with the same exception type.
                Assert.Throws(expected, () => new MysqlDbTool().CreateConnectionFromConfig(connName, config));
            }
        }
    }
}
