/*
 * Builds process-wide settings once, in the static constructor, from values that XmlParseHelper
 * reads out of the XML config file: the debug flag, batch size, SQL timeout, server credentials,
 * and then one connection string per configured product database. initDbConfig must run before
 * initProducts, because every connection string is formatted from instanceName, port, user and
 * pwd. TakeConnStr then hands those strings out in fixed-size pages.
 */
using System.Collections.Generic;

namespace eShopBigDataHelper
{
    public class Global
    {
        private static XmlParseHelper helper;
        public static string instanceName { get; set; }
        public static string port { get; set; }
        public static string user { get; set; }
        public static string pwd { get; set; }
        public static List<string> connStr { get; set; }
        public static bool isDebug { get; set; }
        public static string batchCount { get; set; }
        public static int sqlTimeOut { get; set; }

        static Global()
        {
            helper = new XmlParseHelper();
            connStr = new List<string>();
            isDebug = helper.IsDebug();
            batchCount = helper.BatchCount();
            sqlTimeOut = helper.SqlTimeOut();
            // Order matters: initProducts reads the four server fields set here, and if
            // initDbConfig leaves them null they format as empty text.
            initDbConfig();
            initProducts();
        }
        /// <summary>
        /// 初始化 数据库配置
        /// </summary>
        private static void initDbConfig()
        {
            var dbConfig = helper.GetDBConfig();
            if (!string.IsNullOrEmpty(dbConfig))
            {
                var dbArray = dbConfig.Split('|');
                // GetDBConfig ends each present node's text with "|", so a full DbSet splits into
                // five pieces with an empty last one; with fewer than four pieces, all four server
                // fields stay null.
                if (dbArray != null && dbArray.Length >= 4)
                {
                    instanceName = dbArray[0].Trim() == "" ? "127.0.0.1" : dbArray[0].Trim();
                    //兼容XML配置文件报错
                    port = dbArray[1].Trim() == "" ? "" : SIString.TryStr(dbArray[1].Trim());
                    user = dbArray[2].Trim();
                    pwd = dbArray[3].Trim();
                }
            }
        }

        private static void initProducts()
        {
            var productList = helper.GetAllProducts();
            foreach (var product in productList)
            {
                var dataSource = instanceName;
                if (!string.IsNullOrEmpty(port))
                {
                    dataSource = instanceName + "," + port;
                }
                var connstr = string.Format("Persist Security Info=False;Data Source={0};database={1};User ID={2};Password={3};Packet Size=4096;Pooling=true;Max Pool Size=100;Min Pool Size=1", dataSource, product.Value, user, pwd);
                // Identical strings are added once, for example when two Product entries share the
                // same database Value.
                if (!connStr.Contains(connstr))
                {
                    connStr.Add(connstr);
                }
            }

        }

        public static List<string> TakeConnStr(int index, int count)
        {
            List<string> list = new List<string>();
            // index is a 1-based page number and is turned into a start offset: index 2 with count
            // 50 gives offset 50, so items 50 to 99 are returned; index 0 or below is treated as
            // page 1, and a page past the end gives an empty list.
            index = (index - 1 >= 0 ? index - 1 : 0) * count;
            int end = index + count;
            for (int i = 0; i < connStr.Count; i++)
            {
                if (i >= index && i < end)
                {
                    list.Add(connStr[i]);
                }
            }
            return list;
        }

    }
}
