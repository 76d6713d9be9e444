/*
 * Runs queued actions one at a time, in push order, on one dedicated thread. Push enqueues an
 * action and signals an auto-reset event. The worker sleeps on that event while the queue is
 * empty, then drains the queue, logging any exception and carrying on. Start creates the queue,
 * event and thread, so it must come before Push or Stop.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using PRIVIVAN.AlbeRix.Logging;

namespace PRIVIVAN.AlbeRix.Application
{
    public class MsgQueue
    {
        private Thread _workThread;
        private bool _workThreadDone;

        private ConcurrentQueue<Message> _queue;
        private string _name;

        private AutoResetEvent _dataAvailableEvent;

        private class Message
        {
            public Action MessageAction { get; set; }
        }

        public MsgQueue(string name)
        {
            _name = name;
        }

        public void Push(Action action)
        {
            _queue.Enqueue(new Message{MessageAction = action});
            _dataAvailableEvent.Set();
        }

        public void Start()
        {
            // Each Start replaces the event and queue, so items left from a previous run are
            // dropped.
            _dataAvailableEvent = new AutoResetEvent(false);
            _workThreadDone = false;
            _queue = new ConcurrentQueue<Message>();
            CreateWorkThread();
        }

        public void Stop()
        {
            _workThreadDone = true;
            // Wakes a worker blocked in WaitOne so it can see the done flag and leave its loop.
            _dataAvailableEvent.Set();
            if (_workThread.Join(1000) == false)
            {
                _workThread.Abort();
            }
        }

        private void CreateWorkThread()
        {
            _workThread = new Thread(WorkThreadEntry);
            _workThread.Name = $"MsgQueue_{_name}";
            _workThread.Start();
        }

        private void WorkThreadEntry(Object o)
        {
            while (!_workThreadDone)
            {
                //if we have nothing to do, wait for some data to arrive
                if (_queue.Count == 0)
                {
                   // An auto-reset event stays signalled until one wait consumes it, so a Push
                   // landing between the Count check and WaitOne is not missed.
                   _dataAvailableEvent.WaitOne();
                }
                else
                {
                    while (_queue.Count > 0)
                    {
                        Message message;
                        if (_queue.TryDequeue(out message))
                        {
                            try
                            {
                                message.MessageAction.Invoke();
                            }
                            catch (Exception e)
                            {
                                Log.AppLog.ErrorException($"Error executing message (${_name})", e);
                            }
                        }
                        // Checked after every item, so after Stop the remaining items are never
                        // run.
                        if (_workThreadDone)
                            break;
                    }
                }
            }
        }
    }
}
