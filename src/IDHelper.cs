/*
 * Computes the next bill number by asking the database, through DatabaseService, for the largest
 * existing number with today's prefix in the given table and column, then adds one to its serial.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Text;
using Torvoza.Common.Dal;
using Torvoza.Core;

namespace Torvoza.EIP.Business {

    public static class IDHelper {
        /// <summary>
        /// 下一个单号：前缀 + 当天 yyyyMMdd + 四位流水（当天同前缀的最大号加一）
        /// </summary>
        public static string GetBillNo(string prefix, string tableName, string fieldName) {
            string sDay = prefix + DateTime.Now.ToString("yyyyMMdd");
            var db = DatabaseService.NewDatabase();
            var sql = new StringBuilder();
            sql.AppendFormat("SELECT MAX([{0}]) FROM [{1}] WHERE [{0}] LIKE @BillNo", fieldName, tableName);
            using (DbCommand cmd = db.GetSqlStringCommand(sql.ToString())) {
                db.AddInParameter(cmd, "BillNo", DbType.AnsiString, sDay + "____");
                object obj = db.ExecuteScalar(cmd);
                // MAX over no rows returns DB null, so the first number of a day ends in 0001; a
                // maximum ending in 0007 gives one ending in 0008.
                int intNo = obj == null || obj == DBNull.Value ? 0 : ConvertService.ConvertToInt(obj.ToString().Substring(sDay.Length));
                return sDay + (intNo + 1).ToString("0000");
            }
        }
    }
}
