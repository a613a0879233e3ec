/*
 * Runs BuildSorting and GetSortingInfo against a database seeded with raw INSERTs. NewOrder uses
 * random Goods_No and order numbers so repeated runs do not collide. BuildSorting must write one
 * Sorting header, one SortingGoods row per goods item with summed quantities, and SortingDetail
 * rows that spread sizes over S1..S4. It must also refuse a second sorting for the same order,
 * number sortings per day and roll back on a server error. GetSortingInfo is checked for its
 * column set and which seeded orders it returns.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;
using T = Torvoza.Kingshop.NewDal.Tool;

namespace Tool.Tests {

    /// <summary>生成配货单、可配货订单：经 Tool 在 SQL Server 替身上</summary>
    public class SortingTests {
        public SortingTests() {
            StandIn.Start();
        }

        /// <summary>零售订单：G1 红色 S 码 2、M 码 3，蓝色 L 码 1；G2 黑色 M 码 4。返回订单号</summary>
        private static string NewOrder(string g1, string g2) {
            string order = "R" + Guid.NewGuid().ToString("N").Substring(0, 12);
            T.ExecuteNonQuery("INSERT INTO Goods (Goods_No, SizeGroup) VALUES ('" + g1 + "', 'SML'), ('" + g2 + "', 'SML')");
            // Maps S, M and L to S1, S2 and S3, which the SortingDetail assertions rely on.
            T.ExecuteNonQuery("INSERT INTO SizeGroup (SizeGroup, Size, FieldName) SELECT 'SML', 'S', 'S1' UNION ALL SELECT 'SML', 'M', 'S2' UNION ALL SELECT 'SML', 'L', 'S3'"
                + " WHERE NOT EXISTS (SELECT 1 FROM SizeGroup WHERE SizeGroup = 'SML')");
            T.ExecuteNonQuery("INSERT INTO KS2_RetailOrderGoods (RetailOrderID, Goods_No, ColorID, Long, Size, Quantity, DiscountPrice, Discount) VALUES"
                + " ('" + order + "', '" + g1 + "', '红', '', 'S', 2, 99.5, 0.8), ('" + order + "', '" + g1 + "', '红', '', 'M', 3, 99.5, 0.8)"
                + ", ('" + order + "', '" + g1 + "', '蓝', '', 'L', 1, 99.5, 0.8), ('" + order + "', '" + g2 + "', '黑', '', 'M', 4, 50, 1)");
            return order;
        }

        [Fact]
        public void BuildSorting() {
            string g = Guid.NewGuid().ToString("N").Substring(0, 8), order = NewOrder("A" + g, "B" + g);
            // With an empty or null third argument, an id is generated.
            string id = new T().BuildSorting(order, "C001", "", "备注");
            string day = "S" + DateTime.Now.ToString("yyyyMMdd");
            // The id is "S", then the 8-digit date, then a 4-digit daily counter: 13 characters.
            Assert.Matches("^" + day + @"\d{4}$", id);

            DataRow s = T.GetTableData("Sorting", null, "AND SortingID = '" + id + "'").Tables[0].Rows.Cast<DataRow>().Single();
            // Warehouse "I", type, operator and Posted come from BuildSorting itself. Sorting_Date
            // holds today with no time part.
            Assert.Equal(new object[] { order, "I", "C001", "补货", "sortoperator", true, "备注", DateTime.Today },
                new[] { s["RetailOrderID"], s["Warehouse_No"], s["Customer_ID"], s["Type"], s["Operator"], s["Posted"], s["Remark"], s["Sorting_Date"] });
            var goods = T.GetTableBySql("SELECT SortingGoodsID, Goods_No, UnitPrice, Discount, Quantity FROM SortingGoods WHERE SortingID = '" + id + "' ORDER BY Goods_No")
                .Tables[0].Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToArray();
            Assert.Equal(2, goods.Length);
            // Goods A sums to 2+3+1 = 6. The SortingGoodsID is the sorting id plus 5 digits, and
            // either goods item may get 00001.
            Assert.Matches("^" + id + @"0000[12]\|A" + g + @"\|99.50\|0.80\|6$", goods[0]);
            Assert.Matches("^" + id + @"0000[12]\|B" + g + @"\|50.00\|1.00\|4$", goods[1]);
            var detail = T.GetTableBySql("SELECT B.Goods_No, A.ColorID, A.S1, A.S2, A.S3, A.S4 FROM SortingDetail A JOIN SortingGoods B ON A.SortingGoodsID = B.SortingGoodsID"
                + " WHERE B.SortingID = '" + id + "' ORDER BY B.Goods_No, A.ColorID").Tables[0].Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray));
            // One row per goods item and color: red has S2 in S1 and M3 in S2, blue has L1 in S3,
            // black has M4 in S2. The sort is ordinal so the Chinese colors compare the same
            // everywhere.
            Assert.Equal(new[] { "A" + g + "|红|2|3|0|0", "A" + g + "|蓝|0|0|1|0", "B" + g + "|黑|0|4|0|0" }, detail.OrderBy(x => x, StringComparer.Ordinal));

            //同一订单不再生成；下一单号加一；给定单号时用给定的
            Assert.Equal("当前订单已生成配货单", new T().BuildSorting(order, "C001", "", ""));
            string next = new T().BuildSorting(NewOrder("C" + g, "D" + g), "C001", null, "");
            // Substring(9) is the counter, so for example 0007 is followed by 0008.
            Assert.Equal(day + (int.Parse(id.Substring(9)) + 1).ToString("0000"), next);
            Assert.Equal("SX" + g, new T().BuildSorting(NewOrder("E" + g, "F" + g), "C001", "SX" + g, ""));

            //出错时返回服务器的消息，什么也不留下
            T.ExecuteNonQuery("CREATE UNIQUE INDEX IX_SortingGoodsID" + g + " ON SortingGoods (SortingGoodsID)");
            string failed = NewOrder("G" + g, "H" + g);
            Assert.Contains("UNIQUE", new T().BuildSorting(failed, "C001", "SX" + g, ""));
            // The failed build leaves no Sorting row behind.
            Assert.Equal(0, Convert.ToInt32(T.GetScalar("SELECT COUNT(1) FROM Sorting WHERE RetailOrderID = '" + failed + "'")));
        }

        [Fact]
        public void GetSortingInfo() {
            string p = "Q" + Guid.NewGuid().ToString("N").Substring(0, 8);
            T.ExecuteNonQuery("INSERT INTO KS2_Customer (KSCustomer_ID, Customer_ID) VALUES ('K" + p + "', 'C" + p + "')");
            // Order 7 belongs to customer X, which has no KS2_Customer row, so its Customer_id
            // comes back empty.
            T.ExecuteNonQuery("INSERT INTO KS2_RetailOrder (RetailOrderID, KSCustomer_ID, OperatorStatusID, RetailOrderDate) VALUES"
                + " ('" + p + "1', 'K" + p + "', 2, '2015-01-01'), ('" + p + "2', 'K" + p + "', 5, '2014-11-10 08:00:00'), ('" + p + "3', 'K" + p + "', 6, '2015-01-01')"
                + ", ('" + p + "4', 'K" + p + "', 1, '2015-01-01'), ('" + p + "5', 'K" + p + "', 3, '2014-11-09'), ('" + p + "6', 'K" + p + "', 4, '2015-01-01')"
                + ", ('" + p + "7', 'X', 3, '2015-01-01')");
            T.ExecuteNonQuery("INSERT INTO Delivery (RetailOrderID, SortingID) VALUES ('" + p + "2', 'SD')");
            T.ExecuteNonQuery("INSERT INTO Sorting (SortingID, RetailOrderID) VALUES ('S" + p + "', '" + p + "6')");
            DataTable dt = new T().GetSortingInfo();
            Assert.Equal(new[] { "select", "RetailOrderID", "Customer_id", "SortingID" }, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            var rows = dt.Rows.Cast<DataRow>().Where(r => r["RetailOrderID"].ToString().StartsWith(p)).Select(r => string.Join("|", r.ItemArray));
            // Only orders 7, 2 and 1 are returned, in that order; order 2 carries SD from
            // Delivery. The leading select column is cut off before comparing.
            Assert.Equal(new[] { p + "7||", p + "2|C" + p + "|SD", p + "1|C" + p + "|" }, rows.Select(r => r.Substring(r.IndexOf('|') + 1)));
            Assert.Equal(false, dt.Rows[0]["select"]);
        }
    }
}
