-- Stand-in SQL Server (see TdsServer.cs): a shop database in its plainest working form.
-- Make one: sqlite3 FOLDER/shop1.db < stubs/SqlServer/shop.sql
-- Pending sales and payments, flagged com_flag '2' by the service ('1': sale already completed).
CREATE TABLE t_rm_saleflow_temp (flow_no text, branch_no text, oper_id text, com_flag text);
CREATE TABLE t_rm_payflow_temp (flow_no text, branch_no text, oper_id text, oper_date text, card_id text, com_flag text);
-- Finalised sales and payments, and the members' purchases.
CREATE TABLE t_rm_saleflow (flow_no text, branch_no text, oper_id text, com_flag text);
CREATE TABLE t_rm_payflow (flow_no text, branch_no text, oper_id text, oper_date text, card_id text, com_flag text);
CREATE TABLE t_rm_vipacc (card_id text, flow_no text, oper_id text, oper_date text, branch_no text);
-- Stored procedures: their SQLite text, run with the call's parameters.
CREATE TABLE procedures (name text PRIMARY KEY, body text);
INSERT INTO procedures VALUES ('pr_rm_sale_completed_srv', '
INSERT INTO t_rm_saleflow SELECT * FROM t_rm_saleflow_temp WHERE flow_no=@flow_no AND branch_no=@branch_no AND oper_id=@oper_id;
DELETE FROM t_rm_saleflow_temp WHERE flow_no=@flow_no AND branch_no=@branch_no AND oper_id=@oper_id;
INSERT INTO t_rm_payflow SELECT * FROM t_rm_payflow_temp WHERE flow_no=@flow_no AND branch_no=@branch_no AND oper_id=@oper_id;
DELETE FROM t_rm_payflow_temp WHERE flow_no=@flow_no AND branch_no=@branch_no AND oper_id=@oper_id;');
INSERT INTO procedures VALUES ('sp_vipacc_save_srv',
'INSERT INTO t_rm_vipacc VALUES (@incard_id, @inflow_no, @inoper_id, @innltoday, @branch_no);');
