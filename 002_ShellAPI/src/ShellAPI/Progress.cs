/*
 * Shows a small always-on-top window that polls an agent task once a second and mirrors its title,
 * action text, percentage and name until it completes or fails. RunOnStaThread runs the window on
 * a new STA thread and blocks the caller until its message loop ends. A static instance makes a
 * second call bring the open window forward instead of opening another. A failed task, or any
 * error while polling, goes to Program.ShowError and closes the window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Timers;
using System.Windows.Forms;
using System.Threading;
using Galdezo.API.Agent.V3;
using Galdezo.Common;
using Galdezo.Rest;
using Galdezo.ShellAPI.Enums;
using System.Net;

namespace Galdezo.ShellAPI
{
    public class Progress : Form
    {
        /// <summary>
        /// Single-shot timer: the first tick fires about 1 ms after it is enabled, and each tick
        /// re-arms it at 1000 ms only while the task is still pending or running.
        /// </summary>
        private System.Timers.Timer updateTimer = new System.Timers.Timer
        {
            Enabled = false,
            Interval = 1d,
            AutoReset = false
        };
        private bool startHidden;
        private bool canClose = true;
        /// <summary>
        /// The open window that ShowSplash reuses; FormClosed sets it back to null.
        /// </summary>
        private static Progress instance;
        private Task task;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Join makes the caller wait until the form closes, whether on completion, on failure or
        /// by the user.
        /// </summary>
        internal static void RunOnStaThread(Task task, bool startHidden = false, bool canClose = true)
        {
            if (task == null) return; // no such item: nothing runs
            Thread thread = new Thread(new ParameterizedThreadStart(ShowSplash));
            thread.SetApartmentState(System.Threading.ApartmentState.STA);
            thread.Start(new object[] { task, startHidden, canClose });
            thread.Join();
        }

        private static void ShowSplash(object obj)
        {
            // A window already open is only brought forward; the new task is not tracked and this
            // thread ends at once.
            Progress progress = instance;

            // doing...
            if (progress != null)
            {
                // restore if minimized
                if (progress.WindowState == FormWindowState.Minimized)
                {
                    progress.WindowState = FormWindowState.Normal;
                }

                // activate
                progress.Activate();
                return;
            }
            else
            {
                // The initializer sets the fields after the constructor but before Show creates
                // the handle, so CreateParams already sees canClose.
                progress = instance = new Progress
                {
                    task = (obj as object[])[0] as Task,
                    startHidden = (bool)(obj as object[])[1],
                    canClose = (bool)(obj as object[])[2],
                };

                progress.FormClosed += (sender, e) => { instance = null; };
                progress.Show();

                // hide...
                if (progress.startHidden && progress.task.Hidden)
                {
                    progress.Hide();
                }
            }

            // Runs the message loop until the form closes, which is what releases the Join in
            // RunOnStaThread.
            Application.Run(progress);
        }

        public Progress() {
            InitializeComponent();
        }

        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label labelTitle;
        private System.Windows.Forms.Label labelAction;

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams baseParams = base.CreateParams;

                if (!canClose)
                {
                    // CreateParams is read when the handle is created; with canClose false, an
                    // extra window-class style bit is added to the base style.
                    baseParams.ClassStyle = baseParams.ClassStyle | 0x0200;
                }

                return baseParams;
            }
        }

        private void Progress_Load(object sender, EventArgs e) {
            updateTimer.Elapsed += new ElapsedEventHandler(SetProgressBarValue);
            // SynchronizingObject makes Elapsed run on the form's thread, so the handler can touch
            // the controls.
            updateTimer.SynchronizingObject = this;
            // started from the message loop: during Load the window's thread is not yet known, so a first tick would run on the timer's thread
            BeginInvoke(new MethodInvoker(() => updateTimer.Enabled = true));
        }

        [STAThread]
        private void SetProgressBarValue(object sender, ElapsedEventArgs e) {

            try {
                // Re-reads the task by ID on each tick; only the ID of the task passed in is used.
                Task task = ServiceClient.Service.Tasks.Get(this.task.ID);

                if (task.Title != null) {
                    labelTitle.Text = task.Title;
                }
                if (task.Action != null) {
                    labelAction.Text = task.Action;
                }
                // ProgressBar keeps its default range of 0 to 100, so an out-of-range value throws
                // and ends in the catch below.
                progressBar1.Value = task.Progress;
                if (task.Name != null) {
                    Text = task.Name;
                }

                if (task.State == TaskState.Failed)
                {
                    // The task's result supplies Code and Message. Missing results fall back to
                    // the generic operation-failed code and to the state name, so ShowError picks
                    // the matching template.
                    throw new RestException(HttpStatusCode.InternalServerError, task.Result?[Messages.Code].ToString() ?? Codes.API_V3_OperationFailedException, task.Result?[Messages.Message].ToString() ?? task.State.ToString());
                }

                bool hide = startHidden && task.Hidden;

                if (hide)
                {
                    if (Visible)
                    {
                        Hide();
                    }
                }
                else if (!Visible)
                {
                    Show();
                }

                // Completed closes the window and ends the loop, and pending or running re-arms
                // the timer. Any other state leaves the timer stopped with the window still open.
                if (task.State == TaskState.Completed)
                {
                    Close();
                }
                else if (task.State == TaskState.Running || task.State == TaskState.Pending)
                {
                    updateTimer.Interval = 1000d;
                    updateTimer.Enabled = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the one thrown above, is shown and then closes the
                // window, which releases the waiting caller.
                Program.ShowError(ex);
                Close();
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        private void InitializeComponent() {
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.labelTitle = new System.Windows.Forms.Label();
            this.labelAction = new System.Windows.Forms.Label();
            this.SuspendLayout();
            this.progressBar1.Location = new System.Drawing.Point(10, 65);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(451, 23);
            this.progressBar1.TabIndex = 0;

            this.labelTitle.AutoSize = true;
            this.labelTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelTitle.Location = new System.Drawing.Point(12, 18);
            this.labelTitle.Name = "labelTitle";
            this.labelTitle.Size = new System.Drawing.Size(61, 13);
            this.labelTitle.TabIndex = 1;
            this.labelTitle.Text = "Initializing";

            this.labelAction.AutoSize = true;
            this.labelAction.Location = new System.Drawing.Point(12, 41);
            this.labelAction.Name = "labelAction";
            this.labelAction.Size = new System.Drawing.Size(0, 13);
            this.labelAction.TabIndex = 2;

            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(473, 109);
            this.Controls.Add(this.labelAction);
            this.Controls.Add(this.labelTitle);
            this.Controls.Add(this.progressBar1);
            this.Icon = Resources.Resources.Icon;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Progress";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Loading";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.Progress_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
