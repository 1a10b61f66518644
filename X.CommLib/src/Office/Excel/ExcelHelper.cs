/*
 * Static helpers that drive Excel through COM interop: starting the application, creating or
 * opening workbooks, picking worksheets and cells, building charts from worksheet columns,
 * arranging charts and closing everything. Cells are addressed column first, then row, and every
 * row, column and sheet index starts at 1, as in Excel's own collections. A chart is built by
 * taking column ranges with FullColumn, wrapping them in SeriesInfo through CreateSeriesInfo, and
 * passing them to SetChartSeries on a chart from AddChartObject. TestChart shows the order of
 * calls: fill cells, build the chart, save and close the workbook with CloseWorkBook, then quit
 * Excel with CloseApplication in a finally block so Excel is quit even if a step throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using X.CommLib.Miscellaneous;

namespace X.CommLib.Office.Excel
{
    using Excel = Microsoft.Office.Interop.Excel;

    public class ExcelHelper
    {
        /// <summary>
        /// Builds a sample. It writes 1 to 100 down column A and a random number beside each in
        /// column B, fits both columns, draws a 600 by 300 line chart beside the data, and saves
        /// the workbook to the desktop under a time-stamped .xls name.
        /// </summary>
        private static void TestChart()
        {
            var filePath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // The name is the current time down to milliseconds, so 14:05:09.123 gives
            // 140509123.xls; runs a millisecond apart get different files.
            var saveFilePath = System.IO.Path.Combine(filePath, string.Format("{0:HHmmssfff}.xls", DateTime.Now));

            // The instance is visible so each step can be watched; the finally block below quits
            // it whatever happens.
            var excel = new Excel.ApplicationClass();
            excel.Visible = true;
            try
            {
                Excel.Workbook workbook = CreateNewExcel(excel);
                Excel.Worksheet sheet = null;
                // A fresh sheet is added only when the workbook has none; otherwise the first
                // sheet (index 1) is used.
                if (workbook.Worksheets.Count == 0)
                {
                    sheet = CreateNewWorkSheet(workbook);
                }
                else
                {
                    sheet = GetWorkSheet(workbook, 1);
                }

                // Seeded from a new Guid's hash so each run fills in different numbers.
                Random rand = new Random(Guid.NewGuid().GetHashCode());
                for (int i = 1; i <= 100; i++)
                {
                    // GetCell takes column then row, so this writes i into A{i} and a random value
                    // into B{i}.
                    GetCell(sheet, 1, i).Value2 = i;
                    GetCell(sheet, 2, i).Value2 = rand.Next();
                }
                // Columns 1 to 2 and rows 1 to 100, that is A1:B100.
                var range = GetRange(sheet, 1, 1, 2, 100);
                AutoFit(range);
                var rectangle = GetRectangleF(range);

                // rectangle.Right is the data's right edge in points, so the chart sits 5 points
                // right of the data and 5 points from the top.
                Excel.ChartObject chartObject = AddChartObject(sheet, Excel.XlChartType.xlLine, rectangle.Right + 5, 5, 600, 300);
                // Y values come from column B and X values from column A; with firstIsHead false
                // the series has no title and both ranges start at row 1.
                var seriesInfo = CreateSeriesInfo(sheet, 2, 1, false, false);

                SetChartSeries(chartObject.Chart, "这是一个测试", seriesInfo);


                // Saves to the new path, then closes without saving a second time.
                CloseWorkBook(workbook, saveFilePath);
            }
            finally
            {
                CloseApplication(excel);
            }
        }

        /// <summary>
        /// Adds one worksheet, with Before, After and Count left as Missing so Excel picks the
        /// position. The as cast returns null for anything that is not a Worksheet.
        /// </summary>
        public static Excel.Worksheet CreateNewWorkSheet(Excel.Workbook workbook)
        {
            var value = System.Reflection.Missing.Value;
            return workbook.Worksheets.Add(value, value, value, Excel.XlSheetType.xlWorksheet) as Excel.Worksheet;
        }

        /// <summary>
        /// 创建新的 Excel
        /// </summary>
        /// <returns></returns>
        public static Excel.Workbook CreateNewExcel(Excel.Application application)
        {
            return application.Workbooks.Add(System.Reflection.Missing.Value);
        }

        /// <summary>
        /// A null application is ignored, so callers can pass whatever reference they hold.
        /// </summary>
        public static void CloseApplication(Excel.Application application)
        {
            if (application == null) return;
            application.Quit();
            application.DisposeObject();
        }

        /// <summary>
        /// 打开一个文件
        /// </summary>
        /// <param name="application"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static Excel.Workbook OpenFile(Excel.Application application, string filePath)
        {
            var missing = System.Reflection.Missing.Value;

            // Every optional Open argument is Missing, so Excel uses its own default for each of
            // them.
            return application
                .Workbooks.Open(filePath
                , missing
                , missing
                , missing
                , missing
                , missing
                , missing
                , missing
                , missing
                , missing
                , missing
                , missing
                , missing
                , missing
                , missing);
        }

        /// <summary>
        /// index is 1-based, as in Excel's Worksheets collection; the as cast gives null for an
        /// item that is not a Worksheet.
        /// </summary>
        public static Excel.Worksheet GetWorkSheet(Excel.Workbook workbook, int index)
        {
            return workbook.Worksheets[index] as Excel.Worksheet;
        }


        /// <summary>
        /// Collects the sheets in order from index 1 to Count; a workbook with no worksheets gives
        /// an empty array.
        /// </summary>
        public static Excel.Worksheet[] GetWorkSheets(Excel.Workbook workbook)
        {
            var count = workbook.Worksheets.Count;
            var list = new List<Excel.Worksheet>(count);
            for (int i = 1; i <= count; i++)
            {
                list.Add(GetWorkSheet(workbook, i));
            }

            return list.ToArray();
        }

        public static Excel.Worksheet GetWorkSheet(Excel.Workbook workbook, string sheetName)
        {
            // Looks the sheet up by name in Sheets, which also holds chart sheets; a chart sheet
            // found this way casts to null.
            return workbook.Sheets[sheetName] as Excel.Worksheet;
        }

        public static void CloseWorkBook(Excel.Workbook workbook, bool save)
        {
            // Missing is passed for the file name and routing arguments; ReleaseObject is then
            // called on the workbook reference.
            workbook.Close(save, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
            workbook.ReleaseObject();
        }

        public static void CloseWorkBook(Excel.Workbook workbook, string savePath)
        {
            // Only the path and the xlNoChange access mode are given; every other SaveAs argument
            // keeps Excel's default.
            workbook.SaveAs(savePath,
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value,
                Excel.XlSaveAsAccessMode.xlNoChange,
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value,
                System.Reflection.Missing.Value);

            // The workbook was just saved, so it is closed with save set to false.
            CloseWorkBook(workbook, false);
        }

        public static Excel.ChartObject AddChartObject(
            Excel.Worksheet worksheet,
            Excel.XlChartType xlChartType,
            double x,
            double y,
            double width,
            double height)
        {
            // ChartObjects() returns an untyped object; if it cannot be cast, the method throws
            // instead of returning a partly built chart.
            var chartObjects = worksheet.ChartObjects() as Excel.ChartObjects;
            if (chartObjects == null)
                throw new NotSupportedException("没有找回图表控制对象");

            // x, y, width and height are in points, measured from the sheet's top-left corner.
            Excel.ChartObject chartObject = chartObjects.Add(x, y, width, height);
            chartObject.Chart.ChartType = xlChartType;

            return chartObject;
        }

        /// <summary>
        /// 添加一个新的图表
        /// </summary>
        /// <param name="worksheet"></param>
        /// <returns></returns>
        public static Excel.Shape AddChartShape(Excel.Worksheet worksheet, Excel.XlChartType xlChartType, int x, int y, int width, int height)
        {
            // Does the same job as AddChartObject through Shapes.AddChart, and returns the Shape
            // that holds the chart.
            return worksheet.Shapes.AddChart(xlChartType, x, y, width, height);
        }

        /// <summary>
        /// Walks every open workbook and each of its worksheets, comparing each sheet to the given
        /// one by object reference. If no reference matches, it falls back to the application's
        /// active workbook.
        /// </summary>
        private static Excel.Workbook FindWorkBook(Excel.Worksheet worksheet)
        {
            var workbooks = worksheet.Application.Workbooks;

            for (int i = 1; i <= workbooks.Count; i++)
            {
                var book = workbooks[i];
                var workSheets = book.Worksheets;

                for (int j = 1; j <= workSheets.Count; j++)
                {
                    if ((object)worksheet == workSheets[j])
                        return book;
                }
            }

            return worksheet.Application.ActiveWorkbook;
        }


        /// <summary>
        /// Data for one chart series as SetChartSeries uses it. Title becomes the series name,
        /// XValue and YValue are assigned to XValues and Values (CreateSeriesInfo fills both with
        /// Range objects), and IsSecondary moves the series to the secondary axis.
        /// </summary>
        public class SeriesInfo
        {
            public string Title { get; set; }

            public Object XValue { get; set; }

            public Object YValue { get; set; }

            public bool IsSecondary { get; set; }
        }


        /// <summary>
        /// A title is set only when one is given, so null or empty leaves the chart's title as it
        /// was. Each SeriesInfo is appended as a new series in argument order, and series already
        /// on the chart are kept, which is why CreateChart clears them first. The legend is always
        /// moved to the bottom.
        /// </summary>
        public static Excel.Chart SetChartSeries(Excel.Chart chart, string title, params SeriesInfo[] seriesInfos)
        {
            if (!string.IsNullOrEmpty(title))
            {
                chart.HasTitle = true;
                chart.ChartTitle.Text = title;
            }

            var seriesCollection = chart.SeriesCollection(System.Reflection.Missing.Value) as Excel.SeriesCollection;
            if (seriesCollection == null)
                throw new ApplicationException("图表添加数据失败");

            foreach (var info in seriesInfos)
            {
                var series = seriesCollection.NewSeries();

                series.Name = info.Title;
                series.Values = info.YValue;
                series.XValues = info.XValue;

                // Series without the flag stay on the primary axis group.
                if (info.IsSecondary)
                    series.AxisGroup = Excel.XlAxisGroup.xlSecondary;
            }

            chart.Legend.Position = Excel.XlLegendPosition.xlLegendPositionBottom;
            return chart;
        }

        /// <summary>
        /// 自动调整宽度
        /// </summary>
        /// <param name="worksheet"></param>
        /// <returns></returns>
        public static void AutoFit(Excel.Worksheet worksheet)
        {
            // Fits every column that the used range touches, across all rows of the sheet.
            worksheet.UsedRange.EntireColumn.AutoFit();
        }

        public static void AutoFit(Excel.Range range)
        {
            // EntireColumn widens the fit to every row of the touched columns, not only the cells
            // in range.
            range.EntireColumn.AutoFit();
        }

        /// <summary>
        /// 获取最大行数
        /// </summary>
        /// <param name="worksheet"></param>
        /// <returns></returns>
        public static int GetMaxRowLen(Excel.Worksheet worksheet)
        {
            // Counts the rows in UsedRange; this matches the last used row number only when the
            // used range starts in row 1.
            return worksheet.UsedRange.Rows.Count;
        }

        /// <summary>
        /// 获取最大列数
        /// </summary>
        /// <param name="worksheet"></param>
        /// <returns></returns>
        public static int GetMaxColumnLen(Excel.Worksheet worksheet)
        {
            // Counts the columns in UsedRange, so it matches the last used column number only when
            // the used range starts in column A.
            return worksheet.UsedRange.Columns.Count;
        }
        /// <summary>
        /// 从RANGE 转为 RectangleF对象
        /// </summary>
        /// <param name="range"></param>
        /// <returns></returns>
        public static RectangleF GetRectangleF(Excel.Range range)
        {
            // Left, Top, Width and Height come back as objects in points and are converted to
            // float; TestChart uses Right (Left + Width) to place a chart beside the data.
            return new RectangleF(Convert.ToSingle(range.Left), Convert.ToSingle(range.Top), Convert.ToSingle(range.Width), Convert.ToSingle(range.Height));
        }


        /// <summary>
        /// Lays shapes out left to right on one row. Each shape goes at the running location, which
        /// then moves right by that shape's width plus margin. Starting at (10, 20) with margin 5
        /// and widths 100 and 50, the first shape sits at x 10 and the second at x 115, both at y
        /// 20.
        /// </summary>
        public static void HorizontalSortShapes(PointF location, int margin, params Excel.Shape[] shapes)
        {
            foreach (var item in shapes)
            {
                item.Left = location.X;
                item.Top = location.Y;
                location = new PointF(location.X + item.Width + margin, location.Y);
            }
        }

        /// <summary>
        /// Same row layout for chart objects, whose Width is converted to float before the location
        /// advances.
        /// </summary>
        public static void HorizontalSortShapes(PointF location, int margin, params Excel.ChartObject[] chartObjects)
        {
            foreach (var item in chartObjects)
            {
                item.Left = location.X;
                item.Top = location.Y;
                location = new PointF(location.X + Convert.ToSingle(item.Width) + margin, location.Y);
            }
        }

        /// <summary>
        /// Stacks chart objects top to bottom at one x; each step adds the item's Height plus
        /// margin to y. Heights 300 and 200, starting at y 0 with margin 10, give tops of 0 and
        /// 310.
        /// </summary>
        public static void VerticalSortShapes(PointF location, int margin, params Excel.ChartObject[] chartObjects)
        {
            foreach (var item in chartObjects)
            {
                item.Left = location.X;
                item.Top = location.Y;
                location = new PointF(location.X, location.Y + Convert.ToSingle(item.Height) + margin);
            }
        }

        /// <summary>
        /// Shape version of the vertical stack, advancing by each shape's Height plus margin.
        /// </summary>
        public static void VerticalSortShapes(PointF location, int margin, params Excel.Shape[] shapes)
        {
            foreach (var item in shapes)
            {
                item.Left = location.X;
                item.Top = location.Y;
                location = new PointF(location.X, location.Y + item.Height + margin);
            }
        }

        /// <summary>
        /// 获取所有数据
        /// </summary>
        /// <returns></returns>
        public static Excel.Range AllRange(Excel.Worksheet workSheet)
        {
            return workSheet.UsedRange;
        }

        public static Excel.Range GetCell(Excel.Worksheet worksheet, string point)
        {
            // point is an A1-style address such as "B3"; Missing leaves the second corner out, so
            // the address alone defines the range.
            return worksheet.get_Range(point, System.Reflection.Missing.Value);
        }

        public static Excel.Range GetCell(Excel.Worksheet worksheet, int x, int y)
        {
            // Cells is indexed row first, so x (column) and y (row) are swapped here: GetCell(ws,
            // 2, 5) is B5. Passing the same cell as both corners gives a one-cell Range.
            object v = worksheet.Cells[y, x];
            return worksheet.get_Range(v, v);
        }

        public static string GetCellText(Excel.Worksheet worksheet, int x, int y)
        {
            object v = worksheet.Cells[y, x];
            var range = worksheet.get_Range(v, v);

            // Text is the cell's displayed text; formatting through {0} turns a null into an empty
            // string.
            return string.Format("{0}", range.Text);
        }

        /// <summary>
        /// 合并多个单元格
        /// </summary>
        /// <param name="application"></param>
        /// <param name="ranges"></param>
        /// <returns></returns>
        public static Excel.Range UnionRange(Excel.Application application, params Excel.Range[] ranges)
        {
            // No ranges gives null, and a single range is returned as it is, because Union needs
            // at least two arguments.
            if (ranges.Length == 0) return null;
            if (ranges.Length == 1) return ranges[0];

            Excel.Range range = ranges[0];

            for (int i = 1; i < ranges.Length; i++)
            {
                // Folds the ranges together, each Union adding the next range to the result so
                // far.
                range = application.Union(range, ranges[i]);
            }

            return range;
        }

        public static Excel.Range FullColumns(Excel.Range range)
        {
            return range.EntireColumn;
        }

        public static Excel.Range FullRows(Excel.Range range)
        {
            return range.EntireRow;
        }

        public static Excel.Range GetRange(Excel.Worksheet workSheet, int x, int y, int right, int bottom)
        {
            // (x, y) is the top-left cell and (right, bottom) the bottom-right, both column first;
            // GetRange(ws, 1, 1, 2, 100) is A1:B100.
            var leftTop = GetCell(workSheet, x, y);
            var rightBottom = GetCell(workSheet, right, bottom);
            return workSheet.get_Range(leftTop, rightBottom);
        }

        /// <summary>
        /// 获取整列数据
        /// </summary>
        /// <param name="workSheet"></param>
        /// <param name="column">以1开始</param>
        /// <param name="hasFirstRow">是否包含第一行</param>
        /// <returns></returns>
        public static Excel.Range FullColumn(Excel.Worksheet workSheet, int column, bool hasFirstRow = true)
        {
            // The column runs down to the used-range row count; with 10 used rows, hasFirstRow
            // false gives rows 2 to 10.
            int maxRow = GetMaxRowLen(workSheet);
            int firstRow = hasFirstRow ? 1 : 2;

            return GetRange(workSheet, column, firstRow, column, maxRow);
        }

        public static SeriesInfo CreateSeriesInfo(
            Excel.Worksheet workSheet,
            int yColumn,
            int xColumn,
            bool firstIsHead = true,
            bool isSecondary = false)
        {
            // With firstIsHead true, row 1 of the Y column becomes the title and both ranges start
            // at row 2; with false there is no title and both ranges start at row 1.
            return new SeriesInfo
            {
                Title = firstIsHead ? GetCellText(workSheet, yColumn, 1) : null,
                YValue = FullColumn(workSheet, yColumn, !firstIsHead),
                XValue = FullColumn(workSheet, xColumn, !firstIsHead),
                IsSecondary = isSecondary
            };
        }

        /// <summary>
        /// Adds a chart and clears any series it already holds. It then fills one series from
        /// yColumn plotted against xColumn, with no chart title; x, y, width and height are in
        /// points.
        /// </summary>
        public static Excel.ChartObject CreateChart(Excel.Worksheet workSheet, Excel.XlChartType chartType, int yColumn, int xColumn, bool firstIsHead, int x, int y, int width, int height)
        {
            var chartObject = AddChartObject(workSheet, chartType, x, y, width, height);
            CleanChartSeries(chartObject.Chart);

            SetChartSeries(chartObject.Chart, null, CreateSeriesInfo(workSheet, yColumn, xColumn, firstIsHead, false));

            return chartObject;

        }

        /// <summary>
        /// Two-series form: yColumn2 goes on the secondary axis, so its values keep their own scale
        /// beside yColumn1's.
        /// </summary>
        public static Excel.ChartObject CreateChart(Excel.Worksheet workSheet, Excel.XlChartType chartType, int yColumn1, int yColumn2, int xColumn, bool firstIsHead, int x, int y, int width, int height)
        {
            var chartObject = AddChartObject(workSheet, chartType, x, y, width, height);
            CleanChartSeries(chartObject.Chart);

            SetChartSeries(chartObject.Chart, null,
                CreateSeriesInfo(workSheet, yColumn1, xColumn, firstIsHead, false),
                CreateSeriesInfo(workSheet, yColumn2, xColumn, firstIsHead, true));

            return chartObject;
        }

        /// <summary>
        /// Deletes series 1 again and again until the collection is empty or cannot be obtained.
        /// The collection is fetched anew on each pass so Count reflects the deletion just made.
        /// </summary>
        public static void CleanChartSeries(Excel.Chart chart)
        {
            while (true)
            {
                var seriesCollection = chart.SeriesCollection(System.Reflection.Missing.Value) as Excel.SeriesCollection;
                if (seriesCollection == null)
                    return;
                if (seriesCollection.Count == 0)
                    return;
                var series = chart.SeriesCollection(1) as Excel.Series;
                if (series == null)
                    return;
                series.Delete();
            }
        }


        public static RectangleF WorkSheetRectangleF(Excel.Worksheet workSheet)
        {
            // Bounds, in points, of the sheet's used range.
            Excel.Range range = AllRange(workSheet);
            return GetRectangleF(range);
        }


        /// <summary>
        /// Starts a new Excel instance, visible unless told otherwise; callers end it with
        /// CloseApplication.
        /// </summary>
        public static Excel.ApplicationClass OpenApplication(bool visible = true)
        {
            return new Excel.ApplicationClass() { Visible = visible };
        }


        /// <summary>
        /// Sets the font on the used range only; cells outside it keep their font.
        /// </summary>
        public static void SetFont(Excel.Worksheet booksheet, string fontName, int fontSize)
        {
            SetRangeFont(AllRange(booksheet), fontName, fontSize);
        }

        private static void SetRangeFont(Excel.Range range, string fontName, int fontSize)
        {
            range.Font.Name = fontName;
            range.Font.Size = fontSize;
        }
    }

}
