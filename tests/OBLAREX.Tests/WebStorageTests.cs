using System;
using System.Collections.Generic;
using System.IO;
using solbeto.Helper;
using Xunit;

namespace OBLAREX.Tests
{
    public class WebStorageTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own directory, so tests never share a file. Dispose removes
        /// the whole directory.
        /// </summary>
        private readonly string _path = Path.Combine(Path.GetTempPath(), "oblarex-web-" + Guid.NewGuid().ToString("N"), "web-storage.json");

        public void Dispose()
        {
            var dir = Path.GetDirectoryName(_path);
            // The directory exists only if the test wrote something.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }

        [Fact]
        public void IsValid_GatesEachKeyOnItsShape()
        {
            Assert.True(WebStorageMirror.IsValid(WebStorageMirror.KeyTablePageSize, "25"));
            Assert.False(WebStorageMirror.IsValid(WebStorageMirror.KeyTablePageSize, "+10"));
            Assert.True(WebStorageMirror.IsValid(WebStorageMirror.KeyDashboardType, "buy"));
            Assert.False(WebStorageMirror.IsValid(WebStorageMirror.KeyStockFullProductName, "True"));
            Assert.False(WebStorageMirror.IsValid(WebStorageMirror.KeyDrawerWidth, "10000"));
            Assert.True(WebStorageMirror.IsValid(WebStorageMirror.KeyBarcodeProfiles, "[{\"_id\":\"1\",\"name\":\"n\",\"config\":{}}]"));
            // An empty profile list does not count as a valid value.
            Assert.False(WebStorageMirror.IsValid(WebStorageMirror.KeyBarcodeProfiles, "[]"));
            Assert.False(WebStorageMirror.IsValid("unlisted", "x"));
            Assert.False(WebStorageMirror.IsValid(WebStorageMirror.KeyBookmarkMenu, null));
        }

        [Fact]
        public void StorageKey_ScopesPerShopKeys()
        {
            // The shop id is trimmed, and per-shop keys are prefixed "shop::". A blank shop gives
            // null.
            Assert.Equal("shop1::kDashboardType", WebStorageMirror.StorageKey(WebStorageMirror.Find("kDashboardType"), " shop1 "));
            Assert.Null(WebStorageMirror.StorageKey(WebStorageMirror.Find("kDashboardType"), " "));
            // A global key stays unprefixed even with a null shop.
            Assert.Equal("kTablePageSize", WebStorageMirror.StorageKey(WebStorageMirror.Find("kTablePageSize"), null));
            // Find matches key names case-sensitively.
            Assert.Null(WebStorageMirror.Find("kdrawerwidth"));
        }

        [Fact]
        public void ParseCaptureResult_UnwrapsStringAndDropsUnlisted()
        {
            // The capture comes back as a JSON string wrapping a JSON object. Non-string values,
            // unlisted keys and invalid values are dropped, so only one entry is left.
            var parsed = WebStorageMirror.ParseCaptureResult("\"{\\\"kTablePageSize\\\":\\\"50\\\",\\\"kDrawerWidth\\\":300,\\\"other\\\":\\\"x\\\",\\\"kDashboardType\\\":\\\"bad\\\"}\"");
            Assert.Single(parsed);
            Assert.Equal("50", parsed["kTablePageSize"]);
            Assert.Empty(WebStorageMirror.ParseCaptureResult("not json"));
        }

        [Fact]
        public void MirrorFile_SavesLoadsPerShopAndClearsOnLogout()
        {
            var file = new WebStorageMirrorFile(_path);
            Assert.True(file.Save("shopA", new Dictionary<string, string>
            {
                ["kDashboardType"] = "sales",
                ["kTablePageSize"] = "10",
                ["kStockCostIncludeVat"] = "yes",
            }));

            // A fresh instance proves the values were written to disk.
            var forA = new WebStorageMirrorFile(_path).LoadForShop("shopA");
            Assert.Equal("sales", forA["kDashboardType"]);
            Assert.Equal("10", forA["kTablePageSize"]);
            Assert.False(forA.ContainsKey("kStockCostIncludeVat"));
            Assert.False(file.LoadForShop("shopB").ContainsKey("kDashboardType"));

            // Logout clears only the per-shop keys. The global page size survives.
            Assert.True(file.ClearOnLogout("shopA"));
            var after = file.LoadForShop("shopA");
            Assert.False(after.ContainsKey("kDashboardType"));
            Assert.Equal("10", after["kTablePageSize"]);
        }

        [Fact]
        public void MirrorFile_CorruptFileReadsAsEmpty()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, "{broken");
            Assert.Empty(new WebStorageMirrorFile(_path).LoadForShop("shopA"));
        }
    }
}
