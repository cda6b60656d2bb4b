// Stand-in for Microsoft.Ccr.Core (Microsoft's Concurrency and Coordination Runtime): the iterator
// tasks, ports and dispatcher queue that the driver's requests are written with.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Microsoft.Ccr.Core
{
    public delegate void Handler<T>(T parameter);

    /// <summary>
    /// What every iterator yields. The runner calls Execute and resumes the iterator once it returns.
    /// </summary>
    public interface ITask
    {
        void Execute();
    }

    /// <summary>
    /// Receives exactly one item of either type, posted from any thread.
    /// </summary>
    public class PortSet<T0, T1>
    {
        private readonly object m_lock = new object();
        private bool m_posted;
        private T0 m_item0;
        private T1 m_item1;
        private bool m_isItem0;

        public void Post(T0 item)
        {
            Store(() => { m_item0 = item; m_isItem0 = true; });
        }

        public void Post(T1 item)
        {
            Store(() => m_item1 = item);
        }

        private void Store(Action store)
        {
            lock (m_lock)
            {
                store();
                m_posted = true;
                Monitor.PulseAll(m_lock);
            }
        }

        /// <summary>
        /// The task waits for the item and runs the handler that matches its type.
        /// </summary>
        public ITask Choice(Handler<T0> handler0, Handler<T1> handler1)
        {
            return new ChoiceTask(this, handler0, handler1);
        }

        private class ChoiceTask : ITask
        {
            private readonly PortSet<T0, T1> m_port;
            private readonly Handler<T0> m_handler0;
            private readonly Handler<T1> m_handler1;

            public ChoiceTask(PortSet<T0, T1> port, Handler<T0> handler0, Handler<T1> handler1)
            {
                m_port = port;
                m_handler0 = handler0;
                m_handler1 = handler1;
            }

            public void Execute()
            {
                lock (m_port.m_lock)
                {
                    while (!m_port.m_posted)
                    {
                        Monitor.Wait(m_port.m_lock);
                    }
                }

                if (m_port.m_isItem0)
                {
                    m_handler0(m_port.m_item0);
                }
                else
                {
                    m_handler1(m_port.m_item1);
                }
            }
        }
    }

    /// <summary>
    /// Runs each request's iterator to its end, one request at a time.
    /// </summary>
    public class DispatcherQueue
    {
        private readonly object m_lock = new object();

        /// <summary>
        /// Starts the request and runs every task it yields, in order, while no other request runs.
        /// An exception ends the run and reaches the caller.
        /// </summary>
        public void Run(Func<IEnumerator<ITask>> request)
        {
            lock (m_lock)
            {
                RunToEnd(request());
            }
        }

        public static void RunToEnd(IEnumerator<ITask> iterator)
        {
            using (iterator)
            {
                while (iterator.MoveNext())
                {
                    iterator.Current?.Execute();
                }
            }
        }
    }

    public class CcrServiceBase
    {
        public static void EmptyHandler<T>(T item)
        {
        }
    }
}
