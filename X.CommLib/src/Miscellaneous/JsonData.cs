using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using X.CommLib.Annotations;

namespace X.CommLib.Miscellaneous
{
    public class JsonDatas
    {
        private readonly IDictionary<string, object> innerDictionary = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly ReaderWriterLockSlim lockSlim = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private string filePath;
        private static Action<string> dx;


        public string[] Keys
        {
            get
            {
                try
                {
                    lockSlim.EnterReadLock();
                    ICollection<string> keys = innerDictionary.Keys;
                    string[] arrs = new string[keys.Count];
                    keys.CopyTo(arrs, 0);
                    return arrs;
                }
                finally
                {
                    lockSlim.ExitReadLock();
                }
            }
        }

        private static JsonSerializerSettings SerializerSettings
        {
            get
            {
                return new JsonSerializerSettings()
                {
                    TypeNameHandling = TypeNameHandling.All,
                    TypeNameAssemblyFormat = FormatterAssemblyStyle.Full,
                    SerializationBinder = new StoredValueBinder(),
                };
            }
        }

        /// <summary>
        /// A type name read from the text may name only the stored dictionary and plain values:
        /// primitives, strings, dates, enums, and arrays or System.Collections.Generic collections
        /// of them. Any other type is refused, so the text cannot make other objects.
        /// </summary>
        private class StoredValueBinder : DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = base.BindToType(assemblyName, typeName);
                if (!IsStoredValueType(type))
                {
                    throw new JsonSerializationException(string.Format("不支持的数据类型：{0}", type));
                }

                return type;
            }

