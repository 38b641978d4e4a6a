/*
 * Reads and writes eShop5Config.exe.xml in the application's base directory. The constructor
 * writes a skeleton file, an AppSet root with empty DbSet and ProductSet sections, when the file
 * is missing, and then loads it into one XmlDocument that every getter queries by XPath under
 * AppSet. Products are Product elements under ProductSet with Key and Value attributes. The
 * setters change the loaded document, and SaveChanges writes the whole document back to the same
 * path. GetDBConfig flattens the DbSet children into one "|"-separated string for Global to split,
 * and the optional Debug, SqlTimeOut and BatchCount nodes fall back to defaults when absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;

namespace eShopBigDataHelper
{
    public class XmlParseHelper
    {
        private XmlDocument _doc;
        /// <summary>
        /// Static, so every instance reads and writes the same file.
        /// </summary>
        private static string XML_PATH = AppDomain.CurrentDomain.BaseDirectory + "\\eShop5Config.exe.xml";

        public XmlParseHelper()
        {
            if (!File.Exists(XML_PATH))
            {
                CreateXml();
            }
            _doc = new XmlDocument();
            // With no resolver, Load fetches no external resources such as DTDs referenced by the
            // file.
            _doc.XmlResolver = null;
            _doc.Load(XML_PATH);
        }
        private XmlDocument GetDoc()
        {
            return _doc;
        }

        private void CreateXml()
        {
            XmlDocument doc = new XmlDocument();
            var dec = doc.CreateXmlDeclaration("1.0", "utf-8", "");
            doc.AppendChild(dec);
            XmlElement appset = doc.CreateElement("AppSet");
            doc.AppendChild(appset);
            // The skeleton has no Debug, SqlTimeOut or BatchCount nodes, so those getters return
            // their defaults until such nodes are added by hand.
            CreateNode(doc, appset, "DbSet", "");
            CreateNode(doc, appset, "ProductSet", "");
            XmlNode dbNode = doc.SelectSingleNode("AppSet/DbSet");
            XmlNode productNode = doc.SelectSingleNode("AppSet/ProductSet");
            CreateNode(doc, dbNode, "InstanceName", "");
            CreateNode(doc, dbNode, "Port", "");
            CreateNode(doc, dbNode, "UserName", "");
            CreateNode(doc, dbNode, "Pwd", "");
            try
            {
                // A save failure is only logged; if the file was not written, the constructor's
                // following Load of the same path throws.
                doc.Save(XML_PATH);
            }
            catch (Exception e)
            {
                SIFunc.Log(e.Message);
            }
        }
        private XmlNode CreateNode(XmlDocument doc, XmlNode parentNode, string name, string value)
        {
            XmlNode node = doc.CreateNode(XmlNodeType.Element, name, null);
            node.InnerText = value;
            parentNode.AppendChild(node);
            return node;
        }
        private XmlNode SelectSingleNode(string xpath)
        {
            return _doc.SelectSingleNode(xpath);
        }
        private void SetNodeValue(string xpath, string value)
        {
            XmlNode node = SelectSingleNode(xpath);
            // If the xpath matches nothing, node is null and setting InnerText throws.
            node.InnerText = value;
        }
        private void SetNodeAttribute(string xpath, string key, string value)
        {
            XmlNode node = SelectSingleNode(xpath);
            SetNodeAttribute(node, key, value);
        }
        private void SetNodeAttribute(XmlNode node, string key, string value)
        {
            // The cast needs an element node; any other node type, such as an XML comment, throws
            // InvalidCastException.
            XmlElement element = (XmlElement)node;
            element.SetAttribute(key, value);
        }
        private string GetNodeAttribute(XmlNode node, string key)
        {
            XmlElement element = (XmlElement)node;
            // GetAttribute returns an empty string when the attribute is absent, so a Product
            // without Value yields "".
            return element.GetAttribute(key);
        }

        private void SaveChanges()
        {
            _doc.Save(XML_PATH);
        }
        /// <summary>
        /// 创建产品类库节点
        /// <param name="Key">数据库配置ID</param>
        /// <param name="Value">数据库名</param>        
        /// </summary>
        public void CreateProduct(string Key, string Value)
        {
            XmlNode productNode = SelectSingleNode("AppSet/ProductSet");
            // Nothing here checks for duplicates; isDbExist can be called first to avoid adding
            // the same database twice.
            XmlNode node = CreateNode(GetDoc(), productNode, "Product", "");
            SetNodeAttribute(node, "Key", Key);
            SetNodeAttribute(node, "Value", Value);
            SaveChanges();
        }
        /// <summary>
        /// 产品类库名是否存在
        /// </summary>
        /// <param name="DbName">产品类库名</param>        
        public bool isDbExist(string DbName)
        {
            bool bl = false;
            var productList = GetAllProducts();
            // The comparison ignores case and trims DbName, but not the stored Value.
            if (productList.Any(p => p.Value.ToLower() == DbName.Trim().ToLower()))
            {
                bl = true;
            }
            return bl;
        }
        /// <summary>
        /// 获取所有产品类库名
        /// </summary>
        public List<KeyValuePair<string, string>> GetAllProducts()
        {
            XmlNode productNode = SelectSingleNode("AppSet/ProductSet");
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            XmlNodeList nodeList = productNode.ChildNodes;
            // ChildNodes holds every child node, and GetNodeAttribute casts each one to
            // XmlElement, so a comment placed under ProductSet makes this loop throw.
            foreach (XmlNode node in nodeList)
            {
                var Key = GetNodeAttribute(node, "Key");
                var Value = GetNodeAttribute(node, "Value");
                var product = new KeyValuePair<string, string>(Key, Value);
                list.Add(product);
            }
            return list;
        }

        public void DelProduct(string Db)
        {
            XmlNode productNode = SelectSingleNode("AppSet/ProductSet");
            // The children are copied to a list first, because removing nodes from the live
            // ChildNodes collection while enumerating it would disturb the loop.
            var  nodeList = productNode.ChildNodes.Cast<XmlNode>().ToList();
            foreach ( XmlNode node in nodeList)
            {
                var Key = GetNodeAttribute(node, "Key");
                var Value = GetNodeAttribute(node, "Value");
                // Every entry whose Value matches, ignoring case, is removed, not only the first
                // one; Db is not trimmed.
                if (Value.ToLower().Equals(Db.ToLower()))
                {
                    productNode.RemoveChild(node);
                }
            }
            // The file is rewritten even when no entry matched.
            SaveChanges();
        }


        /// <summary>
        /// 创建服务器数据库实例名
        /// </summary>
        /// <param name="instanceName">服务器或实例名</param>
        /// <param name="port">端口</param>
        /// <param name="user">数据库用户吗</param>
        /// <param name="pwd">数据库密码</param>         
        public void SetDBConfig(string instanceName, string port, string user, string pwd)
        {
            XmlNode dbNode = SelectSingleNode("AppSet/DbSet");
            XmlNode insNode = dbNode.SelectSingleNode("InstanceName");
            XmlNode portNode = dbNode.SelectSingleNode("Port");
            XmlNode userNode = dbNode.SelectSingleNode("UserName");
            XmlNode pwdNode = dbNode.SelectSingleNode("Pwd");
            // A DbSet child that is missing is skipped silently rather than created.
            if (insNode != null)
            {
                insNode.InnerText = instanceName.Trim();
            }
            if (portNode != null)
            {
                portNode.InnerText = port.Trim();
            }
            if (userNode != null)
            {
                userNode.InnerText = user.Trim();
            }
            // An empty pwd keeps the stored password unchanged. A non-empty one is trimmed and
            // passed through SIString.DESEncrypt, and GetDBConfig passes the stored text through
            // SIString.DESDecrypt.
            if (pwdNode != null && !string.IsNullOrEmpty(pwd))
            {
                pwdNode.InnerText = SIString.DESEncrypt(pwd.Trim());
            }
            SaveChanges();
        }

        public string GetDBConfig()
        {
            string dbConfig = string.Empty;
            XmlNode dbNode = SelectSingleNode("AppSet/DbSet");
            XmlNode insNode = dbNode.SelectSingleNode("InstanceName");
            XmlNode portNode = dbNode.SelectSingleNode("Port");
            XmlNode userNode = dbNode.SelectSingleNode("UserName");
            XmlNode pwdNode = dbNode.SelectSingleNode("Pwd");
            if (insNode != null)
            {
                // Each present node adds its trimmed text plus "|". Instance "srv", empty port,
                // user "u" and an empty Pwd give "srv||u||", which Global splits into five pieces.
                dbConfig = dbConfig + insNode.InnerText.Trim() + "|";
            }
            if (portNode != null)
            {
                dbConfig = dbConfig + portNode.InnerText.Trim() + "|";
            }
            if (userNode != null)
            {
                dbConfig = dbConfig + userNode.InnerText.Trim() + "|";
            }
            if (pwdNode != null)
            {
                var pwd = pwdNode.InnerText.Trim();
                if (string.IsNullOrEmpty(pwd))
                {
                    // An empty password still adds its separator, so the positions of the pieces
                    // stay fixed.
                    dbConfig += "|";
                }
                else
                {
                    dbConfig = dbConfig + SIString.DESDecrypt(pwd) + "|";
                }
            }
            return dbConfig;
        }
        public bool IsDebug()
        {
            bool result = false;
            XmlNode debugNode = SelectSingleNode("AppSet/Debug");
            if (debugNode != null)
            {
                // Debug is on only when the trimmed text equals "true" in any letter case;
                // anything else, including "1" or "yes", leaves it off.
                if (debugNode.InnerText.Trim() != "" && "true".Equals(debugNode.InnerText.Trim().ToLower()))
                {
                    result = true;
                }
            }
            return result;
        }
        public int SqlTimeOut()
        {
            int result = 120;
            XmlNode timeOutNode = SelectSingleNode("AppSet/SqlTimeOut");
            if (timeOutNode != null)
            {
                if (timeOutNode.InnerText.Trim() != "" )
                {
                    // TryParse sets result to 0 on failure, so it is reset to 120 here. Parsed
                    // values of zero or below are returned unchanged.
                    if (!int.TryParse(timeOutNode.InnerText.Trim(), out result)) result = 120;
                }
            }
            return result;
        }
        public string BatchCount()
        {
            string result = "50";
            XmlNode batchCountNode = SelectSingleNode("AppSet/BatchCount");
            if (batchCountNode != null)
            {
                if (batchCountNode.InnerText.Trim() != "")
                {
                    // The text is returned as is, without checking that it is a number.
                    result = batchCountNode.InnerText.Trim();
                }
            } 
            return result;
        }
    }
}
