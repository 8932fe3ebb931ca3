// Stand-in for the ECU server, which is a host that commands ECUs and is not here: a plain
// in-process server over the bench folder. Each *.xml file in it is a port, named by the file; it
// holds the ECU on that port, or is empty for a port with no ECU.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace RALVENIX.COM
{
    public class CECUServerSession : IECUServerSession, IECUServerLicenseInfo
    {
        public void Connect(string location, out IECUServerConnection connection)
        {
            connection = new ServerConnection(location, Bench.Load(location));
        }

        public void OpenOffline(string software_id, uint project_id, uint[] revisions, uint count, out IECUServerDatabase database)
        {
            Ecu ecu = Bench.Locations().Where(Bench.HoldsEcu).Select(Bench.Load).FirstOrDefault(e => e.SoftwareID == software_id && e.ProjectID == project_id);
            if (ecu == null)
            {
                throw new COMException("No database for " + software_id + " in project " + project_id);
            }
            database = new EcuImage(ecu);
        }

        public void Program(string location, out IECUServerProgrammer programmer)
        {
            Bench.PathOf(location);
            programmer = new ServerProgrammer(location);
        }

        public void Merge(IStream stream, out IECUServerMerger merger)
        {
            merger = new ServerMerger(Bench.Read(stream));
        }

        public void GetVersion(out uint major, out uint minor)
        {
            Version version = typeof(CECUServerSession).Assembly.GetName().Version;
            major = (uint)version.Major;
            minor = (uint)version.Minor;
        }

        public void GetPortStatus(uint port, out uint status)
        {
            string[] locations = Bench.Locations();
            if (port >= locations.Length)
            {
                throw new COMException("Unknown port: " + port);
            }
            status = Bench.HoldsEcu(locations[port]) ? 1u : 0u;
        }

        public void RescanPorts(out uint num_activeports)
        {
            num_activeports = (uint)Bench.Locations().Count(Bench.HoldsEcu);
        }

        public void EnumPortLocations(uint configured_only, out IEnumPortLocation locations)
        {
            locations = new PortEnum(Bench.Locations().Where(l => configured_only == 0 || Bench.HoldsEcu(l)).Select(Bench.Port));
        }

        // The stand-in licence server holds no licence: every query is refused.
        public void GetLicenseInformation(string feature, uint timeout, out object value)
        {
            throw new COMException("No licence for feature: " + feature);
        }
    }

    static class Bench
    {
        static string Folder
        {
            get { return Environment.GetEnvironmentVariable("RALVENIX_PORTS") ?? "ports"; }
        }

        internal static string[] Locations()
        {
            return Directory.GetFiles(Folder, "*.xml").Select(Path.GetFileNameWithoutExtension).OrderBy(l => l, StringComparer.Ordinal).ToArray();
        }

        internal static string PathOf(string location)
        {
            string path = Path.Combine(Folder, location + ".xml");
            if (!File.Exists(path))
            {
                throw new COMException("Unknown port: " + location);
            }
            return path;
        }

        internal static bool HoldsEcu(string location)
        {
            return new FileInfo(PathOf(location)).Length > 0;
        }

        internal static Ecu Load(string location)
        {
            if (!HoldsEcu(location))
            {
                throw new COMException("No ECU on port: " + location);
            }
            return Ecu.Read(File.ReadAllBytes(PathOf(location)));
        }

        internal static void Save(string location, Ecu ecu)
        {
            File.WriteAllBytes(PathOf(location), ecu.Write());
        }

        internal static S_LOCATIONMAP Port(string location)
        {
            S_LOCATIONMAP port = new S_LOCATIONMAP();
            port.Type = HoldsEcu(location) ? 1u : 0u;
            port.Location = Ecu.Text(location);
            port.Description = Ecu.Text(port.Type == 1 ? Load(location).SoftwareID : "");
            return port;
        }

        // Reads a caller's stream to its end, with a real count pointer, until 0 bytes come.
        internal static byte[] ReadAll(IStream stream)
        {
            MemoryStream memory = new MemoryStream();
            byte[] buffer = new byte[4096];
            IntPtr count = System.Runtime.InteropServices.Marshal.AllocHGlobal(4);
            try
            {
                int read;
                do
                {
                    stream.Read(buffer, buffer.Length, count);
                    read = System.Runtime.InteropServices.Marshal.ReadInt32(count);
                    memory.Write(buffer, 0, read);
                }
                while (read > 0);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(count);
            }
            return memory.ToArray();
        }

        internal static Ecu Read(IStream stream)
        {
            return Ecu.Read(ReadAll(stream));
        }
    }

    // What the server hands back: a stream over its own bytes, at position 0.
    class ServerStream : IStream
    {
        MemoryStream memory;

        internal ServerStream(byte[] data)
        {
            memory = new MemoryStream(data);
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int read = memory.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.WriteInt32(pcbRead, read);
            }
        }

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            pstatstg.cbSize = memory.Length;
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            throw new NotImplementedException();
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            throw new NotImplementedException();
        }

        public void SetSize(long libNewSize)
        {
            throw new NotImplementedException();
        }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            throw new NotImplementedException();
        }

        public void Commit(int grfCommitFlags)
        {
            throw new NotImplementedException();
        }

        public void Revert()
        {
            throw new NotImplementedException();
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotImplementedException();
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotImplementedException();
        }

        public void Clone(out IStream ppstm)
        {
            throw new NotImplementedException();
        }
    }

    // A native report record: 520 bytes, the kind at 0, data at 4 (a range's upper limit at 8), a
    // message's UTF-16 text, NUL-padded, at 8.
    struct Record
    {
        internal int Kind;
        internal long Data;
        internal int Upper;
        internal string Text;

        internal Record(int kind, long data = 0, int upper = 0, string text = null)
        {
            Kind = kind;
            Data = data;
            Upper = upper;
            Text = text;
        }

        internal static void Report(Action<uint, uint, IntPtr> on_report, uint user_data, params Record[] records)
        {
            int size = 520 * records.Length;
            IntPtr infos = System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
            try
            {
                System.Runtime.InteropServices.Marshal.Copy(new byte[size], 0, infos, size);
                for (int i = 0; i < records.Length; i++)
                {
                    IntPtr at = infos + 520 * i;
                    System.Runtime.InteropServices.Marshal.WriteInt32(at, records[i].Kind);
                    System.Runtime.InteropServices.Marshal.WriteInt64(at + 4, records[i].Data);
                    if (records[i].Text != null)
                    {
                        System.Runtime.InteropServices.Marshal.Copy(Ecu.Text(records[i].Text), 0, at + 8, 256);
                    }
                    else if (records[i].Upper != 0)
                    {
                        System.Runtime.InteropServices.Marshal.WriteInt32(at + 8, records[i].Upper);
                    }
                }
                on_report(user_data, (uint)records.Length, infos);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(infos);
            }
        }
    }

    class ListEnum<T>
    {
        protected List<T> items;
        protected int position;

        internal ListEnum(IEnumerable<T> items, int position)
        {
            this.items = items.ToList();
            this.position = position;
        }

        public void Next(uint count, T[] elements, out uint fetched)
        {
            for (fetched = 0; fetched < count && position < items.Count; fetched++)
            {
                elements[fetched] = items[position++];
            }
        }

        public void Reset()
        {
            position = 0;
        }
    }

    class PortEnum : ListEnum<S_LOCATIONMAP>, IEnumPortLocation
    {
        internal PortEnum(IEnumerable<S_LOCATIONMAP> items) : base(items, 0)
        {
        }
    }

    class ParameterEnum : ListEnum<S_PARAMETERINFO>, IEnumParameter
    {
        internal ParameterEnum(IEnumerable<S_PARAMETERINFO> items, int position = 0) : base(items, position)
        {
        }

        public void Clone(out IEnumParameter clone)
        {
            clone = new ParameterEnum(items, position);
        }
    }

    class EnumPairEnum : ListEnum<S_ENUMPAIR>, IEnumEnumPair
    {
        string enum_default;

        internal EnumPairEnum(IEnumerable<S_ENUMPAIR> items, string enum_default, int position = 0) : base(items, position)
        {
            this.enum_default = enum_default;
        }

        public void Clone(out IEnumEnumPair clone)
        {
            clone = new EnumPairEnum(items, enum_default, position);
        }

        public void GetDefault(out string enum_default)
        {
            enum_default = this.enum_default;
        }
    }

    class DifferenceEnum : ListEnum<S_PARAMETERDIFFERENCE>, IEnumDifference
    {
        internal DifferenceEnum(IEnumerable<S_PARAMETERDIFFERENCE> items, int position = 0) : base(items, position)
        {
        }

        public void Clone(out IEnumDifference clone)
        {
            clone = new DifferenceEnum(items, position);
        }
    }
}
