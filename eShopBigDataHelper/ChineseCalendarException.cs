/*
 * Exception type for ChineseCalendar errors that carries only a message, passed to Exception.
 */
using System;

namespace eShopBigDataHelper
{
    /// <summary>
    /// ChineseCalendar 类的异常处理类
    /// </summary>
    public class ChineseCalendarException : System.Exception
    {
        public ChineseCalendarException(string msg)
            : base(msg)
        {

        }
    }
}
