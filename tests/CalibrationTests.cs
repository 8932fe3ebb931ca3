/*
 * Drives the calibration wrapper against a fresh copy of the sample bench. PORT1 holds the
 * ECM-0101 image and PORT2 is empty. Each test loads calibrations online from a port or offline
 * from an image stream that Image edits by plain text replacement, then checks values, status
 * reports, saved fields, comparisons and upgrades. Every load in a test reports into one shared
 * list through Status, so report counts add up over loads. The asserted FuelMap values fit a flat
 * map of six values in two rows of three, where index 4 (row 1, column 1) holds 3.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace RALVENIX.Tests
{
    public class CalibrationTests : BenchTest
    {
        CalibrationSession session = new CalibrationSession();
        /// <summary>
        /// Filled by every sink that Status makes and never cleared within a test, so it holds the
        /// reports of all loads in order.
        /// </summary>
        List<LoadReportInfo> reports = new List<LoadReportInfo>();

        LoadCalibrationStatus Status()
        {
            // A new sink per load; each appends every record it is given to the shared list, in
            // the order they arrive.
            return new LoadCalibrationStatus((user_data, infos) => reports.AddRange(infos));
        }

        Calibration Offline(System.IO.Stream stream)
        {
            Calibration calibration;
            // Loads the stream in CAL format, with its reports going to the shared list.
            session.LoadOffline(stream, CalibrationSession.ELoadFormat.CAL, Status(), out calibration);
            return calibration;
        }

        static object Read(Calibration calibration, string param)
        {
            object value;
            // All three index arguments are zero, the form every single-value read in these tests
            // uses.
            calibration.Read(param, 0, 0, 0, out value);
            return value;
        }

        static void Finish(CalibrationLoadAsync load)
        {
            // Starts the load and polls every 10 ms until its thread is no longer alive; it
            // returns only then, whether the load succeeded or collected failures.
            load.Start();
            while (load.IsAlive)
            {
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void LoadsCalibrationsWithStatus()
        {
            // Loaded only for its reports, which come first in the list: the first Message text
            // asserted below comes from this offline load.
            Offline(Image());
            Calibration online;
            session.LoadOnline("PORT1", Status(), out online);
            Assert.Equal(800.0, Read(online, "IdleSpeed"));
            // Each of the two loads reports one Range with upper limit 7 and seven StepIt and
            // seven Message records, which add up to 7 + 7 = 14 of each.
            Assert.Equal(new[] { 7, 7 }, reports.Where(r => r.Type == LoadReportInfo.EType.Range).Select(r => r.Range.UpperLimit));
            Assert.Equal(14, reports.Count(r => r.Type == LoadReportInfo.EType.StepIt));
            Assert.Equal(14, reports.Count(r => r.Type == LoadReportInfo.EType.Message));
            Assert.Equal("IdleSpeed", reports.First(r => r.Type == LoadReportInfo.EType.Message).Message.Text);

            // Both async loads are built before either starts; Finish then runs them one after the
            // other.
            CalibrationLoadAsync offline = new CalibrationLoadAsync(Image(), CalibrationSession.ELoadFormat.SRZ, session, Status());
            CalibrationLoadAsync port = new CalibrationLoadAsync("PORT1", session, Status());
            Finish(offline);
            Finish(port);
            // Neither load may have collected an exception before their calibrations are read.
            Assert.Empty(offline.ExceptionList.Concat(port.ExceptionList));
            Assert.Equal("Bench", Read(offline.Calibration, "Owner"));
            Assert.Equal("Bench", Read(port.Calibration, "Owner"));
        }

        [Fact]
        public void AsyncLoadNeedsALocationAndCollectsFailures()
        {
            // An empty location is refused when the load is built, before anything runs.
            Assert.Throws<ArgumentException>(() => new CalibrationLoadAsync("", session, Status()));
            CalibrationLoadAsync load = new CalibrationLoadAsync("PORT9", session, Status());
            Finish(load);
            // PORT9 has no file on the bench, so the load collects exactly one COMException and
            // leaves no calibration behind.
            Assert.IsType<COMException>(Assert.Single(load.ExceptionList));
            Assert.Null(load.Calibration);
        }

        [Fact]
        public void EditsAndSavesACalibration()
        {
            Calibration calibration;
            session.LoadOnline("PORT1", Status(), out calibration);
            calibration.SetCalibrationID("TUNE-1");
            calibration.SetComment("richer");
            calibration.SetCalibrator("bench");
            calibration.Write("IdleSpeed", 0, 950);
            // Changes FuelMap index 4, row 1 column 1, from 3 to 4.
            calibration.Write("FuelMap", 0, 4, 1, 0, new[] { 4.0 });
            System.IO.Stream stream;
            // The retrieved stream is loaded back offline, so the asserts below check what
            // Retrieve wrote and not the live object.
            calibration.Retrieve(out stream, default(Calibration.EType));

            Calibration saved = Offline(stream);
            string id, comment, calibrator;
            saved.GetCalibrationID(out id);
            saved.GetComment(out comment);
            saved.GetCalibrator(out calibrator);
            Assert.Equal(new[] { "TUNE-1", "richer", "bench" }, new[] { id, comment, calibrator });
            Assert.Equal(950.0, Read(saved, "IdleSpeed"));
            object slice;
            // Two values from index 3: the unchanged 2.5 and the 4 written above.
            saved.Read("FuelMap", 0, 3, 2, 0, 0, out slice);
            Assert.Equal(new[] { 2.5, 4 }, slice);
            ParameterInfo info;
            saved.LookupParameter("Owner", out info);
            Assert.Equal(ParameterInfo.EClass.Text, info.Class);
            Database database;
            saved.GetDatabase(out database);
            Assert.Equal("FuelMap", Assert.Single(database.EnumMaps(ParameterInfo.EStorage.None)).Name);

            Connection connection;
            // A fresh connection still reads 800 from PORT1, so editing and retrieving a
            // calibration loaded online did not write to the port.
            new Session().Connect("PORT1", out connection);
            object ecu_idle;
            connection.Read("IdleSpeed", 0, 0, 0, out ecu_idle);
            Assert.Equal(800.0, ecu_idle);

            // An image that differs from the sample only in IdleSpeed, 1000 against 800.
            System.IO.Stream merged = Image("Value=\"800\"", "Value=\"1000\"");
            // Merge takes the stream by reference and hands back a text report in its place, which
            // is why it is read as text next.
            saved.Merge(ref merged, (uint)CalibrationSession.ECalUpgradeOptions.Parameters);
            Assert.Contains("Copied IdleSpeed", new StreamReader(merged).ReadToEnd());
            Assert.Equal(1000.0, Read(saved, "IdleSpeed"));
        }

        [Fact]
        public void ComparesTwoCalibrations()
        {
            Calibration reference = Offline(Image());
            // The target changes IdleSpeed to 900, FuelMap index 4 from 3 to 4, and renames the
            // text parameter Owner to Driver.
            Calibration target = Offline(Image("Value=\"800\"", "Value=\"900\"", "3 3.5", "4 3.5", "\"Owner\"", "\"Driver\""));
            IEnumerable<ParameterDifference> differences = session.Compare(reference, target, 0);

            ParameterDifference[] first = differences.ToArray();
            // The rename shows as an Addition of Driver, holding the value "Bench" that Owner had,
            // and a Deletion of Owner, whose target value is null.
            Assert.Equal(new[] { "IdleSpeed", "FuelMap", "Driver", "Owner" }, first.Select(d => d.Name));
            Assert.Equal(new[] { "Value", "Value", "Addition", "Deletion" }, first.Select(d => d.Report.ToString()));
            // The difference is target minus reference: 900 - 800 = 100.
            Assert.Equal(new object[] { 800.0, 900.0, 100.0 }, new[] { first[0].ReferenceValue, first[0].TargetValue, first[0].DifferenceValue });
            ElementDifferenceInfo element = Assert.Single(first[1].DifferenceElementInfo);
            Assert.Equal(ElementDifferenceInfo.ElementDiff.Value, element.Diff);
            // Row 1, column 1 with three columns is flat index 4, where the difference array below
            // holds 4 - 3 = 1.
            Assert.Equal(new uint[] { 1, 1, 1, 1 }, new[] { element.RefRow, element.RefCol, element.TargRow, element.TargCol });
            Assert.Equal(new[] { 0, 0, 0, 0, 1.0, 0 }, first[1].DifferenceValue);
            Assert.Equal("Bench", first[2].TargetValue);
            Assert.Null(first[3].TargetValue);
            // Enumerating the differences a second time must give the same names in the same
            // order.
            Assert.Equal(first.Select(d => d.Name), differences.Select(d => d.Name));
        }

        [Fact]
        public void UpgradesSelectedClasses()
        {
            Calibration from = Offline(Image("Value=\"800\"", "Value=\"900\"", "3 3.5", "4 3.5"));
            Calibration to = Offline(Image());
            // With only Maps selected, FuelMap is copied and the target's IdleSpeed stays at 800.
            string report = (string)session.Upgrade(from, to, (uint)CalibrationSession.ECalUpgradeOptions.Maps);
            Assert.Equal("Copied FuelMap", report.Trim());
            Assert.Equal(800.0, Read(to, "IdleSpeed"));
            object map;
            to.Read("FuelMap", 0, 4, 1, 0, 0, out map);
            Assert.Equal(new[] { 4.0 }, map);

            // A second upgrade into the same target selects Parameters, so IdleSpeed is now
            // copied, and VerboseReport adds a line for FuelMap, whose class was not selected.
            report = (string)session.Upgrade(from, to, (uint)(CalibrationSession.ECalUpgradeOptions.Parameters | CalibrationSession.ECalUpgradeOptions.VerboseReport));
            Assert.Contains("Copied IdleSpeed", report);
            Assert.Contains("Left FuelMap: class not selected", report);
            Assert.Equal(900.0, Read(to, "IdleSpeed"));
        }
    }
}
