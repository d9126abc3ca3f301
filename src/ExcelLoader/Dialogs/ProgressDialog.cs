/*
 * Shows a modeless progress window for a long loop on the caller's thread: call RunDialog once,
 * then ProgressIncrement for each unit of work, poll CancelPending to stop early, and end with
 * CloseIt. The form has no message loop of its own, so it repaints and sees a Cancel click only
 * while Application.DoEvents runs.
 */
using System;
using System.Windows.Forms;

namespace ZoneApp
{
    public class ProgressDialog : Form
    {
        private readonly ProgressBar progressBar;

        public ProgressDialog(string title, string caption, int minimum, int step, int maximum, bool marquee,
            bool allowCancel)
        {
            Text = title;
            Width = 400;
            Height = 130;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            progressBar = new ProgressBar
            {
                Minimum = minimum, Step = step, Maximum = maximum, Dock = DockStyle.Top,
                Style = marquee ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous
            };
            Controls.Add(progressBar);
            Controls.Add(new Label {Text = caption, Dock = DockStyle.Top});
            if (allowCancel)
            {
                var cancel = new Button {Text = "Cancel", Dock = DockStyle.Bottom};
                // The click only sets a flag, so work stops only where the caller reads
                // CancelPending.
                cancel.Click += (sender, e) => CancelPending = true;
                Controls.Add(cancel);
            }
        }

        public bool CancelPending { get; private set; }

        /// <summary>
        /// Shows the dialog without waiting for it
        /// </summary>
        public void RunDialog()
        {
            Show();
            Application.DoEvents();
        }

        /// <summary>
        /// Advances n steps, never past the maximum; with doEvents the dialog paints and takes a Cancel click
        /// </summary>
        public void ProgressIncrement(int n, bool doEvents)
        {
            // Example: Value 90, Step 5, n 3 gives min(105, 100) = 100, since a Value above
            // Maximum would make the ProgressBar throw.
            progressBar.Value = Math.Min(progressBar.Value + n * progressBar.Step, progressBar.Maximum);
            if (doEvents)
            {
                Application.DoEvents();
            }
        }

        public void CloseIt()
        {
            if (!IsDisposed)
            {
                Close();
            }
        }
    }
}
