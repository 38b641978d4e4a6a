/*
 * Reads pending payment-flow rows and settles each receipt inside one SQL transaction through
 * DbHelper. GetProDataListASC returns the oldest distinct payment rows (flow number, branch,
 * operator, date and card), whose values are then passed into ExecSP. ExecSP flags the matching
 * sale and payment rows, runs the completion procedure and, when a card id is given, the account
 * procedure. It then commits, or rolls back and returns false or rethrows. All calls share the one
 * DbHelper held by the instance, so its connection must be set by a constructor first.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data.OleDb;

namespace eShopBigDataHelper
{
    public class DAL
    {
        public DbHelper DbHelper
        {
            get { return _dbHelper; }
            set { _dbHelper = value; }
        }
        /// <summary>
        /// Created with the instance, so the constructors can call SetSqlConn on it; assigning the
        /// DbHelper property swaps the connection that every later call uses.
        /// </summary>
        private DbHelper _dbHelper = new DbHelper();

        /// <summary>
        /// Passes six fixed connection settings to SetSqlConn; the other constructor takes a whole
        /// connection string instead.
        /// </summary>
        public DAL()
        {
            //初始化数据库连接

            _dbHelper.SetSqlConn(
                 "203.0.113.10",
                 "1433",
                 "eShop4_nj",
                 "db_user",
                 "<DB_PASSWORD>",
                 "eDataSrv"
                );
        }

        public DAL(string conStr)
        {
            //初始化数据库连接
            _dbHelper.SetSqlConn(conStr);
        }

        public System.Data.DataTable GetProDataListASC(string count = "50")
        {
            StringBuilder strSql = new StringBuilder();

            int top;
            // Text that is not an integer, or is negative, falls back to 50: "abc" and "-5" both
            // give TOP 50, while "0" gives TOP 0 and an empty table.
            if (!int.TryParse(count, out top) || top < 0)
                top = 50;

            // Only the parsed integer is joined into the SQL text, never the raw count string.
            // Rows are distinct and sorted oldest oper_date first.
            strSql.Append("SELECT distinct top " + top + " oper_date,flow_no,branch_no,oper_id,card_id FROM t_rm_payflow_temp order by oper_date asc ");

            return _dbHelper.GetData(strSql.ToString());
        }

        /// <summary>
        /// Returns false when a flag update touches no rows, true after commit, and throws when a
        /// procedure reports an error or any call fails.
        /// </summary>
        public bool ExecSP(string flow_no, string branch_no, string oper_id,string oper_date,string card_id)
        {
            SqlTransaction tran = null;
            try
            {
                // Every query and procedure below runs on this one transaction, so a rollback
                // undoes all of them together.
                tran = _dbHelper.BeginSQLTrans();

                //判断小票是否已经处理完成
                string sql_exists_s_pro_flag = "select 1 from t_rm_saleflow_temp where isnull(com_flag,'0')='1' and flow_no=@flow_no and branch_no=@branch_no and oper_id=@oper_id";
                string sql_exists = "select 1 from t_rm_saleflow_temp WHERE flow_no=@flow_no AND branch_no=@branch_no AND oper_id=@oper_id";
                // Both updates set com_flag to '2' but skip rows already at '1', so rows counted
                // as finished keep their flag.
                string sql_update_s = "UPDATE t_rm_saleflow_temp SET com_flag='2' WHERE flow_no=@flow_no AND branch_no=@branch_no AND oper_id=@oper_id AND isnull(com_flag,'0') <> '1'";
                string sql_update_p = "UPDATE t_rm_payflow_temp SET com_flag='2' WHERE flow_no=@flow_no AND branch_no=@branch_no AND oper_id=@oper_id AND isnull(com_flag,'0') <> '1'";
                // Each command gets its own array because ADO.NET lets a SqlParameter belong to
                // only one parameter collection at a time.
                SqlParameter[] prame_s1 ={
                        new SqlParameter("@flow_no", flow_no),
                        new SqlParameter("@branch_no", branch_no),
                        new SqlParameter("@oper_id",oper_id)
                    };
                SqlParameter[] prame_s2 ={
                        new SqlParameter("@flow_no", flow_no),
                        new SqlParameter("@branch_no", branch_no),
                        new SqlParameter("@oper_id",oper_id)
                    };
                SqlParameter[] prame_s3 ={
                        new SqlParameter("@flow_no", flow_no),
                        new SqlParameter("@branch_no", branch_no),
                        new SqlParameter("@oper_id",oper_id)
                    };
                SqlParameter[] prame_s4 ={
                        new SqlParameter("@flow_no", flow_no),
                        new SqlParameter("@branch_no", branch_no),
                        new SqlParameter("@oper_id",oper_id)
                    };

                //如果小票已经处理完成则直接执行存储过程
                if (_dbHelper.ExistsWithTrans(sql_exists_s_pro_flag, tran, prame_s1))
                {
                    //执行存储过程
                    SqlParameter[] prames = {
                        new SqlParameter("@flow_no", flow_no),
                        new SqlParameter("@branch_no", branch_no),
                        new SqlParameter("@oper_id",oper_id),
                        new SqlParameter("@error_message",SqlDbType.VarChar,1000){Direction=ParameterDirection.Output}
                    };   
                    if (Global.isDebug)
                    {
                        SIFunc.Log("pr_rm_sale_completed_srv");
                    }
                    // In this branch the payment update and the card procedure are skipped; only
                    // the completion procedure runs.
                    _dbHelper.RunProcedureEx("pr_rm_sale_completed_srv", prames,tran);
                    // The procedure signals failure through the @error_message output; any
                    // non-empty text is logged and thrown, and the catch block rolls the
                    // transaction back.
                    if (!string.IsNullOrEmpty(prames[3].Value.ToString()))
                    {
                        SIFunc.Log(prames[3].Value.ToString());
                        throw new Exception(prames[3].Value.ToString());
                    }
                }
                else
                {

                    //如果存在销售/退货
                    if (_dbHelper.ExistsWithTrans(sql_exists, tran, prame_s4))
                    {
                        //更新销售流水表
                        int rowsAffected_s = _dbHelper.ExecuteSql(sql_update_s, prame_s3,tran);
                        // Zero rows means every matching sale row already had com_flag '1', so the
                        // receipt is abandoned rather than committed half done.
                        if (rowsAffected_s <= 0)
                        {
                            tran.Rollback();
                            if (tran != null)
                                tran.Dispose();

                            return false;
                        }
                    }
                   
                    //更新支付流水表
                    int rowsAffected = _dbHelper.ExecuteSql(sql_update_p, prame_s2, tran);
                    // Runs even when no sale rows exist; if no payment row could be flagged, the
                    // whole transaction is undone and false is returned.
                    if (rowsAffected <= 0)
                    {
                        tran.Rollback();
                        if (tran != null)
                            tran.Dispose();

                        return false;
                    }

                    //执行存储过程
                    SqlParameter[] prames = {
                        new SqlParameter("@flow_no", flow_no),
                        new SqlParameter("@branch_no", branch_no),
                        new SqlParameter("@oper_id",oper_id),
                        new SqlParameter("@error_message",SqlDbType.VarChar,1000){Direction=ParameterDirection.Output}
                    };                  
                   
                    if (Global.isDebug)
                    {
                        SIFunc.Log("pr_rm_sale_completed_srv");
                    }
                    _dbHelper.RunProcedureEx("pr_rm_sale_completed_srv", prames, tran);
                    if (!string.IsNullOrEmpty(prames[3].Value.ToString()))
                    {
                        SIFunc.Log(prames[3].Value.ToString());
                        throw new Exception(prames[3].Value.ToString());
                    }


                    //更新会员账户表
                    if (!string.IsNullOrEmpty(card_id))
                    {
                        //执行存储过程
                        SqlParameter[] prames_vip = {
                        new SqlParameter("@incard_id", card_id),
                        new SqlParameter("@inflow_no", flow_no),
                        new SqlParameter("@inoper_id",oper_id),
                        new SqlParameter("@innltoday",oper_date),
                        new SqlParameter("@branch_no", branch_no)
                    };
                        // oper_date goes to the procedure unchanged as a string, and no output is
                        // read back here.
                        _dbHelper.RunProcedureEx("sp_vipacc_save_srv", prames_vip, tran);
                    }
                }

                // Reached only when every step above succeeded; until then nothing this method
                // changed is committed.
                tran.Commit();

                if (tran != null)
                    tran.Dispose();

                return true;

            }
            catch (Exception ex)
            {
                // tran is still null if BeginSQLTrans itself threw, so the check avoids a
                // NullReferenceException before the original exception is rethrown.
                if (tran != null)
                {
                    tran.Rollback();
                    tran.Dispose();
                }

                throw ex;
            }
        }
    }
}
