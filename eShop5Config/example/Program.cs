using System;
using System.Collections;
using System.Data.SqlClient;
using System.IO;
using System.Threading;
using eShopBigDataHelper;

namespace eShop5Config
{
    /// <summary>
    /// Example: configures the service from a web.config's issESHOP5 string, installs and runs it.
    /// Usage: eShop5ConfigExample.exe WEBCONFIG DATABASE...
    /// </summary>
    static class Program
    {
        const string ServiceName = "eShop5BigDataHelper";

        static int Main(string[] args)
        {
            string connStr = SIFunc.GetWebConfig(args[0]);
            if (connStr == "")
            {
                Console.WriteLine("No issESHOP5 connection string in " + args[0]);
                return 1;
            }
            SqlConnectionStringBuilder conn = new SqlConnectionStringBuilder(connStr);
            string[] server = conn.DataSource.Split(',');
            XmlParseHelper config = new XmlParseHelper();
            config.SetDBConfig(server[0], server.Length > 1 ? server[1] : "", conn.UserID, conn.Password);
            for (int i = 1; i < args.Length; i++)
            {
                if (config.isDbExist(args[i]))
                    Console.WriteLine(args[i] + " is there already");
                else
                    config.CreateProduct((config.GetAllProducts().Count + 1).ToString(), args[i]);
            }
            SIFunc.Log("Configured " + conn.DataSource + " for " + (args.Length - 1) + " database(s)");

            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eShopBigDataHelper.exe");
            Console.WriteLine("InstallService: " + SIFunc.InstallService(new Hashtable(), exe));
            Console.WriteLine("IsServiceExist: " + SIFunc.IsServiceExist(ServiceName));
            Console.WriteLine("CheckServiceState: " + WaitFor(State.Running));
            Console.WriteLine("The service works; press Enter to stop it.");
            Console.ReadLine();
            Console.WriteLine("StopWinService: " + SIFunc.StopWinService(ServiceName));
            Console.WriteLine("CheckServiceState: " + WaitFor(State.Stop));
            Console.WriteLine("StartWinService: " + SIFunc.StartWinService(ServiceName));
            Console.WriteLine("CheckServiceState: " + WaitFor(State.Running));
            Console.WriteLine("StopWinService: " + SIFunc.StopWinService(ServiceName));
            WaitFor(State.Stop);
            Console.WriteLine("UninstallWinService: " + SIFunc.UninstallWinService(exe));
            return 0;
        }

        /// <summary>
        /// A service starts and stops in the background: gives its state once it is the one
        /// awaited, or after 10 s.
        /// </summary>
        static State WaitFor(State state)
        {
            for (int i = 0; i < 20 && SIFunc.CheckServiceState(ServiceName) != state; i++)
                Thread.Sleep(500);
            return SIFunc.CheckServiceState(ServiceName);
        }
    }
}
