/*
 * Two ways of running work on background threads. FEThreadPool passes each callback to the system
 * thread pool through WorkProcess.DoWork and keeps a shared Pending count, so WaitForAll can block
 * until the count reaches a target. MainCommandQueue runs callbacks one at a time, in the order
 * queued, on a single thread it creates on first use. Dispose on either tears down its static
 * state.
 */
using System;
using System.Threading;
using System.Collections.Generic;

namespace BelteNo
{
    public class FEThreadPool
    {
        /// <summary>
        /// Set after each finished item so WaitForAll re-checks Pending without waiting out its
        /// full timeout.
        /// </summary>
        public static AutoResetEvent EndSignal = null; 
        public static object PendingLock = new Object();
        /// <summary>
        /// Items queued but not yet finished; changed only under PendingLock.
        /// </summary>
        public static int Pending = 0;
		private static WaitCallback DoWorkCallback = null;
        private static WorkProcess WorkProcess = new WorkProcess();

        static FEThreadPool()
        {
            // One shared delegate wraps every item, so the count bookkeeping in DoWork always
            // runs.
            DoWorkCallback = new WaitCallback(WorkProcess.DoWork);
            EndSignal = new AutoResetEvent(false);
        }

        public static void Dispose()
        {
            if (EndSignal != null)
            {
                DoWorkCallback = null;
                EndSignal.Close();
                EndSignal = null;
                WorkProcess = null;
            }
        }

        /// <summary>
        /// Pending is incremented before the item is handed to the pool, so WaitForAll cannot see a
        /// finished count before the item has started.
        /// </summary>
        public static void QueueUserWorkItem(WaitCallback start, object obj)
        {
            WorkElement w = new WorkElement();
            w.Callback = start;
            w.Param = obj;
            lock (PendingLock)
            {
                Pending++;
            }
            ThreadPool.QueueUserWorkItem(DoWorkCallback, w);
        }

        /// <summary>
        /// Returns only when Pending equals amount exactly; passing 0 waits until every queued item
        /// is done. If the count skips past amount this never returns.
        /// </summary>
        public static void WaitForAll(int amount)
        {
            Log.Write("Wait for all");
            while (true)
            {
                lock (PendingLock)
                {
                    if (Pending == amount)
                    {
                        Log.Write("END Wait for all");
                        break;
                    }
                }
                Log.Write("Waiting for all " + Pending.ToString());
                // The 200 ms timeout makes the loop poll even if a Set arrives before this wait
                // starts.
                EndSignal.WaitOne(200, false);
            }
        }
    }

    public class WorkProcess
    {
        /// <summary>
        /// The finally block decrements Pending and signals even when the callback throws; the
        /// exception still propagates to the pool thread.
        /// </summary>
        public void DoWork(object p)
        {
            try
            {
                WorkElement cb = (WorkElement)p;
                cb.Callback(cb.Param);
            }
            finally
            {
                lock (FEThreadPool.PendingLock)
                {
                    FEThreadPool.Pending--;
                }
                FEThreadPool.EndSignal.Set();
            }
        }
    }

    public class WorkElement
    {
        public WaitCallback Callback;
        public object Param;
    }


    public class MainCommandQueue
    {
        static private object SynchRoot = new object();
        static private Queue<WorkElement> CommandQueue = new Queue<WorkElement>();
        static private AutoResetEvent CommandSignal = new AutoResetEvent(false);

        static private Thread t = null;
        static private MainCommandQueue instance = null;

        /// <summary>
        /// The first call creates and starts the worker thread under the same lock as the enqueue,
        /// so only one worker exists. The signal is set after the lock is released.
        /// </summary>
        static public void QueueCommand(WaitCallback start, object obj)
        {
            lock (SynchRoot)
            {
                if (t == null)
                {
                    instance = new MainCommandQueue();
                    t = new Thread(new ThreadStart(instance.Worker));
                    t.Start();
                }
                WorkElement w = new WorkElement();
                w.Param = obj;
                w.Callback = start;
                CommandQueue.Enqueue(w);
            }
            CommandSignal.Set();
        }

        /// <summary>
        /// Takes at most one item per pass under the lock and waits only when the queue was empty.
        /// Several Sets on the auto-reset event can merge into one wake-up, but because the queue
        /// is re-checked on every pass all items still run.
        /// </summary>
        private void Worker()
        {
            WorkElement w=null;
            try
            {
                while (true)
                {
                    lock (SynchRoot)
                    {
                        if (CommandQueue.Count > 0)
                            w = CommandQueue.Dequeue();
                    }
                    if (w == null)
                        CommandSignal.WaitOne();

                    while (w != null)
                    {
                        // A command that throws is logged and the worker goes on with the next.
                        try
                        {
                            w.Callback(w.Param);
                        }
                        catch (Exception e)
                        {
                            Log.Write("MainCommandQueue: " + e.Message);
                        }
                        w = null;
                    }
                }
            }
            catch (ThreadAbortException)
            {
            }
        }

        /// <summary>
        /// Items still queued stay in CommandQueue; the next QueueCommand starts a new worker that
        /// runs them.
        /// </summary>
        static public void Dispose()
        {
            if (t != null)
                t.Abort();
            t = null;
            instance = null;
        }
    }
}
