/*
 * Tests Tool's size-column builder and log writer. LogText rebuilds the day's log path so other
 * tests can read what Tool wrote.
 */
using System;
using System.IO;
using Xunit;
using T = Torvoza.Kingshop.NewDal.Tool;

namespace Tool.Tests {

    public class ToolTests {
        /// <summary>Tool.SaveLog 写的日志文件（Mono 下 xunit 的 BaseDirectory 末尾没有分隔符，路径照 Tool 的拼法）</summary>
        public static string LogText() {
            DateTime d = DateTime.Now;
            // Month and day are not zero-padded here, so this path must match Tool's file name
            // exactly.
            string file = AppDomain.CurrentDomain.BaseDirectory + "SystemLog/dNet_" + d.Year + "-" + d.Month + "-" + d.Day + ".log";
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        [Fact]
        public void GetSizeStr() {
            // Gives S1..Sn joined by ", ", with an optional prefix.
            Assert.Equal("A.S1, A.S2, A.S3", T.GetSizeStr("A.", 3));
            Assert.Equal("S1, S2", T.GetSizeStr((string)null, 2));
            // The function overload wraps each column name instead of prefixing it.
            Assert.Equal("SUM(S1), SUM(S2)", T.GetSizeStr(s => "SUM(" + s + ")", 2));
        }

        [Fact]
        public void SaveLog() {
            string title = "T" + Guid.NewGuid().ToString("N");
            T.SaveLog(title, "内容");
            T.SaveLog(title + "2", "第二条");
            string log = LogText();
            // Each entry starts with its title followed by "----".
            Assert.Contains(title + "----", log);
            Assert.Contains("内容", log);
            Assert.Contains("第二条", log);
        }
    }
}
