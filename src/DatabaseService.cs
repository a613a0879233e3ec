/*
 * Each call creates a new SqlDatabase from the last connection string in the merged configuration;
 * IDHelper uses it for its bill-number query.
 */
using System.Configuration;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Microsoft.Practices.EnterpriseLibrary.Data.Sql;

namespace Torvoza.Common.Dal {

    public static class DatabaseService {
        /// <summary>
        /// 调用程序配置文件（App.config）connectionStrings 中的连接串；它排在 machine.config 的之后
        /// </summary>
        public static Database NewDatabase() {
            ConnectionStringSettingsCollection list = ConfigurationManager.ConnectionStrings;
            return new SqlDatabase(list[list.Count - 1].ConnectionString);
        }
    }
}
