using System;

namespace ExternalTools.Common.Thread
{
    /// <summary>
    /// Work run off the main thread: a subclass overrides ThreadFunction, Start queues it on the
    /// thread pool, and IsDone turns true when it has returned (or thrown; the error is logged).
    /// </summary>
    public abstract class ThreadedJob
    {
        private volatile bool m_bIsDone;

        public bool IsDone
        {
            get { return m_bIsDone; }
        }

        public void Start()
        {
            m_bIsDone = false;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    ThreadFunction();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                m_bIsDone = true;
            });
        }

        protected abstract void ThreadFunction();
    }
}
