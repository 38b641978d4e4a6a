/*
 * Static helpers for a configuration tool: an hourly append-only text log under the program
 * folder, reading one named connection string from a web config file, and checking, starting,
 * stopping, installing and uninstalling Windows services. Start, stop, install and uninstall
 * report failure as false instead of throwing. The config reader and the existence and state
 * checks have no catch, so their exceptions reach the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Xml;

namespace eShop5Config
{
    class SIFunc
    {
        /// <summary>
        /// Shared by every Log call so that writes to the current hourly file don't overlap.
        /// </summary>
        private static object _logLock = new object();

        /// <summary>
        /// Writes the trimmed message after a seconds-precision timestamp, for example "2024-03-03
        /// 14:05:09 started". Returns false only when the text is empty after trimming. Any I/O
        /// failure is swallowed and still returns true.
        /// </summary>
        public static bool Log(string strLog)
        {
            strLog = SIString.TryStr(strLog).Trim();
            if (strLog == string.Empty) { return false; }

            FileStream fs = null;
            StreamWriter sw = null;
            try
            {
                // BaseDirectory is the folder the program runs from. A Log subfolder there is
                // created on first use.
                string logPath = System.AppDomain.CurrentDomain.BaseDirectory + "\\Log\\";
                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }
                // One file per hour: a call at 14:05 on 3 March 2024 appends to
                // Log_2024-03-03_14.txt, creating it if absent.
                // The file allows one writer, so callers on several threads take turns.
                lock (_logLock)
                {
                    fs = new System.IO.FileStream(logPath + "Log_" + DateTime.Now.ToString("yyyy-MM-dd_HH") + ".txt", System.IO.FileMode.Append, System.IO.FileAccess.Write);
                    sw = new System.IO.StreamWriter(fs);
                    sw.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + strLog);
                    sw.Close();
                    fs.Close();
                }
            }
            catch
            {
                // Closes whichever stream was opened before the failure. The error itself is not
                // recorded anywhere.
                if (sw != null) { sw.Close(); }
                if (fs != null) { fs.Close(); }
            }

            return true;

        }
        /// <summary>
        /// Returns the connectionString of the first add element under connectionStrings whose name
        /// is exactly issESHOP5, or an empty string when none matches. An add element lacking a
        /// name or connectionString attribute makes the attribute lookup return null, and the call
        /// throws.
        /// </summary>
        public static string GetWebConfig(string filePath)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, DTDs and external entities referenced by the file are not fetched
            // while loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(filePath);
            XmlNodeList nodeList = xmlDoc.SelectNodes("//connectionStrings/add");
            string conn = "";
            foreach (XmlNode node in nodeList)
            {
                if (node.Attributes["name"].Value.Equals("issESHOP5"))
                {
                    conn = node.Attributes["connectionString"].Value;
                    break;
                }
            }
            return conn;
        }
        /// <summary>
        /// Compares service names case-insensitively against the trimmed argument, so " W3SVC "
        /// matches "w3svc". Display names are not checked.
        /// </summary>
        public static bool IsServiceExist(String serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();
            bool isExist = false;
            foreach (ServiceController s in services)
            {
                if (s.ServiceName.ToLower().Equals(serviceName.Trim().ToLower()))
                {
                    isExist = true;
                    break;
                }
            }
            return isExist;
        }
        /// <summary>
        /// Only Stopped maps to Stop, so paused and pending services report Running. Reading Status
        /// throws when no service has that name.
        /// </summary>
        public static State CheckServiceState(String serviceName)
        {
            State state = State.Running;
            using (ServiceController sc = new ServiceController(serviceName))
            {
                ServiceControllerStatus srvStatus = sc.Status;
                if (srvStatus == ServiceControllerStatus.Stopped)
                {
                    state = State.Stop;
                }
            }
            return state;
        }

        public static bool StopWinService(string serviceName)
        {
            bool isStopSuccess = true;

            using (ServiceController ctl = new ServiceController(serviceName))
            {
                // Stop and Start only send the request and don't wait for the new status, so true
                // means the request was accepted.
                try { ctl.Stop(); }
                catch (Exception) { isStopSuccess = false; }
            }
            return isStopSuccess;
        }
        public static bool StartWinService(string serviceName)
        {
            bool isStartSuccess = true;

            using (ServiceController ctl = new ServiceController(serviceName))
            {
                try { ctl.Start(); }
                catch (Exception) { isStartSuccess = false; }
            }
            return isStartSuccess;
        }
        /// <summary>
        /// Install fills stateSaver and Commit reuses it. Afterwards the service named
        /// eShop5BigDataHelper is started, whichever assembly filepath names. Any exception,
        /// including from that start, returns false.
        /// </summary>
        public static bool InstallService(IDictionary stateSaver, string filepath)
        {
            bool isInstall = true;
            try
            {
                ServiceController service = new ServiceController("eShop5BigDataHelper");

                using (AssemblyInstaller ins = new AssemblyInstaller())
                {
                    ins.UseNewContext = true;
                    ins.Path = filepath;

                    ins.Install(stateSaver);
                    // Commit runs only after Install succeeds; an exception from either skips the
                    // start below.
                    ins.Commit(stateSaver);
                }

                service.Start();
            }
            catch (Exception) { isInstall = false; }

            return isInstall;
        }
        /// <summary>
        /// Runs the assembly's uninstallers with no saved state and does not stop the service
        /// first. Any exception, such as a missing file, yields false.
        /// </summary>
        public static bool UninstallWinService(string filepath)
        {
            bool isUninstall = true;
            try
            {
                using (AssemblyInstaller ins = new AssemblyInstaller())
                {
                    ins.UseNewContext = true;
                    ins.Path = filepath;
                    ins.Uninstall(null);
                }
            }
            catch (Exception) { isUninstall = false; }
            return isUninstall;
        }

    }
}
