/*
 * Exercises the configuration helpers. AppConfigReader and AppConfigWriter work on a .config file
 * beside a program file, and SqlConnectionProtector works on that file's connection strings. The
 * file also covers JsonDatas with JsonValues views on it, LocalInfoStore with its age checks, and
 * XmlValueReader with its static XPath helpers. Each test writes its own files under a directory
 * from MiscHelperTests.NewDir. Typed getters are checked to fall back to the given default when a
 * key is absent or its text does not parse as the asked type, and writer changes are checked to
 * reach a reader only after Save.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using X.CommLib.Miscellaneous;
using X.CommLib.Securities;
using X.CommLib.Xml;
using Xunit;

namespace X.CommLib.Tests
{
    public class ConfigStorageTests
    {
        /// <summary>A program file and its .config beside it; returns the .config path.</summary>
        static string NewConfig()
        {
            // The program file is written empty; the tests read only the .config text beside it.
            var exe = Path.Combine(MiscHelperTests.NewDir(), "prog.exe");
            File.WriteAllText(exe, "");
            // Besides well-formed values, neg holds a negative number and bad holds text that
            // parses as no number or bool, so the getters' default paths can be reached; db
            // supplies one connection string.
            File.WriteAllText(exe + ".config",
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings>" +
                "<add key=\"b\" value=\"true\" /><add key=\"d\" value=\"1.5\" /><add key=\"i\" value=\"42\" />" +
                "<add key=\"neg\" value=\"-1\" /><add key=\"s\" value=\"text\" /><add key=\"bad\" value=\"abc\" />" +
                "</appSettings><connectionStrings><add name=\"db\" connectionString=\"Server=x;Password=p\" />" +
                "</connectionStrings></configuration>");
            return exe + ".config";
        }

        /// <summary>
        /// A caller-style subclass whose property reads and writes the appSettings key named after
        /// the property, Timeout, with 3 returned while that key is absent.
        /// </summary>
        class Settings : AppConfigWriter
        {
            public Settings(string path) : base(path) { }
            public int Timeout { get { return InnerGetValue(3); } set { InnerSetValue(value); } }
        }

        [Fact]
        public void ReaderGivesTypedValuesOrTheDefault()
        {
            var reader = new AppConfigReader(NewConfig());

            // AllKeys follows the document order of the add elements.
            Assert.Equal(new[] { "b", "d", "i", "neg", "s", "bad" }, reader.AllKeys);
            Assert.True(reader.GetAppBool("b"));
            // bad does not parse as a bool, so the passed default true comes back; a missing key
            // with no default gives false.
            Assert.True(reader.GetAppBool("bad", true));
            Assert.False(reader.GetAppBool("missing"));
            Assert.Equal(1.5, reader.GetAppDouble("d", 0));
            Assert.Equal(9, reader.GetAppDouble("bad", 9));
            Assert.Equal(42, reader.GetAppInt("i", 0));
            // d holds 1.5, which is not an integer, so GetAppInt returns its default 8 rather than
            // a truncated 1.
            Assert.Equal(8, reader.GetAppInt("d", 8));
            Assert.Equal(42u, reader.GetAppUint("i", 0));
            // -1 cannot be a uint, so the default 5 is returned.
            Assert.Equal(5u, reader.GetAppUint("neg", 5));
            Assert.Equal("text", reader.GetAppString("s"));
            Assert.Equal("", reader.GetAppString("missing"));
            // The number is read as seconds: 1.5 becomes one and a half seconds.
            Assert.Equal(TimeSpan.FromSeconds(1.5), reader.GetAppTimSpan("d", TimeSpan.Zero));
            Assert.Equal(TimeSpan.FromMinutes(2), reader.GetAppTimSpan("missing", TimeSpan.FromMinutes(2)));
            // For a missing key the converter is never called and the default 7 is returned.
            Assert.Equal(7, reader.GetAppValue<int>("missing", s => { throw new Exception("not called"); }, 7));
            // A present key's text goes through the converter: "text" has length 4.
            Assert.Equal(4, reader.GetAppValue("s", s => s.Length));
            Assert.Equal("Server=x;Password=p", reader.GetConnectionString("db"));
        }

        [Fact]
        public void WriterChangesAreSeenByANewReaderAfterSave()
        {
            var path = NewConfig();
            var writer = new AppConfigWriter(path);
            // Setting a key twice keeps one entry holding the last value, 2.
            writer.SetAppValue("new", 1);
            writer.SetAppValue("new", 2);
            writer.SetAppValue("empty", (object)null);
            writer.SetAppValue("s", "changed");
            writer.DeleteValue("b");
            writer.RemoveKey("d");
            // A reader opened before Save still sees the old file, with b true; after Save,
            // Refresh makes it read the new text.
            var earlier = new AppConfigReader(path);
            Assert.True(earlier.GetAppBool("b"));
            writer.Save();
            earlier.Refresh();
            Assert.Equal("changed", earlier.GetAppString("s"));

            var reader = new AppConfigReader(path);
            // b and d are gone after DeleteValue and RemoveKey, the remaining keys keep their
            // order, and new keys follow in the order first set.
            Assert.Equal(new[] { "i", "neg", "s", "bad", "new", "empty" }, reader.AllKeys);
            Assert.Equal(2, reader.GetAppInt("new", 0));
            // The key stored from a null value reads back as an empty string even when null is
            // passed as the default.
            Assert.Equal("", reader.GetAppString("empty", null));
            Assert.Equal("changed", reader.GetAppString("s"));
        }

        [Fact]
        public void PropertiesReadAndWriteTheirOwnKey()
        {
            var path = NewConfig();
            var settings = new Settings(path);
            Assert.Equal(3, settings.Timeout);
            settings.Timeout = 30;
            Assert.Equal(30, settings.Timeout);
            settings.Save();
            Assert.Equal(30, new AppConfigReader(path).GetAppInt("Timeout", 0));
            // Called directly with these names rather than from a property accessor,
            // GetCallPropertyName throws ArgumentException.
            Assert.Throws<ArgumentException>(() => AppConfigReader.GetCallPropertyName("get", 1));
            Assert.Throws<ArgumentException>(() => AppConfigReader.GetCallPropertyName("put", 1));
        }

        [Fact]
        public void LoadConfigurationNeedsAConfigBesideItsFile()
        {
            var dir = MiscHelperTests.NewDir();
            // Given the program path instead of its .config, LoadConfiguration throws
            // NotSupportedException. A .config path with nothing on disk gives
            // FileNotFoundException, and a bare .config name gives ApplicationException. With no
            // argument it loads the running program's own configuration.
            Assert.Throws<NotSupportedException>(() => AppConfigReader.LoadConfiguration(Path.Combine(dir, "prog.exe")));
            Assert.Throws<FileNotFoundException>(() => new AppConfigReader(Path.Combine(dir, "prog.exe.config")));
            Assert.Throws<ApplicationException>(() => AppConfigReader.LoadConfiguration(Path.Combine(dir, ".config")));
            Assert.Throws<FileNotFoundException>(() => AppConfigReader.LoadConfiguration("none.exe.config"));
            Assert.NotNull(AppConfigReader.LoadConfiguration().AppSettings);
        }

        [Theory]
        // Mono serializes an unchanged section as nothing when saving only what changed, so the
        // save of either provider fails there; its DPAPI provider is not implemented either.
        [InlineData(SqlConnectionProtector.ProviderType.Rsa)]
        [InlineData(SqlConnectionProtector.ProviderType.Dpapi)]
        public void ProtectorUsesTheProvidersAsMonoHasThem(SqlConnectionProtector.ProviderType type)
        {
            var path = NewConfig();
            var text = File.ReadAllText(path);
            // Decrypt on a section that is not protected leaves the file text unchanged.
            SqlConnectionProtector.Decrypt(configpath: path);
            Assert.Equal(text, File.ReadAllText(path));
            Assert.Throws<FileNotFoundException>(() => SqlConnectionProtector.Encrypt("none", type, path));

            Assert.Throws<XmlException>(() => SqlConnectionProtector.Encrypt(type: type, configpath: path));
        }

        class Data : JsonDatas
        {
            /// <summary>
            /// Stores under the key Name, reading none while the key is absent.
            /// </summary>
            public string Name { get { return InnerGetValue("none"); } set { InnerSetValue(value); } }
        }

        class Prefs : JsonValues
        {
            /// <summary>
            /// Passing the type prefixes its property keys with the type's name, so Size is stored
            /// as ConfigStorageTests+PrefsSize.
            /// </summary>
            public Prefs(JsonDatas datas) : base(datas, typeof(Prefs)) { }
            public int Size { get { return InnerGetValue(1); } set { InnerSetValue(value); } }
        }

        [Fact]
        public void JsonDatasSaveAndLoadWithTheirTypes()
        {
            var file = Path.Combine(MiscHelperTests.NewDir(), "sub", "data.json");
            var data = new Data();
            data.Initialize(file);
            var when = new DateTime(2020, 1, 2, 3, 4, 5);
            // Keys ignore case: AddValue("count") replaces the value of Count instead of adding a
            // key, and When, COUNT and rate later find their entries.
            data["When"] = when;
            data.SetValue("Count", 5);
            data.AddValue("Rate", 1.25);
            data.AddValue("count", 6);
            data.Name = "n";
            // A JsonValues built with a plain prefix stores Size as p.Size in the same data.
            new JsonValues(data, "p.").SetValue("Size", 2);
            var prefs = new Prefs(data) { Size = 4 };
            Assert.Equal(4, prefs.Size);
            data.Save();

            var loaded = new Data();
            loaded.LoadFromFile(file);
            // Keys keep their first insertion order and spelling through the save and load.
            Assert.Equal(new[] { "When", "Count", "Rate", "Name", "p.Size", "ConfigStorageTests+PrefsSize" }, loaded.Keys);
            Assert.Equal(when, loaded["when"]);
            // A whole number comes back from the JSON text as long, and GetValue<int> converts it.
            Assert.IsType<long>(loaded["COUNT"]);
            Assert.Equal(6, loaded.GetValue<int>("Count"));
            Assert.Equal(1.25, loaded.GetValue<double>("rate"));
            Assert.Equal("n", loaded.Name);
            Assert.Equal(4, new Prefs(loaded).Size);
            Assert.Equal(2, new JsonValues(loaded, "p.").GetValue<int>("Size"));
            Assert.Null(loaded["missing"]);
            Assert.Equal("d", loaded.GetValue("missing", "d"));
            Assert.Equal("none", new Data().Name);
            // Initialize with an empty path and Save with no file set both throw
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new JsonDatas().Initialize(""));
            Assert.Throws<ArgumentException>(() => new JsonDatas().Save());

            // Type names in the text may name plain values only.
            Assert.Throws<Newtonsoft.Json.JsonSerializationException>(() => new JsonDatas().LoadFromJson(
                "{\"v\": {\"$type\": \"System.Version, mscorlib\", \"Major\": 1, \"Minor\": 2}}"));
        }

        [Fact]
        public void LocalInfoStoreReadsFreshDataOnly()
        {
            // The store file is named after the stored type, Int32[] here; the random second
            // argument keeps test runs apart.
            var store = new LocalInfoStore<int[]>(null, "xcfg" + Guid.NewGuid().ToString("N"));
            Assert.Equal("Int32[]", Path.GetFileName(store.StorePath));
            Assert.Null(store.ReadData());
            int[] data;
            // Before anything is stored, the plain read gives null and the age-checked read
            // reports false.
            Assert.False(store.ReadData(TimeSpan.FromHours(1), out data));

            store.StoreData(new[] { 1, 2 });
            Assert.Equal(new[] { 1, 2 }, store.ReadData(TimeSpan.FromHours(1)));
            Assert.Equal(new[] { 1, 2 }, store.ReadData(DateTime.Now.AddMinutes(-1)));

            // Stored with a time two hours back, the data is older than either limit. The read
            // with a default returns 9, and the out overload reports false yet still hands out the
            // stale data; the plain read ignores age.
            store.StoreData(new[] { 3 }, DateTime.Now.AddHours(-2));
            Assert.Equal(new[] { 9 }, store.ReadData(TimeSpan.FromHours(1), new[] { 9 }));
            Assert.False(store.ReadData(DateTime.Now.AddHours(-1), out data));
            Assert.Equal(new[] { 3 }, data);
            Assert.Equal(new[] { 3 }, store.ReadData());

            // Clean deletes the store file.
            store.Clean();
            Assert.False(File.Exists(store.StorePath));
        }

        [Fact]
        public void XmlValueReaderReadsBelowItsRoot()
        {
            var path = Path.Combine(MiscHelperTests.NewDir(), "a.xml");
            File.WriteAllText(path, "<root><items count=\"2\"><item> one </item><item>2</item><empty/></items></root>");
            // Relative XPath queries below are evaluated from /root/items.
            var reader = new XmlValueReader(path, "/root/items");

            // ReadNodeString trims node text, so " one " reads as one, while ReadNodes below keeps
            // the raw value.
            Assert.Equal("one", reader.ReadNodeString("item"));
            Assert.Equal("d", reader.ReadNodeString("none", "d"));
            // The dot selects /root/items itself, whose count attribute gives 2.
            Assert.Equal(2, reader.ReadAttributeValue<int>(".", "count"));
            Assert.Equal(5, reader.ReadAttributeValue("none", "count", 5));
            Assert.Equal(2, reader.ReadNodeValue<int>("item[2]"));
            Assert.Equal(7, reader.ReadNodeValue("none", 7));
            // item[1] exists but one does not parse as int, and the result is 0: the default
            // covers a missing node, not a failed parse.
            Assert.Equal(0, reader.ReadNodeValue("item[1]", 7));

            var doc = new XmlDocument();
            doc.Load(path);
            var nav = doc.CreateNavigator();
            Assert.Equal(new[] { " one ", "2" }, XmlValueReader.ReadNodes(nav, "//item").Select(n => n.Value));
            Assert.True(XmlValueReader.Exists(nav, "/root/items/empty"));
            Assert.False(XmlValueReader.Exists(nav, "/root/none"));
            Assert.True(XmlValueReader.HasChildren(nav, "/root/items"));
            // An empty element exists but has no children, and a missing path gives false instead
            // of throwing.
            Assert.False(XmlValueReader.HasChildren(nav, "/root/items/empty"));
            Assert.False(XmlValueReader.HasChildren(nav, "/root/none"));
        }
    }
}
