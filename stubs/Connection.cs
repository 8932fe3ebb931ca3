// Part of the stand-in for the ECU server: an ECU's values and database, as a connection to a bench
// port (writes saved to the port's file at once), an offline database, or a calibration.
using System.Linq;

namespace RALVENIX.COM
{
    class EcuImage : IECUServerParameter, IECUServerMap, IECUServerDatabase, IECUServerDatabase2
    {
        internal Ecu ecu;

        internal EcuImage(Ecu ecu)
        {
            this.ecu = ecu;
        }

        internal virtual void Changed()
        {
        }

        public void Read(string param, uint priority, uint max_cache_delay, uint format, out object value)
        {
            value = ecu.Find(param).Read();
        }

        public void Write(string param, uint priority, ref object value)
        {
            ecu.Find(param).Write(0, uint.MaxValue, value);
            Changed();
        }

        public void Read(string param, uint priority, uint start_index, uint num_elements, uint max_cache_delay, uint format, out object value)
        {
            value = ecu.Find(param).Numbers().Skip((int)start_index).Take((int)num_elements).ToArray();
        }

        public void Write(string param, uint priority, uint start_index, uint num_elements, uint max_cache_delay, ref object value)
        {
            ecu.Find(param).Write(start_index, num_elements, value);
            Changed();
        }

        public void EnumParameters(uint storage, out IEnumParameter parameters)
        {
            parameters = Infos(p => !IsMap(p) && (storage == 0 || (uint)p.Storage == storage));
        }

        public void EnumMaps(uint storage, out IEnumParameter parameters)
        {
            parameters = Infos(p => IsMap(p) && (storage == 0 || (uint)p.Storage == storage));
        }

        IEnumParameter Infos(System.Func<Parameter, bool> selected)
        {
            return new ParameterEnum(ecu.Parameters.Where(selected).Select(p => p.Info()));
        }

        static bool IsMap(Parameter parameter)
        {
            return parameter.Class == ParameterClass.Map || parameter.Class == ParameterClass.Table;
        }

        public void EnumParameterGroupMap(string group, out IEnumParameter parameters)
        {
            parameters = Infos(p => p.Group == group);
        }

        public void EnumBitsInParent(string parent, out IEnumParameter parameters)
        {
            parameters = Infos(p => p.Parent == parent);
        }

        public void EnumEnumVarPairs(string param, out IEnumEnumPair pairs)
        {
            pairs = Pairs(ecu.Find(param), 0);
        }

        public void EnumEnumArrPairs(string param, uint column, out IEnumEnumPair pairs)
        {
            pairs = Pairs(ecu.Find(param), column);
        }

        // The pairs of one column; the default is the pair named for the column's current value.
        static IEnumEnumPair Pairs(Parameter parameter, uint column)
        {
            EnumItem[] items = parameter.Enums.Where(e => e.Column == column).ToArray();
            uint value = (uint)parameter.Numbers()[column];
            string enum_default = items.Where(e => e.Value == value).Select(e => e.Name).FirstOrDefault() ?? "";
            return new EnumPairEnum(items.Select(e => new S_ENUMPAIR { Enum = Ecu.Text(e.Name), EnumValue = e.Value }), enum_default);
        }

        public void EnumArrGetColHeader(string param, uint column, out string header)
        {
            header = ecu.Find(param).ColHeaders.Split(' ')[column];
        }

        public void EnumArrGetRowHeader(string param, uint row, out string header)
        {
            header = ecu.Find(param).RowHeaders.Split(' ')[row];
        }

        public void LookupParameter(string param, out S_PARAMETERINFO info)
        {
            info = ecu.Find(param).Info();
        }

        public void LookupExtended(string param, out S_EXTENDEDINFO info)
        {
            Parameter parameter = ecu.Find(param);
            info = new S_EXTENDEDINFO { Gain = parameter.Gain, Offset = parameter.Offset, Exponent = parameter.Exponent, Min = parameter.Min, Max = parameter.Max, Resolution = parameter.Resolution };
        }
    }

    class ServerConnection : EcuImage, IECUServerConnection, IDiagnosticFunctionManager
    {
        string location;

        internal ServerConnection(string location, Ecu ecu) : base(ecu)
        {
            this.location = location;
        }

        internal override void Changed()
        {
            Bench.Save(location, ecu);
        }

        public void GetConnectionStatus(uint mask, out uint status)
        {
            status = Bench.HoldsEcu(location) ? mask & 1 : 0;
        }

        public void GetPort(out uint port)
        {
            port = (uint)System.Array.IndexOf(Bench.Locations(), location);
        }

        public void GetPortInfo(out S_LOCATIONMAP location)
        {
            location = Bench.Port(this.location);
        }

        public void GetProjectID(out uint project_id)
        {
            project_id = ecu.ProjectID;
        }

        public void GetTableRevisions(out uint[] revisions, out uint count)
        {
            revisions = ecu.Revisions.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Select(uint.Parse).ToArray();
            count = (uint)revisions.Length;
        }

        public void GetCurrentDatabase(out string database)
        {
            database = ecu.SoftwareID;
        }

        public void GetDefaultDatabase(out string database)
        {
            database = ecu.SoftwareID;
        }

        public void GetProjectMaxAccess(out uint max_access)
        {
            max_access = ecu.MaxAccess;
        }

        public void GetAccessLevel(out uint access)
        {
            access = ecu.AccessLevel;
        }

        public void GetECUSoftwareID(out string software_id)
        {
            software_id = ecu.SoftwareID;
        }

        public void GetECUCalibrationID(out string calibration_id)
        {
            calibration_id = ecu.CalibrationID;
        }

        public void SetECUCalibrationID(string calibration_id)
        {
            ecu.CalibrationID = calibration_id;
            Changed();
        }
    }
}
