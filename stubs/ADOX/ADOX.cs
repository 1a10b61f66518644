// Stand-in for the ADOX COM interop assembly ADOX (Access catalog): a plain CatalogClass whose Create writes an empty database file, so OleDbTool.CreateDbFile runs without ADOX.
using System.Data.Common;
using System.IO;

namespace ADOX
{
    public class CatalogClass
    {
        // The open ADODB.Connection to the file made by Create, or null before it.
        public object ActiveConnection { get; set; }

        // Writes an empty file at the connection string's Data Source; an existing file is an error, as in ADOX.
        public object Create(string ConnectString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = ConnectString };
            var path = builder.TryGetValue("Data Source", out var source) ? source as string : null;
            if (string.IsNullOrEmpty(path)) throw new System.ArgumentException("No Data Source in the connection string");
            new FileStream(path, FileMode.CreateNew).Dispose();
            return ActiveConnection = new ADODB.Connection { ConnectionString = ConnectString };
        }
    }
}
