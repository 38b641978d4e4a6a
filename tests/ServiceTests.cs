/*
 * Runs the service code end to end inside the test process. The first test writes the config file
 * with XmlParseHelper, makes Global reread it, and starts the service through its non-public
 * OnStart by reflection. It then polls the databases until the pending receipts are finalised. The
 * second test checks that ConfigWatcher refreshes Global.connStr when the file is saved or
 * deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using eShopBigDataHelper;
using Xunit;

namespace Backend.Tests
{
    public class ServiceTests : IClassFixture<StandIn>
    {
        static readonly string ConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eShop5Config.exe.xml");
        readonly StandIn _standIn;

        public ServiceTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        internal static bool WaitFor(Func<bool> done, int seconds)
        {
            // Checks done() before each half-second sleep until it holds or the time is up. The
            // final call decides the result, so a condition met just at the deadline still counts.
            for (Stopwatch clock = Stopwatch.StartNew(); !done() && clock.Elapsed.TotalSeconds < seconds; )
                Thread.Sleep(500);
            return done();
        }

        [Fact]
        public void TheStartedServiceFinalisesThePendingReceiptsOfEachDatabase()
        {
            _standIn.NewShop("svc1");
            _standIn.NewShop("svc2");
            _standIn.NewReceipt("svc1", "F1", "2026-01-01 09:00:00", "CARD7");
            // F2 gets an oper_date that is not a date and is expected to stay pending at the end.
            _standIn.NewReceipt("svc1", "F2", "not a date");
            _standIn.NewReceipt("svc2", "F1", "2026-01-01 09:00:00");
            // Starting with no file means the config holds only the server and two products
            // written below.
            File.Delete(ConfigPath);
            var config = new XmlParseHelper();
            // The port comes from the running server, which was started on port 0.
            config.SetDBConfig("127.0.0.1", _standIn.Server.Port.ToString(), StandIn.User, StandIn.Password);
            config.CreateProduct("1", "svc1");
            config.CreateProduct("2", "svc2");
            // A service process reads its config when it first touches Global: read it again here.
            typeof(Global).TypeInitializer.Invoke(null, null);

            var service = new eShopBigDataHelper.eShopBigDataHelper();
            typeof(eShopBigDataHelper.eShopBigDataHelper).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, new object[] { new string[0] });
            try
            {
                // Waits up to 90 seconds for two payments in total to reach the final tables:
                // svc1's F1 and svc2's F1.
                Assert.True(WaitFor(() => (long)_standIn.Sql("svc1", "SELECT count(*) FROM t_rm_payflow")
                    + (long)_standIn.Sql("svc2", "SELECT count(*) FROM t_rm_payflow") == 2, 90));
            }
            finally
            {
                typeof(eShopBigDataHelper.eShopBigDataHelper).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            }
            // Only the badly dated F2 stays in svc1's payment temp table, while svc1's F1 recorded
            // its member purchase.
            Assert.Equal("F2", _standIn.Sql("svc1", "SELECT group_concat(flow_no) FROM t_rm_payflow_temp"));
            Assert.Equal("CARD7", _standIn.Sql("svc1", "SELECT card_id FROM t_rm_vipacc"));
            Assert.Equal(0L, _standIn.Sql("svc2", "SELECT count(*) FROM t_rm_payflow_temp"));
        }

        [Fact]
        public void SavingTheConfigReloadsTheProductsAndDeletingItEmptiesThem()
        {
            ConfigWatcher.GetInstance().Run();
            try
            {
                new XmlParseHelper().CreateProduct("4", "watched4");
                // Within 10 seconds of saving, the watcher must add a connection string naming
                // database watched4.
                Assert.True(WaitFor(() => Global.connStr.Exists(s => s.Contains("database=watched4;")), 10));
                File.Delete(ConfigPath);
                // Deleting the file must empty the list rather than keep the last products.
                Assert.True(WaitFor(() => Global.connStr.Count == 0, 10));
            }
            finally
            {
                // Closing in finally stops the watcher even when a wait fails.
                ConfigWatcher.GetInstance().Close();
            }
        }
    }
}
