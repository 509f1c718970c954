using EvteNo.Properties;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EvteNo.NotificationMessage
{
    /// <summary>
    /// Dialog showing a notification's title, message and image, closing itself after the configured time
    /// </summary>
    public class NotificationMessageBox : Form
    {
        private readonly Timer _closeTimer;

        /// <summary>
        /// Sits 10 px in from the bottom-right of the primary working area, clear of the taskbar; a
        /// 1920x1040 area puts it at (1490, 870).
        /// </summary>
        public NotificationMessageBox(NotificationInfo notification)
        {
            Text = notification.Title;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Size = new Size(420, 160);
            Rectangle workingArea = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(workingArea.Right - Width - 10, workingArea.Bottom - Height - 10);

            // Falls back to the embedded image when IconPath is blank or names no existing file.
            bool iconFromFile = !string.IsNullOrWhiteSpace(notification.IconPath) && File.Exists(notification.IconPath);
            var image = new PictureBox()
            {
                Image = iconFromFile ? Image.FromFile(notification.IconPath) : Resources.Capture,
                SizeMode = PictureBoxSizeMode.Zoom,
                Bounds = new Rectangle(12, 12, 48, 48)
            };
            var title = new Label() { Text = notification.Title, Font = new Font(Font, FontStyle.Bold), Bounds = new Rectangle(72, 12, 300, 24) };
            var message = new Label() { Text = notification.Message, Bounds = new Rectangle(72, 40, 336, 108) };
            var closeButton = new Button() { Image = Resources.closeButton, FlatStyle = FlatStyle.Flat, Bounds = new Rectangle(388, 8, 24, 24) };
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.Click += (sender, e) => Close();
            if (iconFromFile)
            {
                // The picture box leaves the image it is given, and with it the icon file, open
                image.Disposed += (sender, e) => image.Image.Dispose();
            }
            Controls.AddRange(new Control[] { image, title, message, closeButton });

            // Interval is milliseconds and must be at least 1, so the setting is whole seconds: 5
            // gives 5000, and 0 makes the Timer throw.
            _closeTimer = new Timer() { Interval = AppConfiguration.ShowNotificationMessageDialogTime * 1000 };
            _closeTimer.Tick += (sender, e) => Close();
            _closeTimer.Start();
        }

        /// <summary>
        /// The timer is not in a components container, so the form disposes it here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _closeTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
