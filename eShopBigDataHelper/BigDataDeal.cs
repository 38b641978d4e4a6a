/*
 * Polls database connection strings in pages on one timer and queues them. On a second timer it
 * drains the queue into parallel tasks, and each task reads a batch of rows from one database and
 * calls ExecSP for each row. The enqueue tick takes a page from Global.connStr and hands it to the
 * WorkQueue. The dequeue tick asks the queue for items, and the queue's OnDeQueue event runs the
 * batch, pausing the dequeue timer until every task of the batch has finished. Start must run
 * before Stop, because Stop reads the task map that Start creates.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Timer = System.Timers.Timer;

namespace eShopBigDataHelper
{
    public class BigDataDeal
    {
        /// <summary>
        /// Both timer periods are in milliseconds, so each timer ticks every 10 seconds.
        /// </summary>
        private static int _EnQueueTimerInterval = 10000;
        private static int _DeQueueTimerInterval = 10000;
        /// <summary>
        /// Passed to WorkQueue.DeQueue on every dequeue tick.
        /// </summary>
        private static int _DeQueueCount = 3;
        /// <summary>
        /// Made true by init on a fresh instance and false by Stop; the dequeue timer is re-armed
        /// after a batch only while it is true.
        /// </summary>
        private bool _isProcessing;
        /// <summary>
        /// Starts at -1, so the first OnDeQueue event after Start, or after Stop resets it, only
        /// raises it to 0 and is skipped; later events process their items.
        /// </summary>
        private int _elapsedTime = -1;
        /// <summary>
        /// Progress counters for reportProgress; every task of a batch writes this same pair,
        /// resetting _hasDeal and overwriting _allData.
        /// </summary>
        private int _hasDeal;
        private int _allData=0;
        private List<Task> _tasks = new List<Task>();
        // Dictionary<TaskId,Pair<CancellationTokenSource,Task>>,用于记录正在处理的Task对象和其CancellationTokenSource对象
        private ConcurrentDictionary<string, KeyValuePair<CancellationTokenSource, Task>> _dicTasks;
        private static Global _global;
        private WorkQueue<string> _workQueue;
        private static object _sysRoot = new object();
        private Timer _EnQueueTimer;
        private Timer _DeQueueTimer;
        private int inTimer;
        private int readerIndex = 1;  //入队列时轮询取全局连接池Key值用
        private int readerCount = 3;  //入队列时轮询取全局连接池Key值用的一次的取得的index1,2,3个数

        /// <summary>
        /// Setup runs in this order so the queue handler is subscribed before either timer starts
        /// ticking; on failure it stops the timers, logs, and rethrows to the caller.
        /// </summary>
        public void Start()
        {
            try
            {
                init();
                initQueue();
                initEnQueueTimer();
                initDeQueueTimer();
            }
            catch (Exception ex)
            {
                _isProcessing = false;
                _EnQueueTimer.Stop();
                _DeQueueTimer.Stop();
                SIFunc.Log("初始化失败，原因:\n" + ex.Message);
                throw ex;
            }
        }

        private void init()
        {
           // The flag is toggled, not set, so on a new instance it becomes true; the task map
           // starts empty.
           _isProcessing = !_isProcessing;
           _dicTasks = new ConcurrentDictionary<string, KeyValuePair<CancellationTokenSource, Task>>();
        }



        private void initQueue()
        {
            _workQueue = WorkQueue<string>.GetInstance(4);
            _workQueue.OnDeQueue += new DeQueueEventHandler<string>(_workQueue_OnDeQueue);
        }

        /// <summary>
        /// Turns one dequeued list of connection strings into one task per distinct string, blocks
        /// this timer thread until all of them finish, then re-arms the dequeue timer.
        /// </summary>
        private void _workQueue_OnDeQueue(object sender, DeQueueEventArgs<string> args)
        {
              _elapsedTime++;
              if (_elapsedTime > 0)
              {
                  // 出队列取出的参数列表
                  try
                  {
                      // Clearing both collections first means Stop can only reach tasks from the
                      // most recent batch.
                      _tasks.Clear();
                      _dicTasks.Clear();
                      // Pausing the dequeue timer keeps later ticks from requesting more items
                      // while this batch waits at WaitAll.
                      _DeQueueTimer.Stop();
                      // Duplicates collapse, e.g. [A, B, A] starts two tasks, one for A and one
                      // for B.
                      List<string> distinctConnStr = args.item.Distinct().ToList();                                            
                      if(Global.isDebug)
                          SIFunc.Log("本次处理库个数: " + distinctConnStr.Count);

                      foreach (var item in distinctConnStr)
                      {
                          CancellationTokenSource cts = new CancellationTokenSource();

                          // The key is a 32-character hex GUID, so it is unique per task and TryAdd
                          // below does not collide.
                          string key = Guid.NewGuid().ToString().Replace("-","");   //task对应的key值
                          var obj = new KeyValuePair<string, string>(key, item);

                          // The token goes to StartNew, so a task cancelled before it is scheduled
                          // never runs doWork; once started, doWork checks the token only at its
                          // beginning.
                          Task t = Task.Factory.StartNew(stateObj =>
                              {
                                  KeyValuePair<string, string> taskItem = (KeyValuePair<string, string>)stateObj;
                                 
                                  if (Global.isDebug)
                                      SIFunc.Log("任务: " + taskItem.Key);
                                  doWork(taskItem);
                              }
                             , obj, cts.Token
                              );

                          _tasks.Add(t);
                          // Registered by key so Stop can reach the token and doWork can find its
                          // own entry.
                          _dicTasks.TryAdd(key, new KeyValuePair<CancellationTokenSource, Task>(cts, t));
                      }

                      if (Global.isDebug)
                          SIFunc.Log("本次启动任务数:" + _tasks.Count);
                      // If any task faults, WaitAll throws an AggregateException; the catch below
                      // re-arms the timer and also logs its InnerException, the first failure.
                      Task.WaitAll(_tasks.ToArray());         //等待所有任务执行完毕
                      // Stop clears _isProcessing, so after Stop the timer stays off.
                      if (_isProcessing)
                          _DeQueueTimer.Start();

                  }
                  catch (Exception ex)
                  {
                      if (_isProcessing)
                          _DeQueueTimer.Start();              //如果还是启动状态则在此开启出队列定时任务

                      SIFunc.Log(ex.Message);
                      if (ex.InnerException != null)
                          SIFunc.Log(ex.InnerException.Message);
                  }
              }
        }

        private void initEnQueueTimer()
        {
            _EnQueueTimer = new Timer();
            _EnQueueTimer.Interval = _EnQueueTimerInterval;
            _EnQueueTimer.Elapsed += new ElapsedEventHandler(EnQueueTimer_Elapsed);         //入队列定时开关调用的函数
            _EnQueueTimer.AutoReset = true;
            _EnQueueTimer.Enabled = true;
        }

        /// <summary>
        /// Pages through Global.connStr readerCount entries at a time with a 1-based readerIndex,
        /// resetting to 1 once the earlier pages already cover the whole list. With 7 strings and
        /// readerCount 3, ticks use index 1, 2, 3; at index 4, 12 &gt; 7 and 9 &gt;= 7 both hold,
        /// so it resets to 1. With 6 strings the reset comes at index 3 (9 &gt; 6, 6 &gt;= 6). With
        /// an empty list every tick uses index 1.
        /// </summary>
        private void EnQueueTimer_Elapsed(object sender, ElapsedEventArgs e){
            if ((readerIndex * readerCount) > Global.connStr.Count && (readerCount * (readerIndex - 1)) >= Global.connStr.Count)
            { readerIndex = 1; }
            List<string> tempConnStr = Global.TakeConnStr(readerIndex, readerCount);
            _workQueue.EnterQueue(tempConnStr);
            readerIndex++;
        }
        
        private void initDeQueueTimer()
        {
            _DeQueueTimer = new Timer();
            _DeQueueTimer.Interval = _DeQueueTimerInterval;
            _DeQueueTimer.Elapsed += new ElapsedEventHandler(DeQueueTimer_Elapsed);         //出队列定时开关调用的函数
            _DeQueueTimer.AutoReset = true;
            _DeQueueTimer.Enabled = true;
        }

        /// <summary>
        /// Only requests _DeQueueCount items; the batch itself is run by the OnDeQueue handler.
        /// </summary>
        private void DeQueueTimer_Elapsed(object sender, ElapsedEventArgs e){
            _workQueue.DeQueue(_DeQueueCount);
        }

        /// <summary>
        /// Called once per row, and only in debug mode.
        /// </summary>
        private void reportProgress() {
            SIFunc.Log("处理进度:" + _hasDeal.ToString() + "/" + _allData.ToString());
        }

        /// <summary>
        /// Reads up to Global.batchCount rows through a DAL on one connection string and calls
        /// ExecSP for each row, logging and skipping rows that fail. The parse only checks the
        /// value: a numeric string such as "200" is passed on as is, and a non-numeric one such as
        /// "abc" is replaced by "50". DbHelper is closed and disposed on both paths; a failure
        /// outside the row loop is rethrown, which faults the task and reaches WaitAll.
        /// </summary>
        private void doWork(KeyValuePair<string, string> taskItem)
        {
            //非正常状态退出
            if (_dicTasks.ContainsKey(taskItem.Key))
            {
                // ContainsKey has just matched, so the lookup finds the entry; a pair with a null
                // Key skips the check.
                KeyValuePair<CancellationTokenSource, Task> cToken = (from n in _dicTasks where n.Key == taskItem.Key select n).FirstOrDefault().Value;
                if (cToken.Key != null && cToken.Key.IsCancellationRequested)
                {
                    SIFunc.Log("任务取消...");
                    return;
                }
            }

            //正常处理过程
            var conStr = taskItem.Value;
            DAL dal = new DAL(conStr);
            var batchCountNum = 0;//批量处理条数
            try
            {
                if (Global.isDebug)
                    SIFunc.Log("批量处理开始....");

                _hasDeal = 0;
                DataTable dt;
                var batchCount = Global.batchCount;
                if (!int.TryParse(batchCount, out batchCountNum))
                    dt = dal.GetProDataListASC("50");
                else
                    dt = dal.GetProDataListASC(batchCount);

                var dtCount = dt.Rows.Count;
                // An empty result skips the loop and leaves _allData unchanged.
                if (dtCount > 0)
                {
                    _allData = dtCount;
                    // Declared outside the loop so the row catch can log flowNo; if reading
                    // flow_no itself fails, the log shows the previous row's value.
                    string flowNo = string.Empty, cardId = string.Empty, operId = string.Empty, operDate = string.Empty, branchNo = string.Empty;
                    foreach (DataRow dr in dt.Rows)
                    {
                        try
                        {
                            _hasDeal++;
                            flowNo = dr["flow_no"].ToString();
                            cardId = dr["card_id"].ToString();
                            operId = dr["oper_id"].ToString();
                            // An unparseable oper_date throws here and is caught below, so that
                            // row's ExecSP call is skipped.
                            operDate = DateTime.Parse(dr["oper_date"].ToString()).ToString("yyyy-MM-dd");
                            branchNo = dr["branch_no"].ToString();

                            if (Global.isDebug)
                            {
                                SIFunc.Log("处理流水号: " + flowNo + ",操作员:" + operId + ",操作日期:" + operDate);
                                this.reportProgress();
                            }
                            dal.ExecSP(flowNo, branchNo, operId, operDate, cardId);
                        }
                        catch (Exception ex) {
                            SIFunc.Log("处理流水号: [" + flowNo + "]出现错误，错误信息为:" + ex.Message);
                            SIFunc.Log(ex.StackTrace);
                        }
                    }
                }
                if (Global.isDebug)
                    SIFunc.Log("批量处理结束....");

                // Cleanup is repeated in the catch because there is no finally block.
                if (dal.DbHelper != null)
                {
                    dal.DbHelper.CloseSqlConn();
                    dal.DbHelper.Dispose();
                }
            }
            catch (Exception ex)
            {
                if (dal.DbHelper != null)
                {
                    dal.DbHelper.CloseSqlConn();
                    dal.DbHelper.Dispose();
                }
                SIFunc.Log(ex.Message);
                throw ex;
            }
        }

        /// <summary>
        /// Resets _elapsedTime, so the next OnDeQueue after a restart is skipped, and clears
        /// _isProcessing, so a running batch does not re-arm the dequeue timer. It requests
        /// cancellation for each registered task not already Canceled, and it does not wait: a task
        /// already past its token check in doWork runs to its end.
        /// </summary>
        public void Stop()
        {
            _elapsedTime = -1;
            _isProcessing = false;
            _tasks.Clear();
            
            if (_dicTasks.Any()){
                // _dicTasks 中的数据循环，终止已经启动的task
                foreach (KeyValuePair<CancellationTokenSource, Task> item in _dicTasks.Values){
                    //未完成的任务
                    if (item.Value.Status != TaskStatus.Canceled){
                        SIFunc.Log("开始取消任务...");
                        // For a task not yet started, this keeps doWork from running.
                        item.Key.Cancel();//接受该请求操作的cancellationTokenSource对象才能接到取消请求指令
                    }
                }
            }
            Dispose();
        }

        /// <summary>
        /// Only stops the two timers; neither timer is disposed.
        /// </summary>
        private void Dispose()
        {
            _EnQueueTimer.Stop();
            _DeQueueTimer.Stop();
        }
    }
}
