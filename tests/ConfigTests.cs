using System;
using System.IO;
using eShopBigDataHelper;
using Xunit;

// Global and WorkQueue are process-wide: no two test classes may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    public class ConfigTests
    {
        static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eShop5Config.exe.xml");

        [Fact]
        public void ConfigFileIsMadeAndKeepsProductsAndTheEncryptedPassword()
        {
            File.Delete(ConfigPath);
            var helper = new XmlParseHelper();
            Assert.Contains("<ProductSet", File.ReadAllText(ConfigPath));
            Assert.Empty(helper.GetAllProducts());

            helper.CreateProduct("1", "shopA");
            helper.CreateProduct("2", "shopB");
            Assert.True(new XmlParseHelper().isDbExist(" SHOPA "));
            helper.DelProduct("ShopA");
            helper = new XmlParseHelper();
            Assert.False(helper.isDbExist("shopA"));
            Assert.Equal("shopB", Assert.Single(helper.GetAllProducts()).Value);

            helper.SetDBConfig("127.0.0.1", "1433", "sa", "S3cret!");
            Assert.DoesNotContain("S3cret!", File.ReadAllText(ConfigPath));
            Assert.Equal("127.0.0.1|1433|sa|S3cret!|", new XmlParseHelper().GetDBConfig());
        }

        [Fact]
        public void SettingsHaveDefaultsAndReadTheirNodes()
        {
            File.Delete(ConfigPath);
            var helper = new XmlParseHelper();
            Assert.False(helper.IsDebug());
            Assert.Equal("50", helper.BatchCount());
            Assert.Equal(120, helper.SqlTimeOut());

            File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("</AppSet>",
                "<Debug> TRUE </Debug><BatchCount>7</BatchCount><SqlTimeOut>30</SqlTimeOut></AppSet>"));
            helper = new XmlParseHelper();
            Assert.True(helper.IsDebug());
            Assert.Equal("7", helper.BatchCount());
            Assert.Equal(30, helper.SqlTimeOut());
        }
    }
}
