/*
 * Tests the two SIFunc classes, the service's in eShopBigDataHelper and the configuration tool's
 * in eShop5Config. Each writes to the Log folder beside the test binaries with its own file
 * naming, and both read the issESHOP5 connection string from an XML config file.
 */
using System;
using System.IO;
using Xunit;

namespace Backend.Tests
{
    public class SIFuncTests
    {
        static readonly string LogDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");

        [Fact]
        public void ServiceLogWritesTheDailyFile()
        {
            // The GUID makes the mark unique, so Contains can't match a line left by an earlier
            // run.
            string mark = "service " + Guid.NewGuid();
            Assert.True(eShopBigDataHelper.SIFunc.Log(mark));
            // A whitespace-only message is not logged and gives false.
            Assert.False(eShopBigDataHelper.SIFunc.Log("  "));
            // The service logs to one file per day, e.g. 2026-01-01_eShop5Speed_Log.txt.
            Assert.Contains(mark, File.ReadAllText(Path.Combine(LogDir, DateTime.Now.ToString("yyyy-MM-dd") + "_eShop5Speed_Log.txt")));
        }

        [Fact]
        public void ConfigToolLogWritesTheHourlyFile()
        {
            string mark = "tool " + Guid.NewGuid();
            Assert.True(eShop5Config.SIFunc.Log(mark));
            // The tool logs to one file per hour, e.g. Log_2026-01-01_09.txt.
            Assert.Contains(mark, File.ReadAllText(Path.Combine(LogDir, "Log_" + DateTime.Now.ToString("yyyy-MM-dd_HH") + ".txt")));
        }

        [Fact]
        public void GetWebConfigFindsIssESHOP5OrGivesEmpty()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<configuration><connectionStrings><add name='other' connectionString='x'/>"
                + "<add name='issESHOP5' connectionString='Data Source=db,1433;User ID=sa'/></connectionStrings></configuration>");
            Assert.Equal("Data Source=db,1433;User ID=sa", eShop5Config.SIFunc.GetWebConfig(path));
            Assert.Equal("Data Source=db,1433;User ID=sa", eShopBigDataHelper.SIFunc.GetWebConfig(path));

            // Without an issESHOP5 entry, both versions give an empty string rather than null.
            File.WriteAllText(path, "<configuration><connectionStrings><add name='other' connectionString='x'/></connectionStrings></configuration>");
            Assert.Equal("", eShop5Config.SIFunc.GetWebConfig(path));
            Assert.Equal("", eShopBigDataHelper.SIFunc.GetWebConfig(path));
            File.Delete(path);
        }
    }
}
