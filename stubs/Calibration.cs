// Part of the stand-in for the ECU server: calibrations loaded from a stream or a bench port, kept
// in memory, compared and upgraded.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace RALVENIX.COM
{
    public class CECUCalibrationSession : IECUCalibrationSession
    {
        public void LoadOffline(IStream stream, E_CALLOADFORMAT format, ILoadCalibrationStatus sink, uint user_data, out IECUCalibration calibration)
        {
            calibration = Load(Bench.Read(stream), sink, user_data);
        }

        public void LoadOnline(string location, ILoadCalibrationStatus sink, uint user_data, out IECUCalibration calibration)
        {
            calibration = Load(Bench.Load(location), sink, user_data);
        }

        // Load kinds as the SDK's LoadCalibrationStatusSink decodes them: 1 Range, 2 StepIt,
        // 3 SetStep, 4 Message (0 Parameter).
        static IECUCalibration Load(Ecu ecu, ILoadCalibrationStatus sink, uint user_data)
        {
            Record.Report(sink.OnReport, user_data, new Record(1, 0, ecu.Parameters.Count), new Record(3, 1));
            foreach (Parameter parameter in ecu.Parameters)
            {
                Record.Report(sink.OnReport, user_data, new Record(4, 0, text: parameter.Name), new Record(2));
            }
            return new ServerCalibration(ecu);
        }

        public void Compare(IECUCalibration reference, IECUCalibration target, uint format, out IEnumDifference differences)
        {
            List<Parameter> references = ((ServerCalibration)reference).ecu.Parameters;
            List<Parameter> targets = ((ServerCalibration)target).ecu.Parameters;
            List<S_PARAMETERDIFFERENCE> list = new List<S_PARAMETERDIFFERENCE>();
            foreach (Parameter t in targets)
            {
                Parameter r = references.Find(p => p.Name == t.Name);
                if (r == null || !r.Elements().SequenceEqual(t.Elements()))
                {
                    list.Add(Difference(r, t));
                }
            }
            foreach (Parameter r in references.Where(r => !targets.Any(t => t.Name == r.Name)))
            {
                list.Add(Difference(r, null));
            }
            differences = new DifferenceEnum(list);
        }

        // Report 1 Value, 2 Addition (target only), 3 Deletion (reference only). Elements differ by
        // value (2), or are only in the target (3 Insertion) or only in the reference (4 Removal).
        static S_PARAMETERDIFFERENCE Difference(Parameter r, Parameter t)
        {
            Parameter none = new Parameter();
            S_PARAMETERDIFFERENCE difference = new S_PARAMETERDIFFERENCE();
            difference.Name = Ecu.Text((t ?? r).Name);
            difference.Report = r == null ? 2u : t == null ? 3u : 1u;
            difference.ReferenceInfo = (r ?? none).Info();
            difference.TargetInfo = (t ?? none).Info();
            difference.DiffInfo = (t ?? r).Info();
            difference.ReferenceValue = r == null ? null : r.Read();
            difference.TargetValue = t == null ? null : t.Read();
            if (difference.Report == 1)
            {
                string[] re = r.Elements(), te = t.Elements();
                difference.DiffElementInfo = Enumerable.Range(0, System.Math.Max(re.Length, te.Length))
                    .Where(k => k >= re.Length || k >= te.Length || re[k] != te[k])
                    .Select(k => new S_ELEMENTDIFFERENCEINFO
                    {
                        ElementDiff = k >= re.Length ? 3u : k >= te.Length ? 4u : 2u,
                        RefRow = (uint)k / r.Cols,
                        RefCol = (uint)k % r.Cols,
                        TargRow = (uint)k / t.Cols,
                        TargCol = (uint)k % t.Cols,
                    }).ToArray();
                if (t.Class != ParameterClass.Text && re.Length == te.Length)
                {
                    double[] values = t.Numbers().Zip(r.Numbers(), (a, b) => a - b).ToArray();
                    difference.DifferenceValue = values.Length == 1 ? (object)values[0] : values;
                }
            }
            return difference;
        }

        public void Upgrade(IECUCalibration from, IECUCalibration to, uint options, out object report)
        {
            report = Upgrade(((ServerCalibration)from).ecu, ((ServerCalibration)to).ecu, options);
        }

        // Copies the values of the parameters in both whose class the option bits select and whose
        // element counts match; a line per parameter copied, and with VerboseReport per one left.
        internal static string Upgrade(Ecu from, Ecu to, uint options)
        {
            StringBuilder report = new StringBuilder();
            foreach (Parameter source in from.Parameters)
            {
                Parameter target = to.Parameters.Find(p => p.Name == source.Name);
                string left = target == null ? "not in the target"
                    : (options & Option(source.Class)) == 0 ? "class not selected"
                    : source.Rows * source.Cols != target.Rows * target.Cols ? "element counts differ"
                    : null;
                if (left == null)
                {
                    target.Value = source.Value;
                    report.AppendLine("Copied " + source.Name);
                }
                else if ((options & 0x80000000) != 0)
                {
                    report.AppendLine("Left " + source.Name + ": " + left);
                }
            }
            return report.ToString();
        }

        // The SDK's ECalUpgradeOptions bit that selects a class.
        static uint Option(ParameterClass parameter_class)
        {
            switch (parameter_class)
            {
                case ParameterClass.Map:
                    return 0x01;
                case ParameterClass.Table:
                    return 0x02;
                case ParameterClass.OrdArr:
                    return 0x04;
                case ParameterClass.Array:
                    return 0x10;
                case ParameterClass.Text:
                    return 0x20;
                case ParameterClass.EnumArray:
                    return 0x40;
                default:
                    return 0x08;
            }
        }
    }

    class ServerCalibration : EcuImage, IECUCalibration
    {
        internal ServerCalibration(Ecu ecu) : base(ecu)
        {
        }

        public void GetCalibrationID(out string calibration_id)
        {
            calibration_id = ecu.CalibrationID;
        }

        public void SetCalibrationID(string calibration_id)
        {
            ecu.CalibrationID = calibration_id;
        }

        public void GetComment(out string comment)
        {
            comment = ecu.Comment;
        }

        public void SetComment(string comment)
        {
            ecu.Comment = comment;
        }

        public void GetCalibrator(out string calibrator)
        {
            calibrator = ecu.Calibrator;
        }

        public void SetCalibrator(string calibrator)
        {
            ecu.Calibrator = calibrator;
        }

        public void Retrieve(out IStream stream, E_CALFORMAT format)
        {
            stream = new ServerStream(ecu.Write());
        }

        // Merges the calibration in the stream into this one as Upgrade does, and hands back the
        // report in its place.
        public void Merge(ref IStream stream, uint options)
        {
            string report = CECUCalibrationSession.Upgrade(Bench.Read(stream), ecu, options);
            stream = new ServerStream(Encoding.UTF8.GetBytes(report));
        }
    }
}
