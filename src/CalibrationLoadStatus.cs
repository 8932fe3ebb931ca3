/*
 * Loads calibrations offline from a stream or online from a device location, and relays native
 * load-progress callbacks to managed listeners. For each load, CalibrationSession wraps the
 * caller's status listener in a LoadCalibrationStatusSink. That sink decodes the raw native report
 * buffer into LoadReportInfo values before forwarding them. LoadCalibrationStatus is a ready-made
 * listener that raises a delegate. CalibrationLoadAsync runs either load on a worker thread,
 * collects its exceptions and exposes the result. CalibrationSession also compares and upgrades
 * calibrations through the same native session.
 */
using System;
using System.Collections.Generic;
using RALVENIX.COM;
using System.Linq;
using System.Runtime.InteropServices;

namespace RALVENIX
{
    /// <summary>
    /// A listener that only forwards each report batch to the delegate given at construction, doing
    /// nothing when no delegate is attached.
    /// </summary>
    public class LoadCalibrationStatus : ILoadCalibrationStatus
    {

        event LoadCalibrationStatusCallback OnStatus;

        public LoadCalibrationStatus ( LoadCalibrationStatusCallback callback )
        {
            OnStatus += callback;
        }

        #region ILoadCalibrationStatus Members

        public void OnReport(uint user_data, LoadReportInfo[] infos)
        {
            if (OnStatus != null)
            {
                OnStatus(user_data, infos);
            }
        }

        #endregion
    }

    /// <summary>
    /// Implements the native callback interface by decoding the raw report array and handing the
    /// result to the managed listener it wraps.
    /// </summary>
    class LoadCalibrationStatusSink : COM.ILoadCalibrationStatus
    {
        Object cookie;

        ILoadCalibrationStatus sink;

        public LoadCalibrationStatusSink ( ILoadCalibrationStatus sink )
	    {
            this.sink = sink;
	    }

        internal void SetCookie(object cookie)
        {
            this.cookie = cookie;
        }

        #region COM.ILoadCalibrationStatus Members

        /// <summary>
        /// The native side passes count fixed-size records of 520 bytes each: a 4-byte type, then a
        /// 512-byte union of limits, step, or message type plus text. Record l therefore starts at
        /// l × 520; the third record begins at byte 1040.
        /// </summary>
        public void OnReport(uint user_data, uint count, IntPtr pinfos)
        {
            int pos = 0;
            LoadReportInfo[] infos = new LoadReportInfo[count];
            int size = 4 /* type */
                + 4 /* limit or message type */
                + 512; /* text[256] */

            for (int l = 0; l < count; l++, pos += size)
            {
                // The type codes 0–4 map to Null, Range, StepIt, SetStep and Message; any other
                // code leaves the entry at its default values.
                int type = Marshal.ReadInt32(new IntPtr(pinfos.ToInt64() + pos));

                switch (type)
                {
                    case 0:
                        infos[l].Type = LoadReportInfo.EType.Null;
                        break;
                    case 1:
                        infos[l].Type = LoadReportInfo.EType.Range;
                        // The lower limit is at byte 4 and the upper at byte 8 of the record, so
                        // the upper limit shares offset 8 with where message text would begin.
                        infos[l].Range.LowerLimit = Marshal.ReadInt32(new IntPtr(pinfos.ToInt64() + pos + 4 + 0));
                        infos[l].Range.UpperLimit = Marshal.ReadInt32(new IntPtr(pinfos.ToInt64() + pos + 4 + 4));
                        break;
                    case 2:
                        infos[l].Type = LoadReportInfo.EType.StepIt;
                        break;
                    case 3:
                        infos[l].Type = LoadReportInfo.EType.SetStep;
                        infos[l].Step = Marshal.ReadInt32(new IntPtr(pinfos.ToInt64() + pos + 4));
                        break;
                    case 4:
                        infos[l].Type = LoadReportInfo.EType.Message;
                        // Every message type value, zero or otherwise, is reported as Parameter.
                        int msg_type = Marshal.ReadInt32(new IntPtr(pinfos.ToInt64() + pos + 4 + 0));

                        switch (msg_type)
                        {
                            case 0:
                                infos[l].Message.Type = LoadReportInfo.LoadMsgInfo.EType.Parameter;
                                break;
                            default:
                                infos[l].Message.Type = LoadReportInfo.LoadMsgInfo.EType.Parameter;
                                break;
                        }

                        char[] array = new char[256];
                        // Copies 256 UTF-16 characters, the full 512 bytes, starting just after
                        // the message type; all NUL characters are then removed, so a short
                        // message padded with zeros becomes its plain text.
                        Marshal.Copy(new IntPtr(pinfos.ToInt64() + pos + 8), array, 0, 256);
                        infos[l].Message.Text = new String(array.Where(c => c > '\0').ToArray());
                        break;
                    default:
                        break;
                }
            }

            sink.OnReport(user_data, infos);
        }

        #endregion

    }

    /// <summary>
    /// Runs one load on a background thread. Callers call Start, poll IsAlive until it is false,
    /// then read ExceptionList and Calibration.
    /// </summary>
    public class CalibrationLoadAsync
    {
        string location;
        System.IO.Stream stream;
        CalibrationSession.ELoadFormat format;
        ILoadCalibrationStatus statusSink;
        List<Exception> exceptionList;
        CalibrationSession calibrationSession;
        Calibration calibration;
        
