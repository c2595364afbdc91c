/*
 * Lays out a dialog from parallel arrays of button labels and results, then fills it from the
 * public fields the caller sets before showing it. OnLoad copies the title, message, top-most flag
 * and an optional system icon into the window, and picks the default button, which Enter presses
 * and which gets focus once the dialog is shown. With continueAutomatically, a 100 ms timer counts
 * down on that button's label. At the deadline it sets the form's DialogResult to that button's
 * result and marks closedAutomatically for the caller to read.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AutomationWorkshopInteractive {
    // What DialogShowMessge, DialogQuestion and DialogInput share: the fields their caller sets and reads,
    // the message, the icon, the buttons and continuing automatically.
    public class DialogBase : Form {
        public string title = "";
        public string message = "";
        public int defaultButton;
        public bool continueAutomatically;
        /// <summary>
        /// Milliseconds from loading to the automatic close; zero or less closes at the first tick,
        /// which OnLoad runs itself.
        /// </summary>
        public long continueAfter;
        public int icon;
        public bool alwaysOnTop;
        public bool closedAutomatically;

        protected readonly TextBox messageBox = new TextBox();
        protected readonly Panel body = new Panel();
        private readonly Button[] buttons;
        private readonly Timer timer = new Timer();
        private DateTime deadline;
        private string defaultText;

        protected DialogBase(string[] labels, DialogResult[] results) {
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Size = new Size(460, 220);

            messageBox.Multiline = true;
            messageBox.ReadOnly = true;
            messageBox.BorderStyle = BorderStyle.None;
            messageBox.BackColor = SystemColors.Control;
            messageBox.ScrollBars = ScrollBars.Vertical;
            messageBox.TabStop = false;
            messageBox.Dock = DockStyle.Fill;
            body.Dock = DockStyle.Fill;
            body.Padding = new Padding(10);
            body.Controls.Add(messageBox);

            FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
            buttonPanel.Dock = DockStyle.Bottom;
            buttonPanel.FlowDirection = FlowDirection.RightToLeft;
            buttonPanel.Height = 40;
            buttons = new Button[labels.Length];
            // Adds the last label first because a right-to-left panel puts the first control added
            // at the right, so the labels read left to right in array order.
            for (int i = labels.Length - 1; i >= 0; i--) {
                buttons[i] = new Button();
                buttons[i].Text = labels[i];
                buttons[i].DialogResult = results[i];
                buttons[i].Width = 100;
                buttonPanel.Controls.Add(buttons[i]);
            }

            Controls.Add(body);
            Controls.Add(buttonPanel);
            timer.Tick += TimerTick;
        }

        private Button DefaultButton {
            // Clamps the index to the buttons that exist: with OK and Cancel, -1 gives OK and 5
            // gives Cancel.
            get { return buttons[Math.Max(0, Math.Min(defaultButton, buttons.Length - 1))]; }
        }

        protected override void OnLoad(EventArgs e) {
            Text = title;
            // Turns both \r\n and a bare \n into the platform newline; replacing \r\n first keeps
            // "a\r\nb" from becoming "a\r\r\nb".
            messageBox.Text = (message ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            TopMost = alwaysOnTop;
            Icon systemIcon = null;
            // Any value other than 1 to 4 shows no icon.
            switch (icon) {
                case 1: systemIcon = SystemIcons.Information; break;
                case 2: systemIcon = SystemIcons.Warning; break;
                case 3: systemIcon = SystemIcons.Error; break;
                case 4: systemIcon = SystemIcons.Question; break;
            }
            if (systemIcon != null) {
                PictureBox picture = new PictureBox();
                picture.Image = systemIcon.ToBitmap();
                picture.SizeMode = PictureBoxSizeMode.CenterImage;
                picture.Dock = DockStyle.Left;
                picture.Width = 56;
                Controls.Add(picture);
                // SendToBack makes WinForms dock the picture before the body and the buttons, so
                // it takes the whole left edge.
                picture.SendToBack();
            }
            AcceptButton = DefaultButton;
            // Kept so each tick rebuilds the label from the plain text instead of stacking
            // countdowns.
            defaultText = DefaultButton.Text;
            if (continueAutomatically) {
                deadline = DateTime.Now.AddMilliseconds(continueAfter);
                timer.Interval = 100;
                timer.Start();
                TimerTick(this, EventArgs.Empty);
            }
            base.OnLoad(e);
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            DefaultButton.Focus();
        }

        private void TimerTick(object sender, EventArgs e) {
            double left = (deadline - DateTime.Now).TotalMilliseconds;
            if (left <= 0) {
                timer.Stop();
                closedAutomatically = true;
                DialogResult = DefaultButton.DialogResult;
                return;
            }
            // Rounds the seconds up: 2300 ms left shows "OK (3)" and 1 ms shows "OK (1)"; zero is
            // never shown because the close comes first.
            DefaultButton.Text = defaultText + " (" + Math.Ceiling(left / 1000) + ")";
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                timer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
