using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace X.CommLib.Miscellaneous
{
    /// <summary>
    /// 输出, 保存, 读取和复制对象的公共属性
    /// </summary>
    public class ObjectDetailOutput
    {
        private readonly object _obj;

        public ObjectDetailOutput(object obj)
        {
            _obj = obj;
        }

        public override string ToString()
        {
            return ToString(new string[0]);
        }

        /// <summary>
        /// 每个公共属性一行 "名称: 值", names中的属性不输出
        /// </summary>
        public string ToString(string[] names)
        {
            var builder = new StringBuilder();
            foreach (var property in _obj.GetType().GetProperties())
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0 || names.Contains(property.Name))
                {
                    continue;
                }
                builder.AppendLine(string.Format("{0}: {1}", property.Name, property.GetValue(_obj, null)));
            }
            return builder.ToString();
        }

        public void SaveToXmlFile(string path)
        {
            var serializer = new XmlSerializer(_obj.GetType());
            IO.DirectoryHelper.CreateDirectoryFromFilePath(path);
            using (var stream = File.Create(path))
            {
                serializer.Serialize(stream, _obj);
            }
        }

        public static object LoadFromXmlFile(string path, Type type)
        {
            var serializer = new XmlSerializer(type);
            using (var stream = File.OpenRead(path))
            {
                return serializer.Deserialize(stream);
            }
        }

        /// <summary>
        /// 复制可读的公共属性到目标对象中同名可写的属性
        /// </summary>
        public void CopyValueTo(object target)
        {
            foreach (var property in _obj.GetType().GetProperties())
            {
                var targetProperty = target.GetType().GetProperty(property.Name);
                if (!property.CanRead || targetProperty == null || !targetProperty.CanWrite
                    || property.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                targetProperty.SetValue(target, property.GetValue(_obj, null), null);
            }
        }

        /// <summary>
        /// 枚举值的Description, 没有时为其名称
        /// </summary>
        public string GetDescription()
        {
            var name = _obj.ToString();
            var field = _obj.GetType().GetField(name);
            var attribute = field == null
                                ? null
                                : (DescriptionAttribute)Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute));
            return attribute == null ? name : attribute.Description;
        }

        public void SaveToJsonFile(string path, JsonSerializerSettings settings)
        {
            IO.DirectoryHelper.CreateDirectoryFromFilePath(path);
            File.WriteAllText(path, JsonConvert.SerializeObject(_obj, settings));
        }

        public static T LoadFromJsonFile<T>(string path, JsonSerializerSettings settings)
        {
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path), settings);
        }

        public static T Convert<T>(object value, T defaultValue)
        {
            if (value == null || value is DBNull)
            {
                return defaultValue;
            }
            if (value is T)
            {
                return (T)value;
            }
            try
            {
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (type.IsEnum)
                {
                    return (T)Enum.Parse(type, value.ToString(), true);
                }
                var converter = TypeDescriptor.GetConverter(type);
                if (value is string && converter.CanConvertFrom(typeof(string)))
                {
                    return (T)converter.ConvertFromInvariantString((string)value);
                }
                return (T)System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }

    public static class ObjectExtension
    {
        public static T Convert<T>(this object value, T defaultValue)
        {
            return ObjectDetailOutput.Convert(value, defaultValue);
        }
    }
}
