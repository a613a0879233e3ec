/*
 * Exercises Tool's schema and query helpers: existence checks for tables, procedures, functions
 * and columns; index creation and table drops; and scalar and table queries with and without a
 * connection, a transaction, or parameters. NewTable gives each test its own table, so tests don't
 * clash in the shared database. The tests assume that the database already holds a Sorting table
 * with a Remark column and a procedure P_GetMaxSizeCount.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using Torvoza.Common.Dal;
using Xunit;
using T = Torvoza.Kingshop.NewDal.Tool;

namespace Tool.Tests {

    /// <summary>建查表、存储过程、执行 SQL：经 Tool 在 SQL Server 替身上</summary>
    public class DatabaseTests {
        public DatabaseTests() {
            StandIn.Start();
        }

        /// <summary>新建一张表 (Code varchar(20), Name varchar(50), Qty int)，返回表名</summary>
        public static string NewTable(string rows = "") {
            // Guid format "N" gives 32 hex digits without dashes, so the name needs no brackets.
            string name = "T" + Guid.NewGuid().ToString("N");
            T.ExecuteNonQuery("CREATE TABLE " + name + " (Code varchar(20), Name varchar(50), Qty int)");
            // An empty rows argument skips the insert, because "VALUES " followed by nothing would
            // be invalid SQL.
            if (rows != "")
                T.ExecuteNonQuery("INSERT INTO " + name + " (Code, Name, Qty) VALUES " + rows);
            return name;
        }

        [Fact]
        public void GetSizeCount() {
            Assert.Equal(10, T.GetSizeCount());
            // The selector is applied to each of S1 to S10 and the results are joined with ", ",
            // giving "A.S1, A.S2, ..., A.S10".
            Assert.Equal(string.Join(", ", Enumerable.Range(1, 10).Select(i => "A.S" + i)), T.GetSizeStr(s => "A." + s));
        }

        [Fact]
        public void ExistsObjects() {
            string tmp = T.NewTempTableName();
            // The condition 1 = 2 makes SELECT INTO create the temp table with column a but no
            // rows, so only the table's existence is tested.
            T.ExecuteNonQuery("SELECT CONVERT(varchar(10), null) [a] INTO " + tmp + " WHERE 1 = 2");
            Assert.True(T.ExistsTable("Sorting"));
            Assert.True(T.ExistsTable(tmp));
            Assert.True(T.ExistsTable("[" + tmp + "]"));
            Assert.False(T.ExistsTable("NoSuchTable"));
            Assert.False(T.ExistsTable(""));
            Assert.True(T.ExistsProcedure("[dbo].[P_GetMaxSizeCount]"));
            // A table name does not count as a procedure, just as a procedure does not count as a
            // function below.
            Assert.False(T.ExistsProcedure("Sorting"));
            T.ExecuteNonQuery("CREATE FUNCTION dbo.fn_Twice (@n INT) RETURNS INT AS BEGIN RETURN @n * 2 END");
            Assert.True(T.ExistsFunction("fn_Twice"));
            Assert.False(T.ExistsFunction("p_DropTable"));
            Assert.False(T.ExistsFunction(""));
            Assert.True(T.ExistColumn("Sorting", "Remark"));
            Assert.False(T.ExistColumn("Sorting", "NoSuchColumn"));
            Assert.False(T.ExistColumn("", "Remark"));
        }

        [Fact]
        public void ChangeObjects() {
            var db = DatabaseService.NewDatabase();
            var sb = new StringBuilder();
            string a = NewTable(), b = NewTable(), tmp = T.NewTempTableName();
            T.ExecuteNonQuery("SELECT TOP 0 * INTO " + tmp + " FROM " + a);
            using (DbConnection conn = db.CreateConnection()) {
                conn.Open();
                // ExecuteNonQuery returns the affected row count: two VALUES tuples give 2, and
                // the update matching only Code '2' gives 1.
                Assert.Equal(2, T.ExecuteNonQuery(db, conn, "INSERT INTO " + a + " (Code, Qty) VALUES ('1', 1), ('2', 2)"));
                Assert.Equal(1, T.ExecuteNonQuery("UPDATE " + a + " SET Qty = 5 WHERE Code = '2'"));
                //同名索引可建在两张表上，同一张表上不能重复
                T.CreateIndex(db, conn, sb, a, "Code");
                T.CreateIndex(db, conn, sb, b, "Code");
                // This names IX_Code explicitly on table a and must fail with SqlException, which
                // shows that it clashes with the index made on a's Code column just above.
                Assert.Throws<SqlException>(() => T.CreateIndex(db, conn, sb, a, "IX_Code", "Name"));
                T.CreateClusteredIndex(db, conn, sb, b, "Qty");
                using (DbTransaction trans = conn.BeginTransaction()) {
                    T.CreateIndex(db, conn, trans, sb, a, "Qty");
                    T.CreateClusteredIndex(db, conn, trans, sb, a, "Name");
                    // Rolling back undoes both indexes, so the same Qty index can be created on a
                    // again outside the transaction.
                    trans.Rollback();
                }
                T.CreateIndex(db, conn, sb, a, "Qty");
                T.DropTable(db, conn, b);
                T.DropTable(db, conn, tmp);
            }
            Assert.False(T.ExistsTable(b));
            Assert.False(T.ExistsTable(tmp));
            // The update to Qty 5 persisted. Convert is used because the integer type returned by
            // the provider is not fixed here.
            Assert.Equal(5, Convert.ToInt32(T.GetScalar("SELECT Qty FROM " + a + " WHERE Code = '2'")));
        }

        [Fact]
        public void Query() {
            string a = NewTable("('1', '一', 1), ('2', '二', 2)");
            var p = new Dictionary<string, string> { { "Code", "2" } };
            // Parameter names are given without "@", and their values are strings.
            Assert.Equal("二", T.GetScalar("SELECT Name FROM " + a + " WHERE Code = @Code", p));
            // The extra condition starts with AND, so it is added to the query's filter. The
            // table's name becomes the DataTable's name, and only Code 2 has a Qty above 1.
            DataTable dt = T.GetTableData(a, "Code, Qty", "AND Qty > 1").Tables[0];
            Assert.Equal(a, dt.TableName);
            Assert.Equal(new object[] { "2", 2 }, dt.Rows.Cast<DataRow>().Single().ItemArray);
            Assert.Equal(2, T.GetTableBySql("SELECT * FROM " + a).Tables[0].Rows.Count);
            var db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection()) {
                conn.Open();
                using (DbTransaction trans = conn.BeginTransaction()) {
                    // An INSERT sent through GetTableBySql is visible to later reads in the same
                    // transaction, and the rollback removes it, so the count below is 2.
                    T.GetTableBySql(db, conn, trans, "INSERT INTO " + a + " (Code, Name) VALUES ('3', '三')");
                    Assert.Equal("三", T.GetScalar(db, conn, trans, "SELECT Name FROM " + a + " WHERE Code = @Code", new Dictionary<string, string> { { "Code", "3" } }));
                    Assert.Single(T.GetTableData(db, conn, trans, a, null, "AND Code = '3'").Tables[0].Rows);
                    trans.Rollback();
                }
                // COUNT is compared as a long after Convert. The extra parameter p is passed even
                // though this query doesn't use it.
                Assert.Equal(2L, Convert.ToInt64(T.GetScalar(db, conn, null, "SELECT COUNT(1) FROM " + a, p)));
                Assert.Equal(2, T.GetTableBySql(db, conn, null, "SELECT Code FROM " + a).Tables[0].Rows.Count);
                Assert.Single(T.GetTableData(db, conn, null, a, "Code", "AND Code = '1'").Tables[0].Rows);
            }
            var ex = Assert.Throws<SqlException>(() => T.GetTableBySql("SELECT * FROM NoSuchTable"));
            Assert.Contains("NoSuchTable", ex.Message);
            // Besides throwing, a failed query must leave a log entry naming
            // Kingshop.NewDal.Tool(GetTableBySql), as read by ToolTests.LogText.
            Assert.Contains("Kingshop.NewDal.Tool(GetTableBySql)", ToolTests.LogText());
            Assert.Throws<SqlException>(() => T.GetScalar("SELECT Nope FROM " + a));
        }
    }
}
