/*
 * Opens a SQLite connection through the obsolete SqliteHelper and passes it to
 * DataBaseTools.OutputDBSchema, disposing it afterwards.
 */
using System.Data.SQLite;

namespace X.CommLib.DataBase
{
    public class XBeeTester
    {
        static void Test()
        {
            using (var conn = SqliteHelper.CreateConnection(@"C:\Users\demo\Desktop\工作临时目录\BradeNia1 数据\CustomerRepository_nokey.db"))
            {
                DataBaseTools.OutputDBSchema(conn);
            }
        }
    }
}
