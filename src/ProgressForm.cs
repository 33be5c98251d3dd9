/*
 * Shows a small modal progress window while a caller's work runs on a background thread, which
 * RunModal starts only once the window is shown. The work reports progress through SetStatus and
 * through TrackBytes and StopTracking, and it can watch Token to stop early. Every control change
 * is routed through Ui, so worker-thread calls are posted to the window's thread. A 400 ms timer
 * polls the byte counter that TrackBytes supplies and redraws the bar and the size and speed text.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace ZenvaLix
{
    internal sealed class ProgressForm : Form
    {
        private static readonly Color Navy = Color.FromArgb(31, 58, 95);
        private static readonly Color TextDark = Color.FromArgb(33, 37, 41);
        private readonly Label status, detail;
        private readonly ProgressBar bar;
        private readonly Button cancel;
        private readonly System.Windows.Forms.Timer ticker;
        /// <summary>
        /// One cancellation source for the window's lifetime; the Cancel button and a user close
        /// both trip it, and the work sees it through Token.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private Func<long> doneBytes;
        private long totalBytes;
        private DateTime startedAt;
        private long startedBytes;
        private bool finished;

        internal CancellationToken Token { get { return cts.Token; } }

        internal ProgressForm(string title)
        {
            Text = title;
            Font = new Font("Segoe UI", 10f);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(520, 210);
            BackColor = Color.White;
            try { Icon = Icon.ExtractAssociatedIcon(typeof(ProgressForm).Assembly.Location); }
            catch (Exception) { }

            Label brand = new Label { Text = "TortaBex", Font = new Font("Segoe UI Semibold", 18f),
                ForeColor = Navy, AutoSize = true, Location = new Point(24, 18) };
            status = new Label { Text = "Đang chuẩn bị...", ForeColor = TextDark, AutoSize = false,
                Location = new Point(26, 68), Size = new Size(470, 44) };
            bar = new ProgressBar { Location = new Point(26, 116), Size = new Size(468, 20),
                Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30 };
            detail = new Label { Text = "", ForeColor = TextDark, AutoSize = false,
                Location = new Point(26, 142), Size = new Size(330, 24) };
            cancel = new Button { Text = "Hủy", Location = new Point(404, 164),
                Size = new Size(90, 32), FlatStyle = FlatStyle.System };
            // Disabling the button makes the cancel request happen once; a later close attempt
            // still clicks it, but PerformClick does nothing on a disabled button.
            cancel.Click += delegate { cancel.Enabled = false; status.Text = "Đang dừng..."; cts.Cancel(); };
            Controls.AddRange(new Control[] { brand, status, bar, detail, cancel });

            ticker = new System.Windows.Forms.Timer { Interval = 400 };
            ticker.Tick += delegate { Tick(); };
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Until the work sets finished, a user close only requests cancellation and the window
            // stays open until the work returns.
            if (e.CloseReason == CloseReason.UserClosing && !finished)
            {
                e.Cancel = true; // closing mid-work is treated as Cancel
                cancel.PerformClick();
            }
            base.OnFormClosing(e);
        }

        internal void SetStatus(string text)
        {
            Ui(delegate { status.Text = text; });
        }

        internal void TrackBytes(Func<long> done, long total)
        {
            Ui(delegate
            {
                doneBytes = done; totalBytes = total;
                // The counter's value at this moment becomes the zero point, so bytes already
                // present before tracking began are not counted as progress.
                startedAt = DateTime.UtcNow; startedBytes = done();
                // With an unknown or zero total the bar stays in marquee mode and the timer never
                // starts.
                if (total > 0)
                {
                    bar.Style = ProgressBarStyle.Continuous; bar.Maximum = 1000; bar.Value = 0;
                    ticker.Start();
                }
            });
        }

        internal void StopTracking()
        {
            Ui(delegate
            {
                ticker.Stop(); doneBytes = null; detail.Text = "";
                bar.Style = ProgressBarStyle.Marquee;
            });
        }

        // Speed measured over this launch only, so a resumed download shows a real rate.
        private void Tick()
        {
            if (doneBytes == null || totalBytes <= 0) return;
            // Clamped to the range 0 to totalBytes; for example, 50 MB done of 200 MB gives a bar
            // value of 1000*50/200 = 250 out of 1000.
            long done = Math.Min(doneBytes() - startedBytes, totalBytes);
            if (done < 0) done = 0;
            bar.Value = (int)(1000L * done / totalBytes);
            double secs = (DateTime.UtcNow - startedAt).TotalSeconds;
            // The speed is hidden for the first second, because dividing by a tiny elapsed time
            // would give a wildly inflated rate.
            string speed = secs > 1 ? "  •  " + Stager.Mb((long)(done / secs)) + "/giây" : "";
            detail.Text = Stager.Mb(done) + " / " + Stager.Mb(totalBytes) + speed;
        }

        // Runs the work on a thread and pumps messages here until it is done.
        internal Exception RunModal(Action<ProgressForm> work)
        {
            Exception error = null;
            Shown += delegate
            {
                Thread t = new Thread(delegate ()
                {
                    // Any exception is kept and returned by RunModal instead of ending the process
                    // on this thread.
                    try { work(this); }
                    catch (Exception ex) { error = ex; }
                    // finished is set before Close, so OnFormClosing lets this close go through.
                    Ui(delegate { finished = true; ticker.Stop(); Close(); });
                });
                // A background thread does not keep the process alive if the window closes while
                // the work is still running.
                t.IsBackground = true; t.Name = "TortaBex setup";
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
            };
            Application.Run(this);
            return error;
        }

        private void Ui(Action a)
        {
            if (IsDisposed) return;
            try
            {
                // BeginInvoke does not wait, so a worker thread never blocks on the window's
                // thread.
                if (InvokeRequired) BeginInvoke(a); else a();
            }
            catch (InvalidOperationException) { } // window is gone
        }
    }
}
