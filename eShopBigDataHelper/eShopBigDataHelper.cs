/*
 * Windows service that starts the batch work one second after OnStart and stops it in OnStop.
 * OnStart arms a one-shot timer and starts the config watcher; the timer creates and starts a
 * BigDataDeal; OnStop stops it and closes the watcher. Any failure is logged and exits the
 * process.
 */
using System;
using System.ServiceProcess;
using System.Timers;



namespace eShopBigDataHelper
{
    public partial class eShopBigDataHelper : ServiceBase
    {
        BigDataDeal _myDeal;
        ConfigWatcher _watcher;  //文件监听器
        Timer _timer;

        public eShopBigDataHelper()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            SIFunc.Log("服务启动...");
            try
            {
                _timer = new Timer();
                // AutoReset false makes the timer fire once, so each service start creates exactly
                // one BigDataDeal.
                _timer.AutoReset = false;
                _timer.Interval = 1000;                    //定时1000毫秒后开启作业
                _timer.Elapsed += (_timer_Elapsed);
                _timer.Enabled = true;
                
                _watcher = ConfigWatcher.GetInstance();
                _watcher.Run();
            }
            catch (Exception ex)
            {
                // Any failure is logged and ends the process with a failure exit code.
                SIFunc.Log(ex.Message);
                Environment.Exit(1);
            }
        }

        void _timer_Elapsed(object sender, ElapsedEventArgs e){
            try
            {
            _myDeal = new BigDataDeal();
            _myDeal.Start();                //开启服务
            // Reached only if Start succeeds; otherwise the catch exits the process first.
            _timer.Stop();
            _timer.Dispose();
            }
            catch (Exception ex) {
                SIFunc.Log(ex.Message);
                Environment.Exit(1);
            }
        }
        protected override void OnStop()
        {
            try
            {
                base.OnStop();
                // _myDeal is null if stop arrives before the one-second timer fires.
                if (_myDeal != null)
                    _myDeal.Stop();
                // Close needs the watcher that OnStart's Run created.
                _watcher.Close();

                SIFunc.Log("服务停止...");
            }
            catch (Exception ex)
            {
                SIFunc.Log(ex.Message);
                Environment.Exit(1);
            }
        }
    }
}
