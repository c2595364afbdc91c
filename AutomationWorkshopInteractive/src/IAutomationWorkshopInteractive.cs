/*
 * Defines a COM-visible contract with a fixed interface GUID for text-to-speech and for message,
 * question, input, open-file, save-file and folder dialogs. Every method returns an int and also
 * takes ref parameters for a numeric result and an error text. The input and file or folder
 * methods add a ref string value for the text or path they hand back.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Speech.Synthesis;
using System.Windows.Forms;
using Manager;

namespace AutomationWorkshopInteractive
{
	/// <summary>
	/// COM clients identify the interface by this GUID, so changing it breaks clients built against
	/// the current one.
	/// </summary>
	[Guid("FC1FCC30-5329-4BFB-9788-34B14A85F577")]
	[ComVisible(true)]
	public interface IAutomationWorkshopInteractive
	{
		int TextToSpeech(ref int result, ref string errorText, string text, string voice, bool background, int rate, int volume);

		int DialogShowMessage(ref int result, ref string errorText, string title, string message, int defaultButton, bool continueAutomatically, long continueAfter, int icon, bool alwaysOnTop, int textAlignment, int layoutHeight);

		int DialogQuestion(ref int result, ref string errorText, string title, string message, int defaultButton, bool continueAutomatically, long continueAfter, int icon, bool alwaysOnTop);

		int DialogInput(ref int result, ref string errorText, string title, string message, int defaultButton, bool continueAutomatically, long continueAfter, int icon, bool alwaysOnTop, bool password, bool multiline, ref string value);

		int DialogOpenFile(ref int result, ref string errorText, string title, string initialFolder, string defaultFilename, bool alwaysOnTop, string fileMask, ref string value);

		int DialogSaveFile(ref int result, ref string errorText, string title, string initialFolder, string defaultFilename, bool alwaysOnTop, string fileMask, ref string value);

		int DialogSelectFolder(ref int result, ref string errorText, string title, string message, string initialFolder, bool alwaysOnTop, ref string value);
	}
}