        System.Threading.Thread thread;

        public CalibrationLoadAsync ( string location, CalibrationSession calSession, ILoadCalibrationStatus operationStatus )
	    {
            if (string.IsNullOrEmpty(location))
            {
                throw new ArgumentException("Port location for communications to the device must be specified", "location");
            }
            this.location = location;
            calibrationSession = calSession;
            statusSink = operationStatus;
            // The thread is created here but only runs on Start; Thread.Start may be called once,
            // so each instance performs a single load.
            thread = new System.Threading.Thread(LoadAsynchronous);
            exceptionList = new List<Exception>();
	    }

        public CalibrationLoadAsync(System.IO.Stream stream, CalibrationSession.ELoadFormat format, CalibrationSession calSession, ILoadCalibrationStatus operationStatus)
        {
            this.stream = stream;
            this.format = format;
            calibrationSession = calSession;
            statusSink = operationStatus;
            thread = new System.Threading.Thread(LoadAsynchronous);
            exceptionList = new List<Exception>();
        }

        public void Start ()
        {
            thread.Start();
        }

        /// <summary>
        /// A non-empty location selects the online load; the stream constructor leaves location
        /// null, which selects the offline load. Exceptions are stored in the list rather than
        /// escaping the thread, so a failed load leaves Calibration null and the error in
        /// ExceptionList.
        /// </summary>
        private void LoadAsynchronous()
        {
            try
            {
                if (!string.IsNullOrEmpty(location))
                {
                    calibrationSession.LoadOnline(location, statusSink, out calibration);
                }
                else
                {
                    calibrationSession.LoadOffline(stream, format, statusSink, out calibration);
                }
            }
            catch (Exception e)
            {
                exceptionList.Add(e);
            }

        }

        public bool IsAlive
        {
            get { return thread.IsAlive; }
        }

        public List<Exception> ExceptionList
        {
            get { return exceptionList; }
        }

        /// <summary>
        /// Null until the worker thread has finished a successful load.
        /// </summary>
        public Calibration Calibration
        {
            get { return calibration; }
        }

    }


    public class CalibrationSession
    {
        COM.IECUCalibrationSession calSession;

        public CalibrationSession ()
	    {
            calSession = new COM.CECUCalibrationSession();
	    }

        ~CalibrationSession()
        {
            if (calSession != null)
                Marshal.ReleaseComObject(calSession);
            calSession = null;
        }

        /// <summary>
        /// The managed stream is exposed to the native loader as an IStream. The status listener is
        /// wrapped in a new sink for this call, and the user data passed with it is always 0.
        /// </summary>
        public void LoadOffline(System.IO.Stream stream, ELoadFormat format, ILoadCalibrationStatus sink, out Calibration calibration)
        {
	        System.Runtime.InteropServices.ComTypes.IStream native_stream = new RALVENIX.Stream(stream);
	        IECUCalibration native_calibration;
            
            calSession.LoadOffline(native_stream, (E_CALLOADFORMAT)format, new LoadCalibrationStatusSink(sink), 0, out native_calibration);
        
            calibration = new Calibration(native_calibration);
        }

        public void LoadOnline(String location, ILoadCalibrationStatus sink, out Calibration calibration)
        {
            IECUCalibration native_calibration;

            calSession.LoadOnline(location, new LoadCalibrationStatusSink(sink), 0, out native_calibration);

            calibration = new Calibration(native_calibration);
        }

        /// <summary>
        /// Compares the two wrapped native calibrations; the returned sequence is lazy, and each
        /// enumeration clones the native difference enumerator.
        /// </summary>
        public IEnumerable<ParameterDifference> Compare ( Calibration referenceCalibration, Calibration targetCalibration, uint format )
        {
            IEnumDifference enum_diff = null;

            calSession.Compare(referenceCalibration.calibration, targetCalibration.calibration, format, out enum_diff);
            return new DifferencesEnumerable(enum_diff);
        }

        public enum ECalUpgradeOptions : uint
        {
            Maps = 0x00000001,
            Tables = 0x00000002,
            OrdArrays = 0x00000004,
            Parameters = 0x00000008,
            Arrays = 0x00000010,
            Text = 0x00000020,
            EnumArrays = 0x00000040,
            Comments = 0x00000080,
            Map1DInterpolation = 0x00000100,
            Map2DInterpolation = 0x00000200,
            IgnoreOrdIndex = 0x00000400,
            IgnoreUnitCheck = 0x00000800,
            PrelookkupForceArray = 0x00001000,
            VerboseReport = 0x80000000
        }

        /// <summary>
        /// Options are ECalUpgradeOptions flags combined into a uint; Maps with Tables is 0x3. The
        /// report comes back as whatever object the native upgrade produces.
        /// </summary>
        public Object Upgrade(Calibration fromCalibration, Calibration toCalibration, uint options)
        {
            Object report = null;

            calSession.Upgrade(fromCalibration.calibration, toCalibration.calibration, options, out report);
            return report;
        }

        public enum ELoadFormat
        {
            CAL = 0,
            SRZ = 1
        }
    }



}
