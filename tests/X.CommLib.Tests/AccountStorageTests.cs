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
    }
}
