/*
 * Watches the application's base directory for one XML configuration file and keeps Global
 * settings in step with it. A single instance is created lazily through GetInstance. Run must be
 * called before Close, since Close uses the watcher that Run creates. Creating or changing the
 * file rebuilds Global.connStr from the product databases listed in the XML and reloads the debug
 * flag, batch count and SQL timeout. Deleting the file empties Global.connStr, the list the
 * enqueue timer in BigDataDeal pages through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace eShopBigDataHelper
{
    /// <summary>
    /// 监听多个配置文件更新
    /// </summary>
    public class ConfigWatcher
    {
        private static ConfigWatcher _watcher;
        private static object _locker = new object();
        private FileSystemWatcher watcher = null;
        private ConfigWatcher() { }

        /// <summary>
        /// 采用singleton设计
        /// </summary>
        /// <returns></returns>
        public static ConfigWatcher GetInstance()
        {
            // Double-checked locking: the outer check skips the lock once the instance exists, and
            // the inner one stops two threads that both saw null from each creating an instance.
            if (_watcher == null)
            {
                lock (_locker)
                {
                    if (_watcher == null)
                        _watcher = new ConfigWatcher();
                }
            }
            return _watcher;
        }

        /// <summary>
        /// 开启文件监听
        /// </summary>
        public void Run()
        {
            watcher = new FileSystemWatcher();
            
            watcher.Path = AppDomain.CurrentDomain.BaseDirectory;
            // FileName lets creation and deletion of the file be reported, and LastWrite reports
            // edits to it.
            watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.CreationTime;
            watcher.Filter = "eShop5Config.exe.xml";
            watcher.Changed += new FileSystemEventHandler(watcher_Changed);
            watcher.Deleted += new FileSystemEventHandler(watcher_Deleted);
            // Creation uses the change handler, so a file put back after deletion fills the
            // connection list again.
            watcher.Created += new FileSystemEventHandler(watcher_Changed);
            watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// 关闭文件监听
        /// </summary>
        public void Close()
        {
            watcher.Deleted -= new FileSystemEventHandler(watcher_Deleted);
            watcher.Changed -= new FileSystemEventHandler(watcher_Changed);
            watcher.EnableRaisingEvents = false;
            // After Close no watcher is held, so Run must be called again to resume watching.
            watcher = null;
        }

        /// <summary>
        /// 删除配置文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void watcher_Deleted(object sender, FileSystemEventArgs e)
        {
            if (Global.isDebug)
                SIFunc.Log("文件delete： " + e.FullPath + " " + e.ChangeType);

            // With the list empty, connection strings return only when the file is created or
            // changed again.
            Global.connStr.Clear();
        }

        /// <summary>
        /// 更新配置文件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
           // Every event reparses the whole file, and a single save can raise several Changed
           // events, each repeating this work.
           XmlParseHelper helper = new XmlParseHelper();
            
           SIFunc.Log("文件： " + e.FullPath + " " + e.ChangeType);
           
           //取列表
           var tempConStr = getProducts(helper);  //新配置表中的连接字符串数组
           var exceptList = Global.connStr.Except(tempConStr);   //旧表中独有的
           var unionList = tempConStr.Union(Global.connStr); //并集
           
           Global.connStr.Clear();
           Global.connStr.AddRange(exceptList.Union(unionList));
          
           // The settings are copied without validation here; a non-numeric batch count is handled
           // later by doWork's fallback to 50.
           Global.isDebug = helper.IsDebug();
           Global.batchCount = helper.BatchCount();
           Global.sqlTimeOut = helper.SqlTimeOut();
        }

        /// <summary>
        /// Builds one connection string per product database from a shared server setting of the
        /// form server|port|user|password. A blank server or port gets a default, e.g. "host||u|p"
        /// gives Data Source=host,1433. With fewer than four parts, or no setting at all, all four
        /// values stay empty. Products that map to the same database name yield one string, since
        /// Contains filters out repeats.
        /// </summary>
        private List<string> getProducts(XmlParseHelper helper) {
            List<string> connStrList=new List<string>();
            var products = helper.GetAllProducts();                     //取得up_product_cde值和up_oper_data值对应列表（产品代表号，库名）
            string dbConfig = helper.GetDBConfig();

            var srvIP = "";
            var port = "";
            var dbUser = "";
            var dbPsw = "";

            if (!string.IsNullOrEmpty(dbConfig))
            {
                string[] configArr = dbConfig.Split('|');//Split配置文件中的字符串
                if (configArr != null && configArr.Length >= 4)
                {
                    srvIP = configArr[0].Trim() == "" ? "127.0.0.1" : configArr[0].Trim();
                    port = configArr[1].Trim() == "" ? "1433" : SIString.TryStr(configArr[1].Trim());
                    dbUser = configArr[2].Trim();
                    dbPsw = configArr[3].Trim();
                }
            }
            
            foreach (KeyValuePair<string, string> item in products)
            {
                string connStr = string.Format("Persist Security Info=False;Data Source={0};database={1};User ID={2};Password={3};Packet Size=4096;Pooling=true;Max Pool Size=100;Min Pool Size=1", srvIP + "," + port, item.Value, dbUser, dbPsw);
                if (!connStrList.Contains(connStr)){
                    connStrList.Add(connStr);
                }
            }
            return connStrList;
        }


    }
}
