/*
 * Exposes speech and dialog calls to COM clients. Each public method sets result to success and
 * errorText to empty, then does its work. Any exception is turned into result = intError plus the
 * exception message. Dialog methods build a form or a common dialog, show it modally and map the
 * outcome to an int through Globals.DialogResultToInt. Text chosen by the user comes back through
 * the ref value parameter. TextToSpeech uses its own return codes instead of that mapping.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using System.Speech.Synthesis;

namespace AutomationWorkshopInteractive {
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("473DA4B9-8A37-477F-8640-44396941515D")]
    [ComVisible(true)]
    public class CAutomationWorkshopInteractive : IAutomationWorkshopInteractive {
        public CAutomationWorkshopInteractive() {
            // Runs when the object is created, so visual styles are on before any dialog below
            // creates its first window.
            Application.EnableVisualStyles();
        }
        
        /// <summary>
        /// Returns 0 when no voice is installed, 777 on an exception, 888999 when the named voice
        /// was not found and the first installed voice was used instead, and 1 otherwise. Speaks
        /// synchronously unless background is true.
        /// </summary>
        public int TextToSpeech(ref int result, ref string errorText, string text, string voice, bool background, int rate, int volume) {
            result = Globals.intSuccess;
            errorText = "";
            
            // Ends up false only when a named voice matched nothing; it then triggers both the
            // fallback voice and the 888999 return code.
            bool returnDefaultValue = true;
            SpeechSynthesizer ss = null;
            
            try {

                List<VoiceInfo> voices = new List<VoiceInfo>();
                // A null placeholder at index 0 puts installed voices at index 1 and up, so Count
                // == 1 means none are installed and voices[1] is the first installed voice.
                voices.Add(null);
                ss = new SpeechSynthesizer();
                
                foreach (var v in ss.GetInstalledVoices()) {
                    voices.Add(v.VoiceInfo);
                }
            
                if (voices.Count == 1) {
                    result = Globals.intError;
                    errorText = "Your system has no voices installed.";
                    return 0;
                }
            
                ss.SetOutputToDefaultAudioDevice();
            
                // The literal "Default" selects the first installed voice instead of being matched
                // as a voice name.
                if (voice == "Default") {
                    ss.SelectVoice(voices[1].Name);
                }
                else {
                    returnDefaultValue = false;
                    foreach (VoiceInfo vi in voices) {
                        if (vi != null) {
                            if (vi.Name == voice) {
                                ss.SelectVoice(voice);
                                returnDefaultValue = true;
                                break;
                            }
                            else if (vi.Name == "Microsoft " + voice + " Desktop") {
                                ss.SelectVoice(vi.Name);
                                returnDefaultValue = true;
                                break;
                            }
                        }
                    }

                    if(!returnDefaultValue) {
                        ss.SelectVoice(voices[1].Name);
                    }
                }
            
                // Maps level 0 to 10, 1 to 40 and 3 to 100. Every other value, including 2 and
                // out-of-range numbers, gives 70. The default label's position does not change
                // this mapping.
                switch(volume) {
                    case 0: ss.Volume = 10; break;
                    case 1: ss.Volume = 40; break;
                    default: ss.Volume = 70; break;
                    case 3: ss.Volume = 100; break;
                }
                
                // Maps 0 to -4, 1 to -2, 3 to 3 and 4 to 6. Every other value gives 0.
                switch(rate) {
                    case 0: ss.Rate = -4; break;
                    case 1: ss.Rate = -2; break;
                    default: ss.Rate = 0; break;
                    case 3: ss.Rate = 3; break;
                    case 4: ss.Rate = 6; break;
                }
            
                if(background) {
                    // released when the speech ends
                    ss.SpeakCompleted += (sender, e) => ((SpeechSynthesizer)sender).Dispose();
                    ss.SpeakAsync(text);
                    // Clearing the local hands ownership to the SpeakCompleted handler, so the
                    // finally block does not dispose the synthesizer while it is still speaking.
                    ss = null;
                }
                else {
                    ss.Speak(text);
                }
                
                if(!returnDefaultValue) {
                    return 888999;
                }
                
            }
            catch (Exception e) {
                result = Globals.intError;
                errorText = e.Message;
                return 777;
            }
            finally {
                // Disposes the synthesizer on synchronous, early-return and failing paths. It is
                // null here only after a background start or a failed construction.
                if (ss != null) {
                    ss.Dispose();
                }
            }
            
            return 1;
        }
        
        /// <summary>
        /// Shows the custom message dialog. A layoutHeight of 1 first stretches the dialog to
        /// nearly the full screen height. The return value is the mapped dialog result, or -1 on
        /// error.
        /// </summary>
        public int DialogShowMessage(ref int result, ref string errorText, string title, string message, int defaultButton, bool continueAutomatically, long continueAfter, int icon, bool alwaysOnTop, int textAlignment, int layoutHeight) {
            result = Globals.intSuccess;
            errorText = "";
            
            try {
                using (DialogShowMessge dialog = new DialogShowMessge()) {
                    dialog.title = title;
                    dialog.message = message;
                    dialog.defaultButton = defaultButton;
                    dialog.continueAutomatically = continueAutomatically;
                    dialog.continueAfter = continueAfter;
                    dialog.icon = icon;
                    dialog.alwaysOnTop = alwaysOnTop;
                    dialog.textAlignment = textAlignment;
                    dialog.layoutHeight = layoutHeight;

                    // Must run before ShowDialog, so the dialog opens at its new size and
                    // position.
                    if (layoutHeight == 1) {
                        TallestWindow(dialog);
                    }

                    DialogResult dr = dialog.ShowDialog();
                    return Globals.DialogResultToInt(dr, dialog.closedAutomatically);
                }
            }
            catch (Exception e) {
                result = Globals.intError;
                errorText = e.Message;                
                return Globals.DialogResultToInt();
            }
        }

        /// <summary>
        /// Grows the dialog in 13-pixel steps to about 93% of its screen's working-area height, and
        /// always by at least 6 steps (78 pixels). It then centres it vertically with a 4-pixel
        /// downward offset and keeps X and width. Example: working area 1000 high at Y 0, dialog
        /// 300 high: (930 - 300) / 13 = 48 lines, 624 pixels, new height 924, top (1000 - 924) / 2
        /// + 4 = 42.
        /// </summary>
        private void TallestWindow(DialogShowMessge dialog) {
            const int TallestPercent = 93;

            int maximumWindowInPercent = TallestPercent;
            // Clamps the percentage to 1..100, so a changed constant still gives a usable
            // multiplier.
            if (maximumWindowInPercent < 1) {
                maximumWindowInPercent = 1;
            }

            if (maximumWindowInPercent > 100) {
                maximumWindowInPercent = 100;
            }

            double multiplyPercent = (maximumWindowInPercent / 100.0D);

            Rectangle workingArea = Screen.FromControl(dialog).WorkingArea;
            // Rounds toward zero to a whole number of 13-pixel lines. If the dialog is already
            // taller than the target, the result is negative and the minimum below applies.
            int addedLines = (int)(((workingArea.Height * multiplyPercent) - dialog.Size.Height) / 13.0D);
            if (addedLines < 6) {
                addedLines = 6;
            }

            int addedHeight = addedLines * 13;

            Size newSize = new Size(dialog.Size.Width, dialog.Size.Height + addedHeight);
            int leftTopCornerHeight = (workingArea.Height - newSize.Height) / 2;

            Point newLocation = new Point(dialog.Location.X, workingArea.Y + leftTopCornerHeight + 4);
            dialog.Location = newLocation;
            dialog.Size = newSize;
        }

        /// <summary>
        /// Same flow as DialogShowMessage without the layout options. The Yes/No choice is mapped
        /// to 2 or 3, plus 1000 when the dialog closed by itself.
        /// </summary>
        public int DialogQuestion(ref int result, ref string errorText, string title, string message, int defaultButton, bool continueAutomatically, long continueAfter, int icon, bool alwaysOnTop) {
            result = Globals.intSuccess;
            errorText = "";
            
            try {
                using(DialogQuestion dialog = new DialogQuestion()) {
                    dialog.title = title;
                    dialog.message = message;
                    dialog.defaultButton = defaultButton;
                    dialog.continueAutomatically = continueAutomatically;
                    dialog.continueAfter = continueAfter;     
                    dialog.icon = icon;
                    dialog.alwaysOnTop = alwaysOnTop;
                    DialogResult dr = dialog.ShowDialog();
                    return Globals.DialogResultToInt(dr, dialog.closedAutomatically);
                }
            }
            catch(Exception e) {
                result = Globals.intError;
                errorText = e.Message;                
                return Globals.DialogResultToInt();
            }
        }
        
        /// <summary>
        /// The caller's value pre-fills the input. The dialog's value is copied back only after a
        /// normal close. If showing fails, value keeps what the caller passed.
        /// </summary>
        public int DialogInput(ref int result, ref string errorText, string title, string message, int defaultButton, bool continueAutomatically, long continueAfter, int icon, bool alwaysOnTop, bool password, bool multiline, ref string value) {
            result = Globals.intSuccess;
            errorText = "";
            
            try {
                using (DialogInput dialog = new DialogInput()) {
                    dialog.title = title;
                    dialog.message = message;
                    dialog.defaultButton = defaultButton;
                    dialog.continueAutomatically = continueAutomatically;
                    dialog.continueAfter = continueAfter;     
                    dialog.icon = icon;
                    dialog.alwaysOnTop = alwaysOnTop;
                    dialog.password = password;
                    dialog.multiline = multiline;
                    dialog.value = value;
                    DialogResult dr = dialog.ShowDialog();
                    value = dialog.value;
                    return Globals.DialogResultToInt(dr, dialog.closedAutomatically);
                }
            }
            catch (Exception e) {
                result = Globals.intError;
                errorText = e.Message;   
                return Globals.DialogResultToInt();
            }
        }
        
        /// <summary>
        /// Returns the mapped result of the standard open dialog. value receives dialog.FileName
        /// whatever the user chose, so callers should check the return code before using it.
        /// </summary>
        public int DialogOpenFile(ref int result, ref string errorText, string title, string initialFolder, string defaultFilename, bool alwaysOnTop, string fileMask, ref string value) {
            result = Globals.intSuccess;
            errorText = "";
            
            try {
                using (OpenFileDialog dialog = new OpenFileDialog()) {
                    dialog.Title = title;
                    dialog.InitialDirectory = initialFolder;
                    dialog.FileName = defaultFilename;
                    dialog.Filter = MyConvertMask(fileMask);
                    DialogResult dr = dialog.ShowDialog();
                    value = dialog.FileName;
                    return Globals.DialogResultToInt(dr, false);        
                }    		
            }
            catch (Exception e) {
                result = Globals.intError;
                errorText = e.Message;   
                return Globals.DialogResultToInt();
            }
        }

        /// <summary>
        /// Turns a mask such as "Text files *.txt | All files *.*" into the WinForms filter "Text
        /// files|*.txt|All files|*.*". The last space- or tab-separated word of each segment is the
        /// pattern, and the earlier words form the label.
        /// </summary>
        private string MyConvertMask(string fileMask) {            
            string result = "";

            try {
                string[] splitted = fileMask.Split('|');
                foreach (string s in splitted) {

                    string[] splitted2 = s.Trim().Split(' ', '\t');
                    // Segments of a single word have no label and are dropped, so a mask of just
                    // "*.txt" gives an empty filter.
                    if (splitted2.Length >= 2) {

                        string label = "";
                        for (int i = 0; i < splitted2.Length - 1; i++) {
                            if (i != 0)
                                label += " ";

                            label += splitted2[i];
                        }

                        string subResult = label + "|" + splitted2[splitted2.Length - 1];
                        if (result.Length > 0)
                            result += '|';

                        result += subResult;
                    }

                }
            }
            catch { return ""; }

            return result;
        }
 

        public int DialogSaveFile(ref int result, ref string errorText, string title, string initialFolder, string defaultFilename, bool alwaysOnTop, string fileMask, ref string value) {
            result = Globals.intSuccess;
            errorText = "";
			
            try {
                using (SaveFileDialog dialog = new SaveFileDialog()) {
                    dialog.Title = title;
                    dialog.InitialDirectory = initialFolder;
                    dialog.FileName = defaultFilename;
                    dialog.Filter = MyConvertMask(fileMask);
                    // The file may be new and no overwrite prompt is shown, but its folder must
                    // exist.
                    dialog.CheckFileExists = false;
                    dialog.CheckPathExists = true;
                    dialog.OverwritePrompt = false;
                    DialogResult dr = dialog.ShowDialog();
                    value = dialog.FileName;
                    return Globals.DialogResultToInt(dr, false);               
                }    		
            }
            catch (Exception e) {
                result = Globals.intError;
                errorText = e.Message;     
                return Globals.DialogResultToInt();
            }
        }
        
        public int DialogSelectFolder(ref int result, ref string errorText, string title, string message, string initialFolder, bool alwaysOnTop, ref string value) {
            result = Globals.intSuccess;
            errorText = "";
            
            try {
                // A 1x1, fully transparent form without a taskbar entry is shown and activated so
                // the folder browser has an owner window to open against.
                using (Form form = new Form()) {
                    form.Location = new Point(0, 0);
                    form.Size = new Size(1, 1);
                    form.ShowInTaskbar = false;
                    form.Opacity = 0;
                    form.Show();
                    form.Activate();
                    
                    using (FolderBrowserDialog dialog = new FolderBrowserDialog()) {
                        dialog.Description = message;
                        dialog.SelectedPath = initialFolder;
                        // Desktop is the browse root, so the initial folder is reached from the
                        // top of the tree.
                        dialog.RootFolder = Environment.SpecialFolder.Desktop;
                        dialog.ShowNewFolderButton = false;
                        DialogResult dr = dialog.ShowDialog(form);
                        value = dialog.SelectedPath;
                        form.Close();
                        return Globals.DialogResultToInt(dr, false);
                    }
                }
            }
            catch (Exception e) {
                result = Globals.intError;
                errorText = e.Message;     
                return Globals.DialogResultToInt();
            }
        }
    }
}
