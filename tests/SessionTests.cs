/*
 * Checks the session and connection wrappers against the sample bench: port listing and status,
 * licence refusal, connection facts, parameter reads and writes, database browsing, and refusal of
 * unknown ports, projects and parameters. The bench lists PORT1, which holds the ECM-0101 image,
 * and PORT2, an empty file, in ordinal order, so their indexes are 0 and 1. Writes through a
 * connection are checked by opening a new one, which loads the port file again.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;

namespace RALVENIX.Tests
{
    public class SessionTests : BenchTest
    {
        [Fact]
        public void ListsTheBenchPorts()
        {
            Session session = new Session();
            uint major, minor, active, status;
            session.GetVersion(out major, out minor);
            session.RescanPorts(out active);
            // The major number comes from the server assembly's version.
            Assert.Equal(1u, major);
            // Only PORT1 holds an ECU, so one port is active.
            Assert.Equal(1u, active);
            Assert.Equal(new[] { "PORT1", "PORT2" }, session.EnumPorts(false).Select(p => p.Location));
            // With true, only ports holding an ECU are listed; the description is that ECU's
            // software ID and the type is 1.
            PortLocation configured = Assert.Single(session.EnumPorts(true));
            Assert.Equal("PORT1", configured.Location);
            Assert.Equal("ECM-0101", configured.Description);
            Assert.Equal(1u, configured.Type);
            // Index 1 in ordinal order is PORT2, whose empty file gives status 0.
            session.GetPortStatus(1, out status);
            Assert.Equal(0u, status);
            session.Close();
        }

        [Fact]
        public void LicenceQueryIsRefused()
        {
            string value;
            COMException refused = Assert.Throws<COMException>(() => new Session().GetLicenseInformation("Calibrate", 0, out value));
            // The refusal message names the feature that was asked for.
            Assert.Contains("Calibrate", refused.Message);
        }

        [Fact]
        public void ReadsConnectionFacts()
        {
            Connection connection;
            new Session().Connect("PORT1", out connection);
            uint status, port, project, max_access, access;
            uint[] revisions;
            string current, default_database, software_id, calibration_id;
            PortLocation location;
            connection.GetStatus(3, out status);
            connection.GetPort(out port);
            connection.GetPortInfo(out location);
            connection.GetProjectId(out project);
            connection.GetTableRevisions(out revisions);
            connection.GetCurrentDatabase(out current);
            connection.GetDefaultDatabase(out default_database);
            connection.GetProjectMaxAccess(out max_access);
            connection.GetAccessLevel(out access);
            connection.GetECUSoftwareID(out software_id);
            connection.GetECUCalibrationID(out calibration_id);
            // Values expected from the PORT1 sample; port 0 is PORT1's index in the ordered port
            // list.
            Assert.Equal(new uint[] { 1, 0, 7, 4, 2 }, new[] { status, port, project, max_access, access });
            Assert.Equal("PORT1", location.Location);
            Assert.Equal(new uint[] { 3, 1 }, revisions);
            Assert.Equal(new[] { "ECM-0101", "ECM-0101", "ECM-0101", "BASE-1" }, new[] { current, default_database, software_id, calibration_id });

            // After Close, a new connection reads BASE-2, so the change reached the port file.
            connection.SetECUCalibrationID("BASE-2");
            connection.Close();
            new Session().Connect("PORT1", out connection);
            connection.GetECUCalibrationID(out calibration_id);
            Assert.Equal("BASE-2", calibration_id);
        }

        [Fact]
        public void ReadsAndWritesParameters()
        {
            Connection connection;
            new Session().Connect("PORT1", out connection);
            object idle, slice, owner;
            connection.Read("IdleSpeed", 0, 0, 0, out idle);
            // Three values from index 2 of the flat six-value map: 2, 2.5 and 3.
            connection.Read("FuelMap", 0, 2, 3, 0, 0, out slice);
            connection.Read("Owner", 0, 0, 0, out owner);
            Assert.Equal(800.0, idle);
            Assert.Equal(new[] { 2, 2.5, 3 }, slice);
            Assert.Equal("Bench", owner);
            ParameterInfo info;
            connection.LookupParameter("FuelMap", out info);
            Assert.Equal(ParameterInfo.EClass.Map, info.Class);
            // Three columns make the six values two rows of three.
            Assert.Equal(3u, info.Cols);

            connection.Write("IdleSpeed", 0, 900);
            // Replaces the values at indexes 1 and 2 with 9 and 9.5; no Close comes before the
            // next connection reads them.
            connection.Write("FuelMap", 0, 1, 2, 0, new[] { 9.0, 9.5 });
            new Session().Connect("PORT1", out connection);
            connection.Read("IdleSpeed", 0, 0, 0, out idle);
            // All index arguments at zero read the whole map: 1, then 9 and 9.5, then the
            // untouched 2.5, 3 and 3.5.
            connection.Read("FuelMap", 0, 0, 0, out slice);
            Assert.Equal(900.0, idle);
            Assert.Equal(new[] { 1, 9, 9.5, 2.5, 3, 3.5 }, slice);
        }

        [Fact]
        public void BrowsesTheDatabase()
        {
            Database database;
            // The database is found by software ID and project 7, the project the PORT1 connection
            // reports.
            new Session().OpenOffline("ECM-0101", 7, new uint[] { 3, 1 }, out database);
            // FuelMap is not in this list; EnumMaps gives it below.
            Assert.Equal(new[] { "IdleSpeed", "Mode", "Gears", "Flags", "FanOn", "Owner" }, database.EnumParameters(ParameterInfo.EStorage.None).Select(p => p.Name));
            // FanOn is listed as a bit of Flags.
            Assert.Equal(new[] { "FanOn" }, database.EnumBitsInParent("Flags").Select(p => p.Name));
            Assert.Equal(new[] { "IdleSpeed", "Mode" }, database.EnumParameterGroupMap("Idle").Select(p => p.Name));
            var pairs = database.EnumEnumVarPairs("Mode");
            Assert.Equal(new[] { "Off", "On" }, pairs.Select(p => p.Enum));
            string enum_default;
            ((EnumPairEnumerator)pairs.GetEnumerator()).GetDefault(out enum_default);
            Assert.Equal("On", enum_default);
            // The Gears pairs for column 1 have the enum values 0 and 1.
            Assert.Equal(new uint[] { 0, 1 }, database.EnumEnumArrPairs("Gears", 1).Select(p => p.EnumValue));
            Assert.Equal("Right", database.EnumArrGetColHeader("Gears", 1));
            Assert.Equal("Low", database.EnumArrGetRowHeader("Gears", 0));
            ExtendedInfo extended;
            database.LookupExtended("IdleSpeed", out extended);
            Assert.Equal(new[] { 500.0, 1500 }, new[] { extended.Min, extended.Max });

            Connection connection;
            new Session().Connect("PORT1", out connection);
            connection.GetCurrentDatabaseObject(out database);
            // FuelMap is stored in flash, and no map in RAM.
            Assert.Equal("FuelMap", Assert.Single(database.EnumMaps(ParameterInfo.EStorage.Flash)).Name);
            Assert.Empty(database.EnumMaps(ParameterInfo.EStorage.Ram));
        }

        [Fact]
        public void UnknownPortsAndParametersAreRefused()
        {
            Session session = new Session();
            Connection connection;
            Database database;
            object value;
            Assert.Contains("PORT9", Assert.Throws<COMException>(() => session.Connect("PORT9", out connection)).Message);
            // PORT2 exists but its file is empty, so connecting is refused.
            Assert.Throws<COMException>(() => session.Connect("PORT2", out connection));
            // Project 8 matches no image on the bench.
            Assert.Throws<COMException>(() => session.OpenOffline("ECM-0101", 8, new uint[0], out database));
            session.Connect("PORT1", out connection);
            // An unknown parameter is refused with its name in the message.
            Assert.Contains("Speed", Assert.Throws<COMException>(() => connection.Read("Speed", 0, 0, 0, out value)).Message);
        }
    }
}
