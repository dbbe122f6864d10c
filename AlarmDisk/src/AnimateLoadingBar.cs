/*
 * Drives a WPF ProgressBar as a looping loading indicator. Animate shows the bar and runs a
 * background loop that steps its value every 50 ms, and Stop sets a flag that ends that loop. When
 * the loop ends, FinishedAnimating fills the bar, waits 100 ms, hides it and clears IsRunning.
 * Every change to the bar goes through its Dispatcher.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace AlarmDisk
{
    public class AnimateLoadingBar
    {

        private object lockObj = new object();
        private bool stop = false;

        private ProgressBar m_bar;

        public bool IsRunning { get; private set; }

        public AnimateLoadingBar(ProgressBar bar)
        {
            m_bar = bar;
            // Dispatcher.Invoke is synchronous, so the 0..40 range is in place before the
            // constructor returns, from any calling thread.
            m_bar.Dispatcher.Invoke(new ThreadStart(() =>
            {
                m_bar.Maximum = 40;
                m_bar.Minimum = 0;
                m_bar.Value = 0;
            }));

            IsRunning = false;
        }

        public void Animate()
        {
            ThreadStart animateDel = null;

            lock(lockObj)
            {
                // A call while a loop is running does nothing.
                if (m_bar != null && !IsRunning)
                {
                    IsRunning = true;
                    // Clears any earlier Stop; otherwise the new loop would exit at once.
                    this.stop = false;

                    m_bar.Dispatcher.Invoke(new ThreadStart(() =>
                    {
                        m_bar.Value = 1;
                        m_bar.Visibility = Visibility.Visible;
                    }));

                    animateDel = new ThreadStart(Animating);
                }
            }

            //went we release the lock this will begin of the conditon above is met
            if (animateDel != null)
                animateDel.BeginInvoke(FinishedAnimating, animateDel);
        }

        public void Stop()
        {
            lock (lockObj)
            {
                this.stop = true;
            }
        }

        private void Animating()
        {
            ThreadStart threadDel = null;
            while (!stop)
            {
                // The delegate is built once and reused on each tick. The value runs 1..40 and
                // then wraps to 0, so one sweep takes about 41 ticks, roughly two seconds.
                m_bar.Dispatcher.Invoke(threadDel ?? (threadDel = new ThreadStart(() =>
                {
                    if (m_bar != null)
                    {
                        if (m_bar.Value < 40)
                            m_bar.Value += 1;
                        else
                            m_bar.Value = m_bar.Minimum;
                    }
                })));
                // Stop is only seen at the next loop check, so the bar can move one more step
                // after Stop.
                Thread.Sleep(50);
            }
        }

        private void FinishedAnimating(IAsyncResult result)
        {
            var updateMethod = result.AsyncState as ThreadStart;
            // EndInvoke completes the asynchronous call and rethrows any exception thrown inside
            // Animating.
            updateMethod.EndInvoke(result);

            m_bar.Dispatcher.Invoke(new ThreadStart(() =>
            {
                m_bar.Value = m_bar.Maximum;
            }));
            Thread.Sleep(100);
            m_bar.Dispatcher.Invoke(new ThreadStart(() =>
            {
                m_bar.Visibility = Visibility.Hidden;
            }));

            // Cleared only after the bar is hidden, so an Animate call during the 100 ms pause is
            // ignored.
            IsRunning = false;
        }
    }
}
