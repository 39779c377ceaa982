/*
 * Measures a waiting time whose start is the later of two dates: when the counter became active,
 * and when counting is allowed, the latter rounded up to a whole minute. Setting either date
 * recomputes the start. GetWaitTime runs from that start to the Stop time or to now, and
 * GetTimeBeforeStart counts down to the allowed date; both are clamped at zero. The Idle or
 * Counting mode changes only in Reset and Refresh, so IsCounting reflects the last Refresh.
 */
using System;

namespace VTCMobile_Core
{
    public class TimeCounter
    {
        private DateTimeOffset? DateCounterDidBecomeActive;
        private DateTimeOffset? DateCounterCanStartCounting;
        /// <summary>
        /// Null until both input dates are set; while it is null, GetWaitTime returns null and
        /// Refresh keeps the counter Idle.
        /// </summary>
        private DateTimeOffset? DateCounterDidStartCounting;
        private DateTimeOffset? DateCounterDidStopCounting;

        private enum CounterMode {
            Idle,
            Counting,
            Undefined
        }

        /// <summary>
        /// Undefined is replaced by Idle in the constructor's Reset.
        /// </summary>
        private CounterMode CurrentCounterMode = CounterMode.Undefined;


        public TimeCounter()
        {
            Reset();
        }

        public void SetDateCounterDidBecomeActive(DateTimeOffset date)
        {
            DateCounterDidBecomeActive = date;
            DateCounterDidBecomeActiveHasChanged();
        }

        public void SetDateCounterCanStartCounting(DateTimeOffset date)
        {
            // On arrondit les minutes à la minute suivante : exemple : 17h31min-10sec = on change la date en 17h32
            if (date.Second > 0) date = date.AddSeconds(60 - date.Second);

            DateCounterCanStartCounting = date;
            DateCounterCanStartCountingHasChanged();
        }

        public void Reset()
        {
            DateCounterDidBecomeActive = null;
            DateCounterCanStartCounting = null;
            DateCounterDidStartCounting = null;
            DateCounterDidStopCounting = null;
            SetCounterMode(CounterMode.Idle);
        }

        public void Start()
        {
            // Only clears the stop date, so the wait time again runs to now from the same start,
            // including any stopped span.
            DateCounterDidStopCounting = null;
        }

        public void Stop()
        {
            // Only the first Stop counts; repeated calls keep the earliest stop date until Start
            // clears it.
            if(DateCounterDidStopCounting == null) DateCounterDidStopCounting = DateTimeOffset.Now;
        }

        public void Refresh()
        {
            // Switches to Counting once now has reached the computed start.
            if (DateCounterDidStartCounting != null && DateTimeOffset.Now >= DateCounterDidStartCounting.Value)
            {
                if (CurrentCounterMode != CounterMode.Counting) SetCounterMode(CounterMode.Counting);
            }
            else
            {
                if (CurrentCounterMode != CounterMode.Idle) SetCounterMode(CounterMode.Idle);
            }
        }

        public bool IsCounting()
        {
            return CurrentCounterMode == CounterMode.Counting;
        }

        public TimeSpan? GetWaitTime()
        {
            if (DateCounterDidStartCounting != null)
            {
                var stopDate = DateCounterDidStopCounting ?? DateTimeOffset.Now;
                // Example: a start at 17:32 and a stop at 17:40 give 8 minutes; a stop at or
                // before the start gives zero.
                if (stopDate > DateCounterDidStartCounting.Value)
                {
                    return stopDate - DateCounterDidStartCounting.Value;
                }
                else
                {
                    return TimeSpan.FromSeconds(0);
                }
            }
            else
            {
                return null;
            }
        }

        public TimeSpan? GetTimeBeforeStart()
        {
            if (DateCounterCanStartCounting != null)
            {
                if (DateCounterCanStartCounting.Value > DateTimeOffset.Now)
                {
                    return DateCounterCanStartCounting.Value - DateTimeOffset.Now;
                }
                else
                {
                    return TimeSpan.FromSeconds(0);
                }
            }
            else
            {
                return null;
            }
        }

        private void DateCounterDidBecomeActiveHasChanged()
        {
            UpdateDateCounterDidStartCounting();
        }

        private void DateCounterCanStartCountingHasChanged()
        {
            UpdateDateCounterDidStartCounting();
        }

        private void UpdateDateCounterDidStartCounting()
        {
            if (DateCounterDidBecomeActive != null && DateCounterCanStartCounting != null)
            {
                // Example: active at 17:35 with counting allowed from 17:32 starts at 17:35;
                // active at 17:30 starts at 17:32. Equal dates take the active date, which is the
                // same value.
                if (DateCounterDidBecomeActive < DateCounterCanStartCounting)
                {
                    DateCounterDidStartCounting = DateCounterCanStartCounting;
                }
                else
                {
                    DateCounterDidStartCounting = DateCounterDidBecomeActive;
                }
            }
            else
            {
                DateCounterDidStartCounting = null;
            }
        }

        private void SetCounterMode(CounterMode mode)
        {
            CurrentCounterMode = mode;
        }
    }
}
