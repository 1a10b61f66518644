/*
 * Checks that an AccountStorage round-trips its account, password and both save flags through a
 * file. It also checks that loading from an absent path resets the values but keeps that path for
 * a later Save, and that a subclass with its own folder and file name saves and reloads an added
 * property. A VirtualAccountStorage, used through IAccountStorage, keeps the values it was built
 * with across Save.
 */
using System;
using System.IO;
using X.CommLib.AccountStorages;
using Xunit;

namespace X.CommLib.Tests
{
    public class AccountStorageTests
    {
        [Fact]
        public void SavedAccountLoadsBack()
        {
            var path = Path.GetTempFileName();
            var storage = new AccountStorage { Account = "user", Pass = "secret", SaveAccount = true, SavePass = true };
            storage.Save(path);

            var loaded = new AccountStorage();
            loaded.Load(path);

            Assert.Equal("user", loaded.Account);
            Assert.Equal("secret", loaded.Pass);
            Assert.True(loaded.SaveAccount);
            Assert.True(loaded.SavePass);
        }

        [Fact]
        public void LoadFromAMissingFileResetsAndSaveNeedsAPath()
        {
            var storage = new AccountStorage { Account = "user", Pass = "secret", SaveAccount = true, SavePass = true };
            // A storage that has never loaded or saved has no path, so the argument-less Save is
            // expected to throw FileNotFoundException rather than write anywhere.
            Assert.Throws<FileNotFoundException>(() => storage.Save());
            // The random folder does not exist, so the load finds nothing, yet the later Save is
            // expected to create the file at this remembered path.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "none.cfg");
            storage.Load(path);
            Assert.Equal("", storage.Account + storage.Pass);
            Assert.False(storage.SaveAccount || storage.SavePass);
            storage.Account = "later";
            storage.Save();
            Assert.True(File.Exists(path));

            IAccountStorage virtualStorage = new VirtualAccountStorage("v", "p");
            virtualStorage.Save();
            Assert.Equal("vp", virtualStorage.Account + virtualStorage.Pass);
        }

        public class OwnStorage : AccountStorage
        {
            public static readonly string Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            public string Extra { get; set; }
            protected override string GetDefaultConfigFolder() { return Folder; }
            protected override string GetDefaultConfigName() { return "own.cfg"; }
        }

        [Fact]
        public void SubclassKeepsItsOwnFileAndFields()
        {
            var storage = new OwnStorage();
            // With no argument, Load and Save use the folder and file name from the two overrides;
            // Folder is a new random directory, so nothing is there on the first load.
            storage.Load();
            storage.Account = "a";
            storage.Extra = "x";
            storage.Save();
            Assert.True(File.Exists(Path.Combine(OwnStorage.Folder, "own.cfg")));

            var loaded = new OwnStorage();
            loaded.Load();
            Assert.Equal("a", loaded.Account);
            Assert.Equal("x", loaded.Extra);
        }
    }
}