            private static bool IsStoredValueType(Type type)
            {
                if (type.IsArray)
                {
                    return IsStoredValueType(type.GetElementType());
                }

                if (type.IsGenericType)
                {
                    Type definition = type.GetGenericTypeDefinition();
                    return (definition == typeof(Nullable<>) || definition.Namespace == "System.Collections.Generic")
                           && type.GetGenericArguments().All(IsStoredValueType);
                }

                return type.IsPrimitive || type.IsEnum || type == typeof(object) || type == typeof(string)
                       || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset)
                       || type == typeof(TimeSpan) || type == typeof(Guid);
            }
        }

        public object this[string key]
        {
            get
            {
                object v;
                if (!TryGetValue(key, out v))
                {
                    return null;
                }

                return v;
            }
            set { AddValue(key, value); }
        }

        public void AddValue(string key, object value)
        {
            try
            {
                lockSlim.EnterWriteLock();
                if (innerDictionary.ContainsKey(key))
                {
                    innerDictionary[key] = value;
                }
                else
                {
                    innerDictionary.Add(key, value);
                }
            }
            finally
            {
                lockSlim.ExitWriteLock();
            }
        }

        private void AddValues(IEnumerable<KeyValuePair<string, object>> dictionary)
        {
            foreach (KeyValuePair<string, object> info in dictionary)
            {
                AddValue(info.Key, info.Value);
            }
        }

        private void Clean()
        {
            try
            {
                lockSlim.EnterWriteLock();
                innerDictionary.Clear();
            }
            finally
            {
                lockSlim.ExitWriteLock();
            }
        }




        [CanBeNull]
        public T GetValue<T>(string key, [CanBeNull] T defaultValue = default(T))
        {
            object v;
            if (!TryGetValue(key, out v))
            {
                return defaultValue;
            }

            if (v is long && typeof(T) == typeof(Int32))
            {
                v = Convert.ToInt32(v);
            }

            return ObjectDetailOutput.Convert(v, defaultValue);
        }


        public void Initialize([NotNull] string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("无效的配置文件路径", "path");
            }

            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                string json = File.ReadAllText(path);
                LoadFromJson(json);
            }

            filePath = path;
        }

        public void LoadFromFile(string file)
        {
            Initialize(file);
        }

        public void LoadFromJson([CanBeNull] string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }


            var values = JsonConvert.DeserializeObject<Dictionary<string, object>>(json, SerializerSettings);
            AddValues(values);
        }

        public void Save([NotNull] string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("没有指定需要保存的文件路径", "path");
            }

            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            try
            {
                lockSlim.EnterReadLock();
                string json = ToString();
                File.WriteAllText(path, json);
            }
            finally
            {
                lockSlim.ExitReadLock();
            }
        }

        public void Save()
        {
            Save(filePath);
        }

        public void SetValue(string key, [CanBeNull] object value)
        {
            AddValue(key, value);
        }

        public override string ToString()
        {
            try
            {
                lockSlim.EnterReadLock();
                return JsonConvert.SerializeObject(innerDictionary, Formatting.Indented, SerializerSettings);
            }
            finally
            {
                lockSlim.ExitReadLock();
            }
        }



        public bool TryGetValue(string key, out object value)
        {
            try
            {
                lockSlim.EnterReadLock();
                return innerDictionary.TryGetValue(key, out value);
            }
            finally
            {
                lockSlim.ExitReadLock();
            }
        }


        // 按调用属性名提取值
        protected TResult InnerGetValue<TResult>(TResult defaultValue = default(TResult))
        {
            string propertyName = AppConfigReader.GetCallPropertyName("get", 2);
            return GetValue(propertyName, defaultValue);
        }

        // 按调用属性名设置值
        protected void InnerSetValue(object value)
        {
            string propertyName = AppConfigReader.GetCallPropertyName("set", 2);
            SetValue(propertyName, value);
        }

        private static void Test()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            string file = Path.Combine(desktop, "test.json");

            var jsonDatas = new JsonDatas();
            jsonDatas.Initialize(file);
            jsonDatas.AddValue("时间", DateTime.Now);
            jsonDatas.AddValue("string", "test");
            jsonDatas.AddValue("int", 123);
            jsonDatas.AddValue("时间", DateTime.Now);
            jsonDatas.AddValue("double", 1231312.12313);
            jsonDatas.Save();


            jsonDatas.Clean();

            jsonDatas.Initialize(file);
            var keys = jsonDatas.Keys;
            Array.ForEach(keys, key =>
            {
            });
        }
    }

    public class JsonValues
    {
        private readonly string savekey;

        public JsonValues(JsonDatas jsonDatas, string savekey)
        {
            JsonDatas = jsonDatas;
            this.savekey = savekey;
        }

        public JsonValues(JsonDatas jsonDatas, Type type)
            :
                this(jsonDatas, GetSaveKeyFromType(type))
        {
        }

        protected JsonDatas JsonDatas { get; private set; }

        public T GetValue<T>(string key, [CanBeNull] T defaultValue = default(T))
        {
            return JsonDatas.GetValue(savekey + key, defaultValue);
        }

        public void Save()
        {
            JsonDatas.Save();
        }

        public void SetValue(string key, [CanBeNull] object value)
        {
            JsonDatas.AddValue(savekey + key, value);
        }

        private static string GetSaveKeyFromType(Type type)
        {
            string fullName = type.ToString();
            // The last dot before any type arguments ends the namespace, so Foo`1[Ns.Bar] stays whole.
            int argsIndex = fullName.IndexOf('[');
            int index = argsIndex == -1 ? fullName.LastIndexOf('.') : fullName.LastIndexOf('.', argsIndex);
            if (index == -1)
            {
                return fullName;
            }

            string clasName = fullName.Substring(index + 1);
            if (!string.IsNullOrWhiteSpace(clasName))
            {
                return clasName;
            }

            return fullName;
        }


        // 按调用属性名提取值
        protected TResult InnerGetValue<TResult>(TResult defaultValue = default(TResult))
        {
            string propertyName = AppConfigReader.GetCallPropertyName("get", 2);
            return GetValue(propertyName, defaultValue);
        }

        // 按调用属性名设置值
        protected void InnerSetValue(object value)
        {
            string propertyName = AppConfigReader.GetCallPropertyName("set", 2);
            SetValue(propertyName, value);
        }
    }
}
