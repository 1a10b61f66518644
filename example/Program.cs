using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using X.CommLib.DbTools;

namespace Example
{
    /// <summary>
    /// Writes two rows into a password-protected SQLite file and reads them back.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var dbPath = Path.Combine(Path.GetTempPath(), "xcommlib-example.db");
            var tool = new SqliteDbTool();
            tool.CreateDbFile(dbPath, "example-pass", true);

            using (var connection = tool.CreateConnection(dbPath, "example-pass", false))
            {
                connection.Open();
                tool.CreateTable(connection, "People", new[]
                                                       {
                                                           new DataColumn("Name", typeof(string)),
                                                           new DataColumn("Age", typeof(int))
                                                       });
                tool.InsertTableData(connection, "People", new Dictionary<string, object> { { "Name", "Alice" }, { "Age", 30 } });
                tool.InsertTableData(connection, "People", new Dictionary<string, object> { { "Name", "Bob" }, { "Age", 25 } });

                using (var command = connection.CreateCommand())
                {
                    command.CommandText = "SELECT Name, Age FROM People";
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            Console.WriteLine("{0}, {1}", tool.ReadDataString(reader, "Name"), tool.ReadDataValue<int>(reader, "Age"));
                        }
                    }
                }
            }
        }
    }
}
