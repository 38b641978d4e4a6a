using System;
using System.Data;
using System.Data.SqlClient;

namespace eShopBigDataHelper
{
    /// <summary>
    /// SQL Server 访问: one SqlConnection per instance; every command times out after
    /// Global.sqlTimeOut seconds.
    /// </summary>
    public class DbHelper : IDisposable
    {
        private SqlConnection _conn;

        public void SetSqlConn(string connStr)
        {
            _conn = new SqlConnection(connStr);
        }

        public void SetSqlConn(string server, string port, string database, string user, string pwd, string appName)
        {
            SetSqlConn(string.Format("Data Source={0},{1};database={2};User ID={3};Password={4};Application Name={5}", server, port, database, user, pwd, appName));
        }

        private SqlCommand CreateCommand(string sql, SqlParameter[] parameters, SqlTransaction tran)
        {
            SqlCommand cmd = new SqlCommand(sql, _conn, tran);
            cmd.CommandTimeout = Global.sqlTimeOut;
            if (parameters != null)
            {
                cmd.Parameters.AddRange(parameters);
            }
            return cmd;
        }

        public DataTable GetData(string sql)
        {
            DataTable dt = new DataTable();
            using (SqlDataAdapter da = new SqlDataAdapter(CreateCommand(sql, null, null)))
            {
                da.Fill(dt);
            }
            return dt;
        }

        /// <summary>
        /// Opens the connection when it is closed and begins a transaction on it.
        /// </summary>
        public SqlTransaction BeginSQLTrans()
        {
            if (_conn.State != ConnectionState.Open)
            {
                _conn.Open();
            }
            return _conn.BeginTransaction();
        }

        public bool ExistsWithTrans(string sql, SqlTransaction tran, SqlParameter[] parameters)
        {
            using (SqlCommand cmd = CreateCommand(sql, parameters, tran))
            using (SqlDataReader reader = cmd.ExecuteReader())
            {
                return reader.Read();
            }
        }

        public int ExecuteSql(string sql, SqlParameter[] parameters, SqlTransaction tran)
        {
            using (SqlCommand cmd = CreateCommand(sql, parameters, tran))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs a stored procedure; its output parameters hold their values afterwards.
        /// </summary>
        public void RunProcedureEx(string procName, SqlParameter[] parameters, SqlTransaction tran)
        {
            using (SqlCommand cmd = CreateCommand(procName, parameters, tran))
            {
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.ExecuteNonQuery();
            }
        }

        public void CloseSqlConn()
        {
            _conn.Close();
        }

        public void Dispose()
        {
            _conn.Dispose();
        }
    }
}
