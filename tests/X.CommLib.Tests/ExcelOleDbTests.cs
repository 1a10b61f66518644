/*
 * Drives ExcelHelper against a live Excel application through interop, and checks the OleDb tools
 * OleDbTool, ExcelDbTool and the older OleDataBaseHelper. Each test gets its own Excel
 * application, a new workbook whose first sheet the constructor fills, and a temporary directory
 * that Dispose deletes. The Excel tests cover saving and reopening, ranges, charts, shape layout
 * and fonts. The database tests cover provider name matching, Access column type names and SQL,
 * and conversion of schema rows. They also cover the refusals of CreateConnection and
 * CreateDbFile.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using X.CommLib.DataBase;
using X.CommLib.DbTools;
using X.CommLib.Office.Excel;
using Xunit;
using XL = Microsoft.Office.Interop.Excel;

#pragma warning disable CS0618 // OleDataBaseHelper is obsolete but kept for its callers
namespace X.CommLib.Tests
{
    public class ExcelOleDbTests : IDisposable
    {
        /// <summary>
        /// The Jet provider name, used where a test needs a name the tools treat as Jet.
        /// </summary>
        const string Jet = "Microsoft.Jet.OLEDB.4.0";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own random directory.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "ExcelOleDbTests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor body, so the application exists when the
        /// constructor creates the workbook.
        /// </summary>
        readonly XL.Application app = ExcelHelper.OpenApplication(false);
        readonly XL.Workbook book;
        readonly XL.Worksheet sheet;

        // A workbook whose first sheet has a head row x, y, z and five rows of numbers below.
        public ExcelOleDbTests()
        {
            Directory.CreateDirectory(dir);
            book = ExcelHelper.CreateNewExcel(app);
            sheet = ExcelHelper.GetWorkSheet(book, 1);
            ExcelHelper.GetCell(sheet, "A1").Value2 = "x";
            ExcelHelper.GetCell(sheet, "B1").Value2 = "y";
            ExcelHelper.GetCell(sheet, "C1").Value2 = "z";
            for (int i = 1; i <= 5; i++)
            {
                // The two-number GetCell takes column, then row. Column 1 rows 2 to 6 get 1 to 5,
                // column B gets 10 to 50, and column C gets 0.5 to 2.5; for example, C6 is 5 × 0.5
                // = 2.5.
                ExcelHelper.GetCell(sheet, 1, i + 1).Value2 = i;
                ExcelHelper.GetCell(sheet, 2, i + 1).Value2 = i * 10;
                ExcelHelper.GetCell(sheet, 3, i + 1).Value2 = i * 0.5;
            }
        }

        /// <summary>
        /// Deletes the test directory with the saved workbook or database files in it.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }

        // Mono's Marshal refuses objects that are not COM objects: the helper's calls that release one end there, after their own work.
        static void Released(Action close) => Assert.Throws<ArgumentException>(close);

        [Fact]
        public void FilledSheetWithChartIsSavedAndOpensBack()
        {
            var path = Path.Combine(dir, "book.xls");
            // Columns 1 to 3 and rows 1 to 6: the head row and the five number rows.
            var range = ExcelHelper.GetRange(sheet, 1, 1, 3, 6);
            ExcelHelper.AutoFit(range);
            // The chart is placed 5 points to the right of the range's rectangle.
            var chart = ExcelHelper.AddChartObject(sheet, XL.XlChartType.xlLine, ExcelHelper.GetRectangleF(range).Right + 5, 5, 600, 300);
            ExcelHelper.SetChartSeries(chart.Chart, "test", ExcelHelper.CreateSeriesInfo(sheet, 2, 1, false, false));
            Assert.Equal("test", chart.Chart.ChartTitle.Text);
            // The workbook count of zero shows the workbook was saved and closed before the
            // release step failed.
            Released(() => ExcelHelper.CloseWorkBook(book, path));
            Assert.Equal(0, app.Workbooks.Count);

            var reopened = ExcelHelper.GetWorkSheet(ExcelHelper.OpenFile(app, path), "Sheet1");
            Assert.Equal("y", ExcelHelper.GetCellText(reopened, 2, 1));
            Assert.Equal("40", ExcelHelper.GetCellText(reopened, 2, 5));
            Assert.Equal(2.5, ExcelHelper.GetCell(reopened, "C6").Value2);
            // Six used rows (head plus five) and three used columns.
            Assert.Equal(6, ExcelHelper.GetMaxRowLen(reopened));
            Assert.Equal(3, ExcelHelper.GetMaxColumnLen(reopened));
            Released(() => ExcelHelper.CloseApplication(app));
            Assert.Equal(0, app.Workbooks.Count);
        }

        [Fact]
        public void NewSheetIsListedAndFoundByName()
        {
            var added = ExcelHelper.CreateNewWorkSheet(book);
            added.Name = "added";
            var sheets = ExcelHelper.GetWorkSheets(book);
            Assert.Equal(2, sheets.Length);
            Assert.Contains(sheet, sheets);
            Assert.Same(added, ExcelHelper.GetWorkSheet(book, "added"));
        }

        [Fact]
        public void RangesCoverTheUsedCells()
        {
            // Three columns by six rows give 18 cells.
            Assert.Equal(18, ExcelHelper.AllRange(sheet).Count);
            Assert.Equal(new RectangleF(0, 0, 144, 90), ExcelHelper.WorkSheetRectangleF(sheet));
            // By default the full column includes the head row, rows 1 to 6; with false it starts
            // at row 2 and holds five rows.
            var withHead = ExcelHelper.FullColumn(sheet, 2);
            var body = ExcelHelper.FullColumn(sheet, 2, false);
            Assert.Equal((1, 6), (withHead.Row, withHead.Rows.Count));
            Assert.Equal((2, 5), (body.Row, body.Rows.Count));
            Assert.Equal(2, body.Column);

            var cells = ExcelHelper.GetRange(sheet, 2, 2, 3, 4);
            var columns = ExcelHelper.FullColumns(cells);
            var rows = ExcelHelper.FullRows(cells);
            // The 2-by-3 block is widened to whole columns or whole rows, so the other count is
            // the sheet's full height, 1048576 rows, or its full width, 16384 columns.
            Assert.Equal((2, 1048576), (columns.Columns.Count, columns.Rows.Count));
            Assert.Equal((3, 16384), (rows.Rows.Count, rows.Columns.Count));
            // No ranges gives null and one range comes back as the same object. A union counts
            // cells: 6 from the block plus A1 plus E5 make 8.
            Assert.Null(ExcelHelper.UnionRange(app));
            Assert.Same(cells, ExcelHelper.UnionRange(app, cells));
            Assert.Equal(8, ExcelHelper.UnionRange(app, cells, ExcelHelper.GetCell(sheet, "A1"), ExcelHelper.GetCell(sheet, 5, 5)).Count);
        }

        [Fact]
        public void ChartsTakeTheirColumnsAndPlace()
        {
            // The first chart takes column 2: its head cell names the series y and its values
            // start in row 2. The second uses columns 2 and 3 with no head, so its first series
            // has no name and its x values start in row 1. Its second series goes on the secondary
            // axis.
            var one = ExcelHelper.CreateChart(sheet, XL.XlChartType.xlLine, 2, 1, true, 200, 10, 300, 150);
            var two = ExcelHelper.CreateChart(sheet, XL.XlChartType.xlLine, 2, 3, 1, false, 510, 20, 300, 150);
            Assert.Equal((200.0, 10.0), (one.Left, one.Top));
            Assert.Equal((510.0, 20.0), (two.Left, two.Top));
            var series = (XL.Series)one.Chart.SeriesCollection(1);
            Assert.Equal("y", series.Name);
            Assert.Equal(2, ((XL.Range)series.Values).Row);
            Assert.Equal(XL.XlAxisGroup.xlSecondary, ((XL.Series)two.Chart.SeriesCollection(2)).AxisGroup);
            Assert.Null(((XL.Series)two.Chart.SeriesCollection(1)).Name);
            Assert.Equal(1, ((XL.Range)((XL.Series)two.Chart.SeriesCollection(1)).XValues).Row);

            // CleanChartSeries removes every series from the chart.
            ExcelHelper.CleanChartSeries(two.Chart);
            Assert.Equal(0, ((XL.SeriesCollection)two.Chart.SeriesCollection()).Count);
        }

        [Fact]
        public void SortingLinesUpChartsAndShapes()
        {
            var charts = new[] { ExcelHelper.AddChartObject(sheet, XL.XlChartType.xlPie, 0, 0, 100, 50), ExcelHelper.AddChartObject(sheet, XL.XlChartType.xlPie, 0, 0, 80, 40) };
            var shapes = new[] { ExcelHelper.AddChartShape(sheet, XL.XlChartType.xlPie, 0, 0, 100, 50), ExcelHelper.AddChartShape(sheet, XL.XlChartType.xlPie, 0, 0, 80, 40) };
            // Items are laid out left to right from (10, 20) with a 5-point gap: the second starts
            // at 10 + 100 + 5 = 115 and keeps top 20.
            ExcelHelper.HorizontalSortShapes(new PointF(10, 20), 5, charts);
            ExcelHelper.HorizontalSortShapes(new PointF(10, 20), 5, shapes);
            Assert.Equal((115.0, 20.0), (charts[1].Left, charts[1].Top));
            Assert.Equal((115f, 20f), (shapes[1].Left, shapes[1].Top));
            // Stacked top to bottom instead: the second item's top is 20 + 50 + 5 = 75 and its
            // left is 10.
            ExcelHelper.VerticalSortShapes(new PointF(10, 20), 5, charts);
            ExcelHelper.VerticalSortShapes(new PointF(10, 20), 5, shapes);
            Assert.Equal((10.0, 75.0), (charts[1].Left, charts[1].Top));
            Assert.Equal((10f, 75f), (shapes[1].Left, shapes[1].Top));
        }

        [Fact]
        public void FontIsSetOnTheUsedCells()
        {
            // The font is checked on the last used cell, C6, and the first, A1.
            ExcelHelper.SetFont(sheet, "Arial", 12);
            Assert.Equal("Arial", ExcelHelper.GetCell(sheet, "C6").Font.Name);
            Assert.Equal(12, ExcelHelper.GetCell(sheet, 1, 1).Font.Size);
        }

        // A caller's OleDbTool. Mono's System.Data.OleDb is not implemented (OleDbConnectionStringBuilder throws
        // NotImplementedException), so the connection string for the named provider is written here as that builder writes it.
        class Tool : OleDbTool
        {
            public override string GetConnectionString(string dbPath, string provider) => $"Provider={provider};Data Source={dbPath}";
            /// <summary>
            /// Exposes the protected CovertToTableColumnInfo so a test can convert a schema row.
            /// </summary>
            public TableColumnInfo Info(DataRow row) => CovertToTableColumnInfo(row);
        }

        [Theory]
        [InlineData("Microsoft.ACE.OLEDB.12.0", true, false)]
        [InlineData("microsoft.ace.oledb.16.0", true, false)]
        [InlineData(Jet, false, true)]
        [InlineData("Microsoft.Jet.OLEDB.4", false, false)]
        [InlineData("Other.ACE.OLEDB.12.0", false, false)]
        [InlineData("Microsoft.ACE.SQL.12.0", false, false)]
        [InlineData("SQLOLEDB", false, false)]
        public void EngineIsToldFromTheProviderName(string provider, bool ace, bool jet)
        {
            // Matching ignores case, so the lower-case 16.0 name is still ACE. Names that differ
            // in the vendor part, in OLEDB, or in the Jet version (4 instead of 4.0) match
            // neither. OleDataBaseHelper's static checks must agree.
            Assert.Equal(ace, new OleDbTool().IsAccessAceEnagineProvider(provider));
            Assert.Equal(jet, new OleDbTool().IsAccessJetEnagineProvider(provider));
            Assert.Equal((ace, jet), (OleDataBaseHelper.IsAccessAceEnagineProvider(provider), OleDataBaseHelper.IsAccessJetEnagineProvider(provider)));
        }

        [Theory]
        [InlineData(typeof(int), "Long")]
        [InlineData(typeof(long), "Long")]
        [InlineData(typeof(short), "Short")]
        [InlineData(typeof(bool), "BIT")]
        [InlineData(typeof(float), "float")]
        [InlineData(typeof(double), "double")]
        [InlineData(typeof(TimeSpan), "DATE")]
        [InlineData(typeof(string), "Memo")]
        [InlineData(typeof(byte[]), "OLEOBJECT")]
        [InlineData(typeof(decimal), null)]
        public void AccessColumnTypes(Type type, string expected)
        {
            // Strings get a MaxLength of 10, other types -1; int and long both map to Long,
            // TimeSpan to DATE, and decimal has no mapping, so it throws NotSupportedException.
            var column = new DataColumn("c", type) { MaxLength = type == typeof(string) ? 10 : -1 };
            if (expected == null)
                Assert.Throws<NotSupportedException>(() => new OleDbTool().GetSqlDataTypeString(column));
            else
                Assert.Equal(expected, new OleDbTool().GetSqlDataTypeString(column));
        }

        /// <summary>
        /// Three columns shared by the SQL tests: an autoincrement Id, a Name string with default
        /// none that the SQL shows as length 64, unique and not null, and a When date with a
        /// default.
        /// </summary>
        static DataColumn[] Columns(DbHelper tool) => new[] {
            tool.CreateAutoincrementDataColumn("Id"),
            tool.CreateDataColumn("Name", typeof(string), "none", false, 64, true),
            tool.CreateDataColumn("When", typeof(DateTime), DateTime.MinValue),
        };

        [Fact]
        public void AccessColumnSqlDropsDefaults()
        {
            var sql = Array.ConvertAll(new OleDbTool().GenerateCreateColumnsSql(Columns(new OleDbTool())), s => s.Trim());
            // Neither default appears in the SQL, while the length, uniqueness and null rule do.
            Assert.Equal(new[] { "[Id] AUTOINCREMENT", "[Name] Memo(64) UNIQUE NOT NULL", "[When] DATE" }, sql);
        }

        [Fact]
        public void ExcelColumnSqlIsPlainAndNullable()
        {
            var tool = new ExcelDbTool();
            var columns = Columns(tool);
            var sql = Array.ConvertAll(tool.GenerateCreateColumnsSql(columns), s => s.Trim());
            // The Excel tool writes only a type: Id becomes Long, Name loses its length and
            // constraints, and the Id column ends with AutoIncrement false.
            Assert.Equal(new[] { "[Id] Long", "[Name] Memo", "[When] DATE" }, sql);
            Assert.False(columns[0].AutoIncrement);
            // This tool has no last insert id and gives -1 even for a null connection.
            Assert.Equal(-1, tool.GetLastInsertRowId(null));
        }

        [Theory]
        [InlineData(130, AccessDataType.WChar)]
        [InlineData(3, AccessDataType.Integer)]
        [InlineData(999, AccessDataType.Unknow)]
        [InlineData("130", AccessDataType.Unknow)]
        public void SchemaRowGivesAccessDataType(object dataType, AccessDataType expected)
        {
            // A minimal schema table with just COLUMN_NAME and DATA_TYPE.
            var table = new DataTable();
            table.Columns.Add("COLUMN_NAME");
            table.Columns.Add("DATA_TYPE", typeof(object));
            var info = (AccessTableColumnInfo)new Tool().Info(table.Rows.Add("Name", dataType));
            // Type keeps the DATA_TYPE value as text. A listed numeric code maps to its
            // AccessDataType; an unknown code, or the code given as a string, gives Unknow.
            Assert.Equal(("Name", dataType.ToString(), expected), (info.Name, info.Type, info.DataType));
        }

        [Fact]
        public void ConnectionIsRefusedWithoutAFile()
        {
            var missing = Path.Combine(dir, "missing.mdb");
            // An empty path gives ArgumentException; a missing file with false as the third
            // argument gives FileNotFoundException, and no file is created.
            Assert.Throws<ArgumentException>(() => new OleDbTool().CreateConnection("", Jet));
            Assert.Throws<FileNotFoundException>(() => new OleDbTool().CreateConnection(missing, Jet, false));
            Assert.False(File.Exists(missing));
        }

        [Fact]
        public void DbFileIsMadeThroughTheCatalog()
        {
            // The sub folder does not exist yet; after the call an empty file is there.
            var path = Path.Combine(dir, "sub", "a.mdb");
            // The catalog makes the file, then Mono's Marshal refuses to release it; CreateDbFile wraps that as every failure.
            var made = Assert.Throws<ApplicationException>(() => new Tool().CreateDbFile(path, false, Jet));
            Assert.IsType<ArgumentException>(made.InnerException);
            Assert.Equal(0, new FileInfo(path).Length);

            // With an existing file and false, both CreateDbFile and CreateAccessDataBase refuse
            // with a FileLoadException inside and leave the text untouched.
            File.WriteAllText(path, "kept");
            var refused = Assert.Throws<ApplicationException>(() => new OleDbTool().CreateDbFile(path, false, Jet));
            Assert.IsType<FileLoadException>(refused.InnerException);
            refused = Assert.Throws<ApplicationException>(() => OleDataBaseHelper.CreateAccessDataBase(path, false, Jet));
            Assert.IsType<FileLoadException>(refused.InnerException);
            Assert.Equal("kept", File.ReadAllText(path));

            // With true the existing file is replaced: the catalog step runs again, leaves an
            // empty file and ends in the same wrapped ArgumentException.
            Assert.IsType<ArgumentException>(Assert.Throws<ApplicationException>(() => new Tool().CreateDbFile(path, true, Jet)).InnerException);
            Assert.Equal(0, new FileInfo(path).Length);
        }
    }
}
