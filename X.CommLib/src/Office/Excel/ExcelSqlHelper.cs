/*
 * Obsolete wrapper that forwards every call to a new ExcelDbTool. It exposes that tool's default
 * OLE DB provider, its connection string builder for Excel files and its list of supported
 * providers.
 */
using System;
using System.Data.OleDb;
using X.CommLib.DbTools;

namespace X.CommLib.Office.Excel
{
	[Obsolete("请使用ExcelDbTool")]
	public class ExcelSqlHelper
	{
		public string DefaultAccessProvider
		{
			get
			{
				var tool = new ExcelDbTool();
				return tool.DefaultProvider;
			}
		}

		public OleDbConnection CreateExcelDbConnection(string filePath, string excelVer = null, string provider = null, bool header = false, bool readasTxt = false)
		{
			var connectionString = GetExcelConnectionString(filePath, excelVer, provider, header, readasTxt);
			// The connection is only constructed here; the caller opens and disposes it.
			return new OleDbConnection(connectionString);
		}

		public string GetExcelConnectionString(string filePath, string excelVer = null, string provider = null, bool header = false, bool readasTxt = false)
		{
			var tool = new ExcelDbTool();
			return tool.GetConnectionString(filePath, excelVer, provider, header, readasTxt);
		}

		public string[] GetAllAccessProviders()
		{
			var tool = new ExcelDbTool();
			return tool.GetSupportedProviders();
		}
	}
}
