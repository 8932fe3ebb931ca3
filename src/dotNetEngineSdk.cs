/*
 * Wraps a COM engine server API in managed classes. A Session creates the server object and hands
 * out Connection, Database, Programmer and Merger objects; Connection and Database each hold
 * several COM interfaces obtained by casting one returned object. Fixed-size structures from COM
 * become managed structs: their NUL-padded char buffers are cut or stripped, and their numeric IDs
 * are cast to enums. COM enumerators are exposed as IEnumerable by cloning or re-requesting an
 * enumerator for each foreach and fetching one element per MoveNext. Stream adapts a
 * System.IO.Stream to IStream for Merge, and StatusSink decodes raw progress records for a managed
 * callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace RALVENIX
{
    #region Interface Structures

    /// <summary>
    /// Managed copy of one COM parameter record, built only through the internal constructor from
    /// COM.S_PARAMETERINFO; the text fields hold the buffer contents up to the first NUL.
    /// </summary>
    public struct ParameterInfo
    {
        public string Name;
        public string Group;
        public string Units;
        public string Help;
        public string Extra1;
        public string Extra2;
        public string Extra3;
        public string Parent;
        public string Format;

        public EClass Class;
        public EType Type;
        public EStorage Storage;
        public EUpdate Update;

        public uint Table;
        public uint Parameter;
        public uint Bit;
        public uint Rows;
        public uint Cols;
        public uint Mask;
        public uint Access;

        /// <summary>
        /// Member values start at 0 and follow declaration order because the constructor casts the
        /// COM ClassID straight to this enum, so inserting or reordering members changes which COM
        /// ID maps to which name.
        /// </summary>
        public enum EClass
        {
            None = 0,
            Var,
            VarOffset,
            BitVar,
            FBitVar,
            Bit,
            OrdArr,
            Map,
            Table,
            Array,
            EnumVar,
            Text,
            EnumDec,
            EnumArray,
        }

        /// <summary>
        /// Values are positional for the same reason as EClass: TypeID is cast directly, so the
        /// order of members is the mapping.
        /// </summary>
        public enum EType
        {
            None = 0,
            UInt1,
            UInt2,
            UInt3,
            UInt4,
            SInt1,
            SInt2,
            SInt3,
            SInt4,
            Real4,
            Real8,
            TxtChar,
            GroupMap,
        }

        /// <summary>
        /// Cast from StorageID here, and cast back to uint when Database.EnumParameters and
        /// EnumMaps pass a storage filter to COM, so the numbering must match the server in both
        /// directions.
        /// </summary>
        public enum EStorage
        {
            None = 0,
            Code,
            Ram,
            EE,
            Flash
        }

        /// <summary>
        /// Cast directly from UpdateID, so member order must stay aligned with the server's
        /// numbering.
        /// </summary>
        public enum EUpdate
        {
            None = 0,
            Background,
            AngleUpdate,
            OneMs,
            HundredMs,
            Second,
            Minute,
            Once,
            Remote,
        }

        /// <summary>
        /// Each char buffer is cut at its first NUL: for a Name buffer of R, P, M, NUL and more,
        /// IndexOf returns 3, Take(3) keeps R, P, M, and Name becomes "RPM".
        /// </summary>
        internal ParameterInfo(COM.S_PARAMETERINFO info)
        {
            Name = new string(info.Name.Take(Array.IndexOf(info.Name, '\0')).ToArray());
            Group = new string(info.Group.Take(Array.IndexOf(info.Group, '\0')).ToArray());
            Units = new string(info.Units.Take(Array.IndexOf(info.Units, '\0')).ToArray());
            Help = new string(info.Help.Take(Array.IndexOf(info.Help, '\0')).ToArray());
            Extra1 = new string(info.Extra1.Take(Array.IndexOf(info.Extra1, '\0')).ToArray());
            Extra2 = new string(info.Extra2.Take(Array.IndexOf(info.Extra2, '\0')).ToArray());
            Extra3 = new string(info.Extra3.Take(Array.IndexOf(info.Extra3, '\0')).ToArray());
            Parent = new string(info.Parent.Take(Array.IndexOf(info.Parent, '\0')).ToArray());
            Format = new string(info.Format.Take(Array.IndexOf(info.Format, '\0')).ToArray());

            // C# allows casting any integer to an enum, so an ID with no matching member is kept
            // as an unnamed enum value rather than raising an error.
            Class = (EClass)info.ClassID;
            Type = (EType)info.TypeID;
            Storage = (EStorage)info.StorageID;
            Update = (EUpdate)info.UpdateID;

            // The numeric fields are copied unchanged from the COM record with no conversion or
            // range checks.
            Table = info.Table;
            Parameter = info.Parameter;
            Bit = info.Bit;
            Rows = info.Rows;
            Cols = info.Cols;
            Mask = info.Mask;
            Access = info.Access;
        }
    }

    /// <summary>
    /// Managed copy of COM.S_EXTENDEDINFO; the constructor copies all six doubles field for field.
    /// </summary>
    public struct ExtendedInfo
    {
        public double Gain;
        public double Offset;
        public double Exponent;
        public double Min;
        public double Max;
        public double Resolution;

        internal ExtendedInfo(COM.S_EXTENDEDINFO info)
        {
            Gain = info.Gain;
            Offset = info.Offset;
            Exponent = info.Exponent;
            Min = info.Min;
            Max = info.Max;
            Resolution = info.Resolution;
        }
    }

    public struct EnumPair
    {
        public string Enum;
        public uint EnumValue;

        /// <summary>
        /// The enum text is cut at the first NUL in the same way as the ParameterInfo strings.
        /// </summary>
        internal EnumPair(COM.S_ENUMPAIR pair)
        {
            Enum = new string(pair.Enum.Take(Array.IndexOf(pair.Enum, '\0')).ToArray());
            EnumValue = pair.EnumValue;
        }
    }

    #endregion

    /// <summary>
    /// Entry point: owns the server session object and a second interface cast from it, and every
    /// other wrapper in this file is reached through its methods.
    /// </summary>
    public class Session
    {
        COM.IECUServerSession session;
        COM.IECUServerLicenseInfo license;

        public Session()
        {
            // The license interface is a cast of the same COM object, so both fields refer to one
            // server session.
            session = (COM.IECUServerSession)new COM.CECUServerSession();
            license = (COM.IECUServerLicenseInfo)session;
        }

        /// <summary>
        /// Runs Close if the caller never did; Close nulls its fields, so an earlier explicit Close
        /// makes this a no-op.
        /// </summary>
        ~Session()
        {
            Close();
        }

        /// <summary>
        /// Releases the license interface before the session it was cast from, then nulls both
        /// fields; after Close, every other Session method throws NullReferenceException because it
        /// dereferences the null session or license.
        /// </summary>
        public void Close()
        {
            if (license != null)
            {
                Marshal.ReleaseComObject(license);
            }
            license = null;

            if (session != null)
            {
                Marshal.ReleaseComObject(session);
            }
            session = null;
        }

        /// <summary>
        /// The returned Connection takes ownership of the COM connection and releases it in its own
        /// Close.
        /// </summary>
        public void Connect(string location, out Connection connection)
        {
            COM.IECUServerConnection cconnection;
            session.Connect(location, out cconnection);
            connection = new Connection(cconnection);
        }

        /// <summary>
        /// The COM call returns a VARIANT as object, and the cast to string throws
        /// InvalidCastException if the server returns any other type.
        /// </summary>
        public void GetLicenseInformation(string feature, uint timeout, out string svalue)
        {
            object value;
            license.GetLicenseInformation(feature, timeout, out value);
            svalue = (string)value;
        }

        /// <summary>
        /// The revision count is taken from the array, so revisions must not be null;
        /// Enumerable.Count throws ArgumentNullException for null. An empty array passes a count of
        /// 0.
        /// </summary>
        public void OpenOffline(string software_id, uint project_id, uint[] revisions, out Database database)
        {
            COM.IECUServerDatabase cdatabase;
            session.OpenOffline(software_id, project_id, revisions, (uint)revisions.Count(), out cdatabase);
            database = new Database(cdatabase);
        }

        public void Program(string location, out Programmer programmer)
        {
            COM.IECUServerProgrammer cprogrammer;
            session.Program(location, out cprogrammer);
            programmer = new Programmer(cprogrammer);
        }

        /// <summary>
        /// The caller's stream is wrapped in the IStream adapter below, so the server reads it
        /// through Stream.Read and Stream.Seek; it must stay open while the merge uses it.
        /// </summary>
        public void Merge(System.IO.Stream stream, out Merger merger)
        {
            IStream cstream = new RALVENIX.Stream(stream);
            COM.IECUServerMerger cmerger;
            session.Merge(cstream, out cmerger);
            merger = new Merger(cmerger);
        }

        public void GetVersion(out uint major, out uint minor)
        {
            session.GetVersion(out major, out minor);
        }

        public void GetPortStatus(uint port, out uint status)
        {
            session.GetPortStatus(port, out status);
        }

        public void RescanPorts(out uint num_activeports)
        {
            session.RescanPorts(out num_activeports);
        }

        /// <summary>
        /// Nothing is queried here; each foreach over the result calls EnumPortLocations again, so
        /// every enumeration sees the ports as they are at that moment.
        /// </summary>
        public System.Collections.Generic.IEnumerable<PortLocation> EnumPorts(bool configured_only)
        {
            return new PortEnumerable(session, configured_only);
        }
    }

    /// <summary>
    /// Holds one COM enumerator that it never advances itself; each enumeration works on a clone,
    /// so the same sequence can be iterated more than once.
    /// </summary>
    internal class EnumPairEnumerable : System.Collections.Generic.IEnumerable<EnumPair>
    {
        COM.IEnumEnumPair enum_enumpair;

        internal EnumPairEnumerable(COM.IEnumEnumPair pair)
        {
            enum_enumpair = pair;
        }

        /// <summary>
        /// Releases the held enumerator; clones handed to EnumPairEnumerator are released
        /// separately by that class.
        /// </summary>
        ~EnumPairEnumerable()
        {
            if (enum_enumpair != null)
            {
                Marshal.ReleaseComObject(enum_enumpair);
            }
            enum_enumpair = null;
        }

        /// <summary>
        /// Cloning gives each enumeration its own cursor, starting from the position of the held
        /// enumerator, which this class never moves.
        /// </summary>
        EnumPairEnumerator GetEnumerator()
        {
            COM.IEnumEnumPair cenum_enumpair;
            enum_enumpair.Clone(out cenum_enumpair);
            return new EnumPairEnumerator(cenum_enumpair);
        }

        /// <summary>
        /// Both explicit interface implementations forward to the private method that returns the
        /// concrete enumerator type.
        /// </summary>
        System.Collections.Generic.IEnumerator<EnumPair> System.Collections.Generic.IEnumerable<EnumPair>.GetEnumerator()
        {
            return GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

    }

    /// <summary>
    /// Pulls EnumPair values one at a time from a cloned COM enumerator and owns that clone.
    /// </summary>
    public class EnumPairEnumerator : System.Collections.Generic.IEnumerator<EnumPair>
    {
        COM.IEnumEnumPair enum_enumpair;
        /// <summary>
        /// Null before the first MoveNext and after MoveNext returns false; Current reads .Value,
        /// which throws InvalidOperationException in those states.
        /// </summary>
        EnumPair? enumPair;

        internal EnumPairEnumerator(COM.IEnumEnumPair cenum_enumpair)
        {
            enum_enumpair = cenum_enumpair;
        }

        /// <summary>
        /// Dispose nulls the field, so if Dispose already ran this finalizer finds null and does
        /// not release a second time.
        /// </summary>
        ~EnumPairEnumerator()
        {
            if (enum_enumpair != null)
            {
                Marshal.ReleaseComObject(enum_enumpair);
            }
            enum_enumpair = null;
        }

        /// <summary>
        /// foreach calls this when the loop ends; after it, Reset and MoveNext throw
        /// NullReferenceException because the field is null.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (enum_enumpair != null)
            {
                Marshal.ReleaseComObject(enum_enumpair);
            }
            enum_enumpair = null;
        }

        void IEnumerator.Reset()
        {
            enum_enumpair.Reset();
        }

        /// <summary>
        /// Asks COM for one element per call; a fetched count of 0 marks the end of the sequence.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            COM.S_ENUMPAIR[] element = new COM.S_ENUMPAIR[1];
            uint fetched;
            enum_enumpair.Next(1, element, out fetched);
            if (fetched > 0)
            {
                enumPair = new EnumPair(element[0]);
                return true;
            }
            else
            {
                enumPair = null;
                return false;
            }
        }

        object IEnumerator.Current { get { return enumPair.Value; } }
        EnumPair System.Collections.Generic.IEnumerator<EnumPair>.Current { get { return enumPair.Value; } }

        /// <summary>
        /// After Dispose the COM enumerator is gone, so this returns an empty string instead of
        /// calling COM.
        /// </summary>
        public void GetDefault(out string enum_default)
        {
            if (enum_enumpair != null)
            {
                enum_enumpair.GetDefault(out enum_default);
            }
            else
            {
                enum_default = string.Empty;
            }
        }
    }

    /// <summary>
    /// Same clone-per-enumeration scheme as EnumPairEnumerable, for parameter records.
    /// </summary>
    internal class ParameterInfoEnumerable : System.Collections.Generic.IEnumerable<ParameterInfo>
    {
        COM.IEnumParameter enum_parameter;

        internal ParameterInfoEnumerable(COM.IEnumParameter parameter)
        {
            enum_parameter = parameter;
        }

        ~ParameterInfoEnumerable()
        {
            if (enum_parameter != null)
            {
                Marshal.ReleaseComObject(enum_parameter);
            }
            enum_parameter = null;
        }

        ParameterInfoEnumerator GetEnumerator()
        {
            COM.IEnumParameter cenum_parameter;
            enum_parameter.Clone(out cenum_parameter);
            return new ParameterInfoEnumerator(cenum_parameter);
        }

        System.Collections.Generic.IEnumerator<ParameterInfo> System.Collections.Generic.IEnumerable<ParameterInfo>.GetEnumerator()
        {
            return GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

    }

    /// <summary>
    /// Same fetch-one-per-MoveNext and release-on-Dispose pattern as EnumPairEnumerator, yielding
    /// ParameterInfo values.
    /// </summary>
    public class ParameterInfoEnumerator : System.Collections.Generic.IEnumerator<ParameterInfo>
    {
        COM.IEnumParameter enum_parameter;
        /// <summary>
        /// Null outside a successful MoveNext, so Current throws InvalidOperationException before
        /// the first move or after the end.
        /// </summary>
        ParameterInfo? parameterInfo;

        internal ParameterInfoEnumerator(COM.IEnumParameter cenum_parameter)
        {
            enum_parameter = cenum_parameter;
        }

        ~ParameterInfoEnumerator()
        {
            if (enum_parameter != null)
            {
                Marshal.ReleaseComObject(enum_parameter);
            }
            enum_parameter = null;
        }

        void IDisposable.Dispose()
        {
            if (enum_parameter != null)
            {
                Marshal.ReleaseComObject(enum_parameter);
            }
            enum_parameter = null;
        }

        void IEnumerator.Reset()
        {
            enum_parameter.Reset();
        }

        /// <summary>
        /// Each call marshals one COM.S_PARAMETERINFO into a one-element array and converts it
        /// through the ParameterInfo constructor.
        /// </summary>
        bool IEnumerator.MoveNext()
        {
            COM.S_PARAMETERINFO[] element = new COM.S_PARAMETERINFO[1];
            uint fetched;
            enum_parameter.Next(1, element, out fetched);
            if (fetched > 0)
            {
                parameterInfo = new ParameterInfo(element[0]);
                return true;
            }
            else
            {
                parameterInfo = null;
                return false;
            }
        }

        object IEnumerator.Current { get { return parameterInfo.Value; } }
        ParameterInfo System.Collections.Generic.IEnumerator<ParameterInfo>.Current { get { return parameterInfo.Value; } }
    }

    /// <summary>
    /// Wraps a server database through two interfaces on one COM object: the enumeration methods
    /// use the first and the Lookup methods use the second.
    /// </summary>
    public class Database
    {
        COM.IECUServerDatabase database;
        COM.IECUServerDatabase2 database2;

        internal Database(COM.IECUServerDatabase cdatabase)
        {
            database = cdatabase;
            // A cast of the same object rather than a separate query result, so the two fields
            // share one server database.
            database2 = (COM.IECUServerDatabase2)database;
        }

        /// <summary>
        /// Releases both interface fields. Connection.GetCurrentDatabaseObject suppresses this
        /// finalizer for the instance it creates, because that object belongs to the Connection.
        /// </summary>
        ~Database()
        {
            if (database != null)
            {
                Marshal.ReleaseComObject(database);
            }
            database = null;

            if (database2 != null)
            {
                Marshal.ReleaseComObject(database2);
            }
            database2 = null;
        }

        /// <summary>
        /// The enum is cast to uint for COM, so the numeric value of each EStorage member is what
        /// the server receives.
        /// </summary>
        public System.Collections.Generic.IEnumerable<ParameterInfo> EnumParameters(ParameterInfo.EStorage storage)
        {
            COM.IEnumParameter cenum_parameter;
            database.EnumParameters((uint)storage, out cenum_parameter);
            return new ParameterInfoEnumerable(cenum_parameter);
        }

        public System.Collections.Generic.IEnumerable<ParameterInfo> EnumMaps(ParameterInfo.EStorage storage)
        {
            COM.IEnumParameter cenum_parameter;
            database.EnumMaps((uint)storage, out cenum_parameter);
            return new ParameterInfoEnumerable(cenum_parameter);
        }

        public System.Collections.Generic.IEnumerable<ParameterInfo> EnumParameterGroupMap(string parameterGroup)
        {
            COM.IEnumParameter cenum_parameter;
            database.EnumParameterGroupMap(parameterGroup, out cenum_parameter);
            return new ParameterInfoEnumerable(cenum_parameter);
        }

        public System.Collections.Generic.IEnumerable<ParameterInfo> EnumBitsInParent(string parentParam)
        {
            COM.IEnumParameter cenum_parameter;
            database.EnumBitsInParent(parentParam, out cenum_parameter);
            return new ParameterInfoEnumerable(cenum_parameter);
        }

        /// <summary>
        /// Each returned sequence owns a fresh COM enumerator and releases it when finalized.
        /// </summary>
        public System.Collections.Generic.IEnumerable<EnumPair> EnumEnumVarPairs(string enumParam)
        {
            COM.IEnumEnumPair enumEnumPair;
            database.EnumEnumVarPairs(enumParam, out enumEnumPair);
            return new EnumPairEnumerable(enumEnumPair);
        }

        /// <summary>
        /// columnIdx selects which column of the enum array parameter the pairs are listed for.
        /// </summary>
        public System.Collections.Generic.IEnumerable<EnumPair> EnumEnumArrPairs(string enumArrParam, uint columnIdx)
        {
            COM.IEnumEnumPair enumEnumPair;
            database.EnumEnumArrPairs(enumArrParam, columnIdx, out enumEnumPair);
            return new EnumPairEnumerable(enumEnumPair);
        }

        public string EnumArrGetColHeader(string enumArrParam, uint columnIdx)
        {
            string str;
            database.EnumArrGetColHeader(enumArrParam, columnIdx, out str);
            return str;
        }

        public string EnumArrGetRowHeader(string enumArrParam, uint rowIdx)
        {
            string str;
            database.EnumArrGetRowHeader(enumArrParam, rowIdx, out str);
            return str;
        }

        /// <summary>
        /// Goes through the second interface; the record is converted so that text fields end at
        /// the first NUL.
        /// </summary>
        public void LookupParameter(string param, out ParameterInfo info)
        {
            COM.S_PARAMETERINFO cinfo = new COM.S_PARAMETERINFO();
            database2.LookupParameter(param, out cinfo);
            info = new ParameterInfo(cinfo);
        }

        public void LookupExtended(string param, out ExtendedInfo info)
        {
            COM.S_EXTENDEDINFO einfo = new COM.S_EXTENDEDINFO();
            database2.LookupExtended(param, out einfo);
            info = new ExtendedInfo(einfo);
        }

    }

    internal class PortEnumerable : System.Collections.Generic.IEnumerable<PortLocation>
    {
        bool configured_only;
        // Borrowed from the Session that handed it in, which releases it in Close.
        COM.IECUServerSession session;

        internal PortEnumerable(COM.IECUServerSession session, bool configured_only)
        {
            this.configured_only = configured_only;
            this.session = session;
        }

        /// <summary>
        /// Each call issues a new EnumPortLocations request, passing configured_only as 1 or 0,
        /// instead of cloning a stored enumerator.
        /// </summary>
        PortsEnumerator GetEnumerator()
        {
            COM.IEnumPortLocation cenum_portlocation;
            session.EnumPortLocations(configured_only ? 1u : 0u, out cenum_portlocation);
            return new PortsEnumerator(cenum_portlocation);
        }

        System.Collections.Generic.IEnumerator<PortLocation> System.Collections.Generic.IEnumerable<PortLocation>.GetEnumerator()
        {
            return GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

    }

    /// <summary>
    /// Port record; Type is copied as a raw uint with no enum mapping.
    /// </summary>
    public struct PortLocation
    {
        public uint Type;
        public string Location;
        public string Description;

        internal PortLocation(COM.S_LOCATIONMAP loc)
        {
            Type = loc.Type;
            // Every NUL is removed rather than cutting at the first one, so characters that follow
            // a NUL in the buffer are kept and joined on.
            Location = new string(loc.Location.Where(c => c > '\0').ToArray());
            Description = new string(loc.Description.Where(c => c > '\0').ToArray());
        }
    }

    /// <summary>
    /// Same one-element-per-MoveNext pattern as the other enumerators, converting COM.S_LOCATIONMAP
    /// records into PortLocation.
    /// </summary>
    public class PortsEnumerator : System.Collections.Generic.IEnumerator<PortLocation>
    {
        COM.IEnumPortLocation enum_portlocation;
        PortLocation? location;

        internal PortsEnumerator(COM.IEnumPortLocation cenum_portlocation)
        {
            enum_portlocation = cenum_portlocation;
        }

        ~PortsEnumerator()
        {
            if (enum_portlocation != null)
            {
                Marshal.ReleaseComObject(enum_portlocation);
            }
            enum_portlocation = null;
        }

        /// <summary>
        /// Releasing here and nulling the field also turns the finalizer into a no-op.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (enum_portlocation != null)
            {
                Marshal.ReleaseComObject(enum_portlocation);
            }
            enum_portlocation = null;
        }

        void IEnumerator.Reset()
        {
            enum_portlocation.Reset();
        }

        bool IEnumerator.MoveNext()
        {
            COM.S_LOCATIONMAP[] element = new COM.S_LOCATIONMAP[1];
            uint fetched;
            enum_portlocation.Next(1, element, out fetched);
            if (fetched > 0)
            {
                location = new PortLocation(element[0]);
                return true;
            }
            else
            {
                location = null;
                return false;
            }
        }

        object IEnumerator.Current { get { return location.Value; } }
        PortLocation System.Collections.Generic.IEnumerator<PortLocation>.Current { get { return location.Value; } }
    }

    /// <summary>
    /// Live connection to a unit: a single COM object cast to six interfaces, each used for a
    /// different group of calls.
    /// </summary>
    public class Connection
    {
        public struct Location
        {
            public string location;
            public string description;
        }

        COM.IECUServerConnection connection;
        COM.IECUServerParameter parameter;
        COM.IECUServerMap map;
        COM.IECUServerDatabase database;
        COM.IECUServerDatabase2 database2;
        COM.IDiagnosticFunctionManager diagnostic;

        /// <summary>
        /// All six fields refer to the same COM object through different interface casts; Database
        /// objects from GetCurrentDatabaseObject share the database field.
        /// </summary>
        internal Connection(COM.IECUServerConnection connection)
        {
            this.connection = connection;
            parameter = (COM.IECUServerParameter)connection;
            map = (COM.IECUServerMap)connection;
            database2 = (COM.IECUServerDatabase2)connection;
            database = (COM.IECUServerDatabase)connection;
            diagnostic = (COM.IDiagnosticFunctionManager)connection;
        }

        ~Connection()
        {
            Close();
        }

        /// <summary>
        /// Releases each interface field in turn and nulls it, so calling Close again, including
        /// from the finalizer, does nothing; any Database obtained from GetCurrentDatabaseObject
        /// stops working after this.
        /// </summary>
        public void Close()
        {
            if (diagnostic != null)
            {
                Marshal.ReleaseComObject(diagnostic);
            }
            diagnostic = null;

            if (database != null)
            {
                Marshal.ReleaseComObject(database);
            }
            database = null;

            if (database2 != null)
            {
                Marshal.ReleaseComObject(database2);
            }
            database2 = null;

            if (map != null)
            {
                Marshal.ReleaseComObject(map);
            }
            map = null;

            if (parameter != null)
            {
                Marshal.ReleaseComObject(parameter);
            }
            parameter = null;

            if (connection != null)
            {
                Marshal.ReleaseComObject(connection);
            }
            connection = null;
        }

        /// <summary>
        /// mask selects which status bits the server reports; the result is returned unchanged.
        /// </summary>
        public void GetStatus(uint mask, out uint status)
        {
            connection.GetConnectionStatus(mask, out status);
        }

        public void GetPort(out uint port)
        {
            connection.GetPort(out port);
        }
        
        /// <summary>
        /// The port record is converted with the same NUL stripping as the port enumeration.
        /// </summary>
        public void GetPortInfo(out PortLocation location)
        {
            COM.S_LOCATIONMAP clocation;
            connection.GetPortInfo(out clocation);
            location = new PortLocation(clocation);
        }

        public void GetProjectId(out uint project_id)
        {
            connection.GetProjectID(out project_id);
        }

        /// <summary>
        /// The server supplies both the array and its count; the count is read and not used
        /// further, so callers use the array length.
        /// </summary>
        public void GetTableRevisions(out uint[] revisions)
        {
            uint count;
            connection.GetTableRevisions(out revisions, out count);
        }

        public void GetCurrentDatabase(out string database)
        {
            connection.GetCurrentDatabase(out database);
        }

        /// <summary>
        /// The Database shares this connection's COM object, which Close releases, so its finalizer
        /// must not release it too.
        /// </summary>
        public void GetCurrentDatabaseObject(out Database database)
        {
            database = new Database(this.database);
            GC.SuppressFinalize(database);
        }

        public void GetDefaultDatabase(out string database)
        {
            connection.GetDefaultDatabase(out database);
        }

        public void GetProjectMaxAccess(out uint max_access)
        {
            connection.GetProjectMaxAccess(out max_access);
        }
        public void GetAccessLevel(out uint access)
        {
            connection.GetAccessLevel(out access);
        }

        public void GetECUSoftwareID(out string software_id)
        {
            connection.GetECUSoftwareID(out software_id);
        }

        public void GetECUCalibrationID(out string calibration_id)
        {
            connection.GetECUCalibrationID(out calibration_id);
        }

        public void SetECUCalibrationID(string calibration_id)
        {
            connection.SetECUCalibrationID(calibration_id);
        }

        /// <summary>
        /// Scalar read through the parameter interface; the overload with start_index and
        /// num_elements reads a range through the map interface instead.
        /// </summary>
        public void Read(string param, uint priority, uint max_cache_delay, uint format, out object value)
        {
            parameter.Read(param, priority, max_cache_delay, format, out value);
        }

        /// <summary>
        /// COM declares the value as a by-ref VARIANT, so a local copy of the argument is passed by
        /// reference.
        /// </summary>
        public void Write(string param, uint priority, object value)
        {
            parameter.Write(param, priority, ref value);
        }

        /// <summary>
        /// Reads num_elements elements from start_index of a map or array parameter.
        /// </summary>
        public void Read(string param, uint priority, uint start_index, uint num_elements, uint max_cache_delay, uint format, out object value)
        {
            map.Read(param, priority, start_index, num_elements, max_cache_delay, format, out value);
        }

        /// <summary>
        /// Range write through the map interface; like the scalar Write, the value is passed by
        /// reference to satisfy the COM signature.
        /// </summary>
        public void Write(string param, uint priority, uint start_index, uint num_elements, uint max_cache_delay, object value)
        {
            map.Write(param, priority, start_index, num_elements, max_cache_delay, ref value);
        }

        /// <summary>
        /// Same lookup as Database.LookupParameter, made through this connection's own database
        /// interface.
        /// </summary>
        public void LookupParameter(string param, out ParameterInfo info)
        {
            COM.S_PARAMETERINFO cinfo = new COM.S_PARAMETERINFO();
            database2.LookupParameter(param, out cinfo);
            info = new ParameterInfo(cinfo);
        }
    }

    /// <summary>
    /// Adapter that lets COM read, write and seek a System.IO.Stream; Session.Merge hands an
    /// instance to the server.
    /// </summary>
    internal class Stream : IStream
    {
        System.IO.Stream stream;

        public Stream(System.IO.Stream stream)
        {
            this.stream = stream;
        }

        /// <summary>
        /// Whatever count the wrapped stream returns is written to bytes_read, when the caller
        /// passes one, so 0 tells the caller the stream has ended.
        /// </summary>
        public void Read(byte[] buffer, int size, IntPtr bytes_read)
        {
            int read = stream.Read(buffer, 0, size);
            if (bytes_read != IntPtr.Zero)
            {
                Marshal.WriteInt32(bytes_read, read);
            }
        }

        /// <summary>
        /// System.IO.Stream.Write either writes all size bytes or throws, so size is reported as
        /// the written count.
        /// </summary>
        public void Write(byte[] data, int size, IntPtr pcbWritten)
        {
            stream.Write(data, 0, size);
            if (pcbWritten != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbWritten, size);
            }
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            // The COM seek origins 0, 1 and 2 line up with SeekOrigin Begin, Current and End,
            // which is why a direct cast works. The new position is a 64-bit value, and the caller
            // may pass a null pointer when it does not want it.
            long position = stream.Seek(dlibMove, (System.IO.SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, position);
            }
        }

        public void SetSize(long libNewSize)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public void Commit(int grfCommitFlags)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public void Revert()
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotImplementedException("The method or operation is not implemented.");
        }

        /// <summary>
        /// Only cbSize is filled in, and the other STATSTG fields keep default values; reading
        /// Length throws NotSupportedException for a stream that cannot seek.
        /// </summary>
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatg, int grfStatFlag)
        {
            pstatg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            pstatg.cbSize = stream.Length;
        }

        /// <summary>
        /// Returns a null stream instead of a copy.
        /// </summary>
        public void Clone(out IStream ppstm)
        {
            ppstm = null;
        }
    }

    /// <summary>
    /// COM callback object: it decodes each batch of raw progress records into ReportInfo values
    /// and passes them to the managed IProgrammerStatus sink.
    /// </summary>
    internal class StatusSink : COM.IProgrammerStatus
    {
        object cookie;
        IProgrammerStatus sink;

        public StatusSink(IProgrammerStatus sink)
        {
            this.sink = sink;
        }

        /// <summary>
        /// Stores the value in the cookie field, which nothing else in this class reads.
        /// </summary>
        internal void SetCookie(object cookie)
        {
            this.cookie = cookie;
        }

        /// <summary>
        /// Records lie 520 bytes apart, starting at pinfos. Each record holds a 32-bit type tag at
        /// offset 0 and a payload from offset 4. For i = 2 the tag is at pinfos + 1040 and the
        /// payload starts at 1044.
        /// </summary>
        public void OnReport(uint user_data, uint count, IntPtr pinfos)
        {
            int pos = 0;
            // Entries whose tag matches no case keep their default values, and all count entries
            // are still passed to the sink.
            ReportInfo[] infos = new ReportInfo[count];

            for (int i = 0; i < count; ++i, pos += 520)
            {
                // Addresses are built with ToInt64 so the offset arithmetic does not overflow on
                // 64-bit processes before converting back to IntPtr.
                int type = Marshal.ReadInt32((IntPtr)(pinfos.ToInt64() + pos));

                switch (type)
                {
                    case 0:
                        infos[i].Type = ReportInfo.EType.Null;
                        break;
                    case 1:
                        infos[i].Type = ReportInfo.EType.Start;
                        infos[i].Start = Marshal.ReadInt32((IntPtr)(pinfos.ToInt64() + pos + 4));
                        break;
                    case 2:
                        infos[i].Type = ReportInfo.EType.Range;
                        // A range record carries two 32-bit limits, at offsets 4 and 8.
                        infos[i].Range.LowerLimit = Marshal.ReadInt32((IntPtr)(pinfos.ToInt64() + pos + 4));
                        infos[i].Range.UpperLimit = Marshal.ReadInt32((IntPtr)(pinfos.ToInt64() + pos + 8));
                        break;
                    case 3:
                        infos[i].Type = ReportInfo.EType.StepIt;
                        break;
                    case 4:
                        infos[i].Type = ReportInfo.EType.SetPos;
                        // SetPos and OffsetIt payloads are 64-bit values read from offset 4; the
                        // other numeric payloads are 32-bit.
                        infos[i].Position = Marshal.ReadInt64((IntPtr)(pinfos.ToInt64() + pos + 4));
                        break;
                    case 5:
                        infos[i].Type = ReportInfo.EType.OffsetIt;
                        infos[i].Offset = Marshal.ReadInt64((IntPtr)(pinfos.ToInt64() + pos + 4));
                        break;
                    case 6:
                        infos[i].Type = ReportInfo.EType.SetStep;
                        infos[i].Step = Marshal.ReadInt32((IntPtr)(pinfos.ToInt64() + pos + 4));
                        break;
                    case 7:
                        infos[i].Type = ReportInfo.EType.Message;
                        // A message record has a 32-bit subtype at offset 4; a subtype with no
                        // case leaves Message.Type at its default.
                        int msg_type = Marshal.ReadInt32((IntPtr)(pinfos.ToInt64() + pos + 4));
                        switch (msg_type)
                        {
                            case 0:
                                infos[i].Message.Type = ReportInfo.MessageInfo.EType.RemainTime;
                                break;
                            case 1:
                                infos[i].Message.Type = ReportInfo.MessageInfo.EType.SpeedInfo;
                                break;
                            case 2:
                                infos[i].Message.Type = ReportInfo.MessageInfo.EType.TitleInfo;
                                break;
                            case 3:
                                infos[i].Message.Type = ReportInfo.MessageInfo.EType.PopupInfo;
                                break;
                            case 4:
                                infos[i].Message.Type = ReportInfo.MessageInfo.EType.DescriptionInfo;
                                break;
                            case 5:
                                infos[i].Message.Type = ReportInfo.MessageInfo.EType.ModelNumber;
                                break;
                            case 6:
                                infos[i].Message.Type = ReportInfo.MessageInfo.EType.SerialNumber;
                                break;
                            case 7:
                                infos[i].Message.Type = ReportInfo.MessageInfo.EType.LicenseeName;
                                break;
                        }
                        char[] text = new char[256];
                        // Copies 256 UTF-16 chars, which is 512 bytes, starting at offset 8, so
                        // the record ends at 8 + 512 = 520 bytes, the stride used by the loop.
                        Marshal.Copy((IntPtr)(pinfos.ToInt64() + pos + 8), text, 0, 256);
                        // NULs are removed everywhere in the buffer, as in PortLocation, rather
                        // than cutting at the first one.
                        infos[i].Message.Text = new string(text.Where(c => c > '\0').ToArray());
                        break;
                    case 8:
                        infos[i].Type = ReportInfo.EType.Finish;
                        infos[i].Finish = Marshal.ReadInt32((IntPtr)(pinfos.ToInt64() + pos + 4));
                        break;
                }
            }

            // The sink receives the whole decoded batch together with the user_data value from
            // COM, in a single call.
            sink.OnReport(user_data, infos);
        }
    }

    /// <summary>
    /// Owns one COM merger, obtained from Session.Merge, and releases it in Close or in the
    /// finalizer.
    /// </summary>
    public class Merger
    {
        COM.IECUServerMerger cmerger;

        internal Merger(COM.IECUServerMerger cmerger)
        {
            this.cmerger = cmerger;
        }

        ~Merger()
        {
            Close();
        }

        public void Close()
        {
            if (cmerger != null)
            {
                Marshal.ReleaseComObject(cmerger);
            }
            cmerger = null;
        }

        [Obsolete("The \"Retreive\" method was an interface with a spelling error.  Use \"Retrieve\" instead.", true)]
        public void Retreive(out System.IO.Stream stream)
        {
            Retrieve(out stream);
        }

        /// <summary>
        /// Asks Stat for the size of the server's result stream, allocates exactly that many bytes,
        /// reads them with one Read call and returns them as a MemoryStream. The COM stream is not
        /// released here.
        /// </summary>
        public void Retrieve(out System.IO.Stream stream)
        {
            System.Runtime.InteropServices.ComTypes.STATSTG stat;
            IStream cstream;
            cmerger.Retrieve(out cstream);
            cstream.Stat(out stat, 0);
            byte[] buffer = new byte[stat.cbSize];
            // IntPtr.Zero means the number of bytes actually read is not reported back.
            cstream.Read(buffer, (int)stat.cbSize, IntPtr.Zero);
            stream = new System.IO.MemoryStream(buffer);
        }

        /// <summary>
        /// results[i] holds the server's result for items[i]; the arrays are parallel and have the
        /// same length.
        /// </summary>
        public void MergeItem(MergeItem[] items, out int[] results)
        {
            COM.S_MERGEITEM[] citems = new COM.S_MERGEITEM[items.Length];
            int[] cresults = new int[items.Length];
            results = new int[items.Length];
            for (int i = 0; i < items.Length; ++i)
            {
                citems[i].Value = items[i].Value;
                // Each name is copied into a fixed 256-char buffer whose unused tail stays NUL; a
                // name longer than 256 chars throws IndexOutOfRangeException, and a null name
                // throws NullReferenceException.
                citems[i].Param = new char[256];
                int pos = 0;
                foreach (char c in items[i].Name)
                {
                    citems[i].Param[pos++] = c;
                }
            }
            // The item count is passed explicitly, so citems and cresults must have at least
            // items.Length entries, which the allocations above guarantee.
            cmerger.MergeItem(citems, cresults, (uint)items.Length);
            Array.Copy(cresults, results, items.Length);
        }
    };
}
