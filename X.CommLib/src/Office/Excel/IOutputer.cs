using System;

namespace X.CommLib.Office.Excel
{
    /// <summary>
    /// Excel输出接口
    /// </summary>
    public interface IOutputer : IDisposable
    {
        /// <summary>
        /// 打开
        /// </summary>
        void Open();
        /// <summary>
        /// 关闭
        /// </summary>
        void Close();
        /// <summary>
        /// 默认扩展名
        /// </summary>
        string DefaultExtension { get; }

        /// <summary>
        /// 输出
        /// </summary>
        /// <param name="dataReader">数据阅读器</param>
        /// <param name="filePath">文件保存路径</param>
        /// <param name="sheetName">电子表格名称</param>
        void OutputFile(IDataReader dataReader, string filePath, string sheetName);
    }
}
