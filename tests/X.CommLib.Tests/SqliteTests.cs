/*
 * Tests for the SQLite helpers: SqliteDbTool with its DbHelper base, the static facades
 * SqliteDbCreater, SqliteHelper and DataBaseTools, SqliteLockedConnectionFactory, and the
 * SqliteDataManager base class. Each test gets a fresh instance with its own temporary folder,
 * created in the constructor and deleted with everything in it by Dispose. Connect opens t.db with
 * password pw by default, creating the file if needed. People builds a four-column table there and
 * inserts one row per given name, leaving every other column to its default. CanRead decides
 * whether a file opens with a given password by listing its tables, the step where a wrong key
 * surfaces.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using X.CommLib.DataBase;
using X.CommLib.DataBase.DataBaseLockers;
using X.CommLib.DbTools;
using Xunit;

namespace X.CommLib.Tests
{
    /// <summary>SQLite jobs on real encrypted files, in a temporary folder of each test.</summary>
    public class SqliteTests : IDisposable
    {
        /// <summary>
        /// The GUID makes each instance's folder distinct, so files never leak between tests.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "xcommlib-sqlite-" + Guid.NewGuid().ToString("N"));
        private readonly SqliteDbTool _tool = new SqliteDbTool();

        public SqliteTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private string PathOf(string name)
        {
            return Path.Combine(_dir, name);
        }

        /// <summary>
        /// The autoCreate argument is left at its default, which creates a missing file, unlike the
        /// false passed in CanRead.
        /// </summary>
        private SQLiteConnection Connect(string name = "t.db", string pass = "pw")
        {
            return _tool.CreateConnection(PathOf(name), pass);
        }

        private long Count(DbConnection connection, string table)
        {
            // System.Data.SQLite returns integers as long, hence the cast of COUNT(*).
            return (long)_tool.ExecuteScalar(connection, "SELECT COUNT(*) FROM " + table);
        }

        private bool CanRead(string name, string pass)
        {
            try
            {
                // false keeps a missing file from being created; a wrong or missing password fails
                // only when the file is first read.
                using (var connection = _tool.CreateConnection(PathOf(name), pass, false))
                {
                    _tool.GetUserTableNames(connection);
                    return true;
                }
            }
            catch (SQLiteException)
            {
                // Any SQLiteException, which a wrong key raises while the tables are listed,
                // counts as unreadable.
                return false;
            }
        }

        private DataColumn[] PeopleColumns()
        {
            // Id autoincrement, Name defaulting to anon, Age defaulting to 7, and Born with no
            // default.
            return new[]
            {
                _tool.CreateAutoincrementDataColumn("Id"),
                _tool.CreateDataColumn("Name", typeof(string), "anon", false),
                _tool.CreateDataColumn("Age", typeof(int), 7),
                _tool.CreateDataColumn("Born", typeof(DateTime))
            };
        }

        private SQLiteConnection People(params string[] names)
        {
            // The returned connection belongs to the caller, who disposes it and calls Open where
            // an open connection is needed.
            var connection = Connect();
            _tool.CreateTable(connection, "People", PeopleColumns());
            foreach (var name in names)
            {
                _tool.InsertTableData(connection, "People", new Dictionary<string, object> { { "Name", name } });
            }
            return connection;
        }

        // ---- SqliteDbTool ----

        [Theory]
        [InlineData("pw", "pw", true)]
        [InlineData("pw", null, false)]
        [InlineData("pw", "wrong", false)]
        [InlineData(null, null, true)]
        public void CreateDbFileEncryptsWithItsPasswordOnly(string createPass, string openPass, bool readable)
        {
            // A file created with a password opens only with that same password; one created with
            // null opens without any.
            _tool.CreateDbFile(PathOf("a.db"), createPass);

            Assert.Equal(readable, CanRead("a.db", openPass));
        }

        [Fact]
        public void CreateDbFileRefusesAnExistingFileUnlessOverWrite()
        {
            using (var connection = Connect("a.db", "old"))
            {
                _tool.CreateTable(connection, "T", new[] { new DataColumn("V", typeof(int)) });
            }

            // Without overWrite an existing file makes CreateDbFile throw FileLoadException, and
            // the file keeps its content and old password.
            Assert.Throws<FileLoadException>(() => _tool.CreateDbFile(PathOf("a.db"), "new"));
            Assert.True(CanRead("a.db", "old"));

            // With overWrite the file is replaced by an empty one under the new password.
            _tool.CreateDbFile(PathOf("a.db"), "new", true);
            Assert.False(CanRead("a.db", "old"));
            using (var connection = _tool.CreateConnection(PathOf("a.db"), "new", false))
            {
                Assert.Empty(_tool.GetUserTableNames(connection));
            }
        }

        [Fact]
        public void CreateConnectionCreatesAMissingFileOnlyWithAutoCreate()
        {
            // With autoCreate false, making the connection leaves no file behind.
            using (_tool.CreateConnection(PathOf("sub/off.db"), "pw", false))
            {
                Assert.False(File.Exists(PathOf("sub/off.db")));
            }
            // With autoCreate the missing sub folder and the file are created, encrypted with pw.
            using (_tool.CreateConnection(PathOf("sub/on.db"), "pw"))
            {
                Assert.True(File.Exists(PathOf("sub/on.db")));
            }
            Assert.True(CanRead("sub/on.db", "pw"));
            Assert.False(CanRead("sub/on.db", null));
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, false)]
        [InlineData(false, true)]
        public void ChangePassOpensWithTheNewPasswordOnly(bool onFile, bool openFirst)
        {
            Connect("a.db", "old").Dispose();
            if (onFile)
            {
                // ChangePass on a path takes the new password and then the old one.
                _tool.ChangePass(PathOf("a.db"), "new", "old");
            }
            else
            {
                using (var connection = _tool.CreateConnection(PathOf("a.db"), "old", false))
                {
                    if (openFirst)
                    {
                        connection.Open();
                    }
                    _tool.ChangePass(connection, "new");
                    // ChangePass on a connection leaves it in the state it was in, open or closed.
                    Assert.Equal(openFirst ? ConnectionState.Open : ConnectionState.Closed, connection.State);
                }
            }

            Assert.True(CanRead("a.db", "new"));
            Assert.False(CanRead("a.db", "old"));
        }

        [Fact]
        public void DateTimeIsStoredAsTicks()
        {
            var born = new DateTime(2020, 1, 2, 3, 4, 5);
            // datetimeformat=Ticks in the connection string makes dates storable as integer ticks.
            Assert.Contains("datetimeformat=Ticks", _tool.GetConnectionString(PathOf("a.db"), "pw"));
            using (var connection = People())
            {
                _tool.InsertTableData(connection, "People", new Dictionary<string, object> { { "Born", born } });

                // Born + 0 forces the stored integer out, equal to born.Ticks, while the typed
                // read below converts it back to the same DateTime.
                Assert.Equal(born.Ticks, _tool.ExecuteScalar((DbConnection)connection, "SELECT Born + 0 FROM People"));
                Assert.Equal(born, _tool.ExecuteScalar<DateTime>("SELECT Born FROM People", connection));
            }
        }

        [Fact]
        public void GetLastInsertRowIdGivesTheNewRowsId()
        {
            using (var connection = People("a", "b"))
            {
                // The last rowid belongs to one connection session, so the connection is held open
                // across the insert and the read; after rows 1 and 2 from People the new id is 3.
                connection.Open();
                _tool.InsertTableData(connection, "People", new Dictionary<string, object> { { "Name", "c" } });

                Assert.Equal(3L, _tool.GetLastInsertRowId(connection));
            }
        }

        [Fact]
        public void EscapeStringMatchesLikeWildcardsLiterally()
        {
            // EscapeString doubles / and ', and puts / before [ ] % _ ( ) &, for use with LIKE ...
            // ESCAPE '/'.
            Assert.Equal("a//b''c/[d/]/%/_/(/)/&", _tool.EscapeString("a/b'c[d]%_()&"));
            using (var connection = People("50%_off", "50xyoff", "it's/ok"))
            {
                var like = "SELECT COUNT(*) FROM People WHERE Name LIKE '%{0}%' ESCAPE '/'";

                // With % and _ escaped, 0%_o matches only 50%_off, not 50xyoff.
                Assert.Equal(1L, _tool.ExecuteScalar((DbConnection)connection, string.Format(like, _tool.EscapeString("0%_o"))));
                // With ' doubled and / escaped, 's/ matches only it's/ok.
                Assert.Equal(1L, _tool.ExecuteScalar((DbConnection)connection, string.Format(like, _tool.EscapeString("'s/"))));
            }
        }

        [Fact]
        public void ChangeColumnNameRenamesForLaterConnections()
        {
            using (var connection = People("a"))
            {
                connection.Open();
                // The renames run on an open connection; the checks below use a new connection, so
                // they read the schema as saved.
                _tool.ChangeColumnName(connection, "People", new KeyValuePair<string, string>("Name", "FullName"));
                // Only the column itself is renamed, not the same text inside another name.
                _tool.CreateTable(connection, "T", new[] { new DataColumn("Name", typeof(string)), new DataColumn("NickName", typeof(string)) }, new[] { "Name" });
                _tool.CreateIndex(connection, "IX_Name", "T", new[] { "Name" });
                _tool.ChangeColumnName(connection, "T", new KeyValuePair<string, string>("Name", "Title"));
                // A table made by plain SQL names the column bare.
                _tool.ExecuteNonQuery(connection, "CREATE TABLE S (Name TEXT, Qty INT, QtyNote TEXT DEFAULT 'Qty'); INSERT INTO S VALUES ('a', 3, 'x')");
                // Qty becomes Amount while QtyNote and the default text 'Qty' stay untouched, and
                // the row's values survive.
                _tool.ChangeColumnName(connection, "S", new KeyValuePair<string, string>("Qty", "Amount"));
            }
            using (var connection = Connect())
            {
                Assert.Equal(3L, _tool.ExecuteScalar((DbConnection)connection, "SELECT SUM(Amount) FROM S WHERE QtyNote = 'x'"));
                // Column order is kept after the rename.
                Assert.Equal(new[] { "Id", "FullName", "Age", "Born" }, _tool.GetTableColumnInfos(connection, "People").Select(c => c.Name));
                Assert.Equal(new[] { "Title", "NickName" }, _tool.GetTableColumnInfos(connection, "T").Select(c => c.Name));
                Assert.Equal("a", _tool.ExecuteScalar((DbConnection)connection, "SELECT FullName FROM People"));
            }
        }

        /// <summary>
        /// Defaults are written in double quotes and text gets COLLATE NOCASE. A DateTime default
        /// of any value becomes the current local time, and no default means no DEFAULT clause.
        /// </summary>
        [Theory]
        [InlineData(typeof(string), "abc", "[C] TEXT COLLATE NOCASE DEFAULT \"abc\"")]
        [InlineData(typeof(int), 5, "[C] INT DEFAULT \"5\"")]
        [InlineData(typeof(DateTime), "2020-01-01", "[C] DATETIME DEFAULT (datetime('now','localtime'))")]
        [InlineData(typeof(double), null, "[C] REAL")]
        public void ColumnSqlQuotesDefaultsAndFoldsText(Type type, object def, string expected)
        {
            // Convert.ChangeType turns inline data such as "2020-01-01" into the column's type
            // before the column is built.
            var column = _tool.CreateDataColumn("C", type, def == null ? null : Convert.ChangeType(def, type));

            // Runs of whitespace are collapsed, so only the order of tokens is compared.
            Assert.Equal(expected, Regex.Replace(_tool.GenerateCreateColumnSql(column), @"\s+", " ").Trim());
        }

        /// <summary>
        /// Autoincrement is accepted on long and written as INTEGER PRIMARY KEY AUTOINCREMENT; on
        /// int it throws ApplicationException.
        /// </summary>
        [Theory]
        [InlineData(typeof(long), true)]
        [InlineData(typeof(int), false)]
        public void AutoincrementNeedsAnIntegerType(Type type, bool allowed)
        {
            var column = _tool.CreateDataColumn("Id", type, autoIncrement: true);

            if (allowed)
            {
                Assert.Equal("[Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL", _tool.GenerateCreateColumnSql(column));
            }
            else
            {
                Assert.Throws<ApplicationException>(() => _tool.GenerateCreateColumnSql(column));
            }
        }

        // ---- DbHelper on a SQLite connection ----

        [Fact]
        public void CreateTableAppliesDefaultsAndAnswersFalseWhenItExists()
        {
            using (var connection = Connect())
            {
                Assert.True(_tool.CreateTable(connection, "People", PeopleColumns()));
                // A second CreateTable with different columns returns false and leaves the table
                // as it was.
                Assert.False(_tool.CreateTable(connection, "People", new[] { new DataColumn("X", typeof(int)) }));
                _tool.InsertTableData(connection, "People", new Dictionary<string, object> { { "Born", DateTime.Today } });

                // The query for 'ANON' finds anon because text columns compare with NOCASE.
                Assert.Equal("anon", _tool.ExecuteScalar((DbConnection)connection, "SELECT Name FROM People WHERE Name = 'ANON'"));
                // Age took its default of 7 because the insert gave only Born.
                Assert.Equal(7, _tool.ExecuteScalar<int>("SELECT Age FROM People", connection));
                Assert.Equal(new[] { "People" }, _tool.GetUserTableNames(connection));
                Assert.True(_tool.UserTableIsExist(connection, "People"));
                // A column with no default gets no DEFAULT clause from the plain helper either.
                Assert.True(new DbHelper().CreateTable(connection, "Plain", new[] { new DataColumn("A", typeof(int)) }));
            }
        }

        [Fact]
        public void CreateOrUpdateTableAddsOnlyMissingColumns()
        {
            using (var connection = Connect())
            {
                var first = new[] { new DataColumn("A", typeof(string)) };
                var all = new[] { new DataColumn("A", typeof(string)), new DataColumn("B", typeof(int)) };
                // T starts with column A only, and a row is added so that the update is seen to
                // keep existing data.
                _tool.CreateOrUpdateTable(connection, "T", first, null);
                _tool.InsertTableData(connection, "T", new Dictionary<string, object> { { "A", "kept" } });

                // GetNotExistDataColumns compares the wanted columns with the table and returns
                // only B.
                Assert.Equal(new[] { "B" }, _tool.GetNotExistDataColumns(connection, "T", all).Select(c => c.ColumnName));
                _tool.CreateOrUpdateTable(connection, "T", all, null);

                Assert.Empty(_tool.GetNotExistDataColumns(connection, "T", all));
                Assert.True(_tool.UserColumnIsExist(connection, "T", "B"));
                Assert.Equal("kept", _tool.ExecuteScalar((DbConnection)connection, "SELECT A FROM T"));
                // UpdateTable adds C; the column types are reported in SQLite's names text, int
                // and real.
                _tool.UpdateTable(connection, "T", new[] { new DataColumn("C", typeof(double)) });
                Assert.Equal(new[] { "A:text", "B:int", "C:real" }, _tool.GetTableColumnInfos(connection, "T").Select(c => c.Name + ":" + c.Type));
            }
        }

        [Fact]
        public void CreateIndexCreatesOnceAndIsFound()
        {
            using (var connection = People("a"))
            {
                Assert.False(_tool.UserIndexIsExist(connection, "IX_Age"));
                Assert.True(_tool.CreateIndex(connection, "IX_Age", "People", new[] { "Age" }));
                // Repeating with false as the fifth argument returns false, since the index
                // already exists.
                Assert.False(_tool.CreateIndex(connection, "IX_Age", "People", new[] { "Age" }, false));
                Assert.True(_tool.UserIndexIsExist(connection, "IX_Age"));

                // The index is not unique: a second row with the same default Age is accepted.
                _tool.InsertTableData(connection, "People", new Dictionary<string, object> { { "Name", "b" } });
                Assert.Equal(2L, Count(connection, "People"));
            }
        }

        [Fact]
        public void UpdateAndDeleteTableDataWorkWithAndWithoutConditions()
        {
            using (var connection = People("a", "b", "c"))
            {
                var whereB = new Dictionary<string, object> { { "Name", "b" } };

                // With a condition one row changes, and with null all three do; only the row that
                // got Age 1 ends up named z with Age 1.
                Assert.Equal(1, _tool.UpdateTableData(connection, "People", new Dictionary<string, object> { { "Age", 1 } }, whereB));
                Assert.Equal(3, _tool.UpdateTableData(connection, "People", new Dictionary<string, object> { { "Name", "z" } }, null));
                Assert.Equal(1L, _tool.ExecuteScalar((DbConnection)connection, "SELECT COUNT(*) FROM People WHERE Name = 'z' AND Age = 1"));
                Assert.Equal(1, _tool.DeleteTableData(connection, "People", new Dictionary<string, object> { { "Age", 1 } }));
                // With the Age 1 condition one row goes, and with null the remaining two.
                Assert.Equal(2, _tool.DeleteTableData(connection, "People", null));
                Assert.Equal(0L, Count(connection, "People"));
            }
        }

        [Fact]
        public void CleanTableEmptiesAndDeleteTalbeDrops()
        {
            using (var connection = People("a", "b"))
            {
                // CleanTable removes all rows but keeps the table.
                _tool.CleanTable(connection, "People");
                Assert.Equal(0L, Count(connection, "People"));

                _tool.DeleteTalbe(connection, "People");
                Assert.False(_tool.UserTableIsExist(connection, "People"));
                // Once the table is dropped, CleanTable on it throws FileNotFoundException.
                Assert.Throws<FileNotFoundException>(() => _tool.CleanTable(connection, "People"));
            }
        }

        [Fact]
        public void ExecuteAndReadValuesThroughTheHelper()
        {
            using (var connection = People("a"))
            {
                // Age is set to NULL so that the reads with defaults below fall back.
                Assert.Equal(1, _tool.ExecuteNonQuery(connection, "UPDATE People SET Age = NULL"));
                // For a NULL result the scalar helper returns the given default, -5.
                Assert.Equal(-5, _tool.ExecuteScalar("SELECT Age FROM People", connection, null, -5));
                Assert.Equal(1L, _tool.ExecuteScalar((DbConnection)connection, "SELECT COUNT(*) FROM People"));
                Assert.Equal(1L, _tool.ExecuteScalar(connection, "SELECT COUNT(*) FROM People"));
                Assert.Single(_tool.GetSchema(connection, "Tables").Select("TABLE_NAME = 'People'"));

                connection.Open();
                using (var command = new SQLiteCommand("SELECT * FROM People", connection))
                using (var reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal("a", _tool.ReadDataString(reader, "Name"));
                    Assert.Equal(1, _tool.ReadDataValue<int>(reader, "Id"));
                    // ReadDataValue gives the default 9 for a NULL column, and the raw DBNull when
                    // no default is given.
                    Assert.Equal(9, _tool.ReadDataValue(reader, "Age", 9));
                    Assert.Equal(DBNull.Value, _tool.ReadDataValue(reader, "Age"));
                    // ReadDataString falls back to none because Born is NULL.
                    Assert.Equal("none", _tool.ReadDataString(reader, "Born", "none"));
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RunSqlCommandClosesOnlyAConnectionItOpened(bool openFirst)
        {
            using (var connection = Connect())
            {
                if (openFirst)
                {
                    connection.Open();
                }
                // RunSqlCommand hands the callback an open connection, opening a closed one and
                // closing it again afterwards, while an already open one stays open.
                var stateInside = _tool.RunSqlCommand(connection, command => command.Connection.State);

                Assert.Equal(ConnectionState.Open, stateInside);
                Assert.Equal(openFirst ? ConnectionState.Open : ConnectionState.Closed, connection.State);
            }
        }

        // ---- facades kept for old callers ----

        [Fact]
        public void SqliteDbCreaterBuildsAndUpdatesTables()
        {
            SqliteDbCreater.CreateDataBase(PathOf("c.db"), "pw");
            // The facade's file is encrypted, so it does not open without a password.
            Assert.False(CanRead("c.db", null));
            using (var connection = SqliteDbCreater.CreateConnection(PathOf("c.db"), "pw", false))
            {
                var columns = new[] { SqliteDbCreater.GenerateAutoincrementDataColumn("Id"), SqliteDbCreater.GenerateDataColumn("Name", typeof(string), "x") };
                Assert.True(SqliteDbCreater.CreateTable(connection, "T", columns, null));
                // Given as SQL text, CreateTable returns false because T already exists.
                Assert.False(SqliteDbCreater.CreateTable(connection, "T", "CREATE TABLE T (Other INT)"));
                SqliteDbCreater.UpdateTableColumns(connection, "T", new[] { SqliteDbCreater.GenerateDataColumn("Age", typeof(int)) });
                SqliteDbCreater.CreateIndex(connection, "IX_Name", SqliteDbCreater.GenerateCreateIndexSql("IX_Name", "T", "Name"));
                connection.Open();
                // The facade's ExecuteScalar gives 1 for this INSERT.
                Assert.Equal(1, SqliteDbCreater.ExecuteScalar(connection, "INSERT INTO T (Age) VALUES (3)"));

                // Row 1 is T's first row, read on the same open connection.
                Assert.Equal(1L, SqliteDbCreater.GetLastInsertRowId(connection));
                // UpdateTableColumns already added Age, so nothing is missing.
                Assert.Empty(SqliteDbCreater.GetNotExistDataColumns(connection, "T", new[] { new DataColumn("Age", typeof(int)) }));
                Assert.True(DataBaseTools.UserIndexIsExist(connection, "IX_Name"));
                // The inserted row took Name's default x.
                Assert.Equal("x", _tool.ExecuteScalar((DbConnection)connection, "SELECT Name FROM T"));
            }
        }

        [Fact]
        public void SqliteHelperInsertsAndReadsThroughMySqlTools()
        {
            SqliteHelper.CreateDataBase(PathOf("h.db"), "pw");
            using (var connection = SqliteHelper.CreateConnection(PathOf("h.db"), "pw", false))
            {
                _tool.CreateTable(connection, "T", new[] { new DataColumn("A", typeof(string)), new DataColumn("B", typeof(int)) });
                connection.Open();
                using (var command = connection.CreateCommand())
                {
                    // DBNull.Value for B stores NULL, which the read below replaces with the
                    // default 4.
                    SqliteHelper.InitInsertSql(command, "T", new Dictionary<string, object> { { "A", "v" }, { "B", DBNull.Value } });
                    command.ExecuteNonQuery();
                }
                Assert.Equal(1L, SqliteHelper.GetLastInsertId(connection));

                using (var command = new SQLiteCommand("SELECT A, B FROM T", connection))
                using (var reader = command.ExecuteReader())
                {
                    Assert.True(reader.Read());
                    Assert.Equal("v", SqliteHelper.ReadDataString(reader, "A"));
                    Assert.Equal(4, SqliteHelper.ReadDataValue(reader, "B", 4));
                }
            }
        }

        [Fact]
        public void DataBaseToolsReadsTheSchema()
        {
            using (var connection = People())
            {
                Assert.Equal(new[] { "People" }, DataBaseTools.GetUserTableNames(connection));
                Assert.True(DataBaseTools.UserTableIsExist(connection, "People"));
                Assert.True(DataBaseTools.UserColumnIsExist(connection, "People", "Age"));
                // Four columns, matching PeopleColumns.
                Assert.Equal(4, DataBaseTools.GetTableColumnInfos(connection, "People").Length);
            }
        }

        [Fact]
        public void OutputDBSchemaWritesEachCollectionToTheConsole()
        {
            var output = new StringWriter();
            var console = Console.Out;
            using (var connection = People())
            {
                // Console output is captured and restored in finally, even if OutputDBSchema
                // throws.
                Console.SetOut(output);
                try { DataBaseTools.OutputDBSchema(connection); }
                finally { Console.SetOut(console); }
            }
            // The capture holds collection names, column headers as NAME[type], and tab-separated
            // row values.
            var lines = output.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Contains("Tables", lines);
            Assert.Contains(lines, line => line.Contains("TABLE_NAME[System.String]"));
            Assert.Contains(lines, line => line.Split('\t').Contains("People"));
        }

        /// <summary>
        /// Both entry points run the callback in a transaction: the insert is committed when the
        /// callback returns and rolled back when it throws, and the exception reaches the caller.
        /// </summary>
        [Theory]
        [InlineData(false, false)]
        [InlineData(false, true)]
        [InlineData(true, false)]
        [InlineData(true, true)]
        public void DataBaseToolsCommitsOnReturnAndRollsBackOnThrow(bool viaCommand, bool fail)
        {
            using (var connection = People())
            {
                // Left open, so an uncommitted insert that was not rolled back would still be seen.
                connection.Open();
                Func<SQLiteCommand, int> insert = command =>
                {
                    command.CommandText = "INSERT INTO People (Name) VALUES ('r')";
                    command.ExecuteNonQuery();
                    if (fail)
                    {
                        throw new InvalidOperationException("fails");
                    }
                    return 1;
                };
                Action run = () =>
                {
                    if (viaCommand)
                    {
                        DataBaseTools.RunSqlCommand<int, SQLiteConnection, SQLiteCommand>(connection, c => insert(c));
                    }
                    else
                    {
                        // RunSql passes a connection and a transaction, so the command has to be
                        // tied to that transaction itself.
                        DataBaseTools.RunSql<int, SQLiteConnection, SQLiteTransaction>(connection, (c, t) => insert(new SQLiteCommand(c) { Transaction = t }));
                    }
                };

                if (fail)
                {
                    Assert.Throws<InvalidOperationException>(run);
                }
                else
                {
                    run();
                }
                Assert.Equal(fail ? 0L : 1L, Count(connection, "People"));
            }
        }

        // ---- locked connections ----

        [Fact]
        public void LockedFactoryRefusesAMissingFileUnlessAutoCreate()
        {
            // Without autoCreate a missing file throws FileNotFoundException, and no file is left
            // behind.
            Assert.Throws<FileNotFoundException>(() => new SqliteLockedConnectionFactory(PathOf("l.db"), "pw"));
            Assert.False(File.Exists(PathOf("l.db")));

            new SqliteLockedConnectionFactory(PathOf("l.db"), "pw", true);
            Assert.True(CanRead("l.db", "pw"));
            Assert.False(CanRead("l.db", null));
        }

        [Fact]
        public void LockedFactoryRunsSqlAndReleasesItsLocks()
        {
            var factory = new SqliteLockedConnectionFactory(PathOf("l.db"), "pw", true);
            // false here takes the writer lock; RunSQlCommand and RunSql with its defaults take a
            // reader lock.
            factory.RunSql((c, t) => new SQLiteCommand("CREATE TABLE T (V INT); INSERT INTO T VALUES (5);", c, t).ExecuteNonQuery(), false);
            var read = factory.RunSQlCommand(command =>
            {
                command.CommandText = "SELECT V FROM T";
                return command.ExecuteScalar();
            });
            // Convert.ToInt64 accepts whatever numeric type the scalar comes back as.
            Assert.Equal(5L, Convert.ToInt64(read));

            // Another thread can take the writer lock only when both locks above were released.
            var writer = Task.Run(() => factory.RunSql((c, t) => new SQLiteCommand("DELETE FROM T", c, t).ExecuteNonQuery(), false));
            Assert.True(writer.Wait(10000));
            // The delete reports the one row it removed.
            Assert.Equal(1, writer.Result);
        }

        [Fact]
        public void LockedFactoryReadsDatesWrittenBySqliteDbTool()
        {
            var born = new DateTime(2020, 5, 6, 7, 8, 9);
            using (var connection = People())
            {
                _tool.InsertTableData(connection, "People", new Dictionary<string, object> { { "Born", born } });
            }
            // The factory opens t.db with the same password and reads the ticks-encoded date back
            // as the same DateTime.
            var factory = new SqliteLockedConnectionFactory(PathOf("t.db"), "pw");
            Assert.Equal(born, factory.RunSQlCommand(command =>
            {
                command.CommandText = "SELECT Born FROM People";
                using (var reader = command.ExecuteReader())
                {
                    reader.Read();
                    return reader.GetDateTime(0);
                }
            }));
        }

        [Fact]
        public void LockedReaderWaitsForAWriterOnAnotherThread()
        {
            var factory = new SqliteLockedConnectionFactory(PathOf("l.db"), null, true);
            var order = new List<string>();
            var writing = new ManualResetEventSlim();
            var writer = Task.Run(() => factory.RunSql((c, t) =>
            {
                lock (order) order.Add("write start");
                // The writer signals only after it holds the lock, then keeps it for 300 ms.
                writing.Set();
                Thread.Sleep(300);
                lock (order) order.Add("write end");
                return 0;
            }, false));
            // The read starts after the signal, so it has to wait until the writer has finished.
            Assert.True(writing.Wait(10000));
            factory.RunSql((c, t) =>
            {
                lock (order) order.Add("read");
                return 0;
            });
            writer.Wait();

            Assert.Equal(new[] { "write start", "write end", "read" }, order);

            // A read nested in a write on the same thread releases only its own lock.
            Task<int> reader = null;
            factory.RunSql((c, t) =>
            {
                // An inner read with false as the third argument runs on the writer's own thread.
                factory.RunSql((c2, t2) => 0, true, false);
                reader = Task.Run(() => factory.RunSql((c3, t3) => 0));
                // A read from another thread still blocks for 300 ms, because the outer write lock
                // is still held.
                Assert.False(reader.Wait(300));
                return 0;
            }, false, false);
            // The waiting read completes once the outer write returns.
            Assert.True(reader.Wait(10000));
        }

        // ---- SqliteDataManager ----

        private class Store : SqliteDataManager
        {
            /// <summary>
            /// Items is created inside the given transaction; the test finds the table right after
            /// Load.
            /// </summary>
            protected override void InitDataBase(SQLiteConnection connection, SQLiteTransaction transaction)
            {
                new SqliteDbTool().CreateTable(connection, "Items", new[] { new DataColumn("V", typeof(int)) }, null, string.Empty, transaction);
            }

            public int Add(int value, bool fail = false)
            {
                // ExecuteConnection runs in a transaction, so when fail throws after the insert
                // the row is rolled back, as Total shows.
                return ExecuteConnection((c, t) =>
                {
                    var rows = new SqliteDbTool().InsertTableData(c, "Items", new Dictionary<string, object> { { "V", value } }, t);
                    if (fail)
                    {
                        throw new InvalidOperationException("fails");
                    }
                    return rows;
                });
            }

            public long Total()
            {
                // COALESCE turns the NULL sum of an empty table into 0.
                return QueryConnection((c, t) => new SqliteDbTool().ExecuteScalar<long>("SELECT COALESCE(SUM(V), 0) FROM Items", c, t));
            }

            public int Clean()
            {
                // Returns the number of rows removed.
                return CleanTables("Items");
            }

            public IDictionary<string, object> Values(object text, int? number)
            {
                var values = new Dictionary<string, object> { { "Text", "old" }, { "Number", 1 } };
                // TrySetValues leaves an entry unchanged when the new value is null.
                TrySetValues(values, "Text", text);
                TrySetValues(values, "Number", number);
                return values;
            }
        }

        [Fact]
        public void DataManagerCreatesCommitsRollsBackReadsAndCleans()
        {
            var store = new Store();
            store.Load(PathOf("m.db"));
            using (var connection = _tool.CreateConnection(PathOf("m.db"), null, false))
            {
                Assert.True(_tool.UserTableIsExist(connection, "Items"));
            }

            Assert.Equal(1, store.Add(2));
            Assert.Equal(1, store.Add(3));
            // The failed add's row is rolled back, so the total is 2 + 3 = 5, and Clean removes
            // exactly two rows.
            Assert.Throws<InvalidOperationException>(() => store.Add(100, true));
            Assert.Equal(5L, store.Total());
            Assert.Equal(2, store.Clean());
            Assert.Equal(0L, store.Total());
        }

        [Theory]
        [InlineData(null, null, "old", 1)]
        [InlineData("new", 2, "new", 2)]
        public void DataManagerTrySetValuesSkipsNulls(string text, int? number, string expectedText, int expectedNumber)
        {
            // Null text and number keep old and 1; given values replace them.
            var values = new Store().Values(text, number);

            Assert.Equal(expectedText, values["Text"]);
            Assert.Equal(expectedNumber, values["Number"]);
        }
    }
}
