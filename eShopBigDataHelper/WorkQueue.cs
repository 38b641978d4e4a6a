/*
 * A lazily created, per-T singleton queue that works in batches: callers add whole lists with
 * EnterQueue, and DeQueue removes up to n items and passes them as one list to the OnDeQueue
 * subscribers. GetInstance uses double-checked locking, so only one instance is created per T. In
 * debug mode DeQueue first logs the database name found in the text of each waiting item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace eShopBigDataHelper
{
    public delegate void DeQueueEventHandler<T>(object sender, DeQueueEventArgs<T> args);

    public class WorkQueue<T>
    {
        public event DeQueueEventHandler<T> OnDeQueue;
        Queue<T> _queue;
        private WorkQueue(int n)
        {
            _queue = new Queue<T>(n);
        }
        private WorkQueue()
        {
            _queue = new Queue<T>();
        }
        private static WorkQueue<T> _workQueue;
        private static readonly object _locker = new object();
        public static WorkQueue<T> GetInstance(int n)
        {
            if (_workQueue == null)
            {
                lock (_locker)
                {
                    if (_workQueue == null)
                        _workQueue = n < 0 ? new WorkQueue<T>() : new WorkQueue<T>(n);
                }
            }
            return _workQueue;
        }
        public bool isEmpty()
        {
            return _queue.Count == 0;
        }
        public void EnterQueue(List<T> items)
        {
            // Once more than 30 items are waiting, the whole incoming list is dropped. At 30 or
            // fewer the full list is added, so the count can go above 30.
            if (_queue.Count > 30)
            {
                return;
            }
            foreach (var item in items)
            {
                _queue.Enqueue(item);
            }
        }
        public void DeQueue(int n = 1)
        {
            List<T> list = new List<T>();
            if (isEmpty())
                return;
            var products = _queue.ToList();
            if (Global.isDebug == true)
            {
                //产品类库列表
                string productStr = "";
                products.ForEach(x =>
                {
                    // Takes the text after "database=" up to the next semicolon from each item's
                    // string form, which matches the connection strings that Global builds.
                    productStr += Regex.Match(x.ToString(), @"database=([^\;]+)").Groups[1].Value + ",";
                });
                SIFunc.Log("队列中的库为:" + productStr.Substring(0, productStr.Length - 1));
            }
            int num = 0;
            // num is the smaller of n and the queue length: with 50 waiting and n = 20, 20 items
            // are taken.
            if (_queue.Count >= n)
            {
                num = n;
            }
            else
            {
                num = _queue.Count;
            }
            for (int i = 0; i < num; i++)
            {
                T item = _queue.Dequeue();
                list.Add(item);
            }
            if (list.Any())
            {
                // The event is raised without a null check, so a subscriber must be attached
                // before DeQueue runs on a non-empty queue.
                OnDeQueue(this, new DeQueueEventArgs<T>(list));
            }
        }
    }

    public class DeQueueEventArgs<T> : EventArgs
    {
        public List<T> item { get; private set; }

        public DeQueueEventArgs(object obj)
        {
            try
            {
                // If obj is not a List<T>, the cast failure is logged and item stays null.
                item = (List<T>)obj;
            }
            catch (Exception e)
            {
                SIFunc.Log("转换失败: " + e.Message);
            }
        }
    }
}
