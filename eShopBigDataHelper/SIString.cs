using System;
using System.Security.Cryptography;
using System.Text;

namespace eShopBigDataHelper
{
    /// <summary>
    /// 字符串辅助: TryStr, and the DES encryption of the database password kept in eShop5Config.exe.xml.
    /// </summary>
    public class SIString
    {
        private static readonly byte[] _desKey = Encoding.ASCII.GetBytes("eShop5Bd");

        public static string TryStr(string str)
        {
            return str == null ? "" : str;
        }

        /// <summary>
        /// DES encrypts the text and returns it as Base64.
        /// </summary>
        public static string DESEncrypt(string str)
        {
            byte[] data = Encoding.UTF8.GetBytes(str);
            using (DES des = DES.Create())
            {
                return Convert.ToBase64String(des.CreateEncryptor(_desKey, _desKey).TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// Decrypts the Base64 text that DESEncrypt made.
        /// </summary>
        public static string DESDecrypt(string str)
        {
            byte[] data = Convert.FromBase64String(str);
            using (DES des = DES.Create())
            {
                return Encoding.UTF8.GetString(des.CreateDecryptor(_desKey, _desKey).TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
