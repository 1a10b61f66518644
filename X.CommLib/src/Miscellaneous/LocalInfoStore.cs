using System;
using System.IO;
using X.CommLib.Logs;

namespace X.CommLib.Miscellaneous
{
    // 本地数据存储器
    public class LocalInfoStore<T>
         : NormalLogginger
    {
        public LocalInfoStore(string localName = null, string localDir = null)
        {
            localName = string.IsNullOrWhiteSpace(localName) ? typeof(T).Name : localName.Trim();
            localDir = string.IsNullOrWhiteSpace(localDir) ? "LocalInfoStore" : localDir.Trim();

            localDir = Path.IsPathRooted(localDir) ? localDir : Path.Combine(Path.GetTempPath(), localDir);

            StorePath = Path.Combine(localDir, localName);
        }

        public string StorePath { get; set; }


        public T ReadData(TimeSpan outTime, T defaultData = default(T))
        {
            var curTime = DateTime.Now;
            return ReadData(curTime.AddTicks(-1 * outTime.Ticks), defaultData);
        }

        public T ReadData(DateTime expiryTime, T defaultData = default(T))
        {
            T data;
            if (!ReadData(expiryTime, out data))
            {
                return defaultData;
            }

            return data;
        }

        public bool ReadData(TimeSpan outTime, out T data)
        {
            var expiryTime = DateTime.Now.AddTicks(-1 * outTime.Ticks);
            return ReadData(expiryTime, out data);
        }

        public void Clean()
        {
            string path = StorePath;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                File.Delete(path);
            }
        }

        public bool ReadData(DateTime expiryTime, out T data)
        {
            InnerData innerData = ReadInnerData();
            data = innerData != null ? innerData.Data : default(T);
            return innerData != null && (innerData.StoreTime >= expiryTime);
        }

        public T ReadData(T defaultData = default(T))
        {
            var innerData = ReadInnerData();
            if (innerData != null)
            {
                return innerData.Data;
            }

            return defaultData;
        }

        public void StoreData(T data)
        {
            StoreData(data, DateTime.Now);
        }

        public void StoreData(T data, DateTime storeTime)
        {
            var innerData = new InnerData()
                {
                    Data = data,
                    StoreTime = storeTime
                };

            var detailOut = new ObjectDetailOutput(innerData);
            detailOut.SaveToJsonFile(StorePath, null);
        }

        private InnerData ReadInnerData()
        {
            string path = StorePath;
            if (File.Exists(path))
            {
                return ObjectDetailOutput.LoadFromJsonFile<InnerData>(path, null);
            }

            return null;
        }

        public class InnerData
        {
            public T Data { get; set; }

            public DateTime StoreTime { get; set; }
        }
    }
}
