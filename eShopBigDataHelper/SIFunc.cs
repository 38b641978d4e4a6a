/*
 * Appends timestamped lines to a daily log file in a Log folder under the program's base
 * directory, and reads the issESHOP5 connection string from an XML config file. Log returns false
 * only for null or blank text; a failed write is swallowed and still returns true.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml;

namespace eShopBigDataHelper
{
    class SIFunc
    {
        private static object _logLock = new object();

        /// <summary>
        /// 写Log
        /// </summary>
        public static bool Log(string strLog)
        {
            strLog = SIString.TryStr(strLog).Trim();
            // TryStr turns null into an empty string, so null and whitespace-only text both stop
            // here before any file is touched.
            if (strLog == string.Empty) return false;
            FileStream FileObj = null;  //文件流对象
            StreamWriter WriterObj = null;  //修改器对象
            try
            {
                //取得某个路径下档案夹或档案是否存在档案的绝对路径  
                string logPath = System.AppDomain.CurrentDomain.BaseDirectory + "\\Log\\";
                //判断这个档案夹是否存在
                if (!Directory.Exists(logPath))
                {
                    //创建档案夹
                    Directory.CreateDirectory(logPath);
                }
                //产生新档案,参数path:档案的绝对路径, mode:文件模式.  Append:开启现有的档案并将读取位置定位到档案尾, 如果档案不存在的话, 则建立新档; Write:指定系统应该建立新档, 而且假如档案已存在的话, 则覆盖旧档. access:档案的存取权限, Write:可以修改档案.
                //档案只许一个写入者, 多个线程依次写入
                lock (_logLock)
                {
                    // The name is the current date as yyyy-MM-dd followed by _eShop5Speed_Log.txt,
                    // so each day's lines go into one file.
                    FileObj = new FileStream(logPath + DateTime.Now.ToString("yyyy-MM-dd") + "_eShop5Speed_Log.txt", FileMode.Append, FileAccess.Write);
                    WriterObj = new StreamWriter(FileObj);
                    WriterObj.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strLog);
                    WriterObj.Close();
                    FileObj.Close();
                }
            }
            catch
            {
                // Closing here releases the file handle when a write throws partway.
                if (WriterObj != null)
                {
                    WriterObj.Close();
                }
                if (FileObj != null)
                {
                    FileObj.Close();
                }
            }
            return true;
        }

        #region  返回web.config里面的连接数据库语句================
        /// <summary>
        /// 返回web.config里面的连接数据库语句(XML格式）
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static string GetWebConfig(string filePath)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs or entities referenced by the file are not fetched.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(filePath);
            XmlNodeList xnl = xmlDoc.SelectNodes("//connectionStrings/add");
            string connstr = "";
            foreach (XmlNode xn in xnl)
            {
                // An add element lacking a name attribute throws; the match is exact and
                // case-sensitive.
                if (xn.Attributes["name"].Value.Equals("issESHOP5"))
                {
                    connstr = xn.Attributes["connectionString"].Value;
                    break;
                }
            }
            // Empty when no entry is named issESHOP5.
            return connstr;
        }
        #endregion 
    }
}
