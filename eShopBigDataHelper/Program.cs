/*
 * Entry point that runs eShopBigDataHelper as a Windows service through ServiceBase.Run, which
 * blocks until the service stops.
 */
using System.ServiceProcess;

namespace eShopBigDataHelper
{
    static class Program
    {
        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new eShopBigDataHelper() 
			};
            ServiceBase.Run(ServicesToRun);


        }
    }
}
