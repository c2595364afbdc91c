/*
 * Adds a text field under the message for entering one value, with OK and Cancel buttons. The
 * caller sets password, multiline and value before showing the dialog, and OnLoad applies them
 * before the base class runs. On closing, value takes the typed text only if the result is OK,
 * which includes an automatic close when OK is the default.
 */
using System;
using System.Windows.Forms;

namespace AutomationWorkshopInteractive {
    public class DialogInput : DialogBase {
        public bool password;
        public bool multiline;
        public string value = "";

        private readonly TextBox input = new TextBox();

        public DialogInput() : base(new string[] { "OK", "Cancel" }, new DialogResult[] { DialogResult.OK, DialogResult.Cancel }) {
            Height += 30;
            input.Dock = DockStyle.Bottom;
            body.Controls.Add(input);
        }

        protected override void OnLoad(EventArgs e) {
            input.UseSystemPasswordChar = password;
            input.Multiline = multiline;
            // Lets Enter start a new line in the multiline field instead of pressing OK.
            input.AcceptsReturn = multiline;
            if (multiline) {
                input.ScrollBars = ScrollBars.Vertical;
                input.Height = 80;
                Height += 60;
            }
            input.Text = value ?? "";
            base.OnLoad(e);
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            input.SelectAll();
            input.Focus();
        }

        protected override void OnFormClosed(FormClosedEventArgs e) {
            if (DialogResult == DialogResult.OK) {
                value = input.Text;
            }
            base.OnFormClosed(e);
        }
    }
}
