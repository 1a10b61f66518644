using System;
using System.Configuration;
using System.Data.Common;

namespace X.CommLib.AppConfigs
{
    /// <summary>
    /// 程序配置文件管理接口
    /// </summary>
    public interface IAppConfig
    {
        /// <summary>
        /// 程序主配置文件有的KEY值
        /// </summary>
        string[] AllKeys { get; }
        /// <summary>
        /// 程序主配置文件内容
        /// </summary>
        KeyValueConfigurationCollection AppSettings { get; }

        /// <summary>
        /// 删除配置文件
        /// </summary>
        /// <param name="keyName"></param>
        void DeleteValue(string keyName);

        /// <summary>
        /// 获取布尔类型的配置值
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        Boolean GetAppBool(string keyName, Boolean defValue = false);

        /// <summary>
        /// 获取Double类型的配置值
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        Double GetAppDouble(string keyName, Double defValue);

        /// <summary>
        /// 获取int类型的配置文件
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        Int32 GetAppInt(string keyName, Int32 defValue);

        /// <summary>
        /// 获取字符串类型的配置值
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        String GetAppString(string keyName, string defValue = "");

        /// <summary>
        /// 获取表示时间的配置值
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        TimeSpan GetAppTimSpan(string keyName, TimeSpan defValue);

        /// <summary>
        /// 获取uint类型的配置值
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="defValue"></param>
        /// <returns></returns>
        UInt32 GetAppUint(string keyName, UInt32 defValue);

        /// <summary>
        /// 获取配置值
        /// </summary>
        /// <typeparam name="T">值类型</typeparam>
        /// <param name="keyName"></param>
        /// <param name="converter">转换器</param>
        /// <param name="defValue">默认值</param>
        /// <returns>返回KEY对应的配置值</returns>
        T GetAppValue<T>(string keyName, Converter<string, T> converter, T defValue = default(T));

        /// <summary>
        /// 从配置文件中删除指定KEY
        /// </summary>
        /// <param name="keyName"></param>
        void RemoveKey(string keyName);

        /// <summary>
        /// 保存配置文件
        /// </summary>
        void Save();

        /// <summary>
        /// 设置配置值
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="value"></param>
        void SetAppValue(string keyName, object value);

        /// <summary>
        /// 设置配置值
        /// </summary>
        /// <param name="keyName"></param>
        /// <param name="value"></param>
        void SetAppValue(string keyName, string value);
    }
}
