using System;
using System.IO;
using Mono.Data.Sqlite;
using SqlServerStandIn;

namespace Backend.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started in the test's process on a free port, its databases in a
    /// new temporary folder.
    /// </summary>
    public class StandIn : IDisposable
    {
        public const string User = "shop", Password = "Pa55word!";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
        public readonly TdsServer Server;

        public StandIn()
        {
            Directory.CreateDirectory(Folder);
            Server = new TdsServer(0, Folder, User, Password);
            Server.Start();
        }

        public string ConnStr(string db, string password = Password)
        {
            return "Persist Security Info=False;Data Source=127.0.0.1," + Server.Port + ";database=" + db + ";User ID=" + User
                + ";Password=" + password + ";Packet Size=4096;Pooling=true;Max Pool Size=100;Min Pool Size=1";
        }

        /// <summary>
        /// A database made from shop.sql, as the README makes one.
        /// </summary>
        public void NewShop(string db)
        {
            Sql(db, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "stubs", "SqlServer", "shop.sql")));
        }

        /// <summary>
        /// A pending receipt: one sale row and one payment row.
        /// </summary>
        public void NewReceipt(string db, string flowNo, string operDate, string cardId = "", string saleFlag = null, string payFlag = null)
        {
            Sql(db, string.Format("INSERT INTO t_rm_saleflow_temp VALUES ('{0}', 'B1', 'op1', {1});"
                + "INSERT INTO t_rm_payflow_temp VALUES ('{0}', 'B1', 'op1', '{2}', '{3}', {4})",
                flowNo, saleFlag ?? "null", operDate, cardId, payFlag ?? "null"));
        }

        public object Sql(string db, string sql)
        {
            using (SqliteConnection conn = new SqliteConnection("Data Source=" + Path.Combine(Folder, db + ".db")))
            {
                conn.Open();
                return new SqliteCommand(sql, conn).ExecuteScalar();
            }
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }
}
