using System.Diagnostics;

namespace ExternalTools.Common.Performance
{
    /// <summary>
    /// Time budget for work spread over frames: the work asks ShouldYield between steps, yields a
    /// frame when the budget is spent, then calls Restart.
    /// </summary>
    public class TaskRegulator
    {
        private readonly Stopwatch m_watch = new Stopwatch();
        private readonly long m_budgetTicks;
        private readonly bool m_bLogYields;

        /// <param name="fBudgetSeconds">Time the work may take before ShouldYield answers true.</param>
        /// <param name="bStartNow">Starts counting at once; otherwise at the first Restart.</param>
        /// <param name="bLogYields">Logs each yield with the time spent.</param>
        public TaskRegulator(float fBudgetSeconds, bool bStartNow, bool bLogYields)
        {
            m_budgetTicks = (long)(fBudgetSeconds * Stopwatch.Frequency);
            m_bLogYields = bLogYields;
            if (bStartNow)
                m_watch.Start();
        }

        public bool ShouldYield()
        {
            bool bYield = m_watch.ElapsedTicks >= m_budgetTicks;
            if (bYield && m_bLogYields)
                UnityEngine.Debug.Log("[TaskRegulator] yield after " + m_watch.ElapsedMilliseconds + " ms");
            return bYield;
        }

        public void Restart()
        {
            m_watch.Restart();
        }

        public void Destroy()
        {
            m_watch.Stop();
        }
    }
}
