/*
 * Asks a yes-or-no question, returning DialogResult.Yes or DialogResult.No.
 */
using System.Windows.Forms;

namespace AutomationWorkshopInteractive {
    public class DialogQuestion : DialogBase {
        public DialogQuestion() : base(new string[] { "Yes", "No" }, new DialogResult[] { DialogResult.Yes, DialogResult.No }) {
        }
    }
}
