// Stand-in for the ADO COM interop assembly ADODB: a plain Connection that the ADOX stand-in's Catalog hands out, so OleDbTool.CreateDbFile runs without ADO.
namespace ADODB
{
    public class Connection
    {
        public string ConnectionString { get; set; }

        // 1 while open, 0 once closed.
        public int State { get; private set; } = 1;

        public void Close() => State = 0;
    }
}
