/*
 * Checks that the ForLog execute helpers return the same results as plain execution and that a
 * long blocked statement is logged. conn's transaction sets Qty to 2 and holds the row lock.
 * other's UPDATE then waits until a background task commits after 14 s. The log must then name the
 * wait, the blocked SQL and the blocker's SQL, but not the fast SELECT.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Torvoza.Common.Dal;
using Xunit;
using T = Torvoza.Kingshop.NewDal.Tool;

namespace Tool.Tests {

    /// <summary>慢 SQL 记录：执行超过十秒时把挂起的请求和阻塞者的 SQL 写进日志</summary>
    public class LogTests {
        public LogTests() {
            // Only touches StandIn so its static constructor starts the server before the first
            // test.
            StandIn.Start();
        }

        [Fact]
        public void ForLog() {
            string table = DatabaseTests.NewTable("('1', 'a', 1)");
            var db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection(), other = db.CreateConnection()) {
                conn.Open();
                other.Open();
                using (DbCommand cmd = db.GetSqlStringCommand("SELECT Name FROM " + table + " WHERE Qty = 1")) {
                    cmd.Connection = conn;
                    Assert.Equal("a", T.ExecuteScalarForLog(cmd));
                    Assert.Equal("a", T.ExecuteQueryForLog(db, cmd).Tables[0].Rows[0][0]);
                }
                DbTransaction trans = conn.BeginTransaction();
                // Runs inside trans, before the update, so Qty is still 1.
                Assert.Equal(1, T.ExecuteQueryForLog(db, db.GetSqlStringCommand("SELECT Qty FROM " + table), trans).Tables[0].Rows[0][0]);
                using (DbCommand cmd = db.GetSqlStringCommand("UPDATE " + table + " SET Qty = 2")) {
                    cmd.Connection = conn;
                    cmd.Transaction = trans;
                    // The row lock taken here stays held until trans commits on the background
                    // task.
                    Assert.Equal(1, T.ExecuteNonQueryForLog(cmd));
                }
                //另一连接的更新等 conn 的事务十四秒后提交
                Task commit = Task.Run(() => {
                    // The wait must stay longer than the logging threshold, or the log assertions
                    // below fail.
                    Thread.Sleep(14000);
                    trans.Commit();
                });
                using (DbCommand cmd = db.GetSqlStringCommand("UPDATE " + table + " SET Qty = Qty + 1")) {
                    cmd.Connection = other;
                    // Blocks on the lock held by conn until the commit, then still reports 1 row.
                    Assert.Equal(1, T.ExecuteNonQueryForLog(cmd));
                }
                // Lets commit finish, and any error surface, before the using block disposes the
                // connections.
                commit.Wait();
            }
            // Qty goes 1 to 2 through conn, then to 3 once other's update runs after the commit.
            Assert.Equal(3, T.GetScalar("SELECT Qty FROM " + table));
            string log = ToolTests.LogText();
            Assert.Contains("Tool.GetTimeOut", log);
            Assert.Matches(@"suspended \d+ LCK_M_X", log);
            Assert.Contains("UPDATE " + table + " SET Qty = Qty + ", log);
            Assert.Matches(@"\d+: UPDATE " + table + " SET Qty = 2", log);
            // Statements that finish quickly are not written to the log.
            Assert.DoesNotContain("SELECT Name FROM " + table, log);
        }
    }
}
