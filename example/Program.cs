/*
 * Writes one tab-separated line per row of the table from Tool.GetSortingInfo, then, given an
 * argument, prints what Tool.BuildSorting returns for it.
 */
using System;
using System.Data;
using System.Linq;
using Torvoza.Kingshop.NewDal;

namespace Example {

    /// <summary>列出可配货的订单；命令行给出订单号时为它生成配货单</summary>
    public static class Program {
        public static void Main(string[] args) {
            var tool = new Tool();
            DataTable orders = tool.GetSortingInfo();
            foreach (DataRow r in orders.Rows)
                Console.WriteLine(r["RetailOrderID"] + "\t" + r["Customer_id"] + "\t" + r["SortingID"]);
            if (args.Length > 0) {
                // An order ID with no matching row still reaches BuildSorting, with an empty
                // customer ID.
                DataRow order = orders.Rows.Cast<DataRow>().FirstOrDefault(r => r["RetailOrderID"].ToString() == args[0]);
                Console.WriteLine(tool.BuildSorting(args[0], order == null ? "" : order["Customer_id"].ToString(), "", "example"));
            }
        }
    }
}
