/*
 * Holds an account name, password and two save flags, and persists them as an XML file through
 * ObjectDetailOutput. Load picks either the given path or a default one, then either copies the
 * file's values into this instance or resets them when the file is absent. It also remembers that
 * path, and the parameterless Save writes back to it.
 */
using System;
using System.IO;
using X.CommLib.Miscellaneous;

namespace X.CommLib.AccountStorages
{

    
    public class AccountStorage : IAccountStorage
    {
        /// <summary>
        /// Set only by Load; it is null after construction, so calling Save() before any Load
        /// throws FileNotFoundException.
        /// </summary>
        private string _configPath;
        
        public AccountStorage()
        {
            SetDefault();
        }

        public string Account { get; set; }
        public string Pass { get; set; }
        public bool SavePass { get; set; }
        public bool SaveAccount { get; set; }

        public void Save()
        {
            Save(_configPath);
        }

        public override string ToString()
        {
            return new ObjectDetailOutput(this).ToString();
        }
        public void Save(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) throw new FileNotFoundException("没有定义配置文件的路径");
            var c = new ObjectDetailOutput(this);
            c.SaveToXmlFile(filePath);
        }

        public void Load()
        {
            Load(null);
        }

        public void Load(string configPath)
        {
            // A null or empty path falls back to LocalApplicationData\XCommLib\LoginAccount.Cfg,
            // unless a subclass overrides the folder or name.
            configPath = string.IsNullOrEmpty(configPath) ? GetDefaultConfigPath() : configPath;
            if (File.Exists(configPath) == false)
            {
                // A missing file is not an error: values return to empty strings and false flags,
                // discarding whatever was set before.
                SetDefault();
            }
            else
            {
                // The file is read against GetType(), the runtime type, and its values are then
                // copied onto this object instead of replacing it.
                var loaded = ObjectDetailOutput.LoadFromXmlFile(configPath, GetType());
                var c = new ObjectDetailOutput(loaded);
                c.CopyValueTo(this);
            }
            // Recorded even when the file did not exist, so a later Save() writes to that
            // location.
            _configPath = configPath;
        }

        private void SetDefault()
        {
            Account = string.Empty;
            Pass = string.Empty;
            SaveAccount = false;
            SavePass = false;
        }

        string GetDefaultConfigPath()
        {
            string folder = GetDefaultConfigFolder();
            return Path.Combine(folder, GetDefaultConfigName());
        }

        

        protected virtual string GetDefaultConfigFolder()
        {
            string parent = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(parent, "XCommLib");
        }

        protected virtual string GetDefaultConfigName()
        {
            return "LoginAccount.Cfg";
        }
    }
}
