/*
 * Wraps one native calibration object for managed callers and turns its comparison results into
 * managed difference records. Calibration casts a single COM object to five interfaces and
 * forwards identification, comment, stream, parameter, map and database-lookup calls to whichever
 * interface serves them. A compare produces a native difference enumerator, which
 * DifferencesEnumerable holds. Each enumeration clones that enumerator and hands the clone to a
 * DifferencesEnumerator. That enumerator fetches one native S_PARAMETERDIFFERENCE per MoveNext and
 * converts it into a ParameterDifference, whose per-element entries become ElementDifferenceInfo
 * values.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using RALVENIX.COM;

namespace RALVENIX
{
    /// <summary>
    /// One element-level difference inside a compared array or map, giving the change kind plus the
    /// element's row and column in both the reference and the target calibration.
    /// </summary>
    public struct ElementDifferenceInfo
    {
        public enum ElementDiff
        {
            Unknown = 0,
            None = 1,
            Value = 2,
            Insertion = 3,
            Removal = 4
        }
        public ElementDiff Diff;
        public uint RefRow;
        public uint RefCol;
        public uint TargRow;
        public uint TargCol;

        /// <summary>
        /// The enum cast does not validate its input, so a native code outside 0–4 becomes an
        /// unnamed ElementDiff value rather than Unknown.
        /// </summary>
        internal ElementDifferenceInfo(RALVENIX.COM.S_ELEMENTDIFFERENCEINFO info)
        {
            Diff = (ElementDiff)info.ElementDiff;
            RefRow = info.RefRow;
            RefCol = info.RefCol;
            TargRow = info.TargRow;
            TargCol = info.TargCol;
        }
    }

    /// <summary>
    /// A managed copy of one native parameter difference: the report kind, parameter info for
    /// reference, target and difference, the three values as boxed objects, and any element-level
    /// details.
    /// </summary>
    public struct ParameterDifference
    {
        public enum EReport
        {
            Unknown = 0,
            Value = 1,
            Addition = 2,
            Deletion = 3
        }

        public string Name;
        public EReport Report;
        public ParameterInfo ReferenceParameterInfo;
        public ParameterInfo TargetParameterInfo;
        public ParameterInfo DifferenceParameterInfo;
        public Object DifferenceValue;
        public Object ReferenceValue;
        public Object TargetValue;
        public ElementDifferenceInfo[] DifferenceElementInfo;

        internal ParameterDifference ( RALVENIX.COM.S_PARAMETERDIFFERENCE diff )
	    {
            // The native name arrives as a fixed character buffer, and every NUL is dropped, not
            // only the trailing padding. A buffer holding "Rpm" followed by zeros yields "Rpm".
            Name = new string(diff.Name.Where(c => c > '\0').ToArray());
            Report = (EReport)diff.Report;
            ReferenceParameterInfo = new ParameterInfo(diff.ReferenceInfo);
            TargetParameterInfo = new ParameterInfo(diff.TargetInfo);
            DifferenceParameterInfo = new ParameterInfo(diff.DiffInfo);
            ReferenceValue = diff.ReferenceValue;
            TargetValue = diff.TargetValue;
            DifferenceValue = diff.DifferenceValue;


            // A difference with no element details gets an empty array instead of null, so callers
            // can iterate DifferenceElementInfo without a null check.
            if (diff.DiffElementInfo == null)
            {
                DifferenceElementInfo = new ElementDifferenceInfo[0];
            }
            else
            {
                DifferenceElementInfo = new ElementDifferenceInfo[diff.DiffElementInfo.Length];

                for (int i = 0; i < diff.DiffElementInfo.Length; i++)
                {
                    DifferenceElementInfo[i] = new ElementDifferenceInfo(diff.DiffElementInfo[i]);
                }
            }
	    }
    }


    /// <summary>
    /// Holds the native difference enumerator returned by a compare and serves it as IEnumerable;
    /// both interface GetEnumerator methods route to the private one.
    /// </summary>
    class DifferencesEnumerable : IEnumerable<ParameterDifference>
    {
        private IEnumDifference enum_difference = null;

        internal DifferencesEnumerable (IEnumDifference difference)
        {
            enum_difference = difference;
        }

        /// <summary>
        /// The held native enumerator is released only when this object is finalized; there is no
        /// Dispose on this class.
        /// </summary>
        ~DifferencesEnumerable()
        {
            if (enum_difference != null)
                Marshal.ReleaseComObject(enum_difference);
            enum_difference = null;
        }

        IEnumerator<ParameterDifference> IEnumerable<ParameterDifference>.GetEnumerator()
        {
            return GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Each enumeration works on a clone, so the held enumerator's position is never moved and
        /// several foreach loops can run independently. The clone is owned by the returned
        /// enumerator, which releases it.
        /// </summary>
        private DifferencesEnumerator GetEnumerator()
        {
            IEnumDifference clone_difference = null;

            enum_difference.Clone(out clone_difference);
            return new DifferencesEnumerator(clone_difference);
        }
    }

    /// <summary>
    /// Walks a cloned native difference enumerator; difference holds the most recent conversion, or
    /// null before the first fetch and after the end.
    /// </summary>
    public class DifferencesEnumerator : IEnumerator<ParameterDifference>
    {
        private IEnumDifference enum_difference = null;
        private ParameterDifference? difference = null;

        internal DifferencesEnumerator (IEnumDifference cenum_difference)
        {
            enum_difference = cenum_difference;
        }

        ~DifferencesEnumerator()
        {
            if (enum_difference != null)
                Marshal.ReleaseComObject(enum_difference);
            enum_difference = null;
        }

        /// <summary>
        /// Dispose releases the clone and clears the field, so the finalizer then has nothing left
        /// to release; MoveNext or Reset after Dispose dereferences null.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (enum_difference != null)
                Marshal.ReleaseComObject(enum_difference);
            enum_difference = null;
        }

        void System.Collections.IEnumerator.Reset()
        {
            enum_difference.Reset();
        }

        /// <summary>
        /// Asks the native enumerator for exactly one item per call. A fetch count of zero marks
        /// the end and clears the current item, so Current is empty from then on.
        /// </summary>
        bool System.Collections.IEnumerator.MoveNext()
        {
            S_PARAMETERDIFFERENCE[] native_difference = new S_PARAMETERDIFFERENCE[1];
            uint fetch_count;

            enum_difference.Next(1, native_difference, out fetch_count);
            if (fetch_count > 0)
            {
                difference = new ParameterDifference(native_difference[0]);
                return true;
            }
            else
            {
                difference = null;
                return false;
            }
        }

        Object System.Collections.IEnumerator.Current
        {
            get
            {
                // Reading Value on an empty nullable throws InvalidOperationException, so Current
                // may only be read after a MoveNext that returned true.
                return difference.Value;
            }
        }

        ParameterDifference IEnumerator<ParameterDifference>.Current
        {
            get
            {
                return difference.Value;
            }
            
        }
    }

    public class Calibration
    {
        public enum EType
        {
            MotoTune = 0
        }

        internal IECUCalibration calibration = null;
        internal IECUServerParameter parameter = null;
        internal IECUServerMap map = null;
        internal IECUServerDatabase database = null;
        internal IECUServerDatabase2 database2 = null;

        /// <summary>
        /// The same COM object is cast to each interface; a cast fails with InvalidCastException if
        /// the object lacks that interface, so construction requires all five.
        /// </summary>
        internal Calibration( IECUCalibration ccalibration )
        {
            calibration = ccalibration;
            parameter = (IECUServerParameter)ccalibration;
            map = (IECUServerMap)ccalibration;
            database2 = (IECUServerDatabase2)ccalibration;
            database = (IECUServerDatabase)ccalibration;
        }

        /// <summary>
        /// Each interface field is released separately and nulled, in reverse order of the casts,
        /// with the base calibration interface last.
        /// </summary>
        ~Calibration()
        {
            if (database2 != null)
                Marshal.ReleaseComObject(database2);
            database2 = null;
            if (database != null)
                Marshal.ReleaseComObject(database);
            database = null;
            if (map != null)
                Marshal.ReleaseComObject(map);
            map = null;
            if (parameter != null)
                Marshal.ReleaseComObject(parameter);
            parameter = null; 
            if (calibration != null)
                Marshal.ReleaseComObject(calibration);
            calibration = null;
        }

        public void GetCalibrationID(out String calibration_id)
        {
            calibration.GetCalibrationID(out calibration_id);
        }

        public void SetCalibrationID(String calibration_id)
        {
            calibration.SetCalibrationID(calibration_id);
        }

        public void GetComment(out String comment)
        {
            calibration.GetComment(out comment);
        }

        public void SetComment(String comment)
        {
            calibration.SetComment(comment);
        }

        public void GetCalibrator(out String calibrator)
        {
            calibration.GetCalibrator(out calibrator);
        }

        public void SetCalibrator(String calibrator)
        {
            calibration.SetCalibrator(calibrator);
        }

        public void GetDatabase(out Database database)
        {
            // this.database is the COM field, because the out parameter shares its name. The
            // Database shares this calibration's COM object, so its finalizer must not release it.
            database = new Database(this.database);
            GC.SuppressFinalize(database);
        }

        /// <summary>
        /// Asks the native side for the calibration in the given format. It then sizes a byte array
        /// from the stream's Stat and reads that many bytes into a new MemoryStream, so the caller
        /// receives a self-contained copy positioned at zero.
        /// </summary>
        public void Retrieve(out System.IO.Stream stream, EType type)
        {
            IStream native_stream;

            calibration.Retrieve(out native_stream, (E_CALFORMAT)type);

            System.Runtime.InteropServices.ComTypes.STATSTG stat;

            native_stream.Stat(out stat, 0);

            byte[] array = new byte[stat.cbSize];

            native_stream.Read(array, (int)stat.cbSize, IntPtr.Zero);

            stream = new MemoryStream(array);
        }

        /// <summary>
        /// The managed stream is wrapped as an IStream and passed by reference, so the native merge
        /// may replace it. Whatever stream comes back is copied into a fresh MemoryStream that
        /// replaces the caller's stream reference.
        /// </summary>
        public void Merge(ref System.IO.Stream stream, uint options)
        {
            IStream native_stream = new RALVENIX.Stream(stream);

            calibration.Merge(ref native_stream, options);

            System.Runtime.InteropServices.ComTypes.STATSTG stat;

            native_stream.Stat(out stat, 0);

            byte[] array = new byte[stat.cbSize];

            native_stream.Read(array, (int)stat.cbSize, IntPtr.Zero);

            stream = new MemoryStream(array);
        }

        public void Read(String param, uint priority, uint max_cache_delay, uint format, out Object value)
        {
            parameter.Read(param, priority, max_cache_delay, format, out value);
        }

        public void Write(String param, uint priority, Object value)
        {
            parameter.Write(param, priority, ref value);
        }

        /// <summary>
        /// These overloads take an element window, start_index plus num_elements, and go through
        /// the map interface; the shorter Read and Write address a whole parameter through the
        /// parameter interface.
        /// </summary>
        public void Read ( String param, uint priority, uint start_index, uint num_elements, uint max_cache_delay, uint format, out Object value )
        {
            map.Read(param, priority, start_index, num_elements, max_cache_delay, format, out value);
        }

        public void Write(String param, uint priority, uint start_index, uint num_elements, uint max_cache_delay, Object value)
        {
            map.Write(param, priority, start_index, num_elements, max_cache_delay, ref value);
        }

        /// <summary>
        /// Looks the name up through the second database interface and converts the native
        /// structure into a managed ParameterInfo.
        /// </summary>
        public void LookupParameter ( string param, out ParameterInfo info )
        {           
            COM.S_PARAMETERINFO native_info = new S_PARAMETERINFO();
            database2.LookupParameter(param, out native_info);
            info = new ParameterInfo(native_info);
        }
        
    }
}
