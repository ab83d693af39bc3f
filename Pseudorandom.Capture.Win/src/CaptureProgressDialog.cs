/*
 * Shows a small borderless, topmost progress window for a running capture, and lets the user
 * cancel it with Escape. SetTotalSteps, UpdateStatus and CloseDialog all hand their work to the UI
 * thread through Application.Instance.Invoke, so a capture running elsewhere can drive them. Call
 * CenterOnViewport before showing the window, because it places the window using its own fixed
 * size.
 */
using Eto.Drawing;
using Eto.Forms;
using Microsoft.Extensions.Logging;
using Rhino.Display;

namespace Pseudorandom.Capture.Win
{
    /// <summary>
    /// Small window shown over the viewport while a capture runs; Escape cancels the capture.
    /// </summary>
    public class CaptureProgressDialog : Form
    {
        private readonly ILogger _log;
        private readonly Label _statusLabel = new Label();
        private readonly Label _detailLabel = new Label();
        /// <summary>
        /// MaxValue stays at 1 until SetTotalSteps replaces it with the real step count.
        /// </summary>
        private readonly ProgressBar _progressBar = new ProgressBar { MinValue = 0, MaxValue = 1 };

        public CaptureProgressDialog(ILogger log)
        {
            _log = log;
            Title = "Capturing";
            WindowStyle = WindowStyle.None;
            Resizable = false;
            ShowInTaskbar = false;
            Topmost = true;
            Size = new Size(360, 90);
            Content = new StackLayout
            {
                Padding = 10,
                Spacing = 6,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items = { _statusLabel, _detailLabel, _progressBar }
            };
            // Escape only asks the shared CaptureCancellationManager to cancel; the window stays
            // open until CloseDialog is called.
            KeyDown += (sender, e) =>
            {
                if (e.Key == Keys.Escape)
                {
                    CaptureCancellationManager.Instance.CancelCapture();
                }
            };
        }

        public void SetTotalSteps(int totalSteps) => Application.Instance.Invoke(() => _progressBar.MaxValue = totalSteps);

        public void UpdateStatus(string status, string detail, int step)
        {
            _log?.LogTrace("Capture progress {Step}/{Total}: {Status} {Detail}", step, _progressBar.MaxValue, status, detail);
            // Invoke waits while the labels and bar are updated on the UI thread, so a worker
            // thread can call this directly.
            Application.Instance.Invoke(() =>
            {
                _statusLabel.Text = status;
                _detailLabel.Text = detail;
                _progressBar.Value = step;
            });
        }

        public void CenterOnViewport(RhinoView view)
        {
            var bounds = view.ScreenRectangle;
            // The window is centred on the view's screen rectangle using integer division. For
            // example, a 1000x800 view at (100,50) gives (100+320, 50+355) = (420,405).
            Location = new Point(bounds.X + (bounds.Width - Width) / 2, bounds.Y + (bounds.Height - Height) / 2);
        }

        public void CloseDialog() => Application.Instance.Invoke(Close);
    }
}
