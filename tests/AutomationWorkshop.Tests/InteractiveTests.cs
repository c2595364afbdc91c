/*
 * Tests the interactive helpers: speech output written to a wave file, and modal WinForms dialogs.
 * Since a modal dialog blocks the test, OnDialog arms a WinForms timer that ticks inside the
 * dialog's message loop and acts on the open form. Dialogs that continue on their own after a
 * timeout are expected to return values above 1000, and closing by hand gives 4. Out values are
 * only written back after OK.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using AutomationWorkshopInteractive;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutomationWorkshop.Tests
{
	public class InteractiveTests
	{
		private readonly IAutomationWorkshopInteractive interactive = new CAutomationWorkshopInteractive();
		private int result = -1;
		private string errorText = "";

		// Runs action on the newest open window once the dialog is showing
		private static Timer OnDialog(Action<Form> action)
		{
			// 700 ms gives the dialog time to appear. The timer is stopped on its first tick so
			// the action runs once.
			var timer = new Timer { Interval = 700 };
			timer.Tick += (s, e) =>
			{
				timer.Stop();
				// The newest open form is taken to be the dialog being shown.
				action(Application.OpenForms[Application.OpenForms.Count - 1]);
			};
			timer.Start();
			return timer;
		}

		private static TextBox InputBox(Form dialog)
		{
			// Searches one level of child containers for the first editable TextBox, skipping
			// read-only boxes.
			return dialog.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<TextBox>()).First(t => !t.ReadOnly);
		}

		[Fact]
		public void TextToSpeechWritesSpeechAndAnswersUnknownVoices()
		{
			string wave = Path.Combine(Path.GetTempPath(), "aw-speech-" + Guid.NewGuid() + ".wav");
			// The test expects speech to be written to this file rather than played, hence the
			// size check below.
			Environment.SetEnvironmentVariable("SPEECH_WAVE_FILE", wave);
			try
			{
				Assert.Equal(1, interactive.TextToSpeech(ref result, ref errorText, "Hello from the tests", "Default", false, 2, 2));
				Assert.Equal(1, result);
				Assert.True(new FileInfo(wave).Length > 1000);

				// An unknown voice still succeeds with result 1 but returns 888999.
				Assert.Equal(888999, interactive.TextToSpeech(ref result, ref errorText, "Hello", "No Such Voice", false, 4, 3));
				Assert.Equal(1, result);
			}
			finally
			{
				// Cleared in finally so later tests do not write to a deleted file.
				Environment.SetEnvironmentVariable("SPEECH_WAVE_FILE", null);
				File.Delete(wave);
			}
		}

		[Fact]
		public void DialogShowMessageContinuesAutomaticallyWithOk()
		{
			Assert.Equal(1001, interactive.DialogShowMessage(ref result, ref errorText, "Title", "Message", 0, true, 300, 1, true, 1, 1));
			Assert.Equal(1, result);
		}

		[Fact]
		public void DialogQuestionContinuesWithItsDefaultButton()
		{
			Assert.Equal(1002, interactive.DialogQuestion(ref result, ref errorText, "Title", "Yes?", 0, true, 300, 4, false));
			Assert.Equal(1003, interactive.DialogQuestion(ref result, ref errorText, "Title", "No?", 1, true, 300, 4, false));
		}

		[Fact]
		public void DialogQuestionClosedByHandIsCancelWithoutThousand()
		{
			using (OnDialog(f => f.Close()))
			{
				// The 60000 ms timeout is far longer than the timer, so the manual close is what
				// ends the dialog.
				Assert.Equal(4, interactive.DialogQuestion(ref result, ref errorText, "Title", "Question", 0, true, 60000, 0, false));
			}
		}

		[Fact]
		public void DialogInputGivesWhatWasTypedAfterOk()
		{
			string value = "start";
			using (OnDialog(f =>
			{
				Assert.Equal("start", InputBox(f).Text);
				// Assumes focus is on the input box. Clicking the accept button ends the dialog
				// with 1 and copies the text into value.
				f.ActiveControl.Text = "typed";
				((Button)f.AcceptButton).PerformClick();
			}))
			{
				Assert.Equal(1, interactive.DialogInput(ref result, ref errorText, "Title", "Name?", 0, false, 0, 0, false, true, false, ref value));
			}
			Assert.Equal("typed", value);
		}

		[Fact]
		public void DialogInputCancelKeepsValue()
		{
			string value = "kept";
			using (OnDialog(f => InputBox(f).Text = "changed"))
			{
				// The timer changes the text at 700 ms and the dialog continues by itself at 1500
				// ms with 1004, but value stays unchanged.
				Assert.Equal(1004, interactive.DialogInput(ref result, ref errorText, "Title", "Name?", 1, true, 1500, 0, false, false, true, ref value));
			}
			Assert.Equal("kept", value);
		}

		[Fact]
		public void DialogOpenFileConvertsTheFileMask()
		{
			string value = "";
			string[] filters = null;
			using (OnDialog(f =>
			{
				// Looks for the first ComboBox among the form's controls and their children; its
				// items show how the file mask was turned into filter labels.
				filters = f.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<ComboBox>()).Concat(f.Controls.OfType<ComboBox>()).First().Items.Cast<object>().Select(o => o.ToString()).ToArray();
				f.Close();
			}))
			{
				// Closing the file dialog by hand returns 4, but result stays 1, so it is not
				// treated as an error.
				Assert.Equal(4, interactive.DialogOpenFile(ref result, ref errorText, "Open", Path.GetTempPath(), "a.txt", false, "Text files *.txt|All files *.*", ref value));
			}
			Assert.Equal(1, result);
			Assert.Equal(new[] { "Text files", "All files" }, filters);
		}

		[Fact]
		public void DialogSaveFileAndSelectFolderCloseAsCancel()
		{
			string value = "";
			using (OnDialog(f => f.Close()))
			{
				Assert.Equal(4, interactive.DialogSaveFile(ref result, ref errorText, "Save", Path.GetTempPath(), "b.txt", false, "Text *.txt", ref value));
			}
			Assert.Equal(1, result);
			using (OnDialog(f => f.Close()))
			{
				Assert.Equal(4, interactive.DialogSelectFolder(ref result, ref errorText, "Folder", "Pick one", Path.GetTempPath(), false, ref value));
			}
			Assert.Equal(1, result);
		}
	}
}
