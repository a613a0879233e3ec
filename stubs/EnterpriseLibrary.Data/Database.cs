// 替身：Microsoft.Practices.EnterpriseLibrary.Data 的小型可用替代（NuGet 上没有此包），
// 只含本项目调用的成员，经 System.Data.SqlClient 真正执行。
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace Microsoft.Practices.EnterpriseLibrary.Data {

    public abstract class Database {
        private readonly string connectionString;
        private readonly DbProviderFactory factory;

        protected Database(string connectionString, DbProviderFactory factory) {
            this.connectionString = connectionString;
            this.factory = factory;
        }

        public DbConnection CreateConnection() {
            DbConnection conn = factory.CreateConnection();
            conn.ConnectionString = connectionString;
            return conn;
        }

        public DbCommand GetSqlStringCommand(string query) {
            return CreateCommand(query, CommandType.Text);
        }

        public DbCommand GetStoredProcCommand(string storedProcedureName) {
            return CreateCommand(storedProcedureName, CommandType.StoredProcedure);
        }

        private DbCommand CreateCommand(string text, CommandType type) {
            DbCommand cmd = factory.CreateCommand();
            cmd.CommandText = text;
            cmd.CommandType = type;
            return cmd;
        }

        /// <summary>
        /// 参数名可带或不带 @
        /// </summary>
        public void AddInParameter(DbCommand command, string name, DbType dbType, object value) {
            DbParameter p = command.CreateParameter();
            p.ParameterName = name.StartsWith("@") ? name : "@" + name;
            p.DbType = dbType;
            p.Value = value ?? DBNull.Value;
            command.Parameters.Add(p);
        }

        public object ExecuteScalar(DbCommand command) {
            return Execute(command, null, c => c.ExecuteScalar());
        }

        public object ExecuteScalar(DbCommand command, DbTransaction transaction) {
            return Execute(command, transaction, c => c.ExecuteScalar());
        }

        public DataSet ExecuteDataSet(DbCommand command) {
            return Execute(command, null, Fill);
        }

        public DataSet ExecuteDataSet(DbCommand command, DbTransaction transaction) {
            return Execute(command, transaction, Fill);
        }

        private DataSet Fill(DbCommand command) {
            var ds = new DataSet();
            using (DbDataAdapter da = factory.CreateDataAdapter()) {
                da.SelectCommand = command;
                da.Fill(ds);
            }
            return ds;
        }

        /// <summary>
        /// 命令已有连接就沿用；没有就打开一个，用完关闭
        /// </summary>
        private T Execute<T>(DbCommand command, DbTransaction transaction, Func<DbCommand, T> action) {
            if (transaction != null) {
                command.Connection = transaction.Connection;
                command.Transaction = transaction;
            }
            if (command.Connection != null)
                return action(command);
            using (DbConnection conn = CreateConnection()) {
                conn.Open();
                command.Connection = conn;
                try {
                    return action(command);
                }
                finally {
                    command.Connection = null;
                }
            }
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Data.Sql {

    public class SqlDatabase : Database {
        public SqlDatabase(string connectionString) : base(connectionString, SqlClientFactory.Instance) {
        }
    }
}
