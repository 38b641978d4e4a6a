/*
 * Tests DAL against databases made by the StandIn fixture. Each test builds a fresh database from
 * the shop script and inserts pending receipts into the temp tables. It then calls DAL through the
 * server connection string and reads the tables back directly with StandIn.Sql to see which rows
 * moved, which were flagged and which stayed. All tests of the class share one fixture, so each
 * gets its own database name.
 */
using System;
using System.Data.SqlClient;
using eShopBigDataHelper;
using Xunit;

namespace Backend.Tests
{
    public class DalTests : IClassFixture<StandIn>
    {
        readonly StandIn _standIn;

        public DalTests(StandIn standIn)
        {
            _standIn = standIn;
        }

        string NewShop()
        {
            // Takes the first 8 hex characters of a new GUID, giving a name like "dal3f9a0c12", so
            // databases made in the shared fixture folder don't collide.
            string db = "dal" + Guid.NewGuid().ToString("N").Substring(0, 8);
            _standIn.NewShop(db);
            return db;
        }

        long Count(string db, string sql)
        {
            // The sql argument is a table name, optionally followed by a WHERE clause, appended
            // verbatim; the cast relies on the count scalar being a long.
            return (long)_standIn.Sql(db, "SELECT count(*) FROM " + sql);
        }

        [Fact]
        public void GetProDataListASCGivesTheOldestPendingRowsFirst()
        {
            string db = NewShop();
            _standIn.NewReceipt(db, "F3", "2026-03-01 10:00:00");
            _standIn.NewReceipt(db, "F1", "2026-01-01 10:00:00");
            _standIn.NewReceipt(db, "F2", "2026-02-01 10:00:00");

            // F3 was inserted first but has the latest oper_date, so getting F1 then F2 shows the
            // rows are ordered by date, not by insertion, with "2" giving two rows here.
            var rows = new DAL(_standIn.ConnStr(db)).GetProDataListASC("2").Rows;
            Assert.Equal(2, rows.Count);
            Assert.Equal("F1", rows[0]["flow_no"]);
            Assert.Equal("F2", rows[1]["flow_no"]);
        }

        [Fact]
        public void ExecSPFinalisesAReceiptAndRecordsTheMemberPurchase()
        {
            string db = NewShop();
            _standIn.NewReceipt(db, "F1", "2026-01-01", "CARD7");
            _standIn.NewReceipt(db, "F2", "2026-01-01");

            DAL dal = new DAL(_standIn.ConnStr(db));
            // F1 carries a card and F2 an empty card: both succeed, the temp tables empty, and
            // both receipts reach the final tables with com_flag '2'. Only F1 yields a member
            // purchase row, whose fields join as card, flow, operator, date, branch.
            Assert.True(dal.ExecSP("F1", "B1", "op1", "2026-01-01", "CARD7"));
            Assert.True(dal.ExecSP("F2", "B1", "op1", "2026-01-01", ""));
            Assert.Equal(0L, Count(db, "t_rm_payflow_temp") + Count(db, "t_rm_saleflow_temp"));
            Assert.Equal(2L, Count(db, "t_rm_payflow WHERE com_flag='2'"));
            Assert.Equal(2L, Count(db, "t_rm_saleflow WHERE com_flag='2'"));
            Assert.Equal("CARD7|F1|op1|2026-01-01|B1", _standIn.Sql(db, "SELECT card_id||'|'||flow_no||'|'||oper_id||'|'||oper_date||'|'||branch_no FROM t_rm_vipacc"));
            Assert.Equal(1L, Count(db, "t_rm_vipacc"));
        }

        [Fact]
        public void ExecSPOnACompletedSaleOnlyRunsTheProcedure()
        {
            string db = NewShop();
            // saleFlag "'1'" inserts the sale row already marked completed. Afterwards the sale
            // row keeps '1', the payment row stays unflagged in t_rm_payflow, and no member
            // purchase is recorded even though a card was given.
            _standIn.NewReceipt(db, "F1", "2026-01-01", "CARD7", saleFlag: "'1'");

            Assert.True(new DAL(_standIn.ConnStr(db)).ExecSP("F1", "B1", "op1", "2026-01-01", "CARD7"));
            Assert.Equal(1L, Count(db, "t_rm_saleflow WHERE com_flag='1'"));
            Assert.Equal(1L, Count(db, "t_rm_payflow WHERE com_flag IS NULL"));
            Assert.Equal(0L, Count(db, "t_rm_vipacc"));
        }

        [Fact]
        public void ExecSPGivesFalseAndKeepsTheRowsWhenNoPaymentCanBeFlagged()
        {
            string db = NewShop();
            // The payment row is already flagged '1', so ExecSP returns false and both temp rows
            // stay as inserted.
            _standIn.NewReceipt(db, "F1", "2026-01-01", payFlag: "'1'");

            Assert.False(new DAL(_standIn.ConnStr(db)).ExecSP("F1", "B1", "op1", "2026-01-01", ""));
            Assert.Equal(1L, Count(db, "t_rm_saleflow_temp WHERE com_flag IS NULL"));
            Assert.Equal(1L, Count(db, "t_rm_payflow_temp WHERE com_flag='1'"));
        }

        [Fact]
        public void ExecSPThrowsAndRollsBackOnAnErrorMessage()
        {
            string db = NewShop();
            _standIn.NewReceipt(db, "F1", "2026-01-01", "CARD7");
            // Appends to the stored procedure body a SELECT that returns an error_message column.
            // ExecSP must then throw with that text and leave every table as before: temp rows
            // unflagged, nothing in the final sale table or t_rm_vipacc.
            _standIn.Sql(db, "UPDATE procedures SET body = body || ' SELECT ''stock is short'' AS error_message' WHERE name='pr_rm_sale_completed_srv'");

            var ex = Assert.Throws<Exception>(() => new DAL(_standIn.ConnStr(db)).ExecSP("F1", "B1", "op1", "2026-01-01", "CARD7"));
            Assert.Equal("stock is short", ex.Message);
            Assert.Equal(1L, Count(db, "t_rm_saleflow_temp WHERE com_flag IS NULL"));
            Assert.Equal(1L, Count(db, "t_rm_payflow_temp WHERE com_flag IS NULL"));
            Assert.Equal(0L, Count(db, "t_rm_saleflow") + Count(db, "t_rm_vipacc"));
        }

        [Fact]
        public void AWrongPasswordOrAMissingDatabaseFailsTheConnection()
        {
            string db = NewShop();
            // The same database with the password "wrong" must fail with 18456, and a database
            // name that was never created must fail with 4060. Both errors surface as SqlException
            // from GetProDataListASC.
            Assert.Equal(18456, Assert.Throws<SqlException>(() => new DAL(_standIn.ConnStr(db, "wrong")).GetProDataListASC()).Number);
            Assert.Equal(4060, Assert.Throws<SqlException>(() => new DAL(_standIn.ConnStr("nosuchshop")).GetProDataListASC()).Number);
        }
    }
}
