/*
 * Data-access helpers for a SQL Server database, used through the Enterprise Library Database
 * object. BuildSorting turns one retail order into a sorting bill inside a single transaction. It
 * writes the header and groups the order lines into goods rows. It then spreads each line's
 * quantity into numbered size columns S1..Sn through global temp tables and SizeColToRow, and
 * finally totals the quantities back onto the goods rows. The static members cover existence
 * checks, index creation, bulk copying a DataTable into a new temp or permanent table, a generic
 * UPDATE driven by a DataTable, query wrappers, and a watcher that logs blocked server requests
 * when a command runs longer than about ten seconds. Overloads that take a Database, connection
 * and optional transaction expect an already opened connection; the others open and dispose their
 * own.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.Dal;
using Torvoza.Core;
using Torvoza.EIP.Business;


namespace Torvoza.Kingshop.NewDal {

    /// <summary>
    /// Holds no fields; BuildSorting, GetSortingInfo and SizeColToRow are instance methods and
    /// every other member is static.
    /// </summary>
    public class Tool {
        /// <summary>
        /// Returns the sorting bill ID on success. It returns plain message text both when the
        /// order already has a bill and when any step throws, so callers can tell the cases apart
        /// only by content. Warehouse and operator are fixed values set below, not parameters.
        /// </summary>
        public string BuildSorting(string retailOrderID, string customer_ID, string SortingID, string remark) {
            var db = DatabaseService.NewDatabase();
            DbCommand cmd;

            string warehouse = "I";
            string userID = "sortoperator";
            // Declared before the try so that the one transaction covers every write after the
            // duplicate check.
            DbTransaction trans = null;
            try {
                var sql = new StringBuilder();
                using (DbConnection conn = db.CreateConnection()) {
                    conn.Open();

                    #region 判断是否已存在，存在就中止
                    // The duplicate check runs before the transaction begins. Any count above zero
                    // ends the method with a message and nothing written.
                    sql.Length = 0;
                    sql.AppendLine("SELECT COUNT(1) FROM Sorting WHERE RetailOrderID=@RetailOrderID");
                    using (cmd = db.GetSqlStringCommand(sql.ToString())) {
                        db.AddInParameter(cmd, "RetailOrderID", DbType.AnsiString, retailOrderID);
                        cmd.Connection = conn;
                        var val = cmd.ExecuteScalar();
                        if (Convert.ToInt32(val) > 0)
                            return ("当前订单已生成配货单");
                    }
                    #endregion

                    // Every command from here to Commit must be given this transaction explicitly.
                    // SqlClient rejects a command without it while its connection has a pending
                    // local transaction.
                    trans = conn.BeginTransaction();

                    #region 获取尺码列数量
                    int intSizeCount = 0;
                    sql.Length = 0;
                    // P_GetMaxSizeCount hands the number of size columns in use back through its
                    // output parameter. The batch then selects that value so that ExecuteScalar
                    // can read it.
                    sql.AppendLine("DECLARE @nSizeCount INT");
                    sql.AppendLine("EXEC P_GetMaxSizeCount @nSizeCount OUT");
                    sql.AppendLine("SELECT @nSizeCount");

                    using (cmd = db.GetSqlStringCommand(sql.ToString())) {
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        var val = cmd.ExecuteScalar();
                        intSizeCount = Convert.ToInt32(val);
                    }
                    #endregion

                    string strSizeList = string.Empty;  //ex: S1, S2, S3, ...
                    string strSizeListPre = string.Empty;   //ex: A.S1, A.S2, A.S3, ...
                    string strSizeSumList = string.Empty;   //ex: SUM(ISNULL(A.S1,0)) S1, SUM(ISNULL(A.S2,0)) S2, ...
                    string strSumSizeList = string.Empty;
                    for (int i = 1; i <= intSizeCount; i++) {
                        // The first pass seeds all four strings without a separator; later passes
                        // prepend ',' to the lists and '+' to the sum terms.
                        if (string.IsNullOrEmpty(strSizeList)) {
                            strSizeList = ("S" + i.ToString());
                            strSizeListPre = "A.S" + i.ToString();
                            strSizeSumList = string.Format("SUM(ISNULL(A.S{0},0)) S{0}", i);
                            strSumSizeList = string.Format("ISNULL(A.S{0}, 0)", i);
                        }
                        else {
                            strSizeList += ("," + "S" + i.ToString());
                            strSizeListPre += "," + "A.S" + i.ToString();
                            strSizeSumList += string.Format(",SUM(ISNULL(A.S{0},0)) S{0}", i);
                            strSumSizeList += string.Format("+ISNULL(A.S{0}, 0)", i);
                        }
                    }
                    strSumSizeList = "(SUM(" + strSumSizeList + "))";

                    #region 获取单号
                    // A SortingID passed in is used as given; only an empty one is replaced by the
                    // value from IDHelper.GetBillNo.
                    if (string.IsNullOrEmpty(SortingID))
                        SortingID = IDHelper.GetBillNo("S", "Sorting", "SortingID");
                    #endregion

                    #region 写入配货单主表
                    sql.Length = 0;
                    // Sorting_Date stores today as text: CONVERT style 120 cut to 10 characters
                    // gives yyyy-mm-dd. Input_Date and the posted columns take the full GETDATE().
                    // The bill is written already posted, with the fixed user as both operator and
                    // poster.
                    sql.AppendLine("INSERT INTO Sorting (SortingID, Sorting_Date, RetailOrderID, Warehouse_No, Customer_ID");
                    sql.AppendLine("                   , Type, Input_Date, Operator, Posted, PostUser, PostedDate, PostedTime, Remark)");
                    sql.AppendLine(" VALUES (@SortingID, CONVERT(varchar(10),GETDATE(),120), @RetailOrderID, @Warehouse_No, @Customer_ID");
                    sql.AppendLine("       , @Type, GETDATE(), @Operator, @Posted, @PostUser, GETDATE(), GETDATE(), @Remark)");
                    using (cmd = db.GetSqlStringCommand(sql.ToString())) {
                        db.AddInParameter(cmd, "SortingID", System.Data.DbType.AnsiString, SortingID);
                        db.AddInParameter(cmd, "RetailOrderID", System.Data.DbType.AnsiString, retailOrderID);
                        db.AddInParameter(cmd, "Warehouse_No", System.Data.DbType.AnsiString, warehouse);
                        db.AddInParameter(cmd, "Customer_ID", System.Data.DbType.AnsiString, customer_ID);
                        db.AddInParameter(cmd, "Type", System.Data.DbType.AnsiString, "补货");

                        db.AddInParameter(cmd, "Operator", System.Data.DbType.AnsiString, userID);
                        db.AddInParameter(cmd, "Posted", System.Data.DbType.Boolean, true);
                        db.AddInParameter(cmd, "PostUser", System.Data.DbType.AnsiString, userID);
                        db.AddInParameter(cmd, "Remark", System.Data.DbType.AnsiString, remark);
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion

                    #region 拆分零售订单商品明细
                    // Makes one SortingGoods row for each distinct goods, price and discount
                    // combination in the order. Grouping by RetailOrderID changes nothing, since
                    // the WHERE fixes it, but it lets that column appear in the window ORDER BY.
                    sql.Length = 0;
                    sql.AppendLine("INSERT INTO SortingGoods (SortingID, SortingGoodsID, Goods_No, UnitPrice, Discount)");
                    sql.AppendLine(" SELECT @SortingID");
                    // The ID is SortingID plus the row number right-aligned in five characters
                    // with the spaces turned into '0', so row 3 appends "00003". The alias is
                    // ignored because INSERT maps columns by position.
                    sql.AppendLine("     , @SortingID + REPLACE(STR(ROW_NUMBER() OVER (ORDER BY A.RetailOrderID), 5), ' ', '0') AS RetailOrderGoodsID");
                    sql.AppendLine("     , A.Goods_No, A.DiscountPrice, A.Discount");
                    sql.AppendLine(" FROM KS2_RetailOrderGoods A");
                    sql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
                    sql.AppendLine("GROUP BY A.Goods_No, A.DiscountPrice, A.Discount,A.RetailOrderID");
                    using (cmd = db.GetSqlStringCommand(sql.ToString())) {
                        db.AddInParameter(cmd, "SortingID", System.Data.DbType.AnsiString, SortingID);
                        db.AddInParameter(cmd, "RetailOrderID", System.Data.DbType.AnsiString, retailOrderID);
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }
                    #endregion



                    // Copies this order's raw lines, one row per size, into a new global temp
                    // table that SizeColToRow reads. The name is unique per call.
                    string sOrderGoodsTable = NewTempTableName();
                    sql.Length = 0;
                    sql.AppendLine("SELECT A.RetailOrderID, A.Goods_No, A.ColorID,A.Long,A.Size,A.Quantity");
                    sql.AppendLine("INTO " + sOrderGoodsTable);
                    sql.AppendLine("FROM KS2_RetailOrderGoods A");
                    sql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID");
                    using (cmd = db.GetSqlStringCommand(sql.ToString())) {
                        db.AddInParameter(cmd, "RetailOrderID", System.Data.DbType.AnsiString, retailOrderID);
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }

                    //3.1 CONVERT COL TO ROW
                    var sDataTableName = SizeColToRow(db, conn, trans, sOrderGoodsTable, "Quantity", intSizeCount, strSizeListPre);


                    //3.2 写入配货明细
                    sql.Length = 0;
                    // sDataTableName now holds each order line's quantity in the S column for its
                    // size. Joining on Goods_No to this bill's goods rows and grouping by goods
                    // row, color and length merges the per-size rows into one detail row of summed
                    // sizes. For example, rows with S1=2 and S2=5 for the same goods, color and
                    // length become one row with S1=2, S2=5 and 0 in the other columns.
                    sql.AppendLine("INSERT INTO SortingDetail (SortingGoodsID, ColorID, Long, " + strSizeList + ")");
                    sql.AppendLine(" SELECT B.SortingGoodsID, A.ColorID, A.Long, " + strSizeSumList);
                    sql.AppendLine(" FROM [" + sDataTableName + "] A INNER JOIN SortingGoods B ON A.Goods_No = B.Goods_No");
                    sql.AppendLine(" WHERE A.RetailOrderID = @RetailOrderID AND B.SortingID = @SortingID");
                    sql.AppendLine("GROUP BY B.SortingGoodsID, A.ColorID, A.Long");
                    using (cmd = db.GetSqlStringCommand(sql.ToString())) {
                        db.AddInParameter(cmd, "RetailOrderID", System.Data.DbType.AnsiString, retailOrderID);
                        db.AddInParameter(cmd, "SortingID", System.Data.DbType.AnsiString, SortingID);
                        db.AddInParameter(cmd, "Warehouse_No", System.Data.DbType.AnsiString, warehouse);
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }

                    //5.更新配货单商品
                    sql.Length = 0;
                    // Sets each goods row's Quantity to the total of all size columns across its
                    // detail rows. The subquery groups all of SortingDetail and the outer WHERE
                    // limits the update to this bill. A goods row with no detail rows has no join
                    // match and is left untouched.
                    sql.AppendLine("UPDATE SortingGoods SET Quantity = B.Quantity");
                    sql.AppendLine(" FROM SortingGoods A INNER JOIN (");
                    sql.AppendLine("                                 SELECT SortingGoodsID, " + strSumSizeList + " AS Quantity");
                    sql.AppendLine("                                 FROM SortingDetail A");
                    sql.AppendLine("                                 GROUP BY SortingGoodsID");
                    sql.AppendLine("                                 ) B ON A.SortingGoodsID = B.SortingGoodsID");
                    sql.AppendLine(" WHERE A.SortingID = @SortingID");
                    using (cmd = db.GetSqlStringCommand(sql.ToString())) {
                        db.AddInParameter(cmd, "SortingID", System.Data.DbType.AnsiString, SortingID);
                        cmd.Connection = conn;
                        cmd.Transaction = trans;
                        cmd.ExecuteNonQuery();
                    }
                    // Header, goods and detail rows become visible to other sessions only here. An
                    // exception before this line skips the commit and falls to the catch.
                    trans.Commit();
                }
                return SortingID;
            }
            catch (Exception ex) {
                // Any failure, from the database or elsewhere, comes back as the exception
                // message; no exception leaves the method.
                return (ex.Message);

            }
        }

        /// <summary>
        /// 获取可用配货信息
        /// </summary>
        /// <returns></returns>
        public DataTable GetSortingInfo() {
            // Lists retail orders that have a status from 2 through 5 per the inline status list,
            // have no Sorting row yet, and are dated after a fixed cutoff, newest ID first.
            var dt = new DataTable();
            var db = DatabaseService.NewDatabase();
            DbCommand cmd;
            using (var conn = db.CreateConnection()) {
                conn.Open();

                var sql = new StringBuilder();
                // The first column is a bit named select that is always false. SortingID comes
                // from Delivery through a LEFT JOIN, so it is NULL without a delivery row, and an
                // order with several delivery rows appears once for each of them.
                sql.AppendLine("SELECT cast(0 as bit) as [select],kro.RetailOrderID,kc.Customer_id,d.SortingID FROM KS2_RetailOrder kro");
                sql.AppendLine("LEFT JOIN Delivery d ON kro.RetailOrderID=d.RetailOrderID");
                sql.AppendLine("LEFT JOIN KS2_Customer kc ON kro.KSCustomer_ID=kc.KSCustomer_ID");
                sql.AppendLine("WHERE kro.OperatorStatusID>=2 AND kro.OperatorStatusID<6");//Status : 未访问:0, 已承认:1, 已配货:2,已装箱：3，已发货:4, 已确认:5, 已提取:6,
                sql.AppendLine("AND NOT EXISTS (SELECT 1 FROM Sorting s WHERE s.RetailOrderID=kro.RetailOrderID)");
                sql.AppendLine("AND kro.RetailOrderDate>'2014-11-10 00:00:00'");
                sql.AppendLine("Order by kro.RetailOrderID desc");
                using (cmd = db.GetSqlStringCommand(sql.ToString())) {
                    cmd.Connection = conn;
                    // The SELECT yields one result set; its table is returned even when it has no
                    // rows.
                    dt = db.ExecuteDataSet(cmd).Tables[0];
                }
            }
            return dt;
        }

        /// <summary>
        /// Size列转行
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="tran"></param>
        /// <param name="sizeDataTable"></param>
        /// <param name="quantityFieldName"></param>
        /// <param name="sizeCount"></param>
        /// <param name="sizeAliasList">别名</param>
        /// <returns></returns>
        private string SizeColToRow(Database db, DbConnection conn, DbTransaction tran, string sizeDataTable, string quantityFieldName, int sizeCount, string sizeAliasList) {
            // Turns size-per-row data into size columns. For each field Sn it inserts the source
            // rows whose Goods_No and Size map to Sn in vGoodsSize, putting quantityFieldName into
            // Sn and leaving the other size columns NULL. Rows whose size has no vGoodsSize entry
            // are not copied. The caller sums the resulting rows by grouping.
            var sql = new StringBuilder();
            DbCommand cmd;
            string sSizeField = "";
            // The table name is returned to the caller, which reads it within the same
            // transaction.
            string sTmpDataTable = NewTempTableName();  //临时表

            sql.Length = 0;
            // sizeAliasList must use alias A, as in "A.S1,A.S2". The TOP 0 SELECT INTO takes the S
            // columns from CheckDetail (alias A) and the key columns from KS2_RetailOrderGoods, so
            // the new table copies their column types without copying any rows.
            sql.AppendLine("SELECT TOP 0 B.RetailOrderID, B.Goods_No, B.ColorID, B.Long ");
            sql.AppendLine("            ," + sizeAliasList);
            sql.AppendLine(" INTO [" + sTmpDataTable + "]");
            sql.AppendLine(" FROM KS2_RetailOrderGoods B,CheckDetail A");

            using (cmd = db.GetSqlStringCommand(sql.ToString())) {
                cmd.Connection = conn;
                cmd.Transaction = tran;
                cmd.ExecuteNonQuery();
            }

            // Runs one INSERT per size column, sizeCount in all.
            for (int i = 1; i <= sizeCount; i++) {
                sSizeField = "S" + i.ToString();
                sql.Length = 0;
                sql.AppendLine("INSERT INTO [" + sTmpDataTable + "] (RetailOrderID,Goods_No, ColorID, Long, [" + sSizeField + "])");
                // Because of DISTINCT, source rows that are identical in order, goods, color,
                // length and quantity for the same size field are inserted only once.
                sql.AppendLine(" SELECT DISTINCT A.RetailOrderID, A.Goods_No, A.ColorID, A.Long, A.[" + quantityFieldName + "]");
                sql.AppendLine(" FROM [" + sizeDataTable + "] A INNER JOIN vGoodsSize B ON A.Goods_No = B.Goods_No AND A.Size = B.Size");
                // The field name is a parameter in the filter, but the same text is spliced into
                // the column list because column names cannot be parameters.
                sql.AppendLine(" WHERE B.FieldName = @SizeField");
                using (cmd = db.GetSqlStringCommand(sql.ToString())) {
                    db.AddInParameter(cmd, "SizeField", DbType.AnsiString, sSizeField);
                    cmd.Connection = conn;
                    cmd.Transaction = tran;
                    cmd.ExecuteNonQuery();
                }
            }

            return sTmpDataTable;
        }

        #region 建表/查询表/存储过程
        /// <summary>
        /// 获取当前KS2Base的尺码列数量
        /// </summary>
        /// <returns></returns>
        public static int GetSizeCount() {
            // Makes the same P_GetMaxSizeCount call as BuildSorting, but on its own connection and
            // outside any transaction. Failures are logged with the SQL text and rethrown.
            DbCommand cmd;
            var db = DatabaseService.NewDatabase();
            var sql = new StringBuilder();
            try {
                using (DbConnection conn = db.CreateConnection()) {
                    conn.Open();

                    sql.Length = 0;
                    sql.AppendLine("declare @intCount int");
                    sql.AppendLine("exec P_GetMaxSizeCount @intCount out");
                    sql.AppendLine("select @intCount");

                    using (cmd = db.GetSqlStringCommand(sql.ToString())) {
                        cmd.Connection = conn;
                        object obj = db.ExecuteScalar(cmd);
                        // ConvertService.ConvertToInt turns the selected scalar into the count.
                        return ConvertService.ConvertToInt(obj);
                    }
                }
            }
            catch (Exception ex) {
                Log.Instance.SaveLog("Tool(GetSizeCount)", ex, sql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 判断表是否存在
        /// </summary>
        /// <param name="tableName">表名【不存在[dbo]】</param>
        /// <returns></returns>
        public static bool ExistsTable(string tableName) {
            // A null or empty name returns false without touching the database.
            if (string.IsNullOrEmpty(tableName))
                return false;
            var db = DatabaseService.NewDatabase();

            var sql = new StringBuilder();
            try {
                using (DbConnection conn = db.CreateConnection()) {
                    conn.Open();
                    sql.Length = 0;
                    // Names beginning with "#" or "[#" are temp tables, which live in tempdb, so
                    // the lookup is prefixed with "tempdb..". For example, "#T" is checked as
                    // OBJECT_ID(N'tempdb..#T', N'U').
                    if (tableName.StartsWith("#") || tableName.StartsWith("[#")) {
                        sql.AppendLine("SELECT OBJECT_ID(N'tempdb..' + @TableName, N'U') AS TableObjectID");
                    }
                    else {
                        sql.AppendLine("SELECT OBJECT_ID(@TableName, N'U') AS TableObjectID");
                    }

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString())) {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "TableName", DbType.AnsiString, tableName);
                        object obj = db.ExecuteScalar(cmd);
                        // OBJECT_ID gives NULL when no user table has that name; it arrives as
                        // DBNull and yields false.
                        if (obj == null || obj == DBNull.Value) {
                            return false;
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex) {
                Log.Instance.SaveLog("Tool(ExistsTable)", ex, sql.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// 判断存储过程是否存在
        /// </summary>
        /// <param name="procedureName"> [dbo].[SystemProcedure] </param>
        /// <returns></returns>
        public static bool ExistsProcedure(string procedureName) {
            // A null or empty name returns false without a query.
            if (string.IsNullOrEmpty(procedureName))
                return false;

            var db = DatabaseService.NewDatabase();
            try {
                using (DbConnection conn = db.CreateConnection()) {
                    conn.Open();

                    // Type 'P' matches only SQL stored procedures; any other object with the name
                    // gives NULL and therefore false.
                    string sql = "SELECT OBJECT_ID(@ProcedureName, N'P') AS TableObjectID";
                    using (DbCommand cmd = db.GetSqlStringCommand(sql)) {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "ProcedureName", DbType.AnsiString, procedureName);
                        object obj = db.ExecuteScalar(cmd);
                        if (obj == null || obj == DBNull.Value) {
                            return false;
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex) {
                Log.Instance.SaveLog("Tool(ExistsProcedure)", ex, string.Empty);
                throw ex;
            }
        }

        public static void DropTable(Database db, DbConnection conn, string tableName) {

            // Hands the drop to the stored procedure p_DropTable. No transaction is attached, so
            // SqlClient refuses the call on a connection with a pending local transaction.
            using (DbCommand cmd = db.GetStoredProcCommand("p_DropTable")) {
                cmd.Connection = conn;
                db.AddInParameter(cmd, "@TableName", DbType.AnsiString, tableName);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs caller-built SQL on an already opened connection with a 600-second timeout and no
        /// transaction, returning the affected row count.
        /// </summary>
        public static int ExecuteNonQuery(Database db, DbConnection conn, string sqlText) {
            using (DbCommand cmd = db.GetSqlStringCommand(sqlText)) {
                cmd.Connection = conn;
                cmd.CommandTimeout = 600;
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Same as the overload above, but opens and disposes its own connection around the single
        /// command.
        /// </summary>
        public static int ExecuteNonQuery(string sqlText) {
            var db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection()) {
                conn.Open();
                using (DbCommand cmd = db.GetSqlStringCommand(sqlText)) {
                    cmd.Connection = conn;
                    cmd.CommandTimeout = 600;
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Names the index "IX_" plus the column: table T and column OrderID give CREATE CLUSTERED
        /// INDEX IX_OrderID ON [T](OrderID). It runs without a transaction.
        /// </summary>
        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sb, string tableName, string columnName) {
            CreateClusteredIndex(db, conn, sb, tableName, "IX_" + columnName, columnName);
        }

        /// <summary>
        /// Builds the same IX_ name inline. Only the table name is bracketed; columnName is spliced
        /// into the SQL as given.
        /// </summary>
        public static void CreateClusteredIndex(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tableName, string columnName) {
            // The caller's StringBuilder is cleared and reused as the command buffer, so its
            // previous content is lost.
            sb.Length = 0;
            sb.AppendLine(string.Format("CREATE CLUSTERED INDEX IX_{1} ON [{0}]({1})", tableName, columnName));
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString())) {
                cmd.Connection = conn;
                // The transaction is attached only when one is given, so null runs the statement
                // outside any transaction.
                if (trans != null) {
                    cmd.Transaction = trans;
                }

                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Takes an explicit index name and runs without a transaction.
        /// </summary>
        public static void CreateClusteredIndex(Database db, DbConnection conn, StringBuilder sb, string tableName, string indexName, string columnName) {
            sb.Length = 0;
            sb.AppendLine(string.Format("CREATE CLUSTERED INDEX {1} ON [{0}]({2})", tableName, indexName, columnName));
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString())) {
                cmd.Connection = conn;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Derives the name IX_ plus the column and continues through the overload without a
        /// transaction.
        /// </summary>
        public static void CreateIndex(Database db, DbConnection conn, StringBuilder sb, string tableName, string columnName) {
            CreateIndex(db, conn, sb, tableName, "IX_" + columnName, columnName);
        }

        /// <summary>
        /// Derives IX_ plus the column and keeps the caller's transaction.
        /// </summary>
        public static void CreateIndex(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tableName, string columnName) {
            CreateIndex(db, conn, trans, sb, tableName, "IX_" + columnName, columnName);
        }

        /// <summary>
        /// Passes a null transaction on to the full overload, which all CreateIndex overloads
        /// reach.
        /// </summary>
        public static void CreateIndex(Database db, DbConnection conn, StringBuilder sb, string tableName, string indexName, string columnName) {
            CreateIndex(db, conn, null, sb, tableName, indexName, columnName);
        }

        /// <summary>
        /// Creates a nonclustered index, because CREATE INDEX without a keyword defaults to that,
        /// attaching trans only when it is not null.
        /// </summary>
        public static void CreateIndex(Database db, DbConnection conn, DbTransaction trans, StringBuilder sb, string tableName, string indexName, string columnName) {
            sb.Length = 0;
            sb.AppendLine(string.Format("CREATE INDEX {1} ON [{0}]({2})", tableName, indexName, columnName));
            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString())) {
                cmd.Connection = conn;
                if (trans != null) {
                    cmd.Transaction = trans;
                }
                cmd.ExecuteNonQuery();
            }
        }

        public static void SqlBulkCopyToTable(DbConnection conn, DataTable dt) {
            SqlConnection cn = conn as SqlConnection;
            if (cn == null)
				throw new ArgumentException("不是指定类型的DbConnection，或者conn为空。", "conn");
			using (SqlBulkCopy sbc = new SqlBulkCopy(cn)) {
				sbc.DestinationTableName = dt.TableName;
				// Rows go to the server 500 at a time, and the whole copy may take up to 1200
				// seconds.
				sbc.BatchSize = 500;
				sbc.BulkCopyTimeout = 1200;
				// Maps every column to a target column of the same name, so each DataTable column
				// must exist in the target.
				foreach (DataColumn col in dt.Columns) {
					sbc.ColumnMappings.Add(col.ColumnName, col.ColumnName);
				}
				sbc.WriteToServer(dt);
			}
		}

		/// <summary>
		/// With Prev "A." and 3 the result is "A.S1, A.S2, A.S3". A null or empty Prev gives "S1,
		/// S2, S3", and a count of 0 or less gives an empty string.
		/// </summary>
		public static string GetSizeStr(string Prev, int intSizeCount) {
			StringBuilder sb = new StringBuilder();

			for (int i = 1; i <= intSizeCount; i++) {
				if (sb.Length > 0) {
					sb.Append(", ");
				}
				if(string.IsNullOrEmpty(Prev) == false){
					sb.Append(Prev);
				}
                sb.AppendFormat("S{0}",i.ToString());
			}

			return sb.ToString();
		}

		/// <summary>
		/// Asks the database for the size count through GetSizeCount on every call, then delegates.
		/// </summary>
		public static string GetSizeStr(Func<string, string> getStr) {
			int intSizeCount = GetSizeCount();
			return GetSizeStr(getStr, intSizeCount);
		}

		/// <summary>
		/// getStr receives each field name "S1".."Sn" and returns the text for it. With s =&gt;
		/// "SUM(" + s + ") " + s and a count of 2 the result is "SUM(S1) S1, SUM(S2) S2".
		/// </summary>
		public static string GetSizeStr(Func<string, string> getStr, int intSizeCount) {
			StringBuilder sb = new StringBuilder();
			string sRetailSizeField;

			for (int i = 1; i <= intSizeCount; i++) {
				if (sb.Length > 0) {
					sb.Append(", ");
				}
				sRetailSizeField = "S" + i.ToString();
				sb.Append(getStr(sRetailSizeField));
			}

			return sb.ToString();
		}

        public static bool ExistsFunction(Database db, DbConnection conn, string functionName) {
            if (string.IsNullOrEmpty(functionName)) {
                return false;
            }
            // The name is wrapped as [dbo].[name], so it must be given without schema or brackets.
            // Type 'FN' counts only scalar functions, not table-valued ones.
            string sql = "SELECT COUNT(1) FROM dbo.sysobjects WHERE id = OBJECT_ID(N'[dbo].[' + @FunctionName + N']') AND type = N'FN'";
            try {
                using (DbCommand cmd = db.GetSqlStringCommand(sql)) {
                    cmd.Connection = conn;
                    db.AddInParameter(cmd, "FunctionName", DbType.AnsiString, functionName);
                    return ConvertService.ConvertToInt(cmd.ExecuteScalar()) > 0;
                }
            }
            catch (Exception ex) {
                Log.Instance.SaveLog("Tool(ExistsFunction)", ex, sql);
                throw ex;
            }
        }
        /// <summary>
        /// Opens its own connection and delegates, so no transaction is involved.
        /// </summary>
        public static bool ExistsFunction(string functionName) {
            var db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection()) {
                conn.Open();
                return ExistsFunction(db, conn, functionName);
            }
        }

        public static bool ExistColumn(string tableName, string columnName) {
            if (string.IsNullOrEmpty(tableName)) {
                return false;
            }
            var sql = new StringBuilder();
            try {
                sql.Length = 0;
                sql.AppendLine("SELECT COUNT(0) FROM syscolumns");
                // A count above zero means syscolumns holds the column for the object OBJECT_ID
                // resolves; a null or empty table name returns false before any query.
                sql.AppendLine("WHERE id = OBJECT_ID(@TableName) AND [name]=@ColumnName");
                var db = DatabaseService.NewDatabase();

                using (DbConnection conn = db.CreateConnection()) {
                    conn.Open();

                    using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString())) {
                        cmd.Connection = conn;
                        db.AddInParameter(cmd, "TableName", DbType.AnsiString, tableName);
                        db.AddInParameter(cmd, "ColumnName", DbType.AnsiString, columnName);
                        return ConvertService.ConvertToInt(cmd.ExecuteScalar()) > 0;
                    }
                }
            }
            catch (Exception ex) {
                Log.Instance.SaveLog("Tool(ExistColumn)", ex, sql.ToString());
                throw ex;
            }
        }
        #endregion

        #region sql执行
        /// <summary>
        /// Lets GetOutTimeSql be started asynchronously through BeginInvoke.
        /// </summary>
        delegate void GetOutTimeDelegate(logFlag flag);
        /// <summary>
        /// A mutable box shared by the thread running the command and the watcher: flag is 0 while
        /// the command runs and 1 once it has finished or failed.
        /// </summary>
        class logFlag {
            public int flag;
        }
        /// <summary>
        /// 查询超时记录
        /// </summary>
        public static int ExecuteNonQueryForLog(DbCommand cmd) {
            // Starts the watcher before running the command, so a command that is still running
            // when the watcher stops waiting triggers a log of suspended server requests.
            logFlag f = new logFlag(); f.flag = 0;
            GetOutTimeDelegate m = GetOutTimeSql;
            m.BeginInvoke(f, null, null);
            try {
                int result = cmd.ExecuteNonQuery();
                f.flag = 1;
                return result;
            }
            finally {
                // Setting the flag in finally also covers a command that throws, so the watcher
                // stops at its next check instead of logging.
                f.flag = 1;
            }
        }
        /// <summary>
        /// The scalar variant follows the same flag pattern as ExecuteNonQueryForLog.
        /// </summary>
        public static object ExecuteScalarForLog(DbCommand cmd) {
            logFlag f = new logFlag(); f.flag = 0;
            GetOutTimeDelegate m = GetOutTimeSql;
            m.BeginInvoke(f, null, null);
            try {
                object result = cmd.ExecuteScalar();
                f.flag = 1;
                return result;
            }
            finally {
                f.flag = 1;
            }
        }

        public static DataSet ExecuteQueryForLog(Database db, DbCommand cmd, DbTransaction trans = null) {
            logFlag f = new logFlag(); f.flag = 0;
            GetOutTimeDelegate m = GetOutTimeSql;
            m.BeginInvoke(f, null, null);
            try {
                // The transaction is passed to ExecuteDataSet only when one is given.
                DataSet result = trans == null ? db.ExecuteDataSet(cmd) : db.ExecuteDataSet(cmd, trans);
                f.flag = 1;
                return result;
            }
            finally {
                f.flag = 1;
            }
        }

        /// <summary>
        /// 超时sql记录
        /// </summary>
        private static void GetOutTimeSql(logFlag flag) {
            // Checks the flag every 100 ms up to 100 times, so it waits about 10 seconds in all. A
            // command still running after that leads to the snapshot below, which lists every
            // suspended request on the server, not only this command.
            int outTimeLimit = 100;
            while (outTimeLimit > 0) {//判断是否超时
                if (flag.flag == 1) {
                    return;
                }
                System.Threading.Thread.Sleep(100);
                outTimeLimit--;
            }
            // The commands below get no connection, so the Database object supplies one for each
            // ExecuteDataSet.
            var db = DatabaseService.NewDatabase();
            try {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("SELECT s.loginame");

                // statement_start_offset and statement_end_offset count bytes of the Unicode batch
                // text, hence the division by 2. An end offset of -1 means the statement runs to
                // the end of the batch, which the CASE replaces with the text length in bytes.
                sb.AppendLine(",[Individual Query] = SUBSTRING (qr.text,qs.statement_start_offset/2,");
                sb.AppendLine("(CASE WHEN qs.statement_end_offset = -1 THEN LEN(CONVERT(NVARCHAR(MAX), qr.text)) * 2");
                sb.AppendLine("ELSE qs.statement_end_offset");
                sb.AppendLine("END - qs.statement_start_offset)/2)");
                sb.AppendLine(",qs.session_id ");
                sb.AppendLine(",s.counts AS [进程个数]");
                sb.AppendLine(",qs.status ");
                sb.AppendLine(",qs.blocking_session_id");
                sb.AppendLine(",qs.wait_type ");
                sb.AppendLine(",qs.wait_time ");
                sb.AppendLine(",qs.wait_resource");
                sb.AppendLine(",qs.transaction_id");
                sb.AppendLine("FROM SYS.DM_EXEC_REQUESTS qs");
                sb.AppendLine("LEFT JOIN (");
                // SYSPROCESSES can hold several rows per spid, so it is reduced to one login and a
                // row count per session before the join.
                sb.AppendLine("SELECT spid,MAX(loginame)AS loginame,COUNT(0)AS counts FROM SYS.SYSPROCESSES GROUP BY spid");
                sb.AppendLine(") s ON qs.session_id=s.spid");
                // OUTER APPLY keeps requests whose SQL text cannot be resolved; they show NULL
                // text.
                sb.AppendLine("OUTER APPLY SYS.DM_EXEC_SQL_TEXT(qs.sql_handle) AS qr");
                sb.AppendLine("WHERE qs.status = N'suspended'");
                sb.AppendLine("ORDER BY qs.wait_time DESC");
                using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString())) {
                    DataTable dt = db.ExecuteDataSet(cmd).Tables[0];
                    // Nothing is written when no request is suspended.
                    if (dt.Rows.Count > 0) {
                        // Builds a space-separated text table: a header line of column names, then
                        // one line per request.
                        StringBuilder s = new StringBuilder();
                        foreach (DataColumn c in dt.Columns) {
                            s.Append(c.ColumnName + " ");
                        }
                        s.AppendLine("");
                        foreach (DataRow r in dt.Rows) {
                            foreach (DataColumn c in dt.Columns) {
                                s.Append(r[c.ColumnName] + " ");
                            }
                            s.AppendLine("");
                        }
                        //查询阻塞者
                        foreach (DataRow r in dt.Rows) {
                            // For each request blocked by another session, DBCC INPUTBUFFER reads
                            // the blocker's last input from its EventInfo column. A failure for
                            // one blocker is logged and the loop continues.
                            int blockSession = ConvertService.ConvertToInt(r["blocking_session_id"]);
                            if (blockSession <= 0)
                                continue;
                            sb.Clear();
                            sb.AppendLine("dbcc inputbuffer(" + blockSession + ")");
                            using (DbCommand cmd2 = db.GetSqlStringCommand(sb.ToString())) {
                                try {
                                    DataTable dt2 = db.ExecuteDataSet(cmd2).Tables[0];
                                    foreach (DataRow r2 in dt2.Rows) {
                                        s.AppendLine(blockSession + ": " + r2["EventInfo"]);
                                    }
                                }
                                catch (Exception ex) {
                                    SaveLog("GetTimeOut(exBlock)", ex.Message);
                                }
                            }
                        }
                        // All rows and blocker inputs go into one log entry.
                        SaveLog("Tool.GetTimeOut", s.ToString());
                    }
                    sb.Clear();
                }
            }
            catch (Exception ex) {
                // Failures are only logged; nothing waits on this background call.
                SaveLog("GetTimeOut", ex.Message);
            }
        }

        /// <summary>
        /// Appends to a daily file in a SystemLog folder under the application base directory,
        /// creating the folder and file when missing. Every exception is swallowed, so logging
        /// never disturbs the caller, and an entry that cannot be written is lost.
        /// </summary>
        public static void SaveLog(string Title, string Str) {
            try {
                // Year, month and day are concatenated without padding, so month and day have no
                // leading zeros.
                string sFileName = "dNet_" + DateTime.Now.Year + "-" + DateTime.Now.Month + "-" + DateTime.Now.Day + ".log";
                string sPath = AppDomain.CurrentDomain.BaseDirectory + "SystemLog";
                string sFile = sPath + "\\" + sFileName;
                DirectoryInfo di = new DirectoryInfo(sPath + "\\");
                if (di.Exists == false) di.Create();
                // Each entry is a title line with dashes and the current time, then the text, then
                // two lines holding a single space.
                StreamWriter sw = (File.Exists(sFile)) ? File.AppendText(sFile) : File.CreateText(sFile);
                sw.WriteLine(Title + "--------------------------------------------------------------------[ " + DateTime.Now.ToString() + " ] ");
                sw.WriteLine(Str);
                sw.WriteLine(" "); sw.WriteLine(" ");
                sw.Flush(); sw.Close();
            }
            catch {
            }
        }
        #endregion
        /// <summary>
        /// 将DataTable对象导入 临时表（##）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="dt"></param>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DataTable dt) {
            // Same as the transactional overload, with no transaction.
            return DataTableToSqlTmpTable(db, conn, null, dt);
        }

        /// <summary>
        /// "##" plus the Guid's 32 hex digits without dashes names a global temp table, visible to
        /// other sessions and unique per call.
        /// </summary>
        public static string NewTempTableName() {
            return ("##" + System.Guid.NewGuid().ToString().Replace("-", ""));
        }

        /// <summary>
        /// 将DataTable对象导入 临时表（##）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="dt"></param>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DbTransaction trans, DataTable dt) {

            // Passes no length map, so every text column becomes varchar(1500).
            return DataTableToSqlTmpTable(db, conn, trans, dt, null);
        }

        /// <summary>
        /// 将DataTable对象导入 临时表（##）
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn"></param>
        /// <param name="trans"></param>
        /// <param name="dt"></param>
        /// <param name="columnLenPairs">导出尺寸类，key为ColumnName，Value为Len</param>
        public static string DataTableToSqlTmpTable(Database db, DbConnection conn, DbTransaction trans, DataTable dt, Dictionary<string, string> columnLenPairs) {
            // Creates an empty table with one typed column per DataTable column through SELECT ...
            // INTO, then bulk copies the rows in.
            string strTempTable = NewTempTableName();
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT ");
            for (int i = 0; i < dt.Columns.Count; i++) {
                if (i > 0) {
                    sb.Append(", ");
                }
                // bool becomes bit and Guid becomes uniqueidentifier. Every other type becomes
                // varchar, 1500 long unless columnLenPairs gives a non-blank length for that
                // column name: {"Code":"20"} makes Code varchar(20). The length is spliced in as
                // text, so it must be a valid SQL length such as "50" or "max".
                if (dt.Columns[i].DataType == typeof(bool)) {
                    sb.AppendFormat("CONVERT(bit, null) [{0}]", dt.Columns[i].ColumnName);
                }
                else if (dt.Columns[i].DataType == typeof(Guid)) {
                    sb.AppendFormat("CONVERT(uniqueidentifier, null) [{0}]", dt.Columns[i].ColumnName);
                }
                else {
                    string sLen = "1500";
                    if (columnLenPairs != null && columnLenPairs.ContainsKey(dt.Columns[i].ColumnName) && !string.IsNullOrWhiteSpace(columnLenPairs[dt.Columns[i].ColumnName])) {
                         sLen = columnLenPairs[dt.Columns[i].ColumnName];
                    }
                    sb.AppendFormat("CONVERT(varchar({0}), null) [{1}]", sLen, dt.Columns[i].ColumnName);
                }
            }
            sb.AppendLine();
            sb.AppendFormat(" INTO {0}", strTempTable);
            // WHERE 1 = 2 yields no row, so the SELECT supplies only the column definitions.
            sb.AppendLine(" WHERE 1 = 2");

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString())) {
                cmd.Connection = conn;
                if (trans != null) {
                    cmd.Transaction = trans;
                }

                cmd.ExecuteNonQuery();
            }
            // Works on a copy, so renaming it to the temp table name, which the bulk copy uses as
            // destination, leaves the caller's table unchanged.
            DataTable dt2 = dt.Copy();
            dt2.TableName = strTempTable;
            SqlBulkCopyToTable(conn, trans, dt2);
            return strTempTable;
        }

        public static void SqlBulkCopyToTable(DbConnection conn, DbTransaction trans, DataTable dt) {
            SqlConnection cn = conn as SqlConnection;
            if (cn == null)
                throw new ArgumentException("不是指定类型的DbConnection，或者conn为空。", "conn");
            // The bulk copy joins trans, which must be the SqlTransaction of this connection; null
            // means no transaction.
            using (SqlBulkCopy sbc = new SqlBulkCopy(cn, SqlBulkCopyOptions.Default, (SqlTransaction)trans)) {
                sbc.DestinationTableName = dt.TableName;
                sbc.BatchSize = 500;
                sbc.BulkCopyTimeout = 1200;
                foreach (DataColumn col in dt.Columns) {
                    sbc.ColumnMappings.Add(col.ColumnName, col.ColumnName);
                }
                sbc.WriteToServer(dt);
            }
        }

        #region 把DataTable的数据复制成实体表
        /// <summary>
        /// 把DataTable的数据复制成实体表
        /// </summary>
        /// <param name="dt"></param>
        /// <returns>返回实体表名</returns>
        public static string DataTableToSqlEntityTable(System.Data.DataTable dt, string tablePre = "") {
            // A null DataTable returns null and creates nothing.
            if (dt == null) return null;
            try {
                var db = DatabaseService.NewDatabase();
                using (DbConnection conn = db.CreateConnection()) {
                    conn.Open();
                    // Unlike DataTableToSqlTmpTable this creates a permanent table named tablePre
                    // plus 32 hex digits. It persists after the call, and the caller owns it.
                    string strEntityTable = tablePre + System.Guid.NewGuid().ToString().Replace("-", "");
                    DataTable dt2 = dt.Copy();
                    dt2.TableName = strEntityTable;
                    StringBuilder sb = new StringBuilder();
                    sb.Append("SELECT ");
                    for (int i = 0; i < dt.Columns.Count; i++) {
                        if (i > 0) {
                            sb.Append(", ");
                        }
                        if (dt.Columns[i].DataType == typeof(bool)) {
                            sb.AppendFormat("CONVERT(bit, null) [{0}]", dt.Columns[i].ColumnName);
                        }
                        else {
                            // Every non-bool column, Guid included, becomes varchar(1000); there
                            // is no length map here.
                            sb.AppendFormat("CONVERT(varchar(1000), null) [{0}]", dt.Columns[i].ColumnName);
                        }
                    }
                    sb.AppendLine();
                    sb.AppendFormat(" INTO [{0}]", strEntityTable);
                    sb.AppendLine(" WHERE 1 = 2");
                    // If creating the table fails, the error is logged and both the create and the
                    // bulk copy are retried once on a fresh connection. A second failure reaches
                    // the outer catch.
                    try {
                        using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString())) {
                            cmd.Connection = conn;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception ex) {
                        Log.Instance.SaveLog("Tool(DataTableToSqlTmpTable)_1", ex);
                        //重试一次
                        using (DbConnection conn2 = db.CreateConnection()) {
                            conn2.Open();
                            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString())) {
                                cmd.Connection = conn2;
                                cmd.ExecuteNonQuery();
                            }
                            SqlBulkCopyToTable(conn2, null, dt2);
                            return strEntityTable;
                        }
                    }
                    // Normal path: the bulk copy runs on the connection that created the table.
                    SqlBulkCopyToTable(conn, null, dt2);
                    return strEntityTable;
                }
            }
            catch (Exception ex) {
                Log.Instance.SaveLog("Tool(DataTableToSqlTmpTable)", ex);
                throw ex;
            }
        }
        #endregion
        #region 反向更新操作
        /// <summary>
        /// UpdateByDataTable
        /// </summary>
        public static void UpdateByDataTable(Database db, DbConnection conn, DataTable dt, string tmpName, string tableName, string joinName, DbTransaction trans = null, bool isNullEqualEmpty = false, bool isUpdateEmpty = false, string notUpdateField = "") {
            // Updates tableName from the rows of dt or from an existing table tmpName, matching on
            // the comma-separated key columns in joinName. Returns without doing anything when
            // there is neither a row nor a tmpName.
            if ((dt == null || dt.Rows.Count <= 0) && string.IsNullOrEmpty(tmpName))
                return;
            // An empty key list or table name also returns silently.
            if (string.IsNullOrEmpty(joinName) || string.IsNullOrEmpty(tableName))
                return; //必须要有
            string stmpName = tmpName;

            // Without tmpName the rows are uploaded to a new global temp table. With tmpName only
            // its columns are read, as an empty result, and that result replaces any dt passed in.
            if (string.IsNullOrEmpty(stmpName)) {
                stmpName = DataTableToSqlTmpTable(db, conn, trans, dt);
            }
            else {
                using (DbCommand cmd = db.GetSqlStringCommand("SELECT TOP 0 * FROM " + tmpName + " WHERE 1!=1")) {
                    cmd.Connection = conn;
                    if (trans != null) {
                        dt = db.ExecuteDataSet(cmd, trans).Tables[0];
                    }
                    else {
                        dt = db.ExecuteDataSet(cmd).Tables[0];
                    }
                }
            }
            DataTable dt2;
            // Reads the target's column list the same way, for the name checks below.
            using (DbCommand cmd = db.GetSqlStringCommand("SELECT TOP 0 * FROM " + tableName + " WHERE 1!=1")) {
                cmd.Connection = conn;
                if (trans != null) {
                    dt2 = db.ExecuteDataSet(cmd, trans).Tables[0];
                }
                else {
                    dt2 = db.ExecuteDataSet(cmd).Tables[0];
                }
            }
            // Keys are split on ',' without trimming, so "ID, Code" looks for a column named "
            // Code" and throws. Each key must exist in both the source and the target, or an
            // exception names the missing one.
            string[] joinnames = joinName.Split(',');
            string sWhere = "";
            for (var i = 0; i < joinnames.Length; i++) {

                if (!dt.Columns.Contains(joinnames[i]))
                    throw new Exception("数据源中不包含列" + joinnames[i]);

                if (!dt2.Columns.Contains(joinnames[i]))
                    throw new Exception("表" + tableName + "中不包含列" + joinnames[i]);

                // joinName "ID,Code" gives "A.ID = B.ID AND A.Code = B.Code". With
                // isNullEqualEmpty each side is wrapped in ISNULL(...,''), so a NULL matches an
                // empty string.
                if (isNullEqualEmpty)
                {
                    sWhere = sWhere + ", ISNULL(A." + joinnames[i] + ",'') = ISNULL(B." + joinnames[i] + ",'')";
                }
                else
                {
                    sWhere = sWhere + ", A." + joinnames[i] + " = B." + joinnames[i];
                }
                joinnames[i] = joinnames[i].ToUpper();
            }
            // Each condition starts with ", "; trimming the leading comma and turning ", " into "
            // AND " joins them.
            sWhere = sWhere.Trim(',').Replace(", ", " AND ");

            var sColumns = "";
            if(!string.IsNullOrEmpty(notUpdateField))
            {
                // "Name, Remark" becomes ",NAME,REMARK," so the ",X," lookup below matches whole
                // names only.
                notUpdateField = ("," + notUpdateField + ",").ToUpper().Replace(" ","");
            }
            foreach (DataColumn dc in dt.Columns) {

                // Only columns that exist in both tables and are neither keys nor excluded get
                // assigned.
                if (dt2.Columns.Contains(dc.ColumnName) && !joinnames.Contains(dc.ColumnName.ToUpper())) {
                    if (!string.IsNullOrEmpty(notUpdateField) && notUpdateField.Contains("," + dc.ColumnName.ToUpper() + ","))
                        continue;
                
                    // With isUpdateEmpty every value is copied, NULLs and empty strings included.
                    // Otherwise a NULL or empty source value keeps the target's current value:
                    // B.Name = '' leaves A.Name unchanged.
                    if(isUpdateEmpty)
                    {
                        sColumns = sColumns + ",A." + dc.ColumnName + " = B." + dc.ColumnName;
                    }else{
                        sColumns = sColumns + ",A." + dc.ColumnName + " =CASE WHEN ISNULL(B." + dc.ColumnName + ",'')<>'' THEN B." + dc.ColumnName + " ELSE A." + dc.ColumnName + " END ";
                    }
                }
            }
            // Without an assignable column or a join condition no UPDATE is issued.
            sColumns = sColumns.Trim(',');
            if (string.IsNullOrEmpty(sColumns) || string.IsNullOrEmpty(sWhere))
                return;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Update A Set " );
            sb.AppendLine(sColumns);
            sb.AppendLine("FROM " + tableName + " A JOIN " + stmpName + " B ON " );
            sb.AppendLine(sWhere);
            // The temp table is dropped in the same batch after the UPDATE, but only when this
            // method created it; a caller's tmpName is left in place.
            if (string.IsNullOrEmpty(tmpName))
                sb.AppendLine("DROP TABLE " + stmpName); //本方法建的临时表用后删除

            using (DbCommand cmd = db.GetSqlStringCommand(sb.ToString())) {
                cmd.Connection = conn;
                if (trans != null) {
                    cmd.Transaction = trans;
                }
                // Runs through ExecuteNonQueryForLog, so an update still running after about ten
                // seconds gets the blocking snapshot logged.
                ExecuteNonQueryForLog(cmd);
            }
        }

        /// <summary>
        /// Uses its own connection without a transaction and always uploads dt, since tmpName is
        /// passed empty. Errors are logged and rethrown.
        /// </summary>
        public static void UpdateByDataTable(DataTable dt, string tableName, string joinName, bool isNullEqualEmpty = false, bool isUpdateEmpty = false, string notUpdateField = "") {
            var db = DatabaseService.NewDatabase();
            try {
                using (DbConnection conn = db.CreateConnection()) {
                    conn.Open();
                    UpdateByDataTable(db, conn, dt, "", tableName, joinName, null, isNullEqualEmpty, isUpdateEmpty, notUpdateField);
                }
            }
            catch (Exception ex) {
                Log.Instance.SaveLog("Tool(DataTableToSqlTmpTable)", ex);
                throw ex;
            }
        }
        #endregion

        #region 获取表
        /// <summary>
        /// where is appended as raw SQL after WHERE 1=1, so it must be empty or start with AND, as
        /// in "AND ID &gt; 5".
        /// </summary>
        public static DataSet GetTableData(string tableName, string columnNames, string where) {
            var db = DatabaseService.NewDatabase();
            var sql = new StringBuilder();
            DataSet ds = null;
            // An empty column list selects every column.
            columnNames = string.IsNullOrEmpty(columnNames) ? "*" : columnNames;
            sql.AppendFormat("SELECT {0} FROM [{1}] WHERE 1=1 {2}", columnNames, tableName, where);

            using (DbConnection conn = db.CreateConnection()) {
                conn.Open();
                using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString())) {
                    cmd.Connection = conn;
                    ds = db.ExecuteDataSet(cmd);
                }
            }
            // The first result table is renamed to tableName before returning.
            ds.Tables[0].TableName = tableName;
            return ds;
        }

        /// <summary>
        /// Same query as the overload above, run on the caller's connection and inside trans when
        /// one is given.
        /// </summary>
        public static DataSet GetTableData(Database db, DbConnection conn, DbTransaction trans, string tableName, string columnNames, string where) {
            var sql = new StringBuilder();
            DataSet ds = null;
            columnNames = string.IsNullOrEmpty(columnNames) ? "*" : columnNames;
            sql.AppendFormat("SELECT {0} FROM [{1}] WHERE 1=1 {2}", columnNames, tableName, where);

            using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString())) {
                cmd.Connection = conn;
                if (trans != null) {
                    cmd.Transaction = trans;
                    ds = db.ExecuteDataSet(cmd, trans);
                }
                else {
                    ds = db.ExecuteDataSet(cmd);
                }
            }
            ds.Tables[0].TableName = tableName;
            return ds;
        }
        #endregion
        #region 查询
        /// <summary>
        /// 自行管理连接，执行一个Scalar语句
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <param name="parameter">sql[key]value</param>
        /// <returns></returns>
        public static object GetScalar(string sql, Dictionary<string, string> parameter = null) {

            // The command has no connection, so the Database object opens one for ExecuteScalar.
            try {
                Database db = DatabaseService.NewDatabase();
                DbCommand cmd = db.GetSqlStringCommand(sql);
                if (parameter != null) {
                    foreach (KeyValuePair<string, string> p in parameter) {
                        // Every value is sent as AnsiString under its key exactly as written, so
                        // keys must match the parameter names in sql.
                        db.AddInParameter(cmd, p.Key, DbType.AnsiString, p.Value);
                    }
                }
                return db.ExecuteScalar(cmd);
            }
            catch (Exception ex) {
                Log.Instance.SaveLog("Kingshop.NewDal.Tool(GetScalar)", ex, sql);
                throw ex;
            }
        }
        /// <summary>
        /// 执行一个Scalar语句
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn">conn</param>
        /// <param name="sql">sql语句</param>
        /// <param name="parameter">sql[key]value</param>
        /// <returns></returns>
        public static object GetScalar(Database db, DbConnection conn, DbTransaction trans, string sql, Dictionary<string, string> parameter = null) {
            // Stays null only if execution throws, and then the exception is rethrown after
            // logging.
            object res = null;
            try {
                using (DbCommand cmd = db.GetSqlStringCommand(sql)) {
                    cmd.Connection = conn;
                    if (parameter != null) {
                        foreach (KeyValuePair<string, string> p in parameter)
                        {
                            db.AddInParameter(cmd, p.Key, DbType.AnsiString, p.Value);
                        }
                    }
                    // With a transaction both the command and the ExecuteScalar call get it;
                    // otherwise the caller's connection runs it alone.
                    if (trans != null) {
                        cmd.Transaction = trans;
                        res = db.ExecuteScalar(cmd, trans);
                    }
                    else {
                        res = db.ExecuteScalar(cmd);
                    }
                }
            }
            catch (Exception ex) {
                Log.Instance.SaveLog("Kingshop.NewDal.Tool(GetScalar)", ex, sql);
                throw ex;
            }

            return res;
        }

        /// <summary>
        /// 执行一个DataSet语句
        /// </summary>
        /// <param name="sql">sql语句</param>
        /// <returns></returns>
        public static DataSet GetTableBySql(string sql) {
            // The Database object supplies the connection, and the SQL text is logged with any
            // failure before rethrowing.
            Database db = DatabaseService.NewDatabase();

            try {
                using (DbCommand cmd = db.GetSqlStringCommand(sql)) {
                    return db.ExecuteDataSet(cmd);
                }
            }
            catch (Exception ex) {
                Log.Instance.SaveLog("Kingshop.NewDal.Tool(GetTableBySql)", ex, sql);
                throw ex;
            }
        }

        /// <summary>
        /// 执行一个DataSet语句
        /// </summary>
        /// <param name="db"></param>
        /// <param name="conn">conn</param>
        /// <param name="sql">sql语句</param>
        /// <returns></returns>
        public static DataSet GetTableBySql(Database db, DbConnection conn, DbTransaction trans, string sql)
        {

            // Runs on the caller's connection, inside trans when one is given; failures are logged
            // with the SQL text and rethrown.
            try
            {
                using (DbCommand cmd = db.GetSqlStringCommand(sql))
                {
                    cmd.Connection = conn;
                    if (trans != null)
                    {
                        cmd.Transaction = trans;
                        return db.ExecuteDataSet(cmd, trans);
                    }
                    else
                    {
                        return db.ExecuteDataSet(cmd);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Instance.SaveLog("Kingshop.NewDal.Tool(GetTableBySql)", ex, sql);
                throw ex;
            }
        }
        #endregion
    }
}
