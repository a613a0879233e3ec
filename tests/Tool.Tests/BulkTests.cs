/*
 * Exercises Tool's DataTable bulk paths: copying rows into a new table both inside and outside a
 * transaction, building ## temp tables and prefixed entity tables from a DataTable, and updating a
 * table from a DataTable matched on key columns. Each test makes its own table named from a new
 * Guid, so tests never share rows. Results are read back through Rows, which turns each row into a
 * pipe-joined string and sorts the strings, so the asserts don't depend on row order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Torvoza.Common.Dal;
using Xunit;
using T = Torvoza.Kingshop.NewDal.Tool;

namespace Tool.Tests {

    /// <summary>DataTable 批量导入和反向更新：经 Tool 在 SQL Server 替身上</summary>
    public class BulkTests {
        /// <summary>
        /// Both Guids are fixed for the class, so the expected strings can name the values that
        /// Source writes.
        /// </summary>
        private static readonly Guid G1 = Guid.NewGuid(), G2 = Guid.NewGuid();

        public BulkTests() {
            StandIn.Start();
        }

        /// <summary>
        /// The second row uses a non-ASCII code and the third is all empty (null for Code and Flag,
        /// DBNull for Id), to check that Unicode text and empty values both survive the copy.
        /// </summary>
        private static DataTable Source(string tableName, bool withGuid = true) {
            var dt = new DataTable(tableName);
            dt.Columns.Add("Code", typeof(string));
            dt.Columns.Add("Flag", typeof(bool));
            if (withGuid)
                dt.Columns.Add("Id", typeof(Guid));
            dt.Rows.Add(withGuid ? new object[] { "A", true, G1 } : new object[] { "A", true });
            dt.Rows.Add(withGuid ? new object[] { "乙", false, G2 } : new object[] { "乙", false });
            dt.Rows.Add(withGuid ? new object[] { null, null, DBNull.Value } : new object[] { null, null });
            return dt;
        }

        private static string[] Rows(string table) {
            // Null fields become empty between the pipes, so four null columns read as "|||". The
            // ordinal sort orders 'A' (0x41) before '|' (0x7C) before '乙' (0x4E59), which is the
            // order of the expected arrays.
            return T.GetTableData(table, null, "").Tables[0].Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).OrderBy(x => x, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void SqlBulkCopyToTable() {
            string table = "B" + Guid.NewGuid().ToString("N");
            T.ExecuteNonQuery("CREATE TABLE " + table + " (Code varchar(20), Flag bit, Id uniqueidentifier, Note varchar(20))");
            var db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection()) {
                conn.Open();
                T.SqlBulkCopyToTable(conn, Source(table));
                using (DbTransaction trans = conn.BeginTransaction()) {
                    T.SqlBulkCopyToTable(conn, trans, Source(table));
                    // The count is 6 because the three rows committed by the first copy are seen
                    // alongside the three copied in this transaction, all read through the same
                    // transaction.
                    Assert.Equal(6, T.GetTableData(db, conn, trans, table, null, "").Tables[0].Rows.Count);
                    trans.Rollback();
                }
            }
            // After the rollback only the first copy remains, and each row ends with an empty
            // Note, a column the source lacks.
            Assert.Equal(new[] { "A|True|" + G1 + "|", "|||", "乙|False|" + G2 + "|" }, Rows(table));
            // This reads the Id column alone and expects it to come back typed as Guid, not as
            // text.
            Assert.Equal(typeof(Guid), T.GetTableData(table, "Id", "").Tables[0].Columns[0].DataType);
        }

        [Fact]
        public void DataTableToTables() {
            var db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection()) {
                conn.Open();
                string tmp = T.DataTableToSqlTmpTable(db, conn, Source("x"));
                Assert.StartsWith("##", tmp);
                Assert.Equal(new[] { "A|True|" + G1, "||", "乙|False|" + G2 }, Rows(tmp));
                //columnLenPairs 给出列长：超长的值导不进
                var len = new Dictionary<string, string> { { "Code", "1" } };
                // All three codes fit a length of 1: "A", "乙", and null.
                Assert.Equal(3, T.GetTableData(T.DataTableToSqlTmpTable(db, conn, null, Source("x"), len), null, "").Tables[0].Rows.Count);
                var dt = Source("x");
                dt.Rows[0]["Code"] = "AB";
                // "AB" is longer than the declared length of 1, so the import must fail.
                Assert.ThrowsAny<Exception>(() => T.DataTableToSqlTmpTable(db, conn, null, dt, len));
            }
            // Built from the source without its Guid column, so each row has two fields.
            string entity = T.DataTableToSqlEntityTable(Source("x", false), "E_");
            Assert.StartsWith("E_", entity);
            Assert.Equal(new[] { "A|True", "|", "乙|False" }, Rows(entity));
            // A null DataTable yields no table name, just null.
            Assert.Null(T.DataTableToSqlEntityTable(null));
        }
    
        [Fact]
        public void UpdateByDataTable() {
            string table = "U" + Guid.NewGuid().ToString("N");
            T.ExecuteNonQuery("CREATE TABLE " + table + " (Code varchar(20), Sub varchar(20), Name varchar(20), Memo varchar(20))");
            T.ExecuteNonQuery("INSERT INTO " + table + " VALUES ('1', 'a', 'n1', 'm1'), ('2', 'a', 'n2', 'm2'), ('3', NULL, 'n3', 'm3'), ('4', 'a', 'n4', 'm4')");
            var dt = new DataTable();
            foreach (string c in new[] { "Code", "Sub", "Name", "Memo", "Other" })
                dt.Columns.Add(c, typeof(string));
            dt.Rows.Add("1", "a", "N1", "M1", "x");
            dt.Rows.Add("2", "a", "", null, "x");
            dt.Rows.Add("3", "", "N3", "M3", "x");
            dt.Rows.Add("4", "b", "N4", "M4", "x");

            //一列键：源中为空的值保留原值
            T.UpdateByDataTable(dt, table, "Code");
            // With Code as the only key, row 4 takes Sub 'b' from the source. Row 2 keeps n2 and
            // m2, because its source Name is empty and its Memo is null. The Other column has no
            // match in the table and is not written.
            Assert.Equal(new[] { "1|a|N1|M1", "2|a|n2|m2", "3||N3|M3", "4|b|N4|M4" }, Rows(table));
            //两列键；notUpdateField 不更新；isUpdateEmpty 时空值也写入
            T.ExecuteNonQuery("UPDATE " + table + " SET Name = 'o', Memo = 'o'");
            T.UpdateByDataTable(dt, table, "Code,Sub", false, true, "Memo");
            // Memo stays 'o' because it is excluded. Row 2's empty Name is now written. Row 3
            // stays 'o', because its NULL Sub does not match the source's empty Sub. Row 4 matches
            // on Code 4 and Sub 'b'.
            Assert.Equal(new[] { "1|a|N1|o", "2|a||o", "3||o|o", "4|b|N4|o" }, Rows(table));
            //isNullEqualEmpty：NULL 键与空键相配
            T.UpdateByDataTable(dt, table, "Code,Sub", true, false, "");
            // Row 3 now matches (NULL against an empty string) and takes N3 and M3. Row 2 keeps
            // its empty Name and its Memo 'o', since empty source values are no longer written.
            Assert.Equal(new[] { "1|a|N1|M1", "2|a||o", "3||N3|M3", "4|b|N4|M4" }, Rows(table));

            var db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection()) {
                conn.Open();
                //已填好的 ## 临时表
                dt.Rows[3]["Name"] = "X4";
                string tmp = T.DataTableToSqlTmpTable(db, conn, dt);
                // The source DataTable is passed as null, so the rows come only from the named
                // temp table.
                T.UpdateByDataTable(db, conn, null, tmp, table, "Code,Sub");
                // Index 3 is the row for Code 4, because the sorted strings start "1|", "2|",
                // "3|", "4|".
                Assert.Equal("4|b|X4|M4", Rows(table)[3]);
                var ex = Assert.Throws<Exception>(() => T.UpdateByDataTable(db, conn, dt, "", table, "Nope"));
                // A key column that is missing from the source fails with a plain Exception before
                // any update.
                Assert.Equal("数据源中不包含列Nope", ex.Message);
            }
        }
    }
}
