using System.Threading;

namespace MivoVo
{
    /// <summary>
    /// A struct, so it must stay in a field and be used in place. A copy would have its own,
    /// separate lock state.
    /// </summary>
    public struct SpinLock
    {
        volatile int m_Lock;
        int m_ThreadId;
        public SpinLock(int threadId)
        {
            m_ThreadId = threadId;
            m_Lock = 0;
        }
        public bool Acquire(int nSpins = 100, int msSleep = 1, int nAttempts = 0)
        {
            // Re-entrant for the owning thread. There is no count, so a single Release frees the
            // lock however many times it was taken.
            if (m_Lock == 1 && Thread.CurrentThread.ManagedThreadId == m_ThreadId)
                return true;
            int i = 0;
            for (;;)
            {
                // Spins nSpins exchanges, then sleeps msSleep. With nAttempts 10 that is up to 11
                // rounds of spinning and 11 sleeps before returning false.
                for (int j = 0; j < nSpins; ++j)
                {
                    if (Interlocked.Exchange(ref m_Lock, 1) == 0)
                    {
                       m_ThreadId=Thread.CurrentThread.ManagedThreadId;
                        return true;
                    }
                }
                Thread.Sleep(msSleep);
                if (nAttempts > 0)
                {
                    i = i + 1;
                    if (i > nAttempts)
                    {
                        break;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Only the thread recorded as owner can release the lock. A call from any other thread
        /// does nothing.
        /// </summary>
        public void Release()
        {
            // The owner is cleared before the lock is freed, so a stale id cannot make a former
            // owner think it still holds the lock that another thread has just taken.
            if(m_ThreadId==Thread.CurrentThread.ManagedThreadId)
            {
                m_ThreadId = 0;
                m_Lock = 0;
            }
        }
        /// <summary>
        /// Clears the lock whatever thread holds it.
        /// </summary>
        public void NuclearRelease()
        {
            m_ThreadId = 0;
            m_Lock = 0;
        }
        /// <summary>
        /// has no spin check
        /// </summary>
        public bool IsLockedByMe()
        {
            return m_Lock == 1 && m_ThreadId == Thread.CurrentThread.ManagedThreadId;
        }
        public bool IsLocked()
        {
            return m_Lock==1;
        }
    }
}
