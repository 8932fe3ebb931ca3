/*
 * A COM-visible dialog that shows programmer progress and closes itself with a result when
 * programming ends. OnReport may arrive on any thread, so it is marshalled to the UI thread before
 * OnReportLocal applies each report. Range, step and offset reports drive the progress bar.
 * Message reports update the labels and title or show a popup. A Finish report sets the dialog
 * result from the finish code and closes the form; the Cancel button closes it with Cancel.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using RALVENIX.COM;

namespace RALVENIX
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("75DFEED2-7C9C-4C7C-843E-B0C0F4111065")]
    [ComVisible(true)]
    public partial class ProgramStatusGui : Form , IProgrammerStatus
    {
        public UInt32 Result;

        public ProgramStatusGui()
        {
            InitializeComponent();
        }

        public void OnReport(uint userData, ReportInfo[] infos)
        {
            // Invoke is synchronous, so the native caller waits until the UI thread has applied
            // the whole batch.
            if (InvokeRequired)
            {
                MethodInvoker method = delegate()
                {
                    OnReportLocal(userData, infos);
                };
                this.Invoke(method);
            }
            else
            {
                OnReportLocal(userData, infos);
            }
        }

        public void OnReportLocal(uint userData, ReportInfo[] infos)
        {
            foreach (ReportInfo info in infos)
            {
                switch (info.Type)
                {
                    case ReportInfo.EType.Null:
                        break;
                    case ReportInfo.EType.Start:
                        break;
                    case ReportInfo.EType.StepIt:
                        progressBarProgram.PerformStep();
                        break;
                    case ReportInfo.EType.SetStep:
                        progressBarProgram.Step = info.Step;
                        break;
                    case ReportInfo.EType.OffsetIt:
                        // The offset is cast to int and assigned directly; ProgressBar throws
                        // ArgumentOutOfRangeException if it lies outside the current
                        // Minimum–Maximum range.
                        progressBarProgram.Value = (int)info.Offset;
                        break;
                    case ReportInfo.EType.Range:
                        progressBarProgram.Minimum = info.Range.LowerLimit;
                        progressBarProgram.Maximum = info.Range.UpperLimit;

                        // A new range also restarts the bar at its lower limit, so StepIt counts
                        // from the start of the new range.
                        progressBarProgram.Value = progressBarProgram.Minimum;
                        this.Refresh();
                        break;
                    case ReportInfo.EType.Message:
                        {
                            switch (info.Message.Type)
                            {
                                case ReportInfo.MessageInfo.EType.SpeedInfo:
                                    labelSpeed.Text = "Speed : " + info.Message.Text;
                                    break;
                                case ReportInfo.MessageInfo.EType.TitleInfo:
                                    this.Text = info.Message.Text;
                                    break;
                                case ReportInfo.MessageInfo.EType.RemainTime:
                                    labelRemain.Text = info.Message.Text + " s";
                                    break;
                                case ReportInfo.MessageInfo.EType.DescriptionInfo:
                                    labelDescription.Text = info.Message.Text;
                                    break;
                                case ReportInfo.MessageInfo.EType.PopupInfo:                                        
                                    // A temporary top-most owner keeps the popup in front of other
                                    // windows; it is disposed as soon as the message box returns.
                                    using (Form owner = new Form() { TopMost = true })
                                    {
                                        MessageBox.Show(owner, info.Message.Text, "Programmer Popup Message", MessageBoxButtons.OK);
                                    }
                                    break;
                                default:
                                    break;
                            }
                            this.Refresh();
                        }
                        break;
                    case ReportInfo.EType.Finish:
                        {
                            // A finish code of 0 means success and closes the dialog with OK; any
                            // other code closes it with Abort.
                            if (info.Finish == 0)
                                this.DialogResult = DialogResult.OK;
                            else
                                this.DialogResult = DialogResult.Abort;

                            this.Close();
                        }

                        break;
                    default:
                        break;
                }
            }
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }


    }
}
