using System;
using System.IO;
using System.Linq;
using SafeLib.Data;
using Xunit;

namespace SafeLib.Tests
{
    public class SafeManagerTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "safelib-" + Guid.NewGuid().ToString("N"));

        public SafeManagerTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            SafeManager.Instance.SetDefaultSafesPath(null);
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void CreatedSafeIsListedUnderItsName()
        {
            SafeManager.Instance.SetDefaultSafesPath(_folder);
            var id = SafeManager.Instance.CreateNewSafe("Home", 2, new Password("master-1"));

            var safe = SafeManager.Instance.GetAllSafeItems().Single(s => s.Id == id);
            Assert.Equal("Home", safe.Name);
        }
    }
}
