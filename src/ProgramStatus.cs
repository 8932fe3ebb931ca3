/*
 * Receives programmer progress reports and lets a caller block until programming finishes.
 * OnReport forwards each batch to an optional delegate, then looks for a Finish entry, stores its
 * code and sets a manual-reset event. WaitFinish waits on that event and returns the stored code.
 */
using System;
using RALVENIX.COM;
using System.Threading;

namespace RALVENIX
{
    public class ProgramStatus : IProgrammerStatus
    {

        event ProgramStatusCallback OnStatus;
        EventWaitHandle finished;
        long finish_code;

        public ProgramStatus()
        {
            finished = new EventWaitHandle(false, EventResetMode.ManualReset);
        }

        public ProgramStatus(ProgramStatusCallback callback)
        {
            finished = new EventWaitHandle(false, EventResetMode.ManualReset);

            OnStatus += callback;
        }

        #region IProgrammerStatus Members

        public void OnReport(uint user_data, ReportInfo[] infos)
        {
            if (OnStatus != null)
            {
                OnStatus(user_data, infos);
            }

            foreach(ReportInfo i in infos)
            {
                switch (i.Type)
                {
                    case ReportInfo.EType.Null:
                        break;
                    case ReportInfo.EType.Start:
                        break;
                    case ReportInfo.EType.Range:
                        break;
                    case ReportInfo.EType.StepIt:
                        break;
                    case ReportInfo.EType.SetPos:
                        break;
                    case ReportInfo.EType.OffsetIt:
                        break;
                    case ReportInfo.EType.SetStep:
                        break;
                    case ReportInfo.EType.Message:
                        break;
                    case ReportInfo.EType.Finish:
                        break;
                    default:
                        break;
                }
                if (i.Type == ReportInfo.EType.Finish)
                {
                    // The code is stored before the event is set, so a waiter released by Set
                    // reads the final value; if one batch holds several Finish entries, the last
                    // one wins.
                    finish_code = i.Finish;
                    finished.Set();
                }
            }
        }

        #endregion

        /// <summary>
        /// The event is manual-reset and never reset, so once Finish has arrived every later call
        /// returns at once with the same code.
        /// </summary>
        public long WaitFinish ()
        {
            finished.WaitOne();
            return finish_code;
        }
    }

}
