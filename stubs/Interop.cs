// Stand-in for the ECU server's COM interop types: the interfaces, structs and enums that the SDK
// calls, in the form it calls them. The server behind them is the plain stand-in in Server.cs.
using System;
using System.Runtime.InteropServices.ComTypes;

namespace RALVENIX.COM
{
    public interface IECUServerSession
    {
        void Connect(string location, out IECUServerConnection connection);
        void OpenOffline(string software_id, uint project_id, uint[] revisions, uint count, out IECUServerDatabase database);
        void Program(string location, out IECUServerProgrammer programmer);
        void Merge(IStream stream, out IECUServerMerger merger);
        void GetVersion(out uint major, out uint minor);
        void GetPortStatus(uint port, out uint status);
        void RescanPorts(out uint num_activeports);
        void EnumPortLocations(uint configured_only, out IEnumPortLocation locations);
    }

    public interface IECUServerLicenseInfo
    {
        void GetLicenseInformation(string feature, uint timeout, out object value);
    }

    public interface IECUServerConnection
    {
        void GetConnectionStatus(uint mask, out uint status);
        void GetPort(out uint port);
        void GetPortInfo(out S_LOCATIONMAP location);
        void GetProjectID(out uint project_id);
        void GetTableRevisions(out uint[] revisions, out uint count);
        void GetCurrentDatabase(out string database);
        void GetDefaultDatabase(out string database);
        void GetProjectMaxAccess(out uint max_access);
        void GetAccessLevel(out uint access);
        void GetECUSoftwareID(out string software_id);
        void GetECUCalibrationID(out string calibration_id);
        void SetECUCalibrationID(string calibration_id);
    }

    public interface IECUServerParameter
    {
        void Read(string param, uint priority, uint max_cache_delay, uint format, out object value);
        void Write(string param, uint priority, ref object value);
    }

    public interface IECUServerMap
    {
        void Read(string param, uint priority, uint start_index, uint num_elements, uint max_cache_delay, uint format, out object value);
        void Write(string param, uint priority, uint start_index, uint num_elements, uint max_cache_delay, ref object value);
    }

    public interface IECUServerDatabase
    {
        void EnumParameters(uint storage, out IEnumParameter parameters);
        void EnumMaps(uint storage, out IEnumParameter parameters);
        void EnumParameterGroupMap(string group, out IEnumParameter parameters);
        void EnumBitsInParent(string parent, out IEnumParameter parameters);
        void EnumEnumVarPairs(string param, out IEnumEnumPair pairs);
        void EnumEnumArrPairs(string param, uint column, out IEnumEnumPair pairs);
        void EnumArrGetColHeader(string param, uint column, out string header);
        void EnumArrGetRowHeader(string param, uint row, out string header);
    }

    public interface IECUServerDatabase2
    {
        void LookupParameter(string param, out S_PARAMETERINFO info);
        void LookupExtended(string param, out S_EXTENDEDINFO info);
    }

    public interface IDiagnosticFunctionManager
    {
    }

    public interface IECUServerProgrammer
    {
        void Start(IStream stream, uint options);
        void Advise(IProgrammerStatus sink, uint user_data, out object cookie);
        void Cancel();
    }

    public interface IECUServerProgrammerModuleDefnDataMerge
    {
        void ModuleDefnDataMerge(IStream stream, uint options, out IECUServerMerger merger);
    }

    public interface IECUServerMerger
    {
        void Retrieve(out IStream stream);
        void MergeItem(S_MERGEITEM[] items, int[] results, uint count);
    }

    public interface IProgrammerStatus
    {
        void OnReport(uint user_data, uint count, IntPtr infos);
    }

    public interface ILoadCalibrationStatus
    {
        void OnReport(uint user_data, uint count, IntPtr infos);
    }

    public interface IECUCalibrationSession
    {
        void LoadOffline(IStream stream, E_CALLOADFORMAT format, ILoadCalibrationStatus sink, uint user_data, out IECUCalibration calibration);
        void LoadOnline(string location, ILoadCalibrationStatus sink, uint user_data, out IECUCalibration calibration);
        void Compare(IECUCalibration reference, IECUCalibration target, uint format, out IEnumDifference differences);
        void Upgrade(IECUCalibration from, IECUCalibration to, uint options, out object report);
    }

    public interface IECUCalibration
    {
        void GetCalibrationID(out string calibration_id);
        void SetCalibrationID(string calibration_id);
        void GetComment(out string comment);
        void SetComment(string comment);
        void GetCalibrator(out string calibrator);
        void SetCalibrator(string calibrator);
        void Retrieve(out IStream stream, E_CALFORMAT format);
        void Merge(ref IStream stream, uint options);
    }

    public interface IEnumParameter
    {
        void Next(uint count, S_PARAMETERINFO[] elements, out uint fetched);
        void Reset();
        void Clone(out IEnumParameter clone);
    }

    public interface IEnumEnumPair
    {
        void Next(uint count, S_ENUMPAIR[] elements, out uint fetched);
        void Reset();
        void Clone(out IEnumEnumPair clone);
        void GetDefault(out string enum_default);
    }

    public interface IEnumPortLocation
    {
        void Next(uint count, S_LOCATIONMAP[] elements, out uint fetched);
        void Reset();
    }

    public interface IEnumDifference
    {
        void Next(uint count, S_PARAMETERDIFFERENCE[] elements, out uint fetched);
        void Reset();
        void Clone(out IEnumDifference clone);
    }

    public struct S_PARAMETERINFO
    {
        public char[] Name;
        public char[] Group;
        public char[] Units;
        public char[] Help;
        public char[] Extra1;
        public char[] Extra2;
        public char[] Extra3;
        public char[] Parent;
        public char[] Format;
        public uint ClassID;
        public uint TypeID;
        public uint StorageID;
        public uint UpdateID;
        public uint Table;
        public uint Parameter;
        public uint Bit;
        public uint Rows;
        public uint Cols;
        public uint Mask;
        public uint Access;
    }

    public struct S_EXTENDEDINFO
    {
        public double Gain;
        public double Offset;
        public double Exponent;
        public double Min;
        public double Max;
        public double Resolution;
    }

    public struct S_ENUMPAIR
    {
        public char[] Enum;
        public uint EnumValue;
    }

    public struct S_LOCATIONMAP
    {
        public uint Type;
        public char[] Location;
        public char[] Description;
    }

    public struct S_MERGEITEM
    {
        public char[] Param;
        public object Value;
    }

    public struct S_ELEMENTDIFFERENCEINFO
    {
        public uint ElementDiff;
        public uint RefRow;
        public uint RefCol;
        public uint TargRow;
        public uint TargCol;
    }

    public struct S_PARAMETERDIFFERENCE
    {
        public char[] Name;
        public uint Report;
        public S_PARAMETERINFO ReferenceInfo;
        public S_PARAMETERINFO TargetInfo;
        public S_PARAMETERINFO DiffInfo;
        public object ReferenceValue;
        public object TargetValue;
        public object DifferenceValue;
        public S_ELEMENTDIFFERENCEINFO[] DiffElementInfo;
    }

    public enum E_CALFORMAT
    {
        CALFORMAT_DEFAULT = 0,
    }

    public enum E_CALLOADFORMAT
    {
        CALLOADFORMAT_CAL = 0,
        CALLOADFORMAT_SRZ = 1,
    }
}
