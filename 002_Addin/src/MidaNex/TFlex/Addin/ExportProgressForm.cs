/*
 * Shows a small fixed-size, always-on-top window that reports export progress as a bar, a percent
 * label, a stage line and a detail line. It implements IProgress<ExportProgress>, so a pipeline
 * can push updates through Report, which forwards to Apply. Apply moves itself onto the UI thread
 * with BeginInvoke when needed. It clamps the percent to the bar's 0–100 range, updates the
 * labels, and pumps the message loop so the window repaints while its caller keeps the thread
 * busy.
 */
using MidaNex.Core.Models;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MidaNex.TFlex.Addin
{
    internal sealed class ExportProgressForm : Form, IProgress<ExportProgress>
    {
        private readonly Label _title;
        private readonly Label _stage;
        private readonly Label _detail;
        private readonly ProgressBar _bar;
        private readonly Label _percent;

        public ExportProgressForm()
        {
            Text = "MidaNex — экспорт";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            // With no control box there is no title-bar close button, so the code that shows this
            // form has to close it.
            ControlBox = false;
            ShowInTaskbar = true;
            TopMost = true;
            Width = 460;
            Height = 180;
            BackColor = Color.FromArgb(248, 250, 252);
            Font = new Font("Segoe UI", 9f);

            _title = new Label
            {
                AutoSize = false,
                Text = "Экспорт в .midaNex",
                Font = new Font("Segoe UI Semibold", 11f),
                ForeColor = Color.FromArgb(15, 23, 42),
                Left = 16,
                Top = 14,
                Width = 420,
                Height = 24
            };

            _stage = new Label
            {
                AutoSize = false,
                Text = "Подготовка…",
                ForeColor = Color.FromArgb(3, 105, 161),
                Left = 16,
                Top = 44,
                Width = 360,
                Height = 20
            };

            _percent = new Label
            {
                AutoSize = false,
                Text = "0%",
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.FromArgb(71, 85, 105),
                Left = 380,
                Top = 44,
                Width = 56,
                Height = 20
            };

            _bar = new ProgressBar
            {
                Left = 16,
                Top = 72,
                Width = 420,
                Height = 22,
                Minimum = 0,
                Maximum = 100,
                Style = ProgressBarStyle.Continuous,
                Value = 0
            };

            _detail = new Label
            {
                AutoSize = false,
                Text = "",
                ForeColor = Color.FromArgb(71, 85, 105),
                Left = 16,
                Top = 104,
                Width = 420,
                Height = 36
            };

            Controls.Add(_title);
            Controls.Add(_stage);
            Controls.Add(_percent);
            Controls.Add(_bar);
            Controls.Add(_detail);
        }

        /// <summary>
        /// This is the IProgress entry point and adds nothing to Apply, so both paths behave the
        /// same.
        /// </summary>
        public void Report(ExportProgress value) => Apply(value);

        public void Apply(ExportProgress p)
        {
            // Updates that arrive after the form was closed and disposed are dropped instead of
            // touching disposed controls.
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                // BeginInvoke queues the same call on the UI thread and returns at once, so a
                // worker never waits for the repaint. The queued call checks IsDisposed again.
                BeginInvoke(new Action(() => Apply(p)));
                return;
            }

            // ProgressBar.Value throws outside Minimum..Maximum, so the percent is clamped first:
            // -5 becomes 0, 130 becomes 100, and 42 stays 42.
            int target = Math.Max(0, Math.Min(100, p.Percent));

            _bar.Value = target;
            _percent.Text = target.ToString() + "%";
            // A blank stage keeps the previous stage text, while a null detail clears the detail
            // line.
            if (!string.IsNullOrWhiteSpace(p.Stage))
                _stage.Text = p.Stage;
            _detail.Text = p.Detail ?? "";
            // DoEvents handles pending window messages, so the new values get painted even when
            // Apply runs on a UI thread that is busy exporting.
            Application.DoEvents();
        }
    }
}
