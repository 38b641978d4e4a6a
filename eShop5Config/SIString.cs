namespace eShop5Config
{
    /// <summary>
    /// 字符串辅助
    /// </summary>
    public class SIString
    {
        public static string TryStr(string str)
        {
            return str == null ? "" : str;
        }
    }
}
