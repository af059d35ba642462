/*
 * Appends text to files on a single background thread, so callers of LogMessage never block on
 * file access. Callers queue actions under a lock and signal _hasNewItems; the thread swaps the
 * queue out and runs the actions in order. Dispose signals _terminate and waits for the thread to
 * exit.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;

namespace _velreRia.Helpers
{
    public class ThreadedLogger : IDisposable
    {
        readonly Thread _loggingThread;
        readonly Queue<Action> _queue = new Queue<Action>();
        readonly ManualResetEvent _hasNewItems = new ManualResetEvent(false);
        readonly ManualResetEvent _terminate = new ManualResetEvent(false);
        readonly ManualResetEvent _waiting = new ManualResetEvent(false);
        public ThreadedLogger()
        {
            // A background thread does not keep the process alive at exit.
            _loggingThread = new Thread(ProcessQueue) { IsBackground = true };
            _loggingThread.Start();
        }

        void ProcessQueue()
        {
            while (true)
            {
                _waiting.Set();
                // WaitAny returns the lowest signalled index, so pending messages are written
                // before the terminate signal is honoured.
                int i = WaitHandle.WaitAny(new WaitHandle[] { _hasNewItems, _terminate });
                if (i == 1)
                    return;
                // The signal is reset before the queue is copied, so a message queued during the
                // copy sets it again and is not missed.
                _hasNewItems.Reset();
                _waiting.Reset();
                Queue<Action> queue;
                lock (_queue)
                {
                    // Actions are copied out so they run without holding the lock, letting
                    // LogMessage enqueue while a file write is in progress.
                    queue = new Queue<Action>(_queue);
                    _queue.Clear();
                }
                foreach (Action action in queue)
                    action();
            }
        }

        public void LogMessage(string file, string row)
        {
            lock (_queue)
            {
                _queue.Enqueue(() =>
                {
                    AsyncLogMessage(file, row);
                });
            }
            // Signalled after the lock is released; the thread resets it before draining, so the
            // order is safe.
            _hasNewItems.Set();
        }

        void AsyncLogMessage(string file, string row)
        {
            try
            {
                // A failed append drops that row.
                File.AppendAllText(file, row);
            }
            catch
            {
                //Consume error. If cannot read/write a log file, we will try again the next time.
            }
        }

        public void Dispose()
        {
            _terminate.Set();
            // Messages queued after this call are never written.
            _loggingThread.Join();
        }
    }
}
