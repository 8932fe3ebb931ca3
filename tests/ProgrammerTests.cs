/*
 * Programs, cancels and merges images through the programmer and merger wrappers, with the bench
 * server running each programming job on a background thread. Every run targets PORT2, which
 * starts empty, and its result is checked by connecting again and reading the port. The bench run
 * sends one Range whose upper limit is the image's parameter count, then one StepIt per parameter
 * with a 50 ms pause each until cancelled, then a Finish whose data is 0 only when the image was
 * saved. Two tests show the progress dialog modally and start the run from its Shown event, so
 * reports arrive while it is on screen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using Xunit;

namespace RALVENIX.Tests
{
    public class ProgrammerTests : BenchTest
    {
        Session session = new Session();

        /// <summary>
        /// Opens a new connection for each read, so the value comes from the port file as it is
        /// now.
        /// </summary>
        object ReadOn(string location, string param)
        {
            Connection connection;
            object value;
            session.Connect(location, out connection);
            connection.Read(param, 0, 0, 0, out value);
            return value;
        }

        Programmer Program(IProgrammerStatus sink)
        {
            Programmer programmer;
            // PORT2 is the empty port of the sample bench; Advise comes before Start so the sink
            // receives the run's reports.
            session.Program("PORT2", out programmer);
            programmer.Advise(sink);
            return programmer;
        }

        [Fact]
        public void ProgramsAnEmptyPort()
        {
            List<ReportInfo> reports = new List<ReportInfo>();
            ProgramStatus status = new ProgramStatus((user_data, infos) => reports.AddRange(infos));
            Programmer programmer = Program(status);
            programmer.Start(Image(), 0);
            // WaitFinish gives the finish code, 0 for a run that saved the image.
            Assert.Equal(0, status.WaitFinish());
            programmer.Close();

            // The sample image has seven parameters, which give a range of 7 and seven steps.
            Assert.Equal(7, reports.Single(r => r.Type == ReportInfo.EType.Range).Range.UpperLimit);
            Assert.Equal(7, reports.Count(r => r.Type == ReportInfo.EType.StepIt));
            // The description message carries the image's software ID.
            Assert.Equal("ECM-0101", reports.Single(r => r.Message.Type == ReportInfo.MessageInfo.EType.DescriptionInfo && r.Type == ReportInfo.EType.Message).Message.Text);
            Assert.Equal(ReportInfo.EType.Finish, reports.Last().Type);
            Connection connection;
            string software_id;
            session.Connect("PORT2", out connection);
            connection.GetECUSoftwareID(out software_id);
            Assert.Equal("ECM-0101", software_id);
        }

        [Fact]
        public void CancelLeavesThePortAsItWas()
        {
            ProgramStatus status = new ProgramStatus();
            Programmer programmer = Program(status);
            programmer.Start(Image(), 0);
            // Cancel lands right after Start; the run checks the flag before each 50 ms step, so
            // it stops without saving and finishes with a nonzero code.
            programmer.Cancel();
            Assert.NotEqual(0, status.WaitFinish());
            // PORT2.xml is still zero bytes, which the bench reads as a port with no ECU.
            Assert.Equal(0, new FileInfo(Path.Combine(folder, "PORT2.xml")).Length);
        }

        [Fact]
        public void ProgressDialogFollowsTheRun()
        {
            ProgramStatusGui gui = new ProgramStatusGui();
            Programmer programmer = Program(gui);
            // Starting from Shown keeps the run from reporting before the dialog is on screen;
            // every "800" in the image text becomes "850".
            gui.Shown += (sender, e) => programmer.Start(Image("800", "850"), 0);
            Assert.Equal(DialogResult.OK, gui.ShowDialog());
            // The dialog title comes from the run's title message, "Programming " followed by the
            // port.
            Assert.Equal("Programming PORT2", gui.Text);
            Assert.Equal(850.0, ReadOn("PORT2", "IdleSpeed"));
        }

        [Fact]
        public void ProgressDialogEndsWithAbortOrCancel()
        {
            ProgramStatusGui gui = new ProgramStatusGui();
            Programmer programmer = Program(gui);
            gui.Shown += (sender, e) =>
            {
                programmer.Start(Image(), 0);
                programmer.Cancel();
            };
            // The cancelled run makes the dialog close with Abort.
            Assert.Equal(DialogResult.Abort, gui.ShowDialog());

            gui = new ProgramStatusGui();
            // This dialog is never advised or started; clicking its own cancel button closes it
            // with Cancel.
            gui.Shown += (sender, e) => ((Button)gui.CancelButton).PerformClick();
            Assert.Equal(DialogResult.Cancel, gui.ShowDialog());
        }

        [Fact]
        public void MergesValuesIntoAnImage()
        {
            Merger merger;
            int[] results;
            session.Merge(Image(), out merger);
            merger.MergeItem(new[] { new MergeItem { Name = "IdleSpeed", Value = 950 }, new MergeItem { Name = "Speed", Value = 1 } }, out results);
            // 0 for IdleSpeed, set to 950, and 1 for Speed, which the image does not have.
            Assert.Equal(new[] { 0, 1 }, results);
            System.IO.Stream merged;
            merger.Retrieve(out merged);
            merger.Close();

            ProgramStatus status = new ProgramStatus();
            Programmer programmer = Program(status);
            // The programmer's own merger works on the already merged stream, so the image
            // programmed below holds both merges.
            programmer.ModuleDefnDataMerge(merged, 0, out merger);
            merger.MergeItem(new[] { new MergeItem { Name = "Owner", Value = "Lab" } }, out results);
            merger.Retrieve(out merged);
            programmer.Start(merged, 0);
            status.WaitFinish();
            Assert.Equal(950.0, ReadOn("PORT2", "IdleSpeed"));
            Assert.Equal("Lab", ReadOn("PORT2", "Owner"));
        }

        [Fact]
        public void MergedStreamSeeksWithOrWithoutAPositionSlot()
        {
            IStream stream = new Stream(Image());
            IntPtr position = System.Runtime.InteropServices.Marshal.AllocHGlobal(8);
            try
            {
                System.Runtime.InteropServices.Marshal.WriteInt64(position, -1);
                // Origin 0 seeks from the start; the slot is filled with -1 first, so the written
                // position 2 can be told apart.
                stream.Seek(2, 0, position);
                Assert.Equal(2, System.Runtime.InteropServices.Marshal.ReadInt64(position));
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(position);
            }
            // Origin 1 seeks from the current position, 2 - 1 = 1, and a null slot must be
            // accepted.
            stream.Seek(-1, 1, IntPtr.Zero);
            byte[] buffer = new byte[1];
            stream.Read(buffer, 1, IntPtr.Zero);
            // Byte 1 of the sample image text is '?'.
            Assert.Equal((byte)'?', buffer[0]);
        }
    }
}
