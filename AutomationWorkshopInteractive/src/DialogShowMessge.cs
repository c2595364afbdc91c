/*
 * Shows the message with a single OK button; before the base class loads, textAlignment picks the
 * alignment: 1 centers, 2 right-aligns, anything else left-aligns.
 */
using System;
using System.Windows.Forms;

namespace AutomationWorkshopInteractive {
    public class DialogShowMessge : DialogBase {
        public int textAlignment;
        public int layoutHeight;

        public DialogShowMessge() : base(new string[] { "OK" }, new DialogResult[] { DialogResult.OK }) {
        }

        protected override void OnLoad(EventArgs e) {
            switch (textAlignment) {
                case 1: messageBox.TextAlign = HorizontalAlignment.Center; break;
                case 2: messageBox.TextAlign = HorizontalAlignment.Right; break;
                default: messageBox.TextAlign = HorizontalAlignment.Left; break;
            }
            base.OnLoad(e);
        }
    }
}
