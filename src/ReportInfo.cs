/*
 * Public report types for programming and calibration-load progress: two listener interfaces and
 * two delegates of the same shape, each taking a user_data value and an array of reports, the
 * report structs they carry, and a name/value pair for merging. A report struct names its kind in
 * Type and holds a field for every kind.
 */
namespace RALVENIX
{
    public interface IProgrammerStatus
    {
        void OnReport(uint user_data, ReportInfo[] infos);
    }

    public interface ILoadCalibrationStatus
    {
        void OnReport(uint user_data, LoadReportInfo[] infos);
    }

    public delegate void ProgramStatusCallback(uint user_data, ReportInfo[] infos);

    public delegate void LoadCalibrationStatusCallback(uint user_data, LoadReportInfo[] infos);

    public struct ReportInfo
    {
        /// <summary>
        /// The kinds are numbered upward from Null = 0 in the order declared, so Start is 1,
        /// Message is 7 and Finish is 8.
        /// </summary>
        public enum EType
        {
            Null = 0,
            Start,
            Range,
            StepIt,
            SetPos,
            OffsetIt,
            SetStep,
            Message,
            Finish,
        }

        public struct RangeInfo
        {
            public int LowerLimit;
            public int UpperLimit;
        }

        public struct MessageInfo
        {
            public enum EType
            {
                RemainTime = 0,
                SpeedInfo,
                TitleInfo,
                PopupInfo,
                DescriptionInfo,
                ModelNumber,
                SerialNumber,
                LicenseeName,
            }

            /// <summary>
            /// Inside MessageInfo, EType means MessageInfo.EType, not ReportInfo.EType.
            /// </summary>
            public EType Type;
            public string Text;
        }

        public EType Type;
        public int Start;
        public RangeInfo Range;
        public long Position;
        public long Offset;
        public int Step;
        public MessageInfo Message;
        public int Finish;
    }

    public struct LoadReportInfo
    {
        /// <summary>
        /// These kinds are numbered apart from ReportInfo.EType: Range is 1 here but 2 there, so
        /// the same number names different kinds in the two enums.
        /// </summary>
        public enum EType
        {
            Null = 0,
            Range,
            StepIt,
            SetStep,
            Message,
        }

        public struct LoadMsgInfo
        {
            public enum EType
            {
                Parameter = 0,
            }

            public EType Type;
            public string Text;
        }

        public EType Type;
        public ReportInfo.RangeInfo Range;
        public int Step;
        public LoadMsgInfo Message;
    }

    public struct MergeItem
    {
        public string Name;
        public object Value;
    }
}
