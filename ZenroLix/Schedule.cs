using System;
using System.Runtime.CompilerServices;

namespace ZenroLix
{
    /// <summary>
    /// Represents a schedule when running a process every X time
    /// </summary>
    public class Schedule : Loggable
    {
        public Schedule() { }

        private DateTime atDate;
        /// <summary>
        /// The date/time when the process will run 
        /// </summary>
        public DateTime AtDate
        {
            get { return this.atDate; }
            set { this.atDate = value; }
        }

        private Recursion recursion;
        /// <summary>
        /// How often should the process run? 
        /// </summary>
        public Recursion Recursion
        {
            get { return this.recursion; }
            set { this.recursion = value; }
        }

        private string recursionData;
        /// <summary>
        /// Any additional data about recursion
        /// </summary>
        public string RecursionData
        {
            get { return this.recursionData; }
            set { this.recursionData = value; }
        }

        /// <summary>
        /// Is the process ready to run?
        /// </summary>
        /// <returns>True if the process is ready</returns>
        public bool IsReadyToRun()
        {
            // Compares against local time; an unset AtDate is DateTime.MinValue and so is always
            // ready.
            return this.atDate <= DateTime.Now;
        }

        /// <summary>
        /// Make sure the process will run again
        /// </summary>
        /// <returns>A result depending on the success state of operation</returns>
        public RescheduleResult Reschedule()
        {
            try
            {
                // does it recurs?
                if (this.recursion == Recursion.None)
                {
                    // AtDate is left unchanged but the result is rescheduled, so a schedule that
                    // is already due stays ready.
                    return RescheduleResult.rescheduled;
                }
                else if (this.recursion == Recursion.Once)
                {
                    // AtDate is left as it is; the caller is told no further run follows.
                    return RescheduleResult.noMoreInstance;
                }
                else
                {
                    TimeSpan span = new TimeSpan();
                    Int32 offset = 0;

                    // get a number from recursion data string
                    try
                    {
                        // RecursionData must be an integer string. Null converts to 0, which gives
                        // a zero span and makes AtDate now. Non-numeric or too-large text returns
                        // error.
                        offset = Convert.ToInt32(this.recursionData);
                    }
                    catch (Exception e)
                    {
                        GalleniaEventLog.LogError(e, GalleniaEventLog.EventLogLevel.normal);
                        return RescheduleResult.error;
                    }

                    // calculate a time delta
                    switch (this.recursion)
                    {
                        case Recursion.PerMinute:
                            span = new TimeSpan(0, offset, 0);
                            break;
                        case Recursion.Hourly:
                            span = new TimeSpan(offset, 0, 0);
                            break;
                        case Recursion.Daily:
                            span = new TimeSpan(offset, 0, 0, 0);
                            break;
                        case Recursion.Weekly:
                            // Weeks are counted as days, e.g. offset 2 gives 14 days. An
                            // out-of-range span throws, and the outer catch reports error.
                            span = new TimeSpan((offset * 7), 0, 0, 0);
                            break;
                        default:
                            // Any recursion value not listed above is reported as error.
                            return RescheduleResult.error;
                    }

                    // The next run counts from now, not from the old AtDate. For example, Hourly
                    // with offset 3 run at 10:20 next runs at 13:20.
                    this.atDate = DateTime.Now + span;
                    return RescheduleResult.rescheduled;
                }
            }
            catch (Exception schedEx)
            {
                GalleniaEventLog.LogError(schedEx);
                return RescheduleResult.error;
            }
        }

        
    }
}
