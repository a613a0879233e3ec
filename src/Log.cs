/*
 * Singleton that appends the SQL text, after the exception's text and a newline, to the message it
 * hands to Tool.SaveLog.
 */
using System;
using Torvoza.Kingshop.NewDal;

namespace Torvoza.Core {

    public class Log {
        public static readonly Log Instance = new Log();

        public void SaveLog(string title, Exception exception) {
            SaveLog(title, exception, string.Empty);
        }

        /// <summary>
        /// 写入按日期的日志（Tool.SaveLog）
        /// </summary>
        public void SaveLog(string title, Exception exception, string sql) {
            Tool.SaveLog(title, exception + Environment.NewLine + sql);
        }
    }
}
