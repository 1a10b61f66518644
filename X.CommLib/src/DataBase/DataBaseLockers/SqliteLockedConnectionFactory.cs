/*
 * Opens a SQLite file through the locked connection factory. The constructor checks for the file,
 * or creates it, and builds one connection string. Each CreateConnection returns a new
 * SQLiteConnection using that string, and the RunSql overloads fix the transaction and command
 * types to SQLite's.
 */
using System.Data.SQLite;
using System.IO;
using X.CommLib.DbTools;

namespace X.CommLib.DataBase.DataBaseLockers
{
    public class SqliteLockedConnectionFactory : DataBaseLockedConnectionFactory<SQLiteConnection>
    {
        #region Fields

        private readonly string _connectionString;

        #endregion

        #region Constructors and Destructors

        public SqliteLockedConnectionFactory(string dbPath, string dbPass, bool autoCreate = false)
        {
            // A missing file throws FileNotFoundException unless autoCreate is set; in that case
            // SqliteDbCreater.CreateDataBase is first called with the path and password.
            if (!File.Exists(dbPath))
            {
                if (!autoCreate)
                {
                    throw new FileNotFoundException("数据库文件" + dbPath + "不存在");
                }

                SqliteDbCreater.CreateDataBase(dbPath, dbPass);
            }

            // With Ticks, DateTime values are stored and read as tick counts.
            var builder = new SQLiteConnectionStringBuilder {DataSource = dbPath, DateTimeFormat = SQLiteDateFormats.Ticks};
            // A null or empty password sets no Password in the connection string.
            if (!string.IsNullOrEmpty(dbPass))
            {
                builder.Password = dbPass;
            }

            _connectionString = builder.ConnectionString;
        }

        #endregion

        #region Public Methods and Operators

        protected override SQLiteConnection CreateConnection()
        {
            return new SQLiteConnection(_connectionString);
        }

        public TOut RunSql<TOut>(DataBaseTools.RunSqlFunc<TOut, SQLiteConnection, SQLiteTransaction> func,
            bool readOnly = true, bool needTranscation = true)
        {
            return RunSql<TOut, SQLiteTransaction>(func, readOnly, needTranscation);
        }

        public TOut RunSQlCommand<TOut>(DataBaseTools.RunSqlCommandFunc<TOut, SQLiteCommand> func,
            bool readOnly = true, bool needTranscation = true)
        {
            return RunSQlCommand<TOut, SQLiteTransaction, SQLiteCommand>(func, readOnly, needTranscation);
        }

        #endregion
    }
}
