/*
 * Holds the shared status constants and converts dialog results to the integer codes returned to
 * COM callers.
 */
using System.Runtime.InteropServices;

namespace AutomationWorkshopInteractive {
    [ComVisible(false)]
    public class Globals {
        public const int intError = 0;
        public const int intSuccess = 1;
        
        /// <summary>
        /// -1 marks a dialog that failed before producing a result.
        /// </summary>
        public static int DialogResultToInt() {
            return -1;
        }
        
        /// <summary>
        /// OK, Yes, No and Cancel map to 1 to 4, and any other result maps to 0. An automatic close
        /// adds 1000, so a timed-out Cancel returns 1004.
        /// </summary>
        public static int DialogResultToInt(System.Windows.Forms.DialogResult dr, bool closedAutomatically) {
            int plus = closedAutomatically ? 1000 : 0;
            switch (dr) {
                case System.Windows.Forms.DialogResult.OK: return 1 + plus;
                case System.Windows.Forms.DialogResult.Yes: return 2 + plus;
                case System.Windows.Forms.DialogResult.No: return 3 + plus;
                case System.Windows.Forms.DialogResult.Cancel: return 4 + plus;
            }

            return plus;
        }
    }
}
