using System;
using System.Collections;
using System.Collections.Generic;

namespace X.CommLib.Office.Excel
{
    /// <summary>
    /// 数据阅读器
    /// </summary>
    public interface IDataReader : IEnumerator<Object[]>
    {
        /// <summary>
        /// 列数
        /// </summary>
        int ColumnLen { get; }

        /// <summary>
        /// 列头
        /// </summary>
        Object[] ColumnHead { get; }

        /// <summary>
        /// 列格式化字符串
        /// </summary>
        String[] ColumnFormats { get; }
    }

    /// <summary>
    /// 基于sql数据的阅读器
    /// </summary>
    public interface ISqlDataReader:IDataReader
    {
        /// <summary>
        /// 列头
        /// </summary>
        System.Data.DataColumn[] DataColumnHead { get; }
    }
}
